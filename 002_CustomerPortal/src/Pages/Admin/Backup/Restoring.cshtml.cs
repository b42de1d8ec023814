using Microsoft.AspNetCore.Mvc.RazorPages;

namespace CustomerPortal.Pages.Admin.Backup;

using CustomerPortal.Services.Backup;
using CustomerPortal.Services.Localization;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;

/// <summary>
/// Page that stands in during the restore.
/// Asks how things are going (phase), with JSON.
/// Does not depend on the proxy keeping a connection open: it polls with short calls.
/// </summary>
[Authorize(Policy = "Owner")]
public class RestoringModel : PageModel
{
    private readonly BackupJobs _jobs;
    private readonly OneClickRestore _restore;
    private readonly IStringLocalizer<SharedResource> _localizer;

    public RestoringModel(BackupJobs jobs, OneClickRestore restore, IStringLocalizer<SharedResource> L)
    {
        _jobs = jobs;
        _restore = restore;
        _localizer = L;
    }

    /// <summary>When the restore was started (epoch seconds): lets you know whether the thing that ended was this restore or another one.</summary>
    public long Since { get; private set; }

    /// <summary>
    /// Since is only carried into the page so its polling calls can pass it back.
    /// </summary>
    public void OnGet(long since) => Since = since;

    public async Task<IActionResult> OnGetStatusAsync(long since, CancellationToken ct)
    {
        Response.Headers.CacheControl = "no-store";
        var from = DateTimeOffset.FromUnixTimeSeconds(since);

        // Any pending restore outcome is applied first, so the checks below see current state.
        await _restore.ApplyOutcomeAsync(ct);

        var state = _jobs.State;
        // A running restore job reports its current step, or a generic preparing message when it
        // has none.
        if (state.Running && state.Kind == BackupJobKind.Restore)
            return Json("preparing", state.Step ?? _localizer["Preparing the restore…"].Value);

        var outcome = await _restore.LastOutcomeAsync(ct);
        // One minute of slack lets an outcome recorded shortly before "since" still count; older
        // outcomes belong to another restore and are ignored.
        if (outcome is not null && outcome.RequestedUtc >= from.AddMinutes(-1))
        {
            if (!outcome.Ok)
                return Json("failed", outcome.Error + " " + (outcome.RolledBack
                    ? _localizer["The backup made just before was put back: everything is as it was before the restore."].Value
                    : _localizer["Putting back the backup made just before did not work either. Check the server; the owners got an email."].Value));
            // The backup time is shown in server local time, formatted with the localizer's
            // culture.
            return Json("done", _localizer["The portal was restored to {0}.", outcome.BackupCreatedUtc
                .ToLocalTime().ToString("d MMMM yyyy HH:mm", LocalizerCulture.FormatCulture(_localizer))].Value);
        }

        // Without a recorded outcome, a restore job that failed after "since" is reported from the
        // job state.
        if (!state.Running && state.Kind == BackupJobKind.Restore &&
            state.LastOk == false && state.FinishedUtc >= from)
            return Json("failed", state.LastMessage ?? "");

        // Anything else counts as still restoring; a progress step is itself a localizer key.
        return Json("restoring", _restore.Progress()?.Step is { } step
            ? _localizer[step].Value
            : _localizer["The portal is being restored. This takes a few minutes; this page keeps checking."].Value);
    }

    private JsonResult Json(string phase, string message)
        => new(new { phase, message });
}
