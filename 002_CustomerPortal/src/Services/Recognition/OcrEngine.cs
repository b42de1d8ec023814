namespace CustomerPortal.Services.Recognition;

/// <summary>
/// The portal's reading of a scan. Image bytes and PDF bytes both end up as OCR text.
/// </summary>
public interface IOcrEngine
{
    OcrEngineStatus Status();
    Task<string> ReadImageAsync(byte[] image, CancellationToken ct);
    Task<IReadOnlyList<string>> ReadPdfPagesAsync(byte[] pdf, IReadOnlyList<int> pageIndexes, CancellationToken ct);

    /// <summary>
    /// Readings of the machine-readable zone, every reading taken, for the caller to reconcile. None by default.
    /// </summary>
    Task<IReadOnlyList<MrzZoneReading>> ReadMrzZoneAsync(byte[] content, bool pdf, CancellationToken ct) => Task.FromResult<IReadOnlyList<MrzZoneReading>>([]);

    /// <summary>
    /// OCR text together with the word boxes of the page. By default only the text is given, without boxes.
    /// </summary>
    async Task<OcrPage> ReadImageWithWordsAsync(byte[] image, CancellationToken ct)
        => new(await ReadImageAsync(image, ct), null);

    /// <summary>
    /// The default gives one page per text the engine returns, each without word boxes.
    /// </summary>
    async Task<IReadOnlyList<OcrPage>> ReadPdfPagesWithWordsAsync(byte[] pdf, IReadOnlyList<int> pageIndexes, CancellationToken ct)
        => (await ReadPdfPagesAsync(pdf, pageIndexes, ct)).Select(t => new OcrPage(t, null)).ToList();

    /// <summary>One page of the content rendered as a picture. Null when the content cannot be turned into a picture.</summary>
    Task<RenderedPicture?> RenderAsync(byte[] content, bool pdf, int pageIndex, PictureEdit? edit, bool png = false, int maxSide = 2000, CancellationToken ct = default) => Task.FromResult<RenderedPicture?>(null);

    /// <summary>
    /// Readings of a rectangle of a page, each with the engine that made it. None by default.
    /// </summary>
    Task<IReadOnlyList<RegionReading>> ReadRegionAsync(byte[] content, bool pdf, int pageIndex, PictureEdit region, CancellationToken ct) => Task.FromResult<IReadOnlyList<RegionReading>>([]);

    /// <summary>
    /// Readings of a rectangle of a page starting at <paramref name="minScale"/>. By default the scale is ignored.
    /// </summary>
    Task<IReadOnlyList<RegionReading>> ReadRegionAsync(byte[] content, bool pdf, int pageIndex, PictureEdit region, double minScale, CancellationToken ct) => ReadRegionAsync(content, pdf, pageIndex, region, ct);
}

/// <summary>One zone reading, with the engine that made it and the rotation of the page it was read at.</summary>
public sealed record MrzZoneReading(string Text, string Engine, int Rotation = 0);

public sealed record OcrEngineStatus(bool Available, string Engine, string? Language, IReadOnlyList<string> InstalledLanguages, bool DutchInstalled, string? ZoneReading = null);

/// <summary>
/// A page of scanned text with the boxes of the words within it, where the engine provides them.
/// </summary>
public sealed record OcrPage(string Text, PageBoxes? Boxes);

/// <summary>A rendered picture of a page: its bytes, content type and size.</summary>
public sealed record RenderedPicture(byte[] Bytes, string ContentType, int Width, int Height);

/// <summary>Text read from a rectangle of a page by one engine (see <see cref="IOcrEngine.ReadRegionAsync(byte[], bool, int, PictureEdit, CancellationToken)"/>).</summary>
public sealed record RegionReading(string Engine, string Text);

/// <summary>
/// Thrown when a document is to be read while no OCR is available.
/// </summary>
public class OcrUnavailableException(string message) : Exception(message);

/// <summary>
/// The engine registered when no OCR is available on this box. It reports unavailable with the reason, and any attempt to read
/// a document throws <see cref="OcrUnavailableException"/> with that reason.
/// </summary>
public sealed class UnavailableOcrEngine : IOcrEngine
{
    /// <summary>
    /// Status reports this reason in place of an engine name, and every read throws it, so the two
    /// messages always match.
    /// </summary>
    public const string Reason =
        "Not available: the portal runs without Windows OCR on this computer.";

    /// <summary>
    /// Status never throws, so callers can check availability before reading and avoid the
    /// exception.
    /// </summary>
    public OcrEngineStatus Status() => new(false, Reason, null, [], false);

    /// <summary>
    /// The exception is thrown synchronously rather than returned as a faulted task, so it surfaces
    /// at the call itself.
    /// </summary>
    public Task<string> ReadImageAsync(byte[] image, CancellationToken ct) => throw new OcrUnavailableException(Reason);

    public Task<IReadOnlyList<string>> ReadPdfPagesAsync(byte[] pdf, IReadOnlyList<int> pageIndexes, CancellationToken ct) => throw new OcrUnavailableException(Reason);
}

/// <summary>
/// The script that installs the Dutch OCR language, embedded in the portal, and the one-line command that does the same.
/// </summary>
public static class OcrLanguageScript
{
    public const string FileName = "Install-OcrLanguage.ps1";
    /// <summary>
    /// The version suffix is part of the capability name; the one-line command matches by pattern
    /// instead, so it does not depend on it.
    /// </summary>
    public const string CapabilityName = "Language.OCR~~~nl-NL~0.0.1.0";
    public const string OneLineCommand = "Get-WindowsCapability -Online | Where-Object { $_.Name -Like 'Language.OCR*nl-NL*' } | Add-WindowsCapability -Online; Restart-Service CustomerPortal";

    /// <summary>
    /// The script as it is embedded, with CRLF line endings and a byte-order mark. The mark is what keeps the Dutch readable
    /// once Windows PowerShell reads the file - a BOM-less UTF-8 script in a Dutch locale is decoded with the ANSI code page.
    /// </summary>
    public static byte[] Content()
    {
        // The resource name must match the embedded file's logical name; when it is absent the
        // stream is null and the next line throws.
        using var file = typeof(OcrLanguageScript).Assembly.GetManifestResourceStream("CustomerPortal.Install-OcrLanguage.ps1")!;
        using var reader = new StreamReader(file);
        // Any mark already in the resource is stripped first so the result carries exactly one,
        // and line endings are normalised whatever the source file uses.
        var text = reader.ReadToEnd().TrimStart('\uFEFF').ReplaceLineEndings("\r\n");
        // GetPreamble on Encoding.UTF8 gives the three bytes EF BB BF, so a 100-byte body yields
        // 103 bytes.
        var bom = System.Text.Encoding.UTF8.GetPreamble();
        var body = System.Text.Encoding.UTF8.GetBytes(text);
        var bytes = new byte[bom.Length + body.Length];
        bom.CopyTo(bytes, 0);
        body.CopyTo(bytes, bom.Length);
        return bytes;
    }
}
