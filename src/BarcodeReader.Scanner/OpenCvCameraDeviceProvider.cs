using System.Collections.Generic;

using OpenCvSharp;

using BarcodeReader.Application.Ports;

namespace BarcodeReader.Scanner;

/// <summary>
/// Enumerates the camera indices OpenCV can open on the current machine by
/// probing the first few indices with the Windows DirectShow backend. Indices
/// that fail to open are skipped.
/// </summary>
public sealed class OpenCvCameraDeviceProvider : ICameraDeviceProvider
{
    private const int MaxProbeIndex = 4;

    public IReadOnlyList<CameraDeviceInfo> GetAvailableCameras()
    {
        var cameras = new List<CameraDeviceInfo>();

        // Only indices 0 to 3 are probed; a camera at index 4 or higher is never listed.
        for (var i = 0; i < MaxProbeIndex; i++)
        {
            using var capture = new VideoCapture(i, VideoCaptureAPIs.DSHOW);
            if (!capture.IsOpened())
            {
                continue;
            }

            // The id is the index as text, which is the form StartAsync parses back into a device
            // index.
            cameras.Add(new CameraDeviceInfo(i.ToString(), $"Camera {i}"));
            capture.Release();
        }

        return cameras;
    }
}
