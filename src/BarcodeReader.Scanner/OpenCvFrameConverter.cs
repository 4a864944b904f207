using OpenCvSharp;

using BarcodeReader.Application.Ports;

namespace BarcodeReader.Scanner;

/// <summary>
/// Converts a live <see cref="OpenCvSharp.Mat"/> into a CPU
/// <see cref="CapturedFrame"/>. The conversion copies the pixel buffer rather
/// than aliasing it so the OpenCV <see cref="OpenCvSharp.Mat"/> can be disposed
/// immediately — this is the only place that touches
/// <see cref="OpenCvSharp.Mat.Data"/>; everything downstream (ZXing.Net, preview
/// rendering) consumes <see cref="CapturedFrame"/>.
/// </summary>
internal static class OpenCvFrameConverter
{
    public static CapturedFrame ToBgr24Frame(Mat mat)
    {
        // The result is always three-channel BGR, whatever the input channel count, so consumers
        // handle a single pixel format.
        using var bgrMat = new Mat();

        switch (mat.Channels())
        {
            case 3:
                // Already BGR24.
                mat.CopyTo(bgrMat);
                break;
            case 4:
                Cv2.CvtColor(mat, bgrMat, ColorConversionCodes.BGRA2BGR);
                break;
            // Any channel count other than 3 or 4 is treated as single-channel gray.
            default:
                Cv2.CvtColor(mat, bgrMat, ColorConversionCodes.GRAY2BGR);
                break;
        }

        var width = bgrMat.Width;
        var height = bgrMat.Height;
        // Step may include row padding; the stride is kept so rows stay addressable. For example,
        // 641 pixels wide with 1924-byte rows gives a stride of 1924, not 1923.
        var stride = (int)bgrMat.Step();
        var byteCount = stride * height;

        var pixels = new byte[byteCount];
        System.Runtime.InteropServices.Marshal.Copy(bgrMat.Data, pixels, 0, byteCount);

        return new CapturedFrame(
            pixels, width, height, stride, CapturedFramePixelFormat.Bgr24);
    }
}
