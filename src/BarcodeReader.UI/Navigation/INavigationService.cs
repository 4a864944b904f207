namespace BarcodeReader.UI.Navigation;

/// <summary>
/// Switches the shell's current page, identified by its view model type.
/// </summary>
public interface INavigationService
{
    /// <summary>The page's view model now shown, or null before the first navigation.</summary>
    object? CurrentViewModel { get; }

    event EventHandler? CurrentViewModelChanged;

    /// <summary>
    /// Resolves a fresh view model of viewModelType and makes it current; the page left behind is
    /// disposed when it is IDisposable.
    /// </summary>
    void NavigateTo(Type viewModelType);
}
