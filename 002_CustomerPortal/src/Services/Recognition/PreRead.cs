namespace CustomerPortal.Services.Recognition;

/// <summary>What one picture, as the holder cut it, has been read to be, so the picture is read once and
/// not again.</summary>
/// <remarks>
/// <paramref name="Stamp"/> tells which reading rules the picture was read under.
/// </remarks>
public sealed record PreRead(ExtractedText Extracted, string Stamp)
{
    /// <summary>Whether a read can be carried across: something was read, it is not garbled and holds at
    /// least ten letters, and a file that is shown as pages has its boxes.</summary>
    public static bool IsComplete(string fileName, ExtractedText extracted)
    {
        // Fewer than ten letters counts as nothing read, so the picture is read again rather than
        // reusing a near-empty result.
        if (extracted.OcrUnavailable || extracted.Garbled || TextExtractor.Letters(extracted.Text) < 10)
            return false;

        // Page-shown files also need layout boxes, since text alone cannot be shown over the
        // pages.
        if (OfficeReading.ShowsPages(fileName))
            return extracted.Boxes is { Count: > 0 };
        return true;
    }
}
