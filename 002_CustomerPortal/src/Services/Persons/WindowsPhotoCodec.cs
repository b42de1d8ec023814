/*
 * Turns uploaded image bytes into a BGRA pixel buffer scaled to fit a maximum side, and turns such
 * buffers back into JPEG or PNG bytes, all through the Windows imaging APIs. Decoding copies the
 * bytes into an in-memory stream, checks the size from the header, scales with
 * PhotoShaping.FitInside, and returns null for anything it cannot use. Both encoders write into an
 * in-memory stream that ReadAllAsync rewinds and copies out whole.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.Extensions.Logging;
using CustomerPortal.Services.Recognition;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace CustomerPortal.Services.Persons;

[System.Runtime.Versioning.SupportedOSPlatform("windows10.0.19041.0")]
public sealed class WindowsPhotoCodec(ILogger<WindowsPhotoCodec> log) : IPhotoCodec
{
    public async Task<BgraImage?> DecodeAsync(byte[] content, int maxSide, CancellationToken ct)
    {
        try
        {
            using var ras = new InMemoryRandomAccessStream();

            await ras.WriteAsync(content.AsBuffer()).AsTask(ct);

            // Writing leaves the position at the end of the content, so the stream is rewound
            // before the decoder reads it.
            ras.Seek(0);

            var bitmap = await BitmapDecoder.CreateAsync(ras).AsTask(ct);

            // The product is taken as a long so it cannot overflow; 20000 by 20000 gives
            // 400,000,000, over the limit.
            if (bitmap.PixelWidth == 0 || bitmap.PixelHeight == 0 || bitmap.PixelWidth * (long)bitmap.PixelHeight > 250_000_000)
                return null; // a decompression bomb is the attack – rejected from the header before a pixel is decoded

            var (width, height) = PhotoShaping.FitInside((int)bitmap.PixelWidth, (int)bitmap.PixelHeight, maxSide);

            var transform = new BitmapTransform
            {
                ScaledWidth = (uint)width,
                ScaledHeight = (uint)height,
                InterpolationMode = BitmapInterpolationMode.Fant,
            };

            // EXIF orientation is ignored, so the pixels come back in stored order, converted to
            // sRGB with straight alpha.
            var result = await bitmap.GetPixelDataAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Straight, transform, ExifOrientationMode.IgnoreExifOrientation, ColorManagementMode.ColorManageToSRgb).AsTask(ct);

            var pixels = result.DetachPixelData();

            // Four bytes a pixel, so a 100 by 50 result must hold 20,000 bytes, or null is
            // returned.
            return pixels.Length == width * height * 4 ? new BgraImage(width, height, pixels) : null;
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // Failures are logged and become null, while cancellation still propagates to the
            // caller.
            log.LogInformation(e, "A profile photo could not be decoded");

            return null;
        }
    }

    public async Task<byte[]> EncodeJpegAsync(BgraImage picture, int quality, CancellationToken ct)
    {
        // Quality is clamped to 1–100 and passed as a fraction, so 85 becomes 0.85 and 0 becomes
        // 0.01.
        var options = new BitmapPropertySet { { "ImageQuality", new BitmapTypedValue(Math.Clamp(quality, 1, 100) / 100f, Windows.Foundation.PropertyType.Single) } };

        using var output = new InMemoryRandomAccessStream();

        var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.JpegEncoderId, output, options).AsTask(ct);

        encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore, (uint)picture.Width, (uint)picture.Height, 96, 96, picture.Pixels);

        await encoder.FlushAsync().AsTask(ct);

        return await ReadAllAsync(output, ct);
    }

    public async Task<byte[]> EncodePngAsync(BgraImage picture, CancellationToken ct)
    {
        using var output = new InMemoryRandomAccessStream();

        var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, output).AsTask(ct);

        encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Straight, (uint)picture.Width, (uint)picture.Height, 96, 96, picture.Pixels);

        await encoder.FlushAsync().AsTask(ct);

        return await ReadAllAsync(output, ct);
    }

    private static async Task<byte[]> ReadAllAsync(InMemoryRandomAccessStream stream, CancellationToken ct)
    {
        stream.Seek(0);

        // The buffer is sized to the whole stream, so one read returns every encoded byte.
        var buffer = await stream.ReadAsync(new Windows.Storage.Streams.Buffer((uint)stream.Size), (uint)stream.Size, InputStreamOptions.None).AsTask(ct);

        return buffer.ToArray();
    }
}
