using System;
using BarcodeReader.Core;

namespace BarcodeReader.Application.Services;

/// <summary>
/// Classifies a decoded payload into a <see cref="ScanResult"/>
/// without itself calling any decoding library — an adapter has already picked a
/// <see cref="BarcodeFormat"/> and a raw payload.
/// </summary>
public interface IScanResultParser
{
    /// <summary>
    /// The caller supplies the id, source device and timestamp, so this only classifies the
    /// payload.
    /// </summary>
    ScanResult Classify(
        BarcodeFormat format,
        string rawValue,
        Guid scanId,
        Guid sourceDeviceId,
        DateTime scannedAtUtc);
}
