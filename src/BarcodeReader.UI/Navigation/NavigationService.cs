using Microsoft.Extensions.DependencyInjection;

namespace BarcodeReader.UI.Navigation;

public sealed class NavigationService : INavigationService
{
    private readonly IServiceProvider _serviceProvider;

    public NavigationService(IServiceProvider serviceProvider) => _serviceProvider = serviceProvider;

    public object? CurrentViewModel { get; private set; }

    public event EventHandler? CurrentViewModelChanged;

    public void NavigateTo(Type viewModelType)
    {
        var previous = CurrentViewModel;
        // The new view model is resolved before the old one is disposed; if resolving throws, the
        // current page stays unchanged and undisposed, and no event is raised.
        CurrentViewModel = _serviceProvider.GetRequiredService(viewModelType);
        (previous as IDisposable)?.Dispose();
        CurrentViewModelChanged?.Invoke(this, EventArgs.Empty);
    }
}
