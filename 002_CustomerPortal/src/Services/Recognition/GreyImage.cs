/*
 * Holds a grey picture as one byte per pixel in row-major order, and can convert it to and from
 * 32-bit BGRA buffers. Rotate, CropBottom, ScaleToFit, Stretch and Threshold each build and return
 * a new GreyImage, so chains of them never touch the source array; only the indexer setter writes
 * in place. ToPng encodes the pixels as an 8-bit greyscale PNG, using Chunk and Crc32 to frame
 * each chunk.
 */
using System.Buffers.Binary;
using System.IO.Compression;

namespace CustomerPortal.Services.Recognition;

/// <summary>A grey picture with one byte per pixel, top row first.</summary>
public sealed class GreyImage
{
    public GreyImage(int width, int height, byte[]? pixels = null)
    {
        if (width < 1 || height < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(width), "A picture needs at least one pixel.");
        }
        Width = width;
        Height = height;
        // With no pixels given, the picture starts all white (255); a given array is kept as is
        // and must hold exactly width times height bytes.
        Pixels = pixels ?? [.. Enumerable.Repeat((byte)255, width * height)];
        if (Pixels.Length != width * height)
        {
            throw new ArgumentException("The pixels do not match the size.", nameof(pixels));
        }
    }

    public int Width { get; }
    public int Height { get; }
    public byte[] Pixels { get; }
    /// <summary>
    /// x is the column and y the row; the index is y * Width + x, so an x beyond Width silently
    /// reads into the next row rather than failing.
    /// </summary>
    public byte this[int x, int y] { get => Pixels[y * Width + x]; set => Pixels[y * Width + x] = value; }

    public static GreyImage FromBgra(int width, int height, byte[] bgra)
    {
        var grey = new byte[width * height];
        for (var pixel = 0; pixel < grey.Length; pixel++)
        {
            var i = pixel * 4;
            // Bytes come as blue, green, red, alpha, and the weights 29 + 150 + 77 add up to 256,
            // so shifting right by 8 keeps the result in 0..255; white (255, 255, 255) gives 255 *
            // 256 >> 8 = 255. Alpha is ignored.
            grey[pixel] = (byte)((bgra[i] * 29 + bgra[i + 1] * 150 + bgra[i + 2] * 77) >> 8);
        }
        return new GreyImage(width, height, grey);
    }

    public byte[] ToBgra()
    {
        var bgra = new byte[Pixels.Length * 4];
        for (var pixel = 0; pixel < Pixels.Length; pixel++)
        {
            var i = pixel * 4;
            // Each grey value is copied into blue, green and red, and alpha is set to 255 so the
            // result is fully opaque.
            bgra[i] = bgra[i + 1] = bgra[i + 2] = Pixels[pixel];
            bgra[i + 3] = 255;
        }
        return bgra;
    }

    /// <summary>Turn the picture by a quarter-turn multiple. Clockwise.</summary>
    public GreyImage Rotate(int degrees)
    {
        // Brings any angle into 0..359, including negatives: -90 gives ((-90 % 360) + 360) % 360 =
        // 270.
        degrees = ((degrees % 360) + 360) % 360;
        if (degrees == 0)
        {
            return new GreyImage(Width, Height, [.. Pixels]);
        }
        // A quarter turn either way swaps width and height; a half turn keeps them.
        var turned = degrees == 180 ? new GreyImage(Width, Height) : new GreyImage(Height, Width);
        for (var y = 0; y < Height; y++)
        {
            for (var x = 0; x < Width; x++)
            {
                var value = Pixels[y * Width + x];
                switch (degrees)
                {
                    case 90:
                        // Clockwise, source (x, y) lands at column Height - 1 - y and row x, so
                        // the top-left pixel ends up at the top right of the new picture.
                        turned[Height - 1 - y, x] = value;
                        break;
                    case 180:
                        turned[Width - 1 - x, Height - 1 - y] = value;
                        break;
                    case 270:
                        turned[y, Width - 1 - x] = value;
                        break;
                    default:
                        // Reached for any angle that is not a multiple of 90 after normalising,
                        // such as 45.
                        throw new ArgumentOutOfRangeException(nameof(degrees), "Only quarter turns.");
                }
            }
        }
        return turned;
    }

    public GreyImage CropBottom(double part)
    {
        // part is the fraction of rows kept from the bottom, clamped to at least one row and at
        // most all of them; Height 100 with part 0.3 keeps the last 30 rows, starting at row 70.
        var height = Math.Clamp((int)Math.Round(Height * part), 1, Height);
        var rows = new byte[Width * height];
        Array.Copy(Pixels, (Height - height) * Width, rows, 0, rows.Length);
        return new GreyImage(Width, height, rows);
    }

    /// <summary>Scale by the given factor, at most to the given size on the longer side. Shrinking averages, enlarging interpolates.</summary>
    public GreyImage ScaleToFit(double grow, int maxDimension)
    {
        // The smaller of the requested factor and the one that fits the longer side wins: 2000 by
        // 1000 with grow 2 and maxDimension 1600 gives ratio 0.8, so 1600 by 800.
        var ratio = Math.Min(grow, maxDimension / (double)Math.Max(Width, Height));
        var targetWidth = Math.Max(1, (int)Math.Floor(Width * ratio));
        var targetHeight = Math.Max(1, (int)Math.Floor(Height * ratio));
        // Unchanged size still returns a copy, so the caller never shares the pixel array.
        if (targetWidth == Width && targetHeight == Height)
        {
            return new GreyImage(Width, Height, [.. Pixels]);
        }
        var smaller = new GreyImage(targetWidth, targetHeight);
        var xStep = Width / (double)targetWidth;
        var yStep = Height / (double)targetHeight;
        for (var y = 0; y < targetHeight; y++)
        {
            for (var x = 0; x < targetWidth; x++)
            {
                // Averaging is used if either axis shrinks; each box then covers at least one
                // source pixel per axis, even on an axis that grows.
                if (xStep > 1 || yStep > 1)
                {
                    var xStart = (int)(x * xStep);
                    var xEnd = Math.Min(Width, Math.Max(xStart + 1, (int)((x + 1) * xStep)));
                    var yStart = (int)(y * yStep);
                    var yEnd = Math.Min(Height, Math.Max(yStart + 1, (int)((y + 1) * yStep)));
                    long sum = 0;
                    for (var sy = yStart; sy < yEnd; sy++)
                    {
                        for (var sx = xStart; sx < xEnd; sx++)
                        {
                            sum += Pixels[sy * Width + sx];
                        }
                    }
                    smaller[x, y] = (byte)(sum / ((xEnd - xStart) * (yEnd - yStart)));
                }
                else
                {
                    // Maps the centre of the target pixel back onto source pixel centres; at the
                    // left and top edges the position is clamped to 0.
                    var fx = Math.Max(0, (x + 0.5) * xStep - 0.5);
                    var fy = Math.Max(0, (y + 0.5) * yStep - 0.5);
                    var x0 = Math.Min((int)fx, Width - 1);
                    var y0 = Math.Min((int)fy, Height - 1);
                    // At the right and bottom edges both neighbours are the same pixel, so
                    // interpolation there just repeats the edge value.
                    var x1 = Math.Min(x0 + 1, Width - 1);
                    var y1 = Math.Min(y0 + 1, Height - 1);
                    var ax = fx - x0;
                    var ay = fy - y0;
                    var top = this[x0, y0] * (1 - ax) + this[x1, y0] * ax;
                    var bottom = this[x0, y1] * (1 - ax) + this[x1, y1] * ax;
                    smaller[x, y] = (byte)Math.Clamp(Math.Round(top * (1 - ay) + bottom * ay), 0, 255);
                }
            }
        }
        return smaller;
    }

    /// <summary>Stretch light and dark so the text stands out. Ignores the darkest and lightest one percent.</summary>
    public GreyImage Stretch()
    {
        var histogram = new int[256];
        foreach (var value in Pixels)
        {
            histogram[value]++;
        }
        var total = Pixels.Length;
        var low = 0;
        int high;
        var count = 0;
        // Moves low up until the running count reaches one percent of all pixels (integer
        // division); below 100 pixels that share is 0, so low stays 0, high stays 255 and nothing
        // changes.
        while (low < 255 && (count += histogram[low]) < total / 100)
        {
            low++;
        }
        count = 0;
        for (high = 255; high > 0 && (count += histogram[high]) < total / 100; high--)
        {
        }
        // Keeps at least 1 so a picture with one grey level does not divide by zero; with low 40
        // and high 200, value 120 becomes 80 * 255 / 160 = 127.
        var range = Math.Max(1, high - low);
        return new GreyImage(Width, Height,
            [.. Pixels.Select(v => (byte)Math.Clamp((v - low) * 255 / range, 0, 255))]);
    }

    /// <summary>Light or dark for every pixel, choosing the cut so the division is as clean as it can be.</summary>
    public GreyImage Threshold()
    {
        // The cut maximises the between-class variance, below * above * (mean difference) squared;
        // the difference is squared, so which mean is subtracted from which does not matter.
        var histogram = new long[256];
        foreach (var value in Pixels)
        {
            histogram[value]++;
        }
        var total = Pixels.LongLength;
        var sum = 0L;
        for (var level = 0; level < 256; level++)
        {
            sum += level * histogram[level];
        }
        long below = 0, belowSum = 0;
        var best = -1.0;
        var threshold = 128;
        for (var level = 0; level < 256; level++)
        {
            below += histogram[level];
            // Levels before the first used one are skipped, and the loop stops once every pixel is
            // at or below the level.
            if (below == 0)
            {
                continue;
            }
            var above = total - below;
            if (above == 0)
            {
                break;
            }
            belowSum += level * histogram[level];
            var aboveMean = (double)belowSum / below;
            var belowMean = (double)(sum - belowSum) / above;
            var distance = (double)below * above * (aboveMean - belowMean) * (aboveMean - belowMean);
            // Strict comparison keeps the lowest level on ties; if the picture has only one grey
            // level, best is never set and the cut stays at 128.
            if (distance > best)
            {
                best = distance;
                threshold = level;
            }
        }
        // Pixels equal to the cut become black; only those above it become white.
        return new GreyImage(Width, Height,
            [.. Pixels.Select(v => (byte)(v > threshold ? 255 : 0))]);
    }

    /// <summary>A PNG of this picture.</summary>
    public byte[] ToPng()
    {
        using var output = new MemoryStream();
        // The fixed eight-byte PNG signature, required before any chunk.
        output.Write([137, 80, 78, 71, 13, 10, 26, 10]);
        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, Width);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), Height);
        // Bit depth 8 and colour type 0 mean one grey byte per pixel; the last three header bytes
        // stay 0 for deflate compression, standard filtering and no interlacing.
        header[8] = 8;
        header[9] = 0;
        Chunk(output, "IHDR", header);
        using (var compressed = new MemoryStream())
        {
            // leaveOpen keeps the buffer usable after the zlib stream is disposed; disposing
            // flushes the last compressed data, so IDAT is read only after this block.
            using (var zlib = new ZLibStream(compressed, CompressionLevel.Fastest, true))
            {
                for (var row = 0; row < Height; row++)
                {
                    // Every row starts with filter type 0, meaning the bytes are stored
                    // unfiltered.
                    zlib.WriteByte(0);
                    zlib.Write(Pixels, row * Width, Width);
                }
            }
            Chunk(output, "IDAT", compressed.ToArray());
        }
        Chunk(output, "IEND", []);
        return output.ToArray();
    }

    /// <summary>
    /// Standard CRC-32 lookup table built from the reflected polynomial 0xEDB88320, one entry per
    /// byte value.
    /// </summary>
    private static readonly uint[] CrcTable = [.. Enumerable.Range(0, 256).Select(n =>
    {
        var c = (uint)n;
        for (var k = 0; k < 8; k++)
        {
            c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
        }
        return c;
    })];

    private static void Chunk(Stream output, string type, byte[] data)
    {
        // A chunk is a big-endian length of the data alone, the four-letter type, the data, then a
        // CRC over the type and data together.
        Span<byte> length = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(length, data.Length);
        output.Write(length);
        var name = System.Text.Encoding.ASCII.GetBytes(type);
        output.Write(name);
        output.Write(data);
        var crc = Crc32(name.Concat(data));
        Span<byte> sum = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(sum, crc);
        output.Write(sum);
    }

    private static uint Crc32(IEnumerable<byte> bytes)
    {
        // Starting at all ones and inverting at the end gives the usual CRC-32 that PNG readers
        // check.
        var crc = 0xFFFFFFFFu;
        foreach (var b in bytes)
        {
            crc = CrcTable[(int)((crc ^ b) & 0xFF)] ^ (crc >> 8);
        }
        return ~crc;
    }
}
