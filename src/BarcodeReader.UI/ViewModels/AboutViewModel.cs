/*
 * Shows the running program's version and this device's identifier, which is read from the
 * identity service after construction and published through the observable DeviceId property when
 * that call returns.
 */
using BarcodeReader.Application.Services;

using CommunityToolkit.Mvvm.ComponentModel;

namespace BarcodeReader.UI.ViewModels;

public sealed partial class AboutViewModel : ObservableObject
{
    /// <summary>
    /// Falls back to "1.0.0" when there is no entry assembly or it carries no version.
    /// </summary>
    public string ApplicationVersion { get; } = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "1.0.0";

    [ObservableProperty]
    private System.Guid _deviceId;

    public AboutViewModel(IDeviceIdentityService deviceIdentityService) => LoadAsync(deviceIdentityService);

    private async System.Threading.Tasks.Task LoadAsync(IDeviceIdentityService deviceIdentityService)
    {
        var identity = await deviceIdentityService.GetOrCreateAsync();
        this.DeviceId = identity.DeviceId;
    }
}
