using CustomerPortal.Services.Wwft;

namespace CustomerPortal.Services.Recognition;

/// <summary>
/// Reads the bottom strip of a page in every arrangement: each rotation, two heights, grey and black-and-white, with every reader.
/// It works one rotation at a time and stops after the first rotation at which a reading passes the check digits.
/// </summary>
public static class MrzZonePipeline
{
    /// <summary>
    /// The orientations read, in order: upright, the two quarter-turns, and upside down last.
    /// </summary>
    public static readonly int[] Rotations = [ 0, 90, 270, 180 ];

    /// <summary>
    /// The band fractions read at, in order. Both heights are read at every rotation.
    /// </summary>
    public static readonly double[] Parts = [ 0.40, 0.60 ];

    public static async Task<List<MrzZoneReading>> ReadAsync(GreyImage upright, IReadOnlyList<ZoneReader> readers,
        int maxDimension, int currentYear, CancellationToken ct)
    {
        var readings = new List<MrzZoneReading>();
        foreach (int rotation in Rotations)
        {
            var turned = upright.Rotate(rotation);
            foreach (double part in Parts)
            {
                // The strip is cropped before scaling, so the size limit applies to the strip
                // alone; the grey and thresholded variants both come from this one stretched
                // strip.
                var strip = turned.CropBottom(part).ScaleToFit(2, maxDimension).Stretch();
                // Each strip is read as it is and once more after thresholding.
                foreach (var (variant, picture) in new[] { ("grey", strip), ("black-and-white", strip.Threshold()) })
                    foreach (var reader in readers)
                    {
                        ct.ThrowIfCancellationRequested();
                        string text;
                        try { text = await reader.ReadAsync(picture, ct); }
                        catch (Exception ex) when (ex is not OperationCanceledException) { text = ""; }
                        readings.Add(new(text, $"{reader.Name}, bottom {part * 100:0}%, {variant}", rotation));
                    }
            }
            // The check runs only after both heights at this rotation are read, so the readings
            // returned include the failed earlier rotations as well as every reading at the
            // passing one.
            if (readings.Any(r => MrzReader.Read(r.Text, currentYear)?.ChecksValid == true))
                return readings;
        }
        // When no rotation passes, every reading from all four rotations is returned, 4 rotations
        // × 2 heights × 2 variants × the number of readers.
        return readings;
    }
}
