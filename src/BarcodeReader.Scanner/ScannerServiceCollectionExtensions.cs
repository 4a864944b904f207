/*
 * Registers the camera enumeration, capture and barcode decoding ports as singletons, so each
 * resolution from one container shares a single instance of each implementation.
 */
using Microsoft.Extensions.DependencyInjection;

using BarcodeReader.Application.Ports;

namespace BarcodeReader.Scanner;

public static class ScannerServiceCollectionExtensions
{
    public static IServiceCollection AddScanner(this IServiceCollection services)
    {
        services.AddSingleton<ICameraDeviceProvider, OpenCvCameraDeviceProvider>();
        services.AddSingleton<ICameraCaptureService, OpenCvCameraCaptureService>();
        services.AddSingleton<IBarcodeDecoder, ZXingBarcodeDecoder>();
        return services;
    }
}
