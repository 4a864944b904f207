/*
 * Decodes a barcode from an in-memory frame or from an image file using ZXing.Net. File input is
 * read by OpenCV in colour, converted to a BGR24 frame, then sent through the same Decode path.
 * Decode turns the frame into a luminance source, repacking rows first when the stride includes
 * padding. It then maps the ZXing result to the core format name and text, or returns null when
 * nothing is found. One configured reader is kept per decoder instance and reused for every call.
 */
using System;
using System.Collections.Generic;

using OpenCvSharp;

using BarcodeReader.Application.Ports;

using ZXing;
using ZXing.Common;

using Core = BarcodeReader.Core;

namespace BarcodeReader.Scanner;

public sealed class ZXingBarcodeDecoder : IBarcodeDecoder
{
    private static readonly IList<ZXing.BarcodeFormat> AllFormats = new List<ZXing.BarcodeFormat>
    {
        ZXing.BarcodeFormat.QR_CODE,
        ZXing.BarcodeFormat.EAN_13,
        ZXing.BarcodeFormat.EAN_8,
        ZXing.BarcodeFormat.UPC_A,
        ZXing.BarcodeFormat.UPC_E,
        ZXing.BarcodeFormat.CODE_128,
        ZXing.BarcodeFormat.CODE_39,
        ZXing.BarcodeFormat.ITF,
        ZXing.BarcodeFormat.CODABAR,
        ZXing.BarcodeFormat.DATA_MATRIX,
        ZXing.BarcodeFormat.PDF_417,
        ZXing.BarcodeFormat.AZTEC,
    };

    /// <summary>
    /// TryHarder and AutoRotate widen ZXing's search at the cost of decode time, while
    /// PossibleFormats limits detection to the twelve formats listed above.
    /// </summary>
    private readonly BarcodeReaderGeneric _reader = new BarcodeReaderGeneric
    {
        AutoRotate = true,
        Options = new DecodingOptions
        {
            TryHarder = true,
            PossibleFormats = AllFormats,
        },
    };

    public DecodedBarcode? Decode(CapturedFrame frame)
    {
        var result = _reader.Decode(ToLuminanceSource(frame));
        if (result is null)
        {
            return null;
        }

        // The format crosses over as ZXing's enum name, for example QR_CODE.
        return new DecodedBarcode(
            new Core.BarcodeFormat(result.BarcodeFormat.ToString()),
            result.Text);
    }

    public DecodedBarcode? DecodeFromFile(string filePath)
    {
        using var mat = Cv2.ImRead(filePath, ImreadModes.Color);
        // A missing or unreadable file gives an empty Mat, so it is reported as no barcode rather
        // than as an error.
        if (mat.Empty())
        {
            return null;
        }

        var frame = OpenCvFrameConverter.ToBgr24Frame(mat);
        return Decode(frame);
    }

    private static RGBLuminanceSource ToLuminanceSource(CapturedFrame frame)
    {
        var bytesPerPixel = frame.PixelFormat switch
        {
            CapturedFramePixelFormat.Bgr24 => 3,
            CapturedFramePixelFormat.Bgra32 => 4,
            CapturedFramePixelFormat.Gray8 => 1,
            _ => throw new NotSupportedException(
                $"Unsupported pixel format: {frame.PixelFormat}"),
        };

        // RGBLuminanceSource takes a width and height but no stride, so padded rows must be
        // compacted first. For example, a 3-pixel-wide BGR24 frame with stride 12 is repacked to 9
        // bytes per row.
        var tightStride = frame.Width * bytesPerPixel;
        var pixels = frame.Stride == tightStride
            ? frame.Pixels
            : Repack(frame, tightStride);

        var bitmapFormat = frame.PixelFormat switch
        {
            CapturedFramePixelFormat.Bgr24 => RGBLuminanceSource.BitmapFormat.BGR24,
            CapturedFramePixelFormat.Bgra32 => RGBLuminanceSource.BitmapFormat.BGRA32,
            CapturedFramePixelFormat.Gray8 => RGBLuminanceSource.BitmapFormat.Gray8,
            _ => RGBLuminanceSource.BitmapFormat.Unknown,
        };

        return new RGBLuminanceSource(pixels, frame.Width, frame.Height, bitmapFormat);
    }

    private static byte[] Repack(CapturedFrame frame, int tightStride)
    {
        // Copies only the first tightStride bytes of each source row, dropping any trailing
        // padding.
        var repacked = new byte[tightStride * frame.Height];
        for (var row = 0; row < frame.Height; row++)
        {
            System.Buffer.BlockCopy(
                frame.Pixels, row * frame.Stride,
                repacked, row * tightStride,
                tightStride);
        }

        return repacked;
    }
}
