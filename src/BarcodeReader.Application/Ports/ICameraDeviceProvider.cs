using System.Collections.Generic;

namespace BarcodeReader.Application.Ports;

/// <summary>
/// Platform-neutral camera-enumeration contract, consumed by feature services
/// and never by native APIs directly. The platform adapter enumerates the
/// host's camera capture devices into the project's own
/// <see cref="CameraDeviceInfo"/> DTO.
/// </summary>
public interface ICameraDeviceProvider
{
    /// <summary>Enumerate every camera capture device currently available on the host.</summary>
    IReadOnlyList<CameraDeviceInfo> GetAvailableCameras();
}
