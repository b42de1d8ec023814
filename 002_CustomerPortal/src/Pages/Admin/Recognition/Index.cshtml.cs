using System.Text.Json;
using CustomerPortal.Data;
using CustomerPortal.Services.Recognition;
using CustomerPortal.Services.Wwft;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Pages.Admin.Recognition;

/// <summary>
/// Herkenning - the queue, what it reads, and the trouble it has.
///
/// <para>
/// <b>Access.</b> Admins may requeue files and delete learned layouts; putting
/// the whole queue back is Owner-only.
/// </para>
/// </summary>
[Authorize(Policy = "Admin")]
public partial class IndexModel(AppDbContext db,
    RecognitionQueue queue, RecognitionSettingsStore store, IOcrEngine ocr,
    RecognitionSignal signal, RecognitionSetupCheck setup, TimeProvider clock,
    IStringLocalizer<SharedResource> L, LearnedLayoutService layouts, MrzLearning mrzLearning,
    LearnedOverviewService learned) : PageModel
{
    /// <summary>
    /// What each method achieves, and as what it is judged: how many files it
    /// made a read of at all, and how many of those files it reached the
    /// recognition the rule was made for.
    /// </summary>
    public List<RateLine> Rates { get; private set; } = [];

    /// <summary>
    /// What the files that did not make the review were dropped for, counted per
    /// distinct reason seen, largest first. Empty until one has been.
    /// </summary>
    public List<(string Reason, int Count)> NotRecognisedReasons { get; private set; } = [];

    /// <summary>
    /// The latest files that were not recognised, with what they scored.
    /// </summary>
    public List<Diagnosis> Diagnoses { get; private set; } = [];

    /// <summary>The layouts the workers have learned, by name.</summary>
    public List<RecognitionTemplate> Templates { get; private set; } = [];

    /// <summary>What has been learned back, for the page.</summary>
    public LearnedCounts Learned { get; private set; } = new(0, 0, 0, 0, 0);

    /// <summary>What the queue is running on.</summary>
    public RecognitionSettings Settings { get; private set; } = new();

    /// <summary>How much of the waiting work sits in each state.</summary>
    public Dictionary<RecognitionStatus, int> Counts { get; private set; } = [];

    /// <summary>What a worker is reading now.</summary>
    public List<Row> Reading { get; private set; } = [];

    /// <summary>What is waiting for its turn.</summary>
    public List<Row> Waiting { get; private set; } = [];

    /// <summary>What could not be read.</summary>
    public List<Row> Failed { get; private set; } = [];

    /// <summary>What was read.</summary>
    public List<Row> Recent { get; private set; } = [];

    /// <summary>Whether the reader is installed - the first fact an admin needs.</summary>
    public OcrEngineStatus Ocr { get; private set; } = default!;

    /// <summary>
    /// What the setup check reports. Empty when everything is in order.
    /// </summary>
    public List<SetupCheckLine> Setup { get; private set; } = [];

    /// <summary>A text per file id, for the listing.</summary>
    public Dictionary<Guid, string> Texts { get; private set; } = [];

    /// <summary>
    /// How much of the queue the review did not understand at all. This is the
    /// number that means something has to change.
    /// </summary>
    public int NotRecognisedCount { get; private set; }

    /// <summary>
    /// Whether the user is an Owner, who alone may put the whole queue back.
    /// </summary>
    public bool IsOwner => User.IsInRole("Owner");

    /// <summary>
    /// The training loop in numbers: documents in its queue, variants learned and examples kept.
    /// </summary>
    public (int Queue, int Rules, int Examples) Training { get; private set; }

    /// <summary>Now, for how long a file has waited.</summary>
    public DateTimeOffset Now { get; private set; }

    /// <inheritdoc cref="MrzLearning.Stats"/>
    public MrzLearning.Stats IdStats { get; private set; } = new(0, 0, 0, [], []);

    /// <summary>Handles GET /Admin/Recognition.</summary>
    public async Task OnGetAsync() => await LoadAsync();

    /// <summary>Handles GET /Admin/Recognition/script - the installer, as a download.</summary>
    public IActionResult OnGetScript() => File(OcrLanguageScript.Content(),
        "application/octet-stream", "Install-OcrLanguage.ps1");

    /// <summary>Handles POST /Admin/Recognition/retry/{id} - put a failed file back in the queue.</summary>
    public async Task<IActionResult> OnPostRetryAsync(Guid id)
    {
        // The worker is woken and the message is set only when the retry reports success. An
        // unknown id, or a file the queue would not take back, just redirects without a message.
        if (await queue.RetryAsync(id))
        {
            signal.Wake();
            TempData["Message"] = L["The file is back in the queue."].Value;
        }
        return RedirectToPage();
    }

    /// <summary>Handles POST /Admin/Recognition/retry-not-recognised - the files the review could
    /// not make anything of go back into the queue.</summary>
    public async Task<IActionResult> OnPostRetryNotRecognisedAsync()
    {
        var count = await queue.RetryNotRecognisedAsync();
        // Wake is called even when the count is zero, so the worker may wake up to an empty queue.
        signal.Wake();
        TempData["Message"] = L["{0} file(s) back in the queue.", count].Value;
        return RedirectToPage();
    }

    /// <summary>Handles POST /Admin/Recognition/retry-all - the whole queue goes
    /// back in. Owner only.</summary>
    public async Task<IActionResult> OnPostRetryAllAsync()
    {
        // This check is the only guard on the Owner rule. The page policy lets every Admin reach
        // this handler, so removing the check opens retry-all to all admins.
        if (!IsOwner) return Forbid();
        var count = await queue.RetryAllAsync();
        signal.Wake();
        TempData["Message"] = L["{0} file(s) back in the queue.", count].Value;
        return RedirectToPage();
    }

    /// <summary>Handles POST /Admin/Recognition/retry-failed - the files that could
    /// not be read at all go back in.</summary>
    public async Task<IActionResult> OnPostRetryFailedAsync()
    {
        var count = await queue.RetryFailedAsync();
        signal.Wake();
        TempData["Message"] = L["{0} file(s) back in the queue.", count].Value;
        return RedirectToPage();
    }

    /// <summary>Handles POST /Admin/Recognition/delete-template/{id} - a learned layout
    /// is deleted.</summary>
    public async Task<IActionResult> OnPostDeleteTemplateAsync(Guid id)
    {
        // Only a successful delete sets the message. Either way the redirect lands on the
        // "learned-layouts" fragment so the list stays in view.
        if (await layouts.DeleteAsync(id))
        {
            TempData["Message"] = L["The learned layout was deleted."].Value;
        }
        return RedirectToPage(null, null, "learned-layouts");
    }

    private async Task LoadAsync()
    {
        Now = clock.GetUtcNow();
        Settings = await store.GetAsync();
        Ocr = ocr.Status();
        Setup = await setup.RunAsync();
        Counts = await db.DocumentRecognitions.GroupBy(r => r.Status)
            .Select(g => new { g.Key, N = g.Count() }).ToDictionaryAsync(g => g.Key, g => g.N);
        NotRecognisedCount = Counts.GetValueOrDefault(RecognitionStatus.NotRecognised);
        Reading = await RowsAsync(db.DocumentRecognitions.Where(r => r.Status == RecognitionStatus.Reading).OrderBy(r => r.StartedAt), 50);
        Waiting = await RowsAsync(db.DocumentRecognitions.Where(r => r.Status == RecognitionStatus.Waiting).OrderBy(r => r.NextAttemptAt), 50);
        Failed = await RowsAsync(db.DocumentRecognitions.Where(r => r.Status == RecognitionStatus.Failed).OrderByDescending(r => r.FinishedAt), 50);
        var recent = db.DocumentRecognitions
            .Where(r => r.Status == RecognitionStatus.Done || r.Status == RecognitionStatus.NotRecognised)
            .OrderByDescending(r => r.FinishedAt);
        var rows = await RowsAsync(recent, 25);
        var ids = rows.Select(r => r.Id).ToList();
        var infos = await db.DocumentRecognitions.AsNoTracking().Where(r => ids.Contains(r.Id))
            .Select(RecognitionView.Projection).ToDictionaryAsync(i => i.Id);
        Recent = rows.Select(r => r with { Info = infos.GetValueOrDefault(r.Id) }).ToList();
        Texts = await db.DocumentRecognitions.AsNoTracking().Where(r => ids.Contains(r.Id) && r.Text != null)
            .ToDictionaryAsync(r => r.Id, r => r.Text!);
        Training = (
            await db.TrainingDocuments.CountAsync(t => t.Status == TrainingStatus.Waiting || t.Status == TrainingStatus.Reading || t.Status == TrainingStatus.Ready),
            await db.RecognitionTemplates.CountAsync(),
            await db.TrainingDocuments.CountAsync(t => t.Status == TrainingStatus.Example));
        IdStats = await mrzLearning.StatsAsync();
        Learned = await learned.CountsAsync();
        await LoadDiagnosisAsync();
    }

    private async Task LoadDiagnosisAsync()
    {
        // Only Done and NotRecognised rows count as finished. Waiting, reading and failed files
        // are left out, so a file that is still in the queue moves no rate.
        var finished = await db.DocumentRecognitions.AsNoTracking()
            .Where(r => r.Status == RecognitionStatus.Done || r.Status == RecognitionStatus.NotRecognised)
            .GroupBy(r => new { r.Method, r.Status }).Select(g => new { g.Key.Method, g.Key.Status, Count = g.Count() })
            .ToListAsync();
        // Each line counts Done and NotRecognised together as read and Done alone as recognised.
        // For example, 40 Done and 10 NotRecognised under "pdf-text" give Read 50, Recognised 40,
        // so 80%.
        Rates = [
            new("all", finished.Sum(f => f.Count), finished.Where(f => f.Status == RecognitionStatus.Done).Sum(f => f.Count)),
            new("pdf-text", finished.Where(f => f.Method == "pdf-text").Sum(f => f.Count),
                finished.Where(f => f.Method == "pdf-text" && f.Status == RecognitionStatus.Done).Sum(f => f.Count)),
            new("ocr", finished.Where(f => f.Method is "ocr" or "pdf-text+ocr").Sum(f => f.Count),
                finished.Where(f => (f.Method is "ocr" or "pdf-text+ocr") && f.Status == RecognitionStatus.Done).Sum(f => f.Count)),
            new("text", finished.Where(f => f.Method == "text").Sum(f => f.Count),
                finished.Where(f => f.Method == "text" && f.Status == RecognitionStatus.Done).Sum(f => f.Count)),
        ];
        // Only the "all" line is always kept. A method line with no finished files is dropped, so
        // the page never shows a 0% that comes from having nothing to judge rather than from
        // failing.
        Rates = Rates.Where(r => r.Method == "all" || r.Read > 0).ToList();
        var not = await db.DocumentRecognitions.AsNoTracking()
            .Where(r => r.Status == RecognitionStatus.NotRecognised)
            .GroupBy(r => r.ReasonCode).Select(g => new { g.Key, Count = g.Count() })
            .ToListAsync();
        // A null reason code is shown as an empty reason and still counted, so the counts add up
        // to every not-recognised file. Ties in count come back in no set order.
        NotRecognisedReasons = not.OrderByDescending(g => g.Count).Select(g => (g.Key ?? "", g.Count)).ToList();
        // A capped selection of the not-recognised rows, newest first, with what each
        // file scored.
        var shown = await db.DocumentRecognitions.AsNoTracking()
            .Where(r => r.Status == RecognitionStatus.NotRecognised)
            .OrderByDescending(r => r.FinishedAt)
            .Take(25)
            .Select(r => new { r.Id, r.FileName, r.CustomerId, r.Method, r.TextLength, r.ReasonCode, r.ScoresJson })
            .ToListAsync();
        // The customer names come from one follow-up query for the distinct ids on the shown rows,
        // not one query per row.
        var ids = shown.Select(r => r.CustomerId).Distinct().ToList();
        var names = await db.Customers.AsNoTracking().Where(c => ids.Contains(c.Id))
            .ToDictionaryAsync(c => c.Id, c => c.DisplayName);
        Diagnoses = shown.Select(r =>
        {
            // This starts as null so that missing scores and unreadable scores reach the Diagnosis
            // the same way.
            RecognitionWorker.RecognitionScores? scores = null;
            // A score blob that is not valid JSON shows as no scores rather than failing the whole
            // page. A row with null ScoresJson gets the same empty list and null Letters.
            try { scores = r.ScoresJson is null ? null : JsonSerializer.Deserialize<RecognitionWorker.RecognitionScores>(r.ScoresJson); }
            catch (JsonException) { }
            // A customer who has no row any more gets an empty name rather than being left out of
            // the list.
            return new Diagnosis(r.Id, r.FileName, names.GetValueOrDefault(r.CustomerId, ""),
                r.Method, r.TextLength, r.ReasonCode,
                scores?.Scores ?? [], scores?.Letters);
        }).ToList();
        // The learned layouts are sorted by name, so the list keeps the same order between loads.
        Templates = await db.RecognitionTemplates.AsNoTracking().OrderBy(t => t.Name).ToListAsync();
    }

    /// <summary>What one method achieved: the files it read and the files it recognised.</summary>
    public record RateLine(string Method, int Read, int Recognised)
    {
        /// <summary>How much of its own ambition the method met. Zero where no
        /// file of its kind has been finished yet.</summary>
        public int Percent => Read == 0 ? 0 : (int)Math.Round(Recognised * 100.0 / Read);
    }

    /// <summary>What one bygone file scored, in the words a worker keeps them in -
    /// for deciding where a threshold belongs.</summary>
    public record Diagnosis(Guid Id, string FileName, string CustomerName, string Method,
        int TextLength, string? ReasonCode, IReadOnlyList<RecognitionWorker.RecognitionScore> Scores,
        int? Letters);

    /// <summary>One queued file, as the page prints it.</summary>
    public record Row(Guid Id, Guid CustomerId, string CustomerName, string FileName,
        RecognitionStatus Status, string? ReasonCode, string? ErrorDetail, int Attempts,
        DateTimeOffset QueuedAt, DateTimeOffset NextAttemptAt,
        DateTimeOffset? StartedAt, DateTimeOffset? FinishedAt, string? Method,
        string? SuggestedTitle, int? Confidence)
    { public RecognitionInfo? Info { get; init; } }

    private async Task<List<Row>> RowsAsync(IQueryable<DocumentRecognition> query, int take)
    {
        // No navigation to the customer; the names are one follow-up query.
        var rows = await query.AsNoTracking().Take(take)
            .Select(r => new Row(r.Id, r.CustomerId, "", r.FileName, r.Status, r.ReasonCode,
                r.ErrorDetail, r.Attempts, r.QueuedAt, r.NextAttemptAt, r.StartedAt, r.FinishedAt,
                r.Method, r.SuggestedTitle, r.Confidence))
            .ToListAsync();
        // The same pattern as in the diagnosis: one query for the distinct customer ids on this
        // page of rows. A customer that cannot be found gives an empty name.
        var ids = rows.Select(r => r.CustomerId).Distinct().ToList();
        var names = await db.Customers.AsNoTracking().Where(c => ids.Contains(c.Id))
            .ToDictionaryAsync(c => c.Id, c => c.DisplayName);
        // The rows are built with an empty name inside the database query, and the name is filled
        // in here with a copy, because the lookup cannot run inside that query.
        return rows.Select(r => r with { CustomerName = names.GetValueOrDefault(r.CustomerId, "") }).ToList();
    }
}
