using System.Text.Json.Serialization;

namespace CustomerPortal.Services.Recognition;

/// <summary>
/// The machine-readable content of an uploaded file: its text, how it was read, the page count,
/// and the per-page details, layout and word boxes where the reading produced them.
/// </summary>
public record ExtractedText(string Text, string Method, int Pages, bool OcrUnavailable,
    IReadOnlyList<PageText>? PageDetails = null, bool Garbled = false,
    IReadOnlyList<LayoutLine>? Layout = null, IReadOnlyList<PageBoxes>? Boxes = null)
{
    /// <summary>
    /// Callers can iterate pages without a null check; the property is kept out of the JSON so only
    /// PageDetails is stored.
    /// </summary>
    [JsonIgnore] public IReadOnlyList<PageText> PageList => PageDetails ?? Array.Empty<PageText>();

    /// <summary>The engines the read was asked to run, when the file was read by an engine.</summary>
    [JsonIgnore] public string? Engine => Boxes?.Where(b => b.Engine is not null).Select(b => b.Turn == 0 ? b.Engine! : $"{b.Engine}, {b.Turn}°")
        .Distinct().ToList() is { Count: > 0 } engines ? string.Join("; ", engines) : null;

    /// <summary>The cells of the text with their positions: the carried layout, or one row per line in read order.</summary>
    [JsonIgnore] public IReadOnlyList<LayoutLine> Lines => Layout ?? TextLayout.FromText(Text, 0);
}

/// <summary>
/// One page of an uploaded file as it was read. It holds the number of text characters the page
/// carried, the words OCR read from the rendered page with their length, and whether the page
/// came out garbled.
/// </summary>
public record PageText(int Number, int TextChars, string? Ocr, int OcrChars, bool Garbled = false);
