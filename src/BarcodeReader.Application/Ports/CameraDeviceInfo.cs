/*
 * Carries one camera's identifier and display name for listing cameras.
 */
namespace BarcodeReader.Application.Ports;

public sealed record CameraDeviceInfo(string Id, string DisplayName);
