using System;

namespace CustomerPortal.Services.Recognition;

/// <summary>An image once it is decoded — 4 bytes a pixel, blue, green, red, opacity.</summary>
public sealed class BgraImage
{
    /// <summary>
    /// Width and height must each be at least 1. A supplied pixel array must hold exactly width ×
    /// height × 4 bytes, so 3×2 needs 24. It is kept, not copied.
    /// </summary>
    public BgraImage(int width, int height, byte[]? pixels = null)
    {
        if (width < 1 || height < 1)
            throw new ArgumentOutOfRangeException(nameof(width), "A picture has at least one pixel.");
        Width = width;
        Height = height;
        Pixels = pixels ?? new byte[width * height * 4];
        if (Pixels.Length != width * height * 4)
            throw new ArgumentException("Four bytes per pixel.", nameof(pixels));
    }

    public int Width { get; }
    public int Height { get; }
    public byte[] Pixels { get; }
    /// <summary>Turns the picture a quarter or a half turn.</summary>
    public BgraImage Rotate(int degrees)
    {
        // After normalising only 0, 90, 180 or 270 reach the switch. Any value other than 90 or
        // 180 takes the left-turn branch.
        degrees = PictureEdit.NormaliseTurn(degrees);
        // A zero turn still returns a copy, so the caller may change the result without touching
        // this picture.
        if (degrees == 0) return new BgraImage(Width, Height, (byte[])Pixels.Clone());

        // Quarter turns swap the sides: a 4×3 picture becomes 3×4.
        BgraImage result = degrees == 180 ? new BgraImage(Width, Height) : new BgraImage(Height, Width);
        for (int y = 0; y < Height; y++)
        {
            for (int x = 0; x < Width; x++)
            {
                // Where the pixel at (x,y) sits once the picture has turned.
                var (newX, newY) = degrees switch
                {
                    90  => (Height - 1 - y, x),                       // a quarter turn to the right
                    180 => (Width - 1 - x, Height - 1 - y),           // upside down
                    _   => (y, Width - 1 - x),                        // a quarter turn to the left
                };
                // Each pixel moves as one 4-byte block. The channel order is kept and only the
                // position changes.
                System.Buffer.BlockCopy(Pixels, (y * Width + x) * 4, result.Pixels, (newY * result.Width + newX) * 4, 4);
            }
        }
        return result;
    }

    /// <summary>The part of the picture that sits at (x, y), <paramref name="w"/> wide and <paramref name="h"/> tall,
    /// all as fractions of the picture.</summary>
    public BgraImage Crop(double x, double y, double w, double h)
    {
        // Fractions are clamped so the cut always keeps at least one pixel in each direction, even
        // for zero, negative or out-of-range input. For example, x = 0.25 and w = 0.5 on a width
        // of 100 gives columns 25 to 75.
        int left = Math.Clamp((int)Math.Floor(x * Width), 0, Width - 1);
        int top = Math.Clamp((int)Math.Floor(y * Height), 0, Height - 1);
        int right = Math.Clamp((int)Math.Ceiling((x + w) * Width), left + 1, Width);
        int bottom = Math.Clamp((int)Math.Ceiling((y + h) * Height), top + 1, Height);
        var result = new BgraImage(right - left, bottom - top);
        for (int row = 0; row < result.Height; row++)
            System.Buffer.BlockCopy(Pixels, ((top + row) * Width + left) * 4, result.Pixels, row * result.Width * 4, result.Width * 4);
        return result;
    }

    /// <summary>Turns the picture by any number of degrees, clockwise, onto a picture large enough to hold
    /// it. The corners that come out of the turn are filled white.</summary>
    public BgraImage RotateFree(double degrees)
    {
        if (!double.IsFinite(degrees) || Math.Abs(degrees) < 0.05)
            return new BgraImage(Width, Height, (byte[])Pixels.Clone());

        var (newWidth, newHeight) = PictureEdit.RotatedSize(Width, Height, degrees);
        // The small subtraction stops rounding noise from adding a whole extra row or column, so
        // 100.0000001 becomes 100, not 101.
        var result = new BgraImage(Math.Max(1, (int)Math.Ceiling(newWidth - 1e-6)), Math.Max(1, (int)Math.Ceiling(newHeight - 1e-6)));

        double radians = degrees * Math.PI / 180.0;
        double cos = Math.Cos(radians), sin = Math.Sin(radians);
        double sourceCentreX = Width / 2.0, sourceCentreY = Height / 2.0;
        double resultCentreX = result.Width / 2.0, resultCentreY = result.Height / 2.0;

        for (int y = 0; y < result.Height; y++)
        {
            for (int x = 0; x < result.Width; x++)
            {
                // Where this pixel of the result sits in the source. The picture turns clockwise, so the
                // source must turn the other way to fill it; a pixel not covered by the source is white.
                double dx = x + 0.5 - resultCentreX, dy = y + 0.5 - resultCentreY;
                // The centred offset is turned back by the angle and moved into source pixel
                // coordinates. The 0.5 terms sample at pixel centres.
                double sourceX = dx * cos + dy * sin + sourceCentreX - 0.5;
                double sourceY = -dx * sin + dy * cos + sourceCentreY - 0.5;
                int o = (y * result.Width + x) * 4;
                // Anything more than half a pixel outside the source is off the picture and is
                // painted opaque white.
                if (sourceX < -0.5 || sourceY < -0.5 || sourceX > Width - 0.5 || sourceY > Height - 0.5)
                {
                    result.Pixels[o] = result.Pixels[o + 1] = result.Pixels[o + 2] = result.Pixels[o + 3] = 255;
                    continue;
                }
                // Bilinear blend of the four neighbours. Clamping repeats the edge pixel for the
                // half-pixel border that is still accepted.
                int x0 = (int)Math.Floor(sourceX), y0 = (int)Math.Floor(sourceY);
                double fx = sourceX - x0, fy = sourceY - y0;
                int x0c = Math.Clamp(x0, 0, Width - 1), x1c = Math.Clamp(x0 + 1, 0, Width - 1);
                int y0c = Math.Clamp(y0, 0, Height - 1), y1c = Math.Clamp(y0 + 1, 0, Height - 1);
                for (int channel = 0; channel < 4; channel++)
                {
                    double top = Pixels[(y0c * Width + x0c) * 4 + channel] * (1 - fx) + Pixels[(y0c * Width + x1c) * 4 + channel] * fx;
                    double bottom = Pixels[(y1c * Width + x0c) * 4 + channel] * (1 - fx) + Pixels[(y1c * Width + x1c) * 4 + channel] * fx;
                    result.Pixels[o + channel] = (byte)Math.Clamp(Math.Round(top * (1 - fy) + bottom * fy), 0, 255);
                }
            }
        }
        return result;
    }

    /// <summary>Turns and straightens the picture, then cuts it.</summary>
    public BgraImage Apply(PictureEdit edit)
    {
        // The order matters: quarter turn, then straighten, then cut. The cut fractions apply to
        // the picture as it looks after both turns.
        var result = Rotate(edit.Turn);
        if (edit.IsStraightened) result = result.RotateFree(edit.Angle);
        return edit.IsCut ? result.Crop(edit.X, edit.Y, edit.W, edit.H) : result;
    }

    /// <summary>The same picture, ready for the layout reading.</summary>
    public GreyImage ToGrey() => GreyImage.FromBgra(Width, Height, Pixels);

    /// <summary>The picture no wider and no taller than <paramref name="maxSide"/>, each pixel the average of
    /// the ones it covers and fully opaque. A picture that is small enough already comes back as it is.</summary>
    public BgraImage ScaleDown(int maxSide)
    {
        // A picture already within maxSide comes back as the same instance, not a copy.
        double scale = (double)maxSide / Math.Max(Width, Height);
        if (scale >= 1) return this;

        // Each side is at least 1. A 4000×1000 picture with maxSide 1000 becomes 1000×250.
        int w = Math.Max(1, (int)Math.Floor(Width * scale)), h = Math.Max(1, (int)Math.Floor(Height * scale));
        var result = new BgraImage(w, h);
        double xStep = (double)Width / w, yStep = (double)Height / h;
        for (int y = 0; y < h; y++)
        {
            // Every output pixel covers at least one source row and column, and never runs past
            // the edge.
            int y0 = (int)(y * yStep), y1 = Math.Min(Height, Math.Max(y0 + 1, (int)((y + 1) * yStep)));
            for (int x = 0; x < w; x++)
            {
                int x0 = (int)(x * xStep), x1 = Math.Min(Width, Math.Max(x0 + 1, (int)((x + 1) * xStep)));
                long b = 0, g = 0, r = 0;
                for (int sy = y0; sy < y1; sy++)
                    for (int sx = x0; sx < x1; sx++)
                    {
                        int s = (sy * Width + sx) * 4;
                        b += Pixels[s]; g += Pixels[s + 1]; r += Pixels[s + 2];
                    }
                int n = (x1 - x0) * (y1 - y0), p = (y * w + x) * 4;
                // Only colour is averaged. The opacity of the result is always 255, whatever the
                // source held.
                result.Pixels[p] = (byte)(b / n); result.Pixels[p + 1] = (byte)(g / n); result.Pixels[p + 2] = (byte)(r / n);
                result.Pixels[p + 3] = 255;
            }
        }
        return result;
    }
}
