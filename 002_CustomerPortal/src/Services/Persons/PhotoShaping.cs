using System.Buffers.Binary;
using CustomerPortal.Services.Recognition;

namespace CustomerPortal.Services.Persons;

/// <summary>The bitmap a caller handed over, shaped to the size and format it is stored in.</summary>
/// <param name="Bytes">The encoded file itself.</param>
/// <param name="ContentType">The MIME type it came out as.</param>
/// <param name="Width">Pixels wide.</param>
/// <param name="Height">Pixels tall.</param>
public sealed record ShapedPhoto(byte[] Bytes, string ContentType, int Width, int Height);

/// <summary>Turns whatever file a receptionist picks into a photo a site will accept.</summary>
/// <remarks>
/// The file is decoded, rotated by its own Orientation tag (a phone stores the frame it was
/// captured in and leaves the turning to a tag), shrunk, then written as PNG when it has
/// transparency and the PNG fits the budget, otherwise as JPEG with transparency flattened onto white.
/// </remarks>
public static class PhotoShaping
{
    /// <summary>
    /// Most pixels a picture may declare before anything is decoded.
    /// </summary>
    public const long MaxPixels = 250_000_000;
    /// <param name="content">The picture as dropped in - any format the host can decode.</param>
    public static async Task<ShapedPhoto?> ShapeAsync(IPhotoCodec codec, byte[] content,
        int maxSide, int jpegQuality, int maxBytes, CancellationToken ct)
    {
        // A null result from the codec makes the whole call return null.
        var decoded = await codec.DecodeAsync(content, maxSide, ct);
        if (decoded is null)
        {
            return null;
        }

        // The orientation is read from the original bytes - decoding has already discarded it.
        var picture = ScaleDown(Orient(decoded, ReadOrientation(content)), maxSide);

        // A transparent photo keeps its corners clear in the stored PNG when that fits the budget;
        // otherwise the same picture goes out as JPEG on a white ground.
        if (HasTransparency(picture))
        {
            var png = await codec.EncodePngAsync(picture, ct);
            // A transparent PNG over the byte budget falls through to JPEG instead of being
            // returned.
            if (png.Length <= maxBytes)
            {
                return new ShapedPhoto(png, "image/png", picture.Width, picture.Height);
            }
        }

        var onWhite = FlattenOnWhite(picture);
        return new ShapedPhoto(
            await codec.EncodeJpegAsync(onWhite, jpegQuality, ct), "image/jpeg", picture.Width, picture.Height);
    }

    /// <summary>The size a picture takes when shrunk, proportions kept, so its longer side fits
    /// <paramref name="maxSide"/>; a picture that already fits keeps its size.</summary>
    public static (int Width, int Height) FitInside(int width, int height, int maxSide)
    {
        // A picture already inside the limit gets a scale of 1 or more and keeps its size; each
        // side is kept at least 1 so a thin strip never rounds to zero.
        var scale = (double)maxSide / Math.Max(width, height);
        return scale >= 1
            ? (width, height)
            : (Math.Max(1, (int)Math.Round(width * scale)), Math.Max(1, (int)Math.Round(height * scale)));
    }

    /// <summary>EXIF Orientation, 1..8, straight off the JPEG/PNG/WebP bytes; 1 = none or unreadable.</summary>
    /// <remarks>
    /// Reading the tag here, without decoding, keeps it independent of which codec the host uses.
    /// </remarks>
    public static int ReadOrientation(ReadOnlySpan<byte> file)
    {
        var tiff = FindExif(file);
        // An Exif\0\0 preamble is how JPEG APP1 carries the TIFF header; PNG's eXIf chunk is the
        // TIFF header bare.
        if (tiff.Length >= 6 && tiff.StartsWith("Exif\0\0"u8))
        {
            tiff = tiff[6..];
        }

        var value = OrientationFromTiff(tiff);
        return value is >= 1 and <= 8 ? value : 1;
    }

    /// <summary>
    /// Returns the TIFF block of the first EXIF segment or chunk found, or an empty span when none
    /// is found or the container is cut short; an empty span reads as orientation 1.
    /// </summary>
    private static ReadOnlySpan<byte> FindExif(ReadOnlySpan<byte> file)
    {
        if (file.StartsWith(new byte[] { 0xFF, 0xD8 }))
        {
            var at = 2;
            while (at + 4 <= file.Length && file[at] == 0xFF)
            {
                var marker = file[at + 1];
                if (marker == 0xFF) { at++; continue; }            // fill bytes
                // RSTn, SOI and TEM markers carry no length field, so only the two marker bytes
                // are skipped.
                if (marker is (>= 0xD0 and <= 0xD7) or 0xD8 or 0x01) { at += 2; continue; }
                if (marker is 0xD9 or 0xDA) { break; }              // end of image, start of data
                var length = BinaryPrimitives.ReadUInt16BigEndian(file[(at + 2)..]);
                // A declared length under 2 or one running past the end of the file stops the walk
                // rather than reading outside the span.
                if (length < 2 || at + 2 + length > file.Length) { break; }
                var segment = file.Slice(at + 4, length - 2);
                if (marker == 0xE1 && segment.StartsWith("Exif\0\0"u8))
                {
                    return segment[6..];
                }
                at += 2 + length;
            }
            return default;
        }

        var png = new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 };
        if (file.StartsWith(png))
        {
            var at = 8;
            while (at + 12 <= file.Length)
            {
                var length = BinaryPrimitives.ReadUInt32BigEndian(file[at..]);
                // Each chunk is a 4-byte length, a 4-byte type, the data and a 4-byte CRC, hence
                // the 12; the unsigned compare also rejects lengths that would overflow an int.
                if (length > (uint)(file.Length - at - 12)) { break; }
                var type = file.Slice(at + 4, 4);
                if (type.SequenceEqual("eXIf"u8.ToArray()))
                {
                    return file.Slice(at + 8, (int)length);
                }
                if (type.SequenceEqual("IEND"u8.ToArray())) { break; }
                at += 12 + (int)length;
            }
            return default;
        }

        if (file.Length >= 12 && file.StartsWith("RIFF"u8) && file.Slice(8, 4).SequenceEqual("WEBP"u8))
        {
            var at = 12;
            while (at + 8 <= file.Length)
            {
                var length = BinaryPrimitives.ReadUInt32LittleEndian(file[(at + 4)..]);
                if (length > (uint)(file.Length - at - 8)) { break; }
                if (file.Slice(at, 4).SequenceEqual("EXIF"u8))
                {
                    return file.Slice(at + 8, (int)length);
                }
                // RIFF chunks are padded to an even size, so an odd length skips one more byte; a
                // 5-byte chunk advances 8 + 5 + 1 = 14.
                at += 8 + (int)length + (int)(length & 1);
            }
        }

        return default;
    }

    private static int OrientationFromTiff(ReadOnlySpan<byte> tiff)
    {
        if (tiff.Length < 8)
        {
            return 1;
        }
        bool little;
        if (tiff[0] == 'I' && tiff[1] == 'I') { little = true; }
        else if (tiff[0] == 'M' && tiff[1] == 'M') { little = false; }
        else { return 1; }

        // 42 is the TIFF magic number that follows the byte-order mark.
        if (U16(tiff, 2, little) != 42) { return 1; }
        var offset = U32(tiff, 4, little);
        // Only the first IFD is searched, and its two-byte entry count must fit inside the block.
        if (offset > tiff.Length - 2) { return 1; }
        var entries = U16(tiff, (int)offset, little);
        for (var i = 0; i < entries; i++)
        {
            var at = (int)offset + 2 + (i * 12);
            // Each IFD entry is 12 bytes; a count running past the block stops the loop instead of
            // throwing.
            if (at + 12 > tiff.Length) { break; }
            // Tag 0x0112 is Orientation and type 3 is SHORT; the value sits inline at entry offset
            // 8.
            if (U16(tiff, at, little) == 0x0112 && U16(tiff, at + 2, little) == 3)
            {
                return U16(tiff, at + 8, little);
            }
        }
        return 1;
    }

    private static ushort U16(ReadOnlySpan<byte> b, int at, bool little) =>
        little ? BinaryPrimitives.ReadUInt16LittleEndian(b[at..]) : BinaryPrimitives.ReadUInt16BigEndian(b[at..]);

    private static uint U32(ReadOnlySpan<byte> b, int at, bool little) =>
        little ? BinaryPrimitives.ReadUInt32LittleEndian(b[at..]) : BinaryPrimitives.ReadUInt32BigEndian(b[at..]);

    /// <returns>The picture turned upright; unchanged when the tag asks for nothing.</returns>
    public static BgraImage Orient(BgraImage picture, int orientation)
    {
        // Values 2, 4, 5 and 7 are mirrored forms, so they flip first and then rotate.
        return orientation switch
        {
            2 => Mirror(picture),
            3 => picture.Rotate(180),
            4 => Mirror(picture).Rotate(180),
            5 => Mirror(picture).Rotate(270),
            6 => picture.Rotate(90),
            7 => Mirror(picture).Rotate(90),
            8 => picture.Rotate(270),
            _ => picture,
        };
    }

    /// <summary>A new picture flipped left to right.</summary>
    public static BgraImage Mirror(BgraImage picture)
    {
        var mirrored = new BgraImage(picture.Width, picture.Height, null);
        for (var y = 0; y < picture.Height; y++)
        {
            var row = y * picture.Width;
            for (var x = 0; x < picture.Width; x++)
            {
                Buffer.BlockCopy(picture.Pixels, (row + x) * 4, mirrored.Pixels, (row + picture.Width - 1 - x) * 4, 4);
            }
        }
        return mirrored;
    }

    public static bool HasTransparency(BgraImage picture)
    {
        // Pixels are BGRA, so every fourth byte starting at index 3 is alpha.
        for (var i = 3; i < picture.Pixels.Length; i += 4)
        {
            if (picture.Pixels[i] != 255)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>The picture with its transparency set onto white - the same pixels otherwise.</summary>
    public static BgraImage FlattenOnWhite(BgraImage picture)
    {
        if (!HasTransparency(picture))
        {
            return picture;
        }
        var onWhite = new BgraImage(picture.Width, picture.Height, (byte[])picture.Pixels.Clone());
        var pixels = onWhite.Pixels;
        for (var i = 0; i < pixels.Length; i += 4)
        {
            var alpha = pixels[i + 3];
            for (var channel = 0; channel < 3; channel++)
            {
                // Alpha-blends each channel over white with rounding: 100 at alpha 128 gives
                // (12800 + 32385 + 127) / 255 = 177.
                pixels[i + channel] = (byte)((pixels[i + channel] * alpha + 255 * (255 - alpha) + 127) / 255);
            }
            pixels[i + 3] = 255;
        }
        return onWhite;
    }

    /// <summary>
    /// Shrinks the picture so neither side passes the limit, averaging the source pixels under
    /// each output pixel.
    /// </summary>
    /// <remarks>
    /// Every source pixel under each output pixel is weighted by its own alpha, so transparency
    /// survives the shrink instead of bleeding the picture's colours outward into its surroundings.
    /// </remarks>
    public static BgraImage ScaleDown(BgraImage picture, int maxSide)
    {
        var (outWidth, outHeight) = FitInside(picture.Width, picture.Height, maxSide);
        if (outWidth == picture.Width && outHeight == picture.Height)
        {
            return picture;
        }

        // The source is read in place and the result lands in a fresh image.
        var source = picture.Pixels;
        var scaled = new BgraImage(outWidth, outHeight, null);
        // Each output pixel covers a source box of xScale by yScale pixels; 1000 wide into 300
        // gives 3.33, so output x = 1 reads source columns 3 to 5.
        var xScale = (double)picture.Width / outWidth;
        var yScale = (double)picture.Height / outHeight;
        for (var y = 0; y < outHeight; y++)
        {
            var sy0 = (int)(y * yScale);
            // The end is at least one past the start so every box holds a pixel, and is clamped so
            // rounding never reads past the last row.
            var sy1 = Math.Min(picture.Height, Math.Max(sy0 + 1, (int)((y + 1) * yScale)));
            for (var x = 0; x < outWidth; x++)
            {
                var sx0 = (int)(x * xScale);
                var sx1 = Math.Min(picture.Width, Math.Max(sx0 + 1, (int)((x + 1) * xScale)));
                long blue = 0, green = 0, red = 0, alpha = 0;
                for (var sy = sy0; sy < sy1; sy++)
                {
                    for (var sx = sx0; sx < sx1; sx++)
                    {
                        var index = ((sy * picture.Width) + sx) * 4;
                        // Colour is weighted by alpha so fully transparent pixels, whose colour is
                        // arbitrary, add nothing to the average.
                        var weight = source[index + 3];
                        blue += source[index] * weight;
                        green += source[index + 1] * weight;
                        red += source[index + 2] * weight;
                        alpha += weight;
                    }
                }
                var count = (sx1 - sx0) * (sy1 - sy0);
                var outIndex = ((y * outWidth) + x) * 4;
                // With zero total alpha the colour stays at the new image's initial values and
                // only alpha 0 is written.
                if (alpha > 0)
                {
                    scaled.Pixels[outIndex] = (byte)(blue / alpha);
                    scaled.Pixels[outIndex + 1] = (byte)(green / alpha);
                    scaled.Pixels[outIndex + 2] = (byte)(red / alpha);
                }
                // Alpha is the plain mean over the box, while colour is the alpha-weighted mean.
                scaled.Pixels[outIndex + 3] = (byte)(alpha / count);
            }
        }

        return scaled;
    }
}
