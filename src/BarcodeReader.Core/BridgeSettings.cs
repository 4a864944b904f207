/*
 * Immutable record of four connection flags, each false unless set in an initializer.
 */
namespace BarcodeReader.Core;

public sealed record BridgeSettings
{
    public bool LanEnabled { get; init; } = false;
    public bool BluetoothEnabled { get; init; } = false;
    public bool AutoConnect { get; init; } = false;
    public bool AutoSync { get; init; } = false;
}
