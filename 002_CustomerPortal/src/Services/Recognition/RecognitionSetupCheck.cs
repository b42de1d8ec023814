/*
 * Builds the list of status lines for the recognition setup-check page, one section at a time: the
 * switch and the background reader, the queue, the last error, OCR, and the Microsoft 365 link. It
 * reads the settings stores, the shared RecognitionHealth that the reader updates, and the
 * DocumentRecognitions table, and never writes to any of them. Each SetupCheckLine carries a
 * localized label, a level of "ok", "warn" or "bad", and a localized message. The page shows the
 * lines in the order they are added.
 */
using CustomerPortal.Data;
using CustomerPortal.Services.M365;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Services.Recognition;

// One place that answers "is the document recognition actually running?", for the owner who maintains this install.
// What shows on the page: the switch and background reader status lines, then queue, last error, OCR and Microsoft 365.
public class RecognitionSetupCheck(
    AppDbContext db,
    RecognitionSettingsStore settings,
    RecognitionHealth health,
    IOcrEngine ocr,
    MicrosoftSettingsStore microsoft,
    TimeProvider clock,
    IStringLocalizer<SharedResource> L)
{
    // Not looking at the queue for longer than this means the reader is not keeping up (or not running).
    private static readonly TimeSpan Quiet = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Each branch in every section adds exactly one line, so the result always has six lines: the
    /// switch, the reader, the queue, the last error, OCR and SharePoint.
    /// </summary>
    public async Task<List<SetupCheckLine>> RunAsync(CancellationToken ct = default)
    {
        // Read once and used as the base for the 10-minute cutoff below.
        var at = clock.GetUtcNow();
        var lines = new List<SetupCheckLine>();

        // 1. On or off: the recognition switch, then whether the background reader is running.
        var on = await settings.GetAsync(ct);
        // The level follows the stored switch alone; whether the reader actually runs is judged
        // separately on the next line.
        lines.Add(new SetupCheckLine(L["Recognition switched on"], on.Enabled ? "ok" : "bad",
            on.Enabled ? L["On: every new upload is read."] : L["Off: new uploads are not read. An owner can switch it on under Settings on this page."]));
        // The settings-file switch is checked first, so a reader turned off there is reported as
        // "bad" even when health still holds start or check times.
        if (health.SwitchedOffInSettings)
        {
            lines.Add(new SetupCheckLine(L["Background reader"], "bad", L["Not running: Portal:RecognitionWorker is false in the portal's settings file. Remove that setting and restart the portal service."]));
        }
        else if (health.StartedAt is not { } started)
            lines.Add(new SetupCheckLine(L["Background reader"], "bad", L["Not started (yet). It starts a few seconds after the portal; if this stays, restart the portal service and look at its log."]));
        else if (health.LastCheckAt is not { } checked1 || DateTimeOffset.UtcNow - checked1 > Quiet)
            lines.Add(new SetupCheckLine(L["Background reader"], "warn", health.LastCheckAt is null
                ? L["Started at {0} UTC; it has not finished a round through the queue yet.", [Time(started)]]
                : L["Started at {0} UTC, but it last looked at the queue at {1} UTC. It may be busy with a large file, or stuck: restart the portal service if this stays.", [Time(started), Time(health.LastCheckAt.GetValueOrDefault())]]));
        else
            lines.Add(new SetupCheckLine(L["Background reader"], "ok", L["Running since {0} UTC; last looked at the queue at {1} UTC. Files read since the start: {2}.", [Time(started), Time(checked1), health.ReadSinceStart]]));

        // 2. Queue: counts per status, and files that have been waiting for more than 10 minutes.
        var counts = await db.DocumentRecognitions.GroupBy(r => r.Status)
            .Select(g => new { g.Key, N = g.Count() }).ToDictionaryAsync(g => g.Key, g => g.N, ct);
        // For example, when at is 12:00, due is 11:50, and a waiting file whose NextAttemptAt is
        // 11:45 is counted as stuck.
        var due = at - TimeSpan.FromMinutes(10);
        // Only Waiting rows are counted; files that are Reading or Failed never count as stuck,
        // however old they are.
        var stuck = await db.DocumentRecognitions.CountAsync(r => r.Status == RecognitionStatus.Waiting && r.NextAttemptAt < due, ct);
        // GroupBy returns only statuses that have rows, so GetValueOrDefault shows 0 for any
        // missing status. Value turns the localized text into a plain string so it can be put into
        // the warning below.
        var queue = L["Waiting {0} · Reading {1} · Recognised {2} · Not recognised {3} · Failed {4}",
            counts.GetValueOrDefault(RecognitionStatus.Waiting), counts.GetValueOrDefault(RecognitionStatus.Reading),
            counts.GetValueOrDefault(RecognitionStatus.Done), counts.GetValueOrDefault(RecognitionStatus.NotRecognised),
            counts.GetValueOrDefault(RecognitionStatus.Failed)].Value;
        // Stuck files give "warn" and add the extra sentence. Without them, any Failed count above
        // zero still gives "warn", with only the counts shown.
        lines.Add(stuck > 0
            ? new SetupCheckLine(L["Queue"], "warn", $"{queue}. {L["{0} file(s) have been waiting for more than 10 minutes: the background reader is not keeping up, or not running.", stuck]}")
            : new SetupCheckLine(L["Queue"], counts.GetValueOrDefault(RecognitionStatus.Failed) > 0 ? "warn" : "ok", queue));

        // 3. The last error: the reader's own, otherwise the newest failed or waiting file that has an error detail.
        var last = await db.DocumentRecognitions.AsNoTracking()
            .Where(r => r.ErrorDetail != null && (r.Status == RecognitionStatus.Failed || r.Status == RecognitionStatus.Waiting))
            .OrderByDescending(r => r.FinishedAt ?? r.StartedAt)
            .Select(r => new { r.FileName, r.ErrorDetail, At = r.FinishedAt ?? r.StartedAt })
            .FirstOrDefaultAsync(ct);
        // The reader's own error wins only when both its message and its time are set. Otherwise
        // the newest stored row is used, ordered by FinishedAt, or by StartedAt when that is null,
        // and "-" is shown when both are null.
        if (health.LastError is { } err && health.LastErrorAt is { } when)
            lines.Add(new SetupCheckLine(L["Last error"], "warn", L["{0} UTC: {1}", Time(when), err]));
        else if (last is not null)
            lines.Add(new SetupCheckLine(L["Last error"], "warn", L["{0} UTC: {1}", last.At is { } t ? Time(t) : "-", last.FileName + ": " + last.ErrorDetail]));
        else
            lines.Add(new SetupCheckLine(L["Last error"], "ok", L["No errors."]));

        // 4. OCR: whether the engine is there and which languages it has.
        var engine = ocr.Status();
        // Built before the branches because two of the messages use it. An empty list becomes the
        // localized "none".
        var installed = engine.InstalledLanguages.Count > 0 ? string.Join(", ", engine.InstalledLanguages) : L["none"].Value;
        // The type check comes before Available, so a build without OCR is reported as "warn"
        // rather than "bad".
        if (ocr is UnavailableOcrEngine)
            lines.Add(new SetupCheckLine(L["Text recognition (OCR)"], "warn", L["Not in this build of the portal (it is not running on Windows). PDFs with their own text are read; scans and photos are not."]));
        else if (!engine.Available)
            lines.Add(new SetupCheckLine(L["Text recognition (OCR)"], "bad", L["Not available: {0} Installed OCR languages: {1}.", engine.Engine, installed]));
        else
            lines.Add(new SetupCheckLine(L["Text recognition (OCR)"], engine.DutchInstalled ? "ok" : "warn",
                engine.DutchInstalled ? L["Available, reads in {0}. Installed OCR languages: {1}.", engine.Language ?? "-", installed]
                : L["Available, but without the Dutch OCR language: it reads in {0}. Installed OCR languages: {1}. Install Dutch with the script on this page.",
                    engine.Language ?? "-", installed]));

        // 5. SharePoint: whether it is set up, and when a file was last fetched and read through it.
        var cfg = await microsoft.GetAsync(ct);
        // The drive id is read as its own value. SharePoint counts as set up only when the
        // settings are complete and this id is not empty.
        var drive = await microsoft.GetValueAsync("Microsoft:DriveId", ct);
        // Only rows with a Method and a FinishedAt count as fetched and read. When no row matches,
        // the nullable maximum is null and the "not fetched yet" message is used.
        var fetch = await db.DocumentRecognitions.Where(r => r.Method != null && r.FinishedAt != null).MaxAsync(r => r.FinishedAt, ct);
        // The last fetch time is looked up even when setup is incomplete, but it is shown only in
        // the set-up case.
        if (!cfg.IsComplete || string.IsNullOrEmpty(drive))
            lines.Add(new SetupCheckLine(L["Microsoft 365 (SharePoint)"], "bad", L["Not set up: uploaded files can't be fetched from SharePoint to be read. An owner sets it up on the Microsoft 365 page."]));
        else
            lines.Add(new SetupCheckLine(L["Microsoft 365 (SharePoint)"], "ok", fetch is { } te ? L["Set up. The last file was fetched and read at {0} UTC.", Time(te)]
                : L["Set up. No uploaded file has been fetched and read yet."]));

        // The order matches the sections above.
        return lines;
    }

    /// <summary>
    /// Converts to UTC and keeps only minutes. For example, 14:30 at +02:00 shows as 12:30.
    /// </summary>
    private static string Time(DateTimeOffset at) => at.UtcDateTime.ToString("yyyy-MM-dd HH:mm");
}
