/*
 * Reads text from uploaded pictures and PDF pages with Windows OCR, and lets the other zone
 * engines read the same pictures. Every reading method first gets an engine from Create, which
 * prefers Dutch and otherwise takes any installed language, and throws OcrUnavailableException
 * when none can be made. DecodeAsync is the shared path that turns image bytes or one PDF page
 * into an opaque BGRA picture. That picture then goes to the MRZ pipeline, to a per-engine region
 * reading, or to re-encoding for display. Whole pages go through RecognizeBestAsync to pick a
 * turn, then through WithPrimaryAsync, which may replace the text with a zone engine's reading.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Data.Pdf;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage.Streams;

namespace CustomerPortal.Services.Recognition;

/// <summary>
/// The only instance state is the list of zone engines. A Windows OCR engine is created anew by
/// each call, so no recognizer state is shared between calls.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows10.0.19041.0")]
public sealed class WindowsOcrEngine : IOcrEngine
{
    // scale at which PDF pages are rendered
    private const double RenderScale = 3.125;

    /// <summary>
    /// The other engines that read the machine-readable zone alongside Windows OCR.
    /// </summary>
    private readonly List<IMrzLineEngine> zoneEngines;

    public OcrEngineStatus Status()
    {
        // Any exception raised while querying languages or creating the engine is reported as a
        // not-ready status instead of being thrown.
        try
        {
            var languages = OcrEngine.AvailableRecognizerLanguages.Select(l => l.LanguageTag).ToList();
            // A prefix test, so any tag beginning with "nl" counts as Dutch, in any casing.
            var dutch = languages.Any(t => t.StartsWith("nl", StringComparison.OrdinalIgnoreCase));
            var engine = Create();
            return engine is null
                ? new OcrEngineStatus(false, "Windows OCR: no OCR language is installed.", null, languages, dutch, null)
                : new OcrEngineStatus(true, "Windows OCR", engine.RecognizerLanguage.LanguageTag, languages, dutch, ZoneMethod);
        }
        catch (Exception ex)
        {
            return new OcrEngineStatus(false, $"Windows OCR could not start: {ex.Message}", null, Array.Empty<string>(), false, null);
        }
    }

    /// <summary>
    /// The engines are copied into a list once, so their order is fixed and the incoming sequence
    /// is enumerated only here.
    /// </summary>
    public WindowsOcrEngine(IEnumerable<IMrzLineEngine> zoneEngines) =>
        this.zoneEngines = zoneEngines.ToList();

    private string ZoneMethod
    {
        get
        {
            var names = EngineOrder.Names(zoneEngines);
            // This is a fixed description shown in Status, not built from the pipeline, so it must
            // be edited by hand when the pipeline changes.
            return "Machine readable zone cut out (bottom 40% and 60%), turned 0/90/180/270 degrees, "
                + $"enlarged within the OCR size limit and read in grey and black-and-white by: "
                + $"{string.Join(", ", names)}; the reading whose ICAO check digits hold is used.";
        }
    }

    /// <summary>
    /// Reads the machine-readable zone of a document with Windows OCR and the other zone
    /// engines. The grey picture is kept within 4000 pixels on its longest side before it
    /// goes through the zone pipeline.
    /// </summary>
    public async Task<IReadOnlyList<MrzZoneReading>> ReadMrzZoneAsync(byte[] content, bool pdf, CancellationToken ct)
    {
        var engine = Create() ?? throw new OcrUnavailableException("No OCR language is installed in Windows.");
        // Page 0 is used, so only the first page of a PDF is searched for the zone. A page that
        // cannot be found gives an empty result.
        var decoded = await DecodeAsync(content, pdf, 0, ct);
        if (decoded is null)
        {
            return [];
        }
        var grey = decoded.ToGrey();
        // Only pictures whose longer side exceeds 4000 pixels are reduced; a 3000-pixel scan is
        // passed through unchanged.
        var crop = Math.Max(grey.Width, grey.Height) > 4000 ? grey.ScaleToFit(1, 4000) : grey;
        // Windows OCR gets the grey picture as a bitmap through the engine captured above. Each
        // other engine gets it encoded as PNG and runs on the thread pool; EngineOrder.Arrange
        // decides the order they run in.
        var readers = EngineOrder.Arrange(
            new ZoneReader("Windows OCR", async (picture, token) =>
            {
                using var bitmap = ToBitmap(picture);
                return Lines(await engine.RecognizeAsync(bitmap).AsTask(token));
            }),
            zoneEngines.Select(other => (other, new ZoneReader(other.Name,
                (picture, token) => Task.Run(() => other.Read(picture.ToPng(), token), token)))));
        // The Windows OCR size limit and the current UTC year are passed to the pipeline along
        // with the readers.
        return await MrzZonePipeline.ReadAsync(crop, readers, (int)OcrEngine.MaxImageDimension, DateTime.UtcNow.Year, ct);
    }

    private static async Task<BgraImage?> DecodeAsync(byte[] content, bool pdf, int pageIndex, CancellationToken ct)
    {
        using var stream = await ToStreamAsync(content);
        IRandomAccessStream source = stream;
        using InMemoryRandomAccessStream rendered = new();
        if (pdf)
        {
            var document = await PdfDocument.LoadFromStreamAsync(stream).AsTask(ct);
            // A page index outside the document gives null, which each caller turns into an empty
            // list, null or an exception.
            if (pageIndex < 0 || pageIndex >= (int)document.PageCount)
            {
                return null;
            }
            using var page = document.GetPage((uint)pageIndex);
            // Each side is the page size times RenderScale, at least 1 pixel. A 612 by 792 page
            // renders as 1912 by 2475, the fractions being dropped by the uint cast. The white
            // background keeps transparent PDF areas from turning dark.
            await page.RenderToStreamAsync(rendered, new PdfPageRenderOptions
            {
                DestinationWidth = (uint)Math.Max(1, page.Size.Width * RenderScale),
                DestinationHeight = (uint)Math.Max(1, page.Size.Height * RenderScale),
                BackgroundColor = Windows.UI.Color.FromArgb(255, 255, 255, 255),
            }).AsTask(ct);
            // The rendered stream is positioned at its end after writing and must be rewound
            // before the decoder reads it.
            rendered.Seek(0);
            source = rendered;
        }
        var decoder = await BitmapDecoder.CreateAsync(source).AsTask(ct);
        using var bitmap = await decoder.GetSoftwareBitmapAsync(
            BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore,
            new BitmapTransform(), pdf ? ExifOrientationMode.IgnoreExifOrientation : ExifOrientationMode.RespectExifOrientation,
            ColorManagementMode.DoNotColorManage).AsTask(ct);
        var pixels = new byte[bitmap.PixelWidth * bitmap.PixelHeight * 4];
        bitmap.CopyToBuffer(pixels.AsBuffer());
        // Every fourth byte is alpha in BGRA. Setting it to 255 makes every pixel fully opaque,
        // whatever the decoder left there.
        for (var i = 3; i < pixels.Length; i += 4)
        {
            pixels[i] = 255;
        }
        // The decoded picture is passed through ScaleDown(6000) before any caller sees it.
        return new BgraImage(bitmap.PixelWidth, bitmap.PixelHeight, pixels).ScaleDown(6000);
    }

    public async Task<RenderedPicture?> RenderAsync(byte[] content, bool pdf, int pageIndex, PictureEdit? edit, bool png, int maxSide, CancellationToken ct)
    {
        var decoded = await DecodeAsync(content, pdf, pageIndex, ct);
        if (decoded is null)
        {
            return null;
        }
        // The edit is applied before scaling, and maxSide is raised to at least 16, so a request
        // of 0 yields a 16-pixel limit.
        var picture = (edit is null ? decoded : decoded.Apply(edit)).ScaleDown(Math.Max(16, maxSide));
        // The returned width and height are those of the scaled picture, not of the source.
        return new RenderedPicture(await EncodeAsync(picture, png, ct), png ? "image/png" : "image/jpeg", picture.Width, picture.Height);
    }

    private static async Task<byte[]> EncodeAsync(BgraImage picture, bool png, CancellationToken ct)
    {
        using InMemoryRandomAccessStream stream = new();
        var encoder = await BitmapEncoder.CreateAsync(png ? BitmapEncoder.PngEncoderId : BitmapEncoder.JpegEncoderId, stream).AsTask(ct);
        // Alpha is ignored on encode and 96 dpi is written as metadata only.
        encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore, (uint)picture.Width, (uint)picture.Height, 96, 96, picture.Pixels);
        await encoder.FlushAsync().AsTask(ct);
        return await ReadAllAsync(stream, ct);
    }

    private static async Task<byte[]> ReadAllAsync(InMemoryRandomAccessStream stream, CancellationToken ct)
    {
        // The encoder leaves the stream positioned past its data, so it is rewound and then read
        // whole in a single read of Size bytes.
        stream.Seek(0);
        var buffer = await stream.ReadAsync(new Windows.Storage.Streams.Buffer((uint)stream.Size), (uint)stream.Size, InputStreamOptions.None).AsTask(ct);
        return buffer.ToArray();
    }

    public Task<IReadOnlyList<RegionReading>> ReadRegionAsync(byte[] content, bool pdf, int pageIndex, PictureEdit region, CancellationToken ct)
        => ReadRegionAsync(content, pdf, pageIndex, region, 1, ct);

    /// <summary>
    /// The same, enlarging the region at least by the given scale (between 1 and 4) before
    /// every engine reads it.
    /// </summary>
    public async Task<IReadOnlyList<RegionReading>> ReadRegionAsync(byte[] content, bool pdf, int pageIndex, PictureEdit region, double minScale, CancellationToken ct)
    {
        var engine = Create() ?? throw new OcrUnavailableException("No OCR language is installed in Windows.");
        var decoded = await DecodeAsync(content, pdf, pageIndex, ct);
        if (decoded is null)
        {
            return [];
        }
        var grey = decoded.Apply(region).ToGrey();
        // The region is enlarged so its height reaches about 160 pixels, but never by less than
        // minScale, and the result is clamped to between 1 and 4. A 40-pixel-high region gets
        // 160/40 = 4. A 320-pixel one gets 0.5, which is raised to 1. A NaN or infinite minScale
        // counts as 1.
        var scale = Math.Clamp(Math.Max(160.0 / Math.Max(1, grey.Height), double.IsFinite(minScale) ? minScale : 1), 1, 4);
        // The enlarged picture is still capped at the Windows OCR size limit, then stretched once
        // and shared by all readers.
        var picture = grey.ScaleToFit(scale, (int)OcrEngine.MaxImageDimension).Stretch();
        var readers = EngineOrder.Arrange(
            new ZoneReader("Windows OCR", async (p, token) =>
            {
                using var bitmap = ToBitmap(p);
                return Lines(await engine.RecognizeAsync(bitmap).AsTask(token));
            }),
            zoneEngines.Select(other => (other, new ZoneReader(other.Name,
                (p, token) => Task.Run(() => other.Read(p.ToPng(), token), token)))));
        var readings = new List<RegionReading>();
        // Engines run one after another in arranged order. Each one adds at most one reading, and
        // engines that return blank text are dropped.
        foreach (var reader in readers)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                var text = (await reader.ReadAsync(picture, ct)).Trim();
                if (text.Length > 0)
                {
                    // Line breaks become spaces so each reading is a single line.
                    readings.Add(new RegionReading(reader.Name, text.Replace('\n', ' ')));
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // an engine which could not run is simply left out
            }
        }
        return readings;
    }

    /// <summary>
    /// Windows OCR takes a BGRA bitmap; the grey picture is expanded into one.
    /// </summary>
    private static SoftwareBitmap ToBitmap(GreyImage image)
    {
        // Windows OCR expects BGRA, so each grey value is expanded into a full pixel before the
        // copy.
        var bitmap = new SoftwareBitmap(BitmapPixelFormat.Bgra8, image.Width, image.Height, BitmapAlphaMode.Premultiplied);
        bitmap.CopyFromBuffer(image.ToBgra().AsBuffer());
        return bitmap;
    }

    public async Task<string> ReadImageAsync(byte[] image, CancellationToken ct) => (await ReadImageWithWordsAsync(image, ct)).Text;

    public async Task<OcrPage> ReadImageWithWordsAsync(byte[] image, CancellationToken ct)
    {
        var engine = Create() ?? throw new OcrUnavailableException("No OCR language is installed in Windows.");
        var decoded = await DecodeAsync(image, false, 0, ct) ?? throw new UnreadableFileException("unreadable", "The picture could not be decoded.");
        var grey = decoded.ToGrey();
        // Pictures whose longer side is under 1600 pixels are doubled; 1200 by 900 becomes 2400 by
        // 1800, within the OCR limit. Larger ones keep scale 1.
        var scale = Math.Max(grey.Width, grey.Height) < 1600 ? 2.0 : 1.0;
        // A standalone picture is numbered page 1 in its word boxes.
        var (page, picture) = await RecognizeBestAsync(engine, grey.ScaleToFit(scale, (int)OcrEngine.MaxImageDimension), 1, ct);
        return await WithPrimaryAsync(page, picture, ct);
    }

    public async Task<IReadOnlyList<string>> ReadPdfPagesAsync(byte[] pdf, IReadOnlyList<int> pageIndexes, CancellationToken ct)
        => (await ReadPdfPagesWithWordsAsync(pdf, pageIndexes, ct)).Select(p => p.Text).ToList();

    public async Task<IReadOnlyList<OcrPage>> ReadPdfPagesWithWordsAsync(byte[] pdf, IReadOnlyList<int> pageIndexes, CancellationToken ct)
    {
        var engine = Create() ?? throw new OcrUnavailableException("No OCR language is installed in Windows.");
        using var stream = await ToStreamAsync(pdf);
        var document = await PdfDocument.LoadFromStreamAsync(stream).AsTask(ct);
        var pages = new List<OcrPage>();
        // Indexes outside the document are skipped without error. Duplicates are read again, and
        // results follow the order of the given indexes.
        foreach (var index in pageIndexes.Where(i => i >= 0 && i < (int)document.PageCount))
        {
            ct.ThrowIfCancellationRequested();
            using var page = document.GetPage((uint)index);
            // Unlike DecodeAsync, this path caps the render at the OCR size limit through Fit and
            // uses neither alpha forcing nor ScaleDown.
            var (width, height) = Fit(page.Size.Width * RenderScale, page.Size.Height * RenderScale, page.Size.Width, page.Size.Height);
            using InMemoryRandomAccessStream rendered = new();
            await page.RenderToStreamAsync(rendered, new PdfPageRenderOptions
            {
                DestinationWidth = width,
                DestinationHeight = height,
                BackgroundColor = Windows.UI.Color.FromArgb(255, 255, 255, 255),
            }).AsTask(ct);
            rendered.Seek(0);
            rendered.Seek(0);
            var decoder = await BitmapDecoder.CreateAsync(rendered).AsTask(ct);
            using var bitmap = await decoder.GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore).AsTask(ct);
            var bytes = new byte[bitmap.PixelWidth * bitmap.PixelHeight * 4];
            bitmap.CopyToBuffer(bytes.AsBuffer());
            // Page numbers in word boxes are one-based, so index 0 becomes page 1.
            var (chosen, winning) = await RecognizeBestAsync(engine, GreyImage.FromBgra(bitmap.PixelWidth, bitmap.PixelHeight, bytes), index + 1, ct);
            pages.Add(await WithPrimaryAsync(chosen, winning, ct));
        }
        return pages;
    }

    /// Reads the stretched grey picture at four turns and keeps the turn whose reading
    /// scores best, together with the picture at that turn.
    private static async Task<(OcrPage Page, GreyImage Picture)> RecognizeBestAsync(OcrEngine engine, GreyImage upright, int number, CancellationToken ct)
    {
        (OcrPage Page, GreyImage Picture)? best = null;
        var bestScore = -1;
        var stretched = upright.Stretch();
        // Upright is tried first, then quarter turns, then upside down. Because the score must be
        // strictly greater, an earlier turn wins ties.
        foreach (var turn in new[] { 0, 90, 270, 180 })
        {
            ct.ThrowIfCancellationRequested();
            var picture = stretched.Rotate(turn);
            using var bitmap = ToBitmap(picture);
            var result = await engine.RecognizeAsync(bitmap).AsTask(ct);
            // The boxes are measured on the turned picture, and the turn is stored with them so
            // their places can be related to it.
            var page = new OcrPage(Lines(result), Boxes(result, number, picture.Width, picture.Height) with { Turn = turn, Engine = "Windows OCR" });
            var score = MrzSelection.RotationScore(page.Text, DateTime.UtcNow.Year);
            if (score > bestScore)
            {
                best = (page, picture);
                bestScore = score;
            }
            // A clearly read document MRZ, or a well-read page that holds no MRZ, is good
            // enough; turning further only costs time.
            if (bestScore >= 15000
                || (bestScore >= 60
                    && bestScore < 10000
                    && !DocumentTypes.HasMrz(page.Text)))
            {
                break;
            }
        }
        return best!.Value;
    }

    /// <summary>
    /// Lets the first zone engine that should read the page read the upright picture too.
    /// Where its text is chosen and it also gives line places, those are used; otherwise
    /// the places Windows OCR found are kept.
    /// </summary>
    private async Task<OcrPage> WithPrimaryAsync(OcrPage page, GreyImage picture, CancellationToken ct)
    {
        // The first zone engine that EngineOrder.PrimaryReadsPage accepts for this text is used.
        // When there is none, the Windows reading stands as it is.
        var primary = zoneEngines.FirstOrDefault(e => EngineOrder.PrimaryReadsPage(e, page.Text));
        if (primary is null)
        {
            return page;
        }
        OcrLines? fullPage = null;
        string? numberedLines;
        try
        {
            var png = picture.ToPng();
            fullPage = await Task.Run(() => primary.ReadLines(png, ct), ct);
            // Line output is tried first. When it gives nothing, or gives no text, the engine's
            // plain Read supplies the text instead.
            numberedLines = fullPage?.Text ?? await Task.Run(() => primary.Read(png, ct), ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // If the engine fails for any reason other than cancellation, the Windows reading is
            // kept.
            return page;
        }
        var text = EngineOrder.ChoosePageText(numberedLines, page.Text, DateTime.UtcNow.Year);
        // When the choice falls on the Windows text, the page is returned untouched, boxes
        // included.
        if (text == page.Text)
        {
            return page;
        }
        var number = page.Boxes?.Number ?? 1;
        var turn = page.Boxes?.Turn ?? 0;
        // When the primary engine returns lines, its boxes replace the Windows ones, keeping the
        // page number and turn. Otherwise the Windows boxes are kept and relabelled, or stay null
        // if there were none.
        var boxes = fullPage?.Lines is { Count: > 0 }
            ? WordBoxes.FromLines(number, fullPage.Width, fullPage.Height, fullPage.Lines) with
            {
                Turn = turn,
                Engine = primary.Name,
            }
            : page.Boxes is null ? null
            : page.Boxes with
            {
                Engine = $"{primary.Name} (text), Windows OCR (places)",
            };
        return new OcrPage(text, boxes);
    }

    /// <summary>
    /// Keeps the rendered size within the OCR size limit, falling back to the page size
    /// where the rendered size is empty.
    /// </summary>
    private static (uint Width, uint Height) Fit(double width, double height, double fallbackWidth, double fallbackHeight)
    {
        // A render size under 1 pixel on either side falls back to the page size itself, floored
        // at 1.
        if (width < 1 || height < 1)
        {
            width = Math.Max(1, fallbackWidth);
            height = Math.Max(1, fallbackHeight);
        }
        var maxSide = OcrEngine.MaxImageDimension;
        // The scale is at most 1, so sizes are only ever reduced. Both sides are floored and kept
        // at least 1 pixel.
        var scale = Math.Min(1, maxSide / Math.Max(width, height));
        return ((uint)Math.Max(1, Math.Floor(width * scale)), (uint)Math.Max(1, Math.Floor(height * scale)));
    }

    /// <summary>
    /// Tried in this order before any other installed language.
    /// </summary>
    private static readonly string[] Preferred = ["nl-NL", "nl"];

    private static Windows.Media.Ocr.OcrEngine? Create()
    {
        foreach (var tag in Preferred)
        {
            var language = new Language(tag);
            if (!Windows.Media.Ocr.OcrEngine.IsLanguageSupported(language))
            {
                continue;
            }
            var engine = Windows.Media.Ocr.OcrEngine.TryCreateFromLanguage(language);
            if (engine is not null)
            {
                return engine;
            }
        }
        // When no preferred language works, the first installed language that yields an engine is
        // used, or null when none does.
        return OcrEngine.AvailableRecognizerLanguages
            .Select(Windows.Media.Ocr.OcrEngine.TryCreateFromLanguage)
            .FirstOrDefault(e => e is not null);
    }

    private static async Task<IRandomAccessStream> ToStreamAsync(byte[] content)
    {
        // The stream comes back rewound, and disposing it is left to the caller.
        var stream = new InMemoryRandomAccessStream();
        await stream.WriteAsync(content.AsBuffer()).AsTask();
        stream.Seek(0);
        return stream;
    }

    /// <summary>The words and where Windows placed them.</summary>
    private static PageBoxes Boxes(OcrResult result, int number, int width, int height) => WordBoxes.FromPixels(
        number,
        width,
        height,
        result.Lines.SelectMany(l => l.Words).Select(w => (w.Text, w.BoundingRect.X, w.BoundingRect.Y, w.BoundingRect.Width, w.BoundingRect.Height)));

    /// <summary>
    /// Recognised lines are joined with "\n"; the region and MRZ paths depend on that separator.
    /// </summary>
    private static string Lines(OcrResult result) => string.Join("\n", result.Lines.Select(l => l.Text));
}
