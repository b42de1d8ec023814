/*
 * Admin-only page that takes an uploaded file, compares its first bytes with its extension, runs
 * it through the recognition analyser under a time limit and shows what came out. Every GET and
 * POST first loads the OCR status, the setup check lines and the active companies for the picker.
 * A POST reads the whole upload into a byte array and can resolve a chosen company. Unreadable,
 * timed-out or failing files become a reason code and message rather than an error page. It then
 * writes one audit entry with the file's metadata and outcome and saves it.
 */
using System.ComponentModel.DataAnnotations;
using CustomerPortal.Data;
using CustomerPortal.Services;
using CustomerPortal.Services.Lists;
using CustomerPortal.Services.Recognition;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Pages.Admin.Recognition;

/// <summary>
/// A simple test page: upload a file, see what the app recognises in it.
///
/// The file is only worked on in memory and nothing is stored. The audit
/// log records that a test took place, with the file's name, size and what
/// was recognised, but not its content.
/// </summary>
[Authorize(Policy = "Admin")]
[RequestSizeLimit(TestModel.MaxBytes + 1024 * 1024)]
[RequestFormLimits(MultipartBodyLengthLimit = TestModel.MaxBytes + 1024 * 1024)]
public class TestModel : PageModel
{
    /// <summary>
    /// The request limits above allow 1 MB more than this, so a file just over 20 MB still reaches
    /// the handler and gets the friendly size message, while a much larger request is refused
    /// before the handler runs.
    /// </summary>
    public const long MaxBytes = 20 * 1024 * 1024;

    private readonly AppDbContext _db;
    private readonly RecognitionAnalyzer _analyzer;
    private readonly IOcrEngine _ocr;
    private readonly RecognitionSetupCheck _setup;
    private readonly AuditLog _audit;
    private readonly IStringLocalizer<SharedResource> _L;

    public TestModel(
        AppDbContext db,
        RecognitionAnalyzer analyzer,
        IOcrEngine ocr,
        RecognitionSetupCheck setup,
        AuditLog audit,
        IStringLocalizer<SharedResource> L)
    {
        _db = db;
        _analyzer = analyzer;
        _ocr = ocr;
        _setup = setup;
        _audit = audit;
        _L = L;

        // Both lists start empty and LoadAsync fills them on each request, so the page never sees
        // them as null.
        Companies = [];
        Setup = [];
    }

    /// <summary>Optional: test the document as if uploaded for this company,
    /// so the vendor-specific rules and the comparison with the company's
    /// vendor details can be checked.</summary>
    [BindProperty] public Guid? CustomerId { get; set; }

    public List<SelectListItem> Companies { get; private set; }

    public TestResult? Result { get; private set; }
    public string? Error { get; private set; }
    public OcrEngineStatus? Ocr { get; private set; }
    public List<SetupCheckLine> Setup { get; private set; }

    // What one test produced, for display.
    public record TestResult(
        string FileName,
        long SizeBytes,
        string Kind,
        bool KindMatches,
        RecognitionAnalysis? Analysis,
        string? UnreadableCode,
        string? UnreadableMessage,
        string? CompanyName);

    public async Task OnGetAsync()
    {
        await LoadAsync();
    }

    public async Task<IActionResult> OnPostAsync(IFormFile? file, CancellationToken ct)
    {
        // Loaded before any validation so that every early return with an Error still renders the
        // company picker and setup status.
        await LoadAsync();

        if (file is null || file.Length == 0)
        {
            Error = _L["Choose a file to test."];
            return Page();
        }

        if (file.Length > MaxBytes)
        {
            // MaxBytes / 1024 / 1024 gives 20 here, shown as "20 MB".
            Error = _L["The file is larger than {0} MB.", MaxBytes / 1024 / 1024];
            return Page();
        }

        // GetFileName drops any directory part the client sent. The name is then cut to 200
        // characters for display and the audit entry.
        var name = Path.GetFileName(file.FileName);
        if (name.Length > 200) name = name[..200];

        // A company that cannot be found is treated as no company chosen.
        string? companyName = null;
        if (CustomerId is { } id)
        {
            companyName = await _db.Customers.AsNoTracking()
                .Where(c => c.Id == id)
                .Select(c => c.DisplayName)
                .SingleOrDefaultAsync(ct);

            // Clearing CustomerId makes both the analysis and the audit entry run as if no company
            // had been chosen.
            if (companyName is null) CustomerId = null;
        }

        byte[] content;
        using (var buffer = new MemoryStream())
        {
            // The whole file is held in memory, which the MaxBytes check above bounds.
            await file.CopyToAsync(buffer, ct);
            content = buffer.ToArray();
        }

        // Sniffing runs for every file, including types TextExtractor cannot read, so a renamed
        // file is still flagged.
        var (kind, kindMatches) = Sniff(name, content);

        RecognitionAnalysis? analysis = null;
        string? unreadableCode = null;
        string? unreadableMessage = null;

        // Reading the file — and OCR above all — can take some time on a
        // larger document, so a linked timer keeps it from hanging on one.
        if (!TextExtractor.CanRead(name))
        {
            unreadableCode = "unsupported";
            unreadableMessage = OfficeReading.IsOldFormat(name)
                ? _L["Old Word/Excel format (.doc/.xls): open it in Word or Excel and save it as .docx/.xlsx"]
                : _L["This file type is not read automatically."];
        }
        else
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The limit applies to this one file, and the linked token also stops when the request
            // itself is cancelled.
            cts.CancelAfter(RecognitionLimits.MaxTimePerFile);

            try
            {
                analysis = await _analyzer.AnalyseAsync(name, content, CustomerId, null, cts.Token);
            }
            catch (UnreadableFileException ex)
            {
                unreadableCode = ex.ReasonCode;
                unreadableMessage = ex.Message;
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // Reached only when the timer fired and the request was not cancelled. A cancelled
                // request lets the exception escape, so no result or audit entry is written.
                unreadableMessage = _L["Reading took longer than the time limit."];
                unreadableCode = "error";
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Any other failure is shown with its exception type name. Cancellations are
                // excluded by the filter so they are not reported as errors here.
                unreadableMessage = $"{ex.GetType().Name}: {ex.Message}";
                unreadableCode = "error";
            }
        }

        Result = new TestResult(
            name, content.Length, kind, kindMatches, analysis,
            unreadableCode, unreadableMessage, companyName);

        // Only metadata is logged. When analysis is null, type, confidence and the other fields
        // are null, and reason falls back to the unreadable code.
        _audit.Add("recognition.tested", CustomerId, target: new
        {
            file = name,
            size = content.Length,
            type = analysis?.Type.Type,
            confidence = analysis?.Type.Confidence,
            method = analysis?.Extracted.Method,
            pages = analysis?.Extracted.Pages,
            status = analysis?.Status.ToString(),
            reason = analysis?.ReasonCode ?? unreadableCode
        });
        // CancellationToken.None keeps the audit save from being cancelled with the request once
        // the analysis has finished.
        await _db.SaveChangesAsync(CancellationToken.None);

        return Page();
    }

    private async Task LoadAsync()
    {
        Ocr = _ocr.Status();
        Setup = await _setup.RunAsync();

        // The query returns at most 2000 active companies, ordered by display name.
        var companies = await _db.Customers.AsNoTracking()
            .Where(c => c.Status == CustomerStatus.Active)
            .OrderBy(c => c.DisplayName)
            .Select(c => new SelectListItem(c.DisplayName, c.Id.ToString()))
            .Take(2000)
            .ToListAsync();

        Companies = DisplayOrder.Alphabetical(companies);
    }

    /// <summary>
    /// A rough check of the uploaded content against the name's extension —
    /// enough to flag a renamed file, nothing more than that.
    /// </summary>
    public (string Kind, bool Matches) Sniff(string name, byte[] content)
    {
        var ext = Path.GetExtension(name).ToLowerInvariant();
        string kind;
        string[] expected;

        // Only the first 1024 bytes are decoded. The PDF marker is searched anywhere in that
        // window, while the other signatures are matched at offset 0 through Magic.
        var head = System.Text.Encoding.ASCII.GetString(content, 0, Math.Min(content.Length, 1024));
        var i = head.IndexOf("%PDF-", StringComparison.Ordinal);
        if (i >= 0)
        {
            // For a file starting "%PDF-1.7", i is 0 and the head is at least 8 characters long,
            // so version is "1.7". When fewer than three characters follow the marker, version is
            // empty.
            var version = head.Length >= i + 8 ? head.Substring(i + 5, 3) : "";
            kind = _L["PDF (version {0})", version];
            expected = [".pdf"];
        }
        else if (Magic(content, 0xFF, 0xD8, 0xFF))
        {
            kind = _L["JPEG picture"];
            expected = [".jpg", ".jpeg"];
        }
        else if (Magic(content, 0x89, 0x50, 0x4E, 0x47))
        {
            kind = _L["PNG picture"];
            expected = [".png"];
        }
        else if (Magic(content, 0x49, 0x49, 0x2A, 0x00) || Magic(content, 0x4D, 0x4D, 0x00, 0x2A))
        {
            kind = _L["TIFF picture"];
            expected = [".tif", ".tiff"];
        }
        else if (Magic(content, 0x47, 0x49, 0x46))
        {
            kind = _L["GIF picture"];
            expected = [".gif"];
        }
        else if (Magic(content, 0x42, 0x4D))
        {
            kind = _L["BMP picture"];
            expected = [".bmp"];
        }
        else if (Magic(content, 0x50, 0x4B, 0x03, 0x04))
        {
            kind = _L["Office file or ZIP archive"];
            expected = [".docx", ".xlsx", ".zip"];
        }
        else
        {
            // Any content that matches no signature is taken as text, so a .txt or .csv name
            // counts as matching.
            kind = _L["Text or another type"];
            expected = [".txt", ".csv"];
        }

        // The extension is lower-cased, so "scan.PDF" matches ".pdf". A name without an extension
        // never matches.
        return (kind, expected.Contains(ext));
    }

    /// <summary>
    /// Returns false when the content is shorter than the signature, so a one-byte file does not
    /// throw. The checks in Sniff run in order and the first match wins.
    /// </summary>
    internal static bool Magic(byte[] c, params byte[] magic) =>
        c.Length >= magic.Length && c.AsSpan(0, magic.Length).SequenceEqual(magic);
}
