/*
 * Backs the owner-only admin page that connects the portal to Microsoft 365, from saving the site,
 * mailbox and tenant through the setup script, the final check, certificate management and the
 * mail feature switches. Most POST handlers change state through an injected service, put a
 * message in TempData and redirect back to this page, often to an anchor. Handlers that show check
 * results instead call LoadAsync and return Page(), so Results and ResultsTitle render in the same
 * response. LoadAsync fills every display property and must run before any Page() result. After
 * settings or certificate changes, RefreshHealthAsync reruns the integration health check.
 */
using System.ComponentModel.DataAnnotations;
using CustomerPortal.Data;
using CustomerPortal.Services;
using CustomerPortal.Services.M365;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Options;
using System.Security.Claims;

namespace CustomerPortal.Pages.Admin.Microsoft365;

[Authorize(Policy = "Owner")]
public class IndexModel(
    MicrosoftSettingsStore settingsStore,
    GraphCertificateStore certificates,
    MicrosoftConnectionCheck check,
    Microsoft365SetupScript setupScript,
    ITenantLookup tenantLookup,
    SharePointFolders folders,
    AppDbContext db,
    AuditLog audit,
    IOptions<Microsoft365Defaults> setupAnswers,
    IStringLocalizer<SharedResource> L,
    IGraphTokenSource tokens,
    RecentEmails recentEmails,
    AdvisorMail advisorMail,
    IntegrationHealth health,
    TimeProvider clock,
    M365SetupSessions sessions,
    IncomingMailReader incomingMail,
    ILogger<IndexModel> logger) : PageModel
{
    /// <summary>
    /// Bound from the form on POST only; on GET, LoadAsync reads it from the settings store
    /// instead.
    /// </summary>
    [BindProperty]
    public MicrosoftSettings Settings { get; set; } = new();

    public List<GraphCredential> Certificates { get; private set; } = [];
    /// <summary>
    /// Stays null, so no results are shown, unless a handler that returns Page() sets it.
    /// </summary>
    public List<CheckResult>? Results { get; private set; }
    public string? ResultsTitle { get; private set; }
    /// <summary>
    /// Taken from the injected TimeProvider on each LoadAsync, so it keeps its default until a load
    /// runs.
    /// </summary>
    public DateTimeOffset Now { get; private set; }

    public async Task OnGetAsync()
    {
        await LoadAsync(loadSettings: true);
    }

    /// <summary>
    /// Reading is switched on or off every time; the move setting is written only when it differs
    /// from the stored value.
    /// </summary>
    public async Task<IActionResult> OnPostIncomingMailAsync(bool on, bool move)
    {
        await incomingMail.SetEnabledAsync(on, CurrentUserId());
        if (move != await incomingMail.MovesHandledAsync())
        {
            await incomingMail.SetMovesHandledAsync(move, CurrentUserId());
        }

        TempData["Message"] = on ? L["The portal reads incoming mail."].Value : L["The portal no longer reads incoming mail."].Value;
        return RedirectToPage(null, null, "incoming-mail");
    }

    public async Task<IActionResult> OnPostSaveAsync()
    {
        // What they paste is whatever the address bar showed: a page under a document library, or a trailing slash.
        var normalized = MicrosoftSettings.SiteAddressFrom(Settings.SiteUrl);
        // Validation first ran on the raw pasted value, so the old errors are cleared and Settings
        // is checked again under the "Settings" prefix, which keeps error keys matching the form
        // fields.
        if (normalized != Settings.SiteUrl)
        {
            Settings.SiteUrl = normalized;
            ModelState.Clear();
            TryValidateModel(Settings, nameof(Settings));
        }

        if (!ModelState.IsValid)
        {
            // loadSettings is false so the invalid posted values stay on the form instead of being
            // replaced by the stored ones.
            await LoadAsync(loadSettings: false);
            return Page();
        }

        // The stored settings from before this save, used both for the site comparison and to tell
        // whether the tenant ID was typed by hand.
        var previous = await settingsStore.GetAsync();

        // The organization a site is asked about sometimes isn't the one it belongs to.
        previous.TryGetSiteAddress(out var before, out _);
        Settings.TryGetSiteAddress(out var after, out _);
        // A first save never counts as a move because the old address is empty; addresses
        // differing only in letter case, such as "a" and "A", don't count either.
        var siteMoved = before.Length > 0 && !string.Equals(before, after, StringComparison.OrdinalIgnoreCase);

        // What they pasted is what we go on.
        var userChoseTenant = !string.IsNullOrWhiteSpace(Settings.TenantId) &&
            Settings.TenantId.Trim() != previous.TenantId;
        string? note = null;
        // Lookup runs when no new tenant was typed and the field is blank or the site moved; for
        // example, an unchanged tenant ID with a moved site triggers it, while a newly typed
        // tenant ID never does.
        if (!userChoseTenant && (string.IsNullOrWhiteSpace(Settings.TenantId) || siteMoved))
        {
            string? found = null;
            // Candidate domains are tried in order and the first that resolves wins, so later ones
            // aren't queried; a client disconnect cancels the lookup.
            foreach (var domain in EntraTenantLookup.CandidateDomains(Settings))
            {
                found = await tenantLookup.FindTenantIdAsync(domain, HttpContext.RequestAborted);
                if (found is not null)
                {
                    break;
                }
            }

            // A found ID replaces even an existing tenant ID when the site moved; when nothing is
            // found, the existing ID is kept and only a note is added.
            if (found is not null)
            {
                Settings.TenantId = found;
            }
            else if (string.IsNullOrWhiteSpace(Settings.TenantId))
            {
                note = L["The Microsoft 365 organization couldn't be found from these addresses; the setup script prints its ID for step 3."];
            }
            else
            {
                note = L["The organization of the new site couldn't be confirmed. If it belongs to another Microsoft 365 organization, correct the tenant ID under Advanced."];
            }
        }

        // SaveAsync returns the names of changed fields; an empty list means nothing differed, so
        // no audit entry is written and no health run follows.
        var changed = await settingsStore.SaveAsync(Settings, CurrentUserId());
        if (changed.Count > 0)
        {
            audit.Add("microsoft.settings_changed", detail: new { changed });
        }

        await db.SaveChangesAsync();

        // The script installs the certificate for what's saved; make sure there is one to install.
        var hasCertificate = await db.GraphCredentials.AnyAsync(c => c.Status != GraphCredentialStatus.Retired);
        if (!hasCertificate)
        {
            await certificates.GenerateAsync();
        }

        if (changed.Count > 0)
        {
            await RefreshHealthAsync();
        }

        var message = changed.Count > 0 ? L["Saved. Next: step 2."].Value : L["No changes."].Value;
        // The lookup note is appended to the saved or unchanged message rather than replacing it.
        TempData["Message"] = note is null ? message : message + " " + note;
        // Goes to step 2 even when nothing changed.
        return RedirectToPage(null, null, "step2");
    }

    public async Task<IActionResult> OnPostSetupScriptAsync()
    {
        var settings = await settingsStore.GetAsync();
        // The stored settings are checked, not posted ones, so step 1 must already have been
        // saved.
        if (string.IsNullOrWhiteSpace(settings.SiteUrl) || string.IsNullOrWhiteSpace(settings.SenderMailbox))
        {
            TempData["Error"] = L["Fill in step 1 first."].Value;
            return RedirectToPage();
        }

        if (!await db.GraphCredentials.AnyAsync(c => c.Status != GraphCredentialStatus.Retired))
        {
            await certificates.GenerateAsync();
        }

        // The audit entry is saved before the script is built, so a download attempt is recorded
        // even if building fails.
        audit.Add("microsoft.setup_script_downloaded");
        await db.SaveChangesAsync();

        var text = await setupScript.BuildAsync();
        return File(Microsoft365SetupScript.Encode(text), "application/octet-stream", "customerportal-microsoft365-setup.ps1");
    }

    public async Task<IActionResult> OnPostFinishAsync(string? pastedClientId, string? pastedTenantId)
    {
        tokens.Forget();

        var settings = await settingsStore.GetAsync();
        // Blank values are skipped and leave the stored IDs alone; nameof gives the form field
        // name that any error is keyed to.
        foreach (var (field, pasted) in new[] { (nameof(pastedClientId), pastedClientId), (nameof(pastedTenantId), pastedTenantId) })
        {
            if (string.IsNullOrWhiteSpace(pasted))
            {
                continue;
            }

            // One bad value ends the handler before anything is saved, so a valid client ID pasted
            // with an invalid tenant ID isn't stored either.
            if (!Guid.TryParse(pasted.Trim(), out var id))
            {
                await LoadAsync(loadSettings: true);
                ModelState.AddModelError(field, L["Paste the ID the script printed: a GUID like 00000000-0000-0000-0000-000000000000."]);
                return Page();
            }

            if (field == nameof(pastedClientId))
            {
                // Guid.ToString() gives lowercase, hyphenated digits without braces, so a pasted
                // "{ABCD…}" is stored as "abcd…".
                settings.ClientId = id.ToString();
            }
            else
            {
                settings.TenantId = id.ToString();
            }
        }

        var changed = await settingsStore.SaveAsync(settings, CurrentUserId());
        if (changed.Count > 0)
        {
            audit.Add("microsoft.settings_changed", detail: new { changed });
            await db.SaveChangesAsync();
        }

        // Only the newest pending certificate, by creation time, is tested and can be activated;
        // older pending ones are left as they are.
        var pending = await db.GraphCredentials.AsNoTracking()
            .Where(c => c.Status == GraphCredentialStatus.Pending)
            .OrderByDescending(c => c.CreatedAt)
            .FirstOrDefaultAsync();

        // With no pending certificate, null is passed and the check runs without naming one.
        Results = await check.RunAsync(pending?.Id);
        // Results of any status other than Failed still allow activation.
        if (pending is not null && Results.All(r => r.Status != CheckStatus.Failed))
        {
            await certificates.ActivateAsync(pending.Id);
        }

        await RefreshHealthAsync();
        // Loading after activation and the health run means Certificates and Health show their new
        // state.
        await LoadAsync(loadSettings: true);
        // Failures with a pending certificate and an active one still present keep the current
        // certificate; other failures mean not connected; no failures mean connected.
        ResultsTitle = Results.Any(r => r.Status == CheckStatus.Failed)
            ? pending is not null && Certificates.Any(c => c.Status == GraphCredentialStatus.Active)
                ? L["The new certificate doesn't work yet; the portal keeps using the current one"]
                : L["Not connected yet"]
            : L["Connected to Microsoft 365. Next: send a test email."];
        return Page();
    }

    public async Task<IActionResult> OnPostCreateCertificateAsync()
    {
        var generated = await certificates.GenerateAsync();
        TempData["Message"] = L["Certificate {0} created. Run the setup script again (step 2), then select \"Check and finish\".", generated.Thumbprint].Value;
        return RedirectToPage();
    }

    public async Task<IActionResult> OnGetDownloadCertificateAsync(Guid id)
    {
        // A null export, such as an unknown id, gives 404; the file name uses the first eight
        // thumbprint characters, lowercased.
        var export = await certificates.ExportPublicAsync(id);
        return export is null
            ? NotFound()
            : File(export.Value.Data, "application/pkix-cert", "customerportal-" + export.Value.Thumbprint[..8].ToLowerInvariant() + ".cer");
    }

    public async Task<IActionResult> OnPostTestCertificateAsync(Guid id)
    {
        await LoadAsync(loadSettings: true);
        // Runs the check against this certificate without activating it; activation is a separate
        // handler.
        Results = await check.RunAsync(id);
        ResultsTitle = L["Test of the new certificate"].Value;
        return Page();
    }

    public async Task<IActionResult> OnPostActivateCertificateAsync(Guid id)
    {
        var activated = await certificates.ActivateAsync(id);
        TempData["Message"] = activated
            ? L["Certificate activated. The previous one is retired; the setup script removes it from the app the next time it runs."].Value
            : L["That certificate can't be activated."].Value;
        // Health is refreshed only when activation succeeded.
        if (activated)
        {
            await RefreshHealthAsync();
        }

        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostDeleteCertificateAsync(Guid id)
    {
        // DeletePendingAsync returns false for certificates that can't be deleted, which gives the
        // "only unused" message.
        TempData["Message"] = await certificates.DeletePendingAsync(id) ? L["Certificate deleted."].Value : L["Only unused certificates can be deleted."].Value;
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostCheckAsync()
    {
        await LoadAsync(loadSettings: true);
        Results = await check.RunAsync();
        ResultsTitle = L["Connection check"].Value;
        return Page();
    }

    public async Task<IActionResult> OnPostCreateFoldersAsync()
    {
        // checked_ counts folders checked; lastError may be null, so an empty string takes its
        // place in the message.
        var (checked_, failed, lastError) = await folders.EnsureAllAsync();
        if (failed > 0)
        {
            TempData["Error"] = L["{0} folder(s) checked, {1} failed. {2}", checked_, failed, lastError ?? ""].Value;
        }
        else
        {
            // Zero checked with zero failed means there were no active customers to check.
            TempData["Message"] = checked_ == 0
                ? L["There are no active customers yet."].Value
                : L["{0} customer folder(s) checked. Missing folders were created and old names updated.", checked_].Value;
        }

        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostRecentEmailsAsync(bool show)
    {
        await recentEmails.SetEnabledAsync(show, CurrentUserId());
        TempData["Message"] = show
            ? L["Recent emails are shown on company pages."].Value
            : L["Recent emails are no longer shown on company pages."].Value;
        return RedirectToPage(null, null, "recent-emails");
    }

    /// <summary>Advisor mail on or off, and the name of the mailbox group (the advisor mail card's form).</summary>
    public async Task<IActionResult> OnPostAdvisorMailAsync(bool enabled, string? groupName)
    {
        await advisorMail.SetEnabledAsync(enabled, CurrentUserId());
        // A missing groupName leaves the name unchanged; the enabled switch is saved first, so it
        // sticks even when the name is rejected.
        if (groupName is not null && !await advisorMail.SetGroupNameAsync(groupName, CurrentUserId()))
        {
            TempData["Error"] = L["The group name may hold letters, digits, spaces, dots, underscores and hyphens, at most 64."].Value;
            return RedirectToPage(null, null, "advisor-mail");
        }

        TempData["Message"] = enabled
            ? L["Emails to customers leave from their advisor's mailbox."].Value
            : L["Emails to customers leave from the portal's mailbox."].Value;
        return RedirectToPage(null, null, "advisor-mail");
    }

    /// <summary>Sends a test message from one advisor's own mailbox (the advisor mail card's Test button).</summary>
    public async Task<IActionResult> OnPostAdvisorMailTestAsync(Guid accountManagerId)
    {
        var result = await advisorMail.SendTestAsync(accountManagerId, CurrentUserId());
        // The outcome chooses whether the service's message shows as a message or as an error.
        TempData[result.Sent ? "Message" : "Error"] = result.Message;
        return RedirectToPage(null, null, "advisor-mail");
    }

    public bool RecentEmailsOn { get; private set; }

    /// <summary>
    /// Shown only until LoadAsync reads the stored group name.
    /// </summary>
    public string AdvisorGroupName { get; private set; } = "Portal advisors";
    public bool ConnectInProgress { get; private set; }
    public string? ConnectAddress { get; private set; }
    public bool IncomingMailOn { get; private set; }
    public bool IncomingMailMoves { get; private set; }
    public IncomingMailPass? IncomingMailPass { get; private set; }
    public int UnknownSenders { get; private set; }

    public Task<IActionResult> OnPostTestEmailAsync() => SendTestEmailAsync(
        User.FindFirstValue(ClaimTypes.Email) ?? User.Identity!.Name);

    public async Task<IActionResult> OnPostTestEmailToAsync(string? testEmailTo)
    {
        var to = testEmailTo?.Trim() ?? "";
        // Blank input and anything over 320 characters are refused before the address format is
        // checked.
        if (to.Length is 0 or > 320 || !new EmailAddressAttribute().IsValid(to))
        {
            await LoadAsync(loadSettings: true);
            // The problem is shown as a failed check result so it appears in the same results
            // panel as a real send.
            Results = [new CheckResult("Test email", CheckStatus.Failed, L["Enter a valid email address to send the test email to."])];
            ResultsTitle = L["Test email"].Value;
            return Page();
        }

        return await SendTestEmailAsync(to);
    }

    private async Task<IActionResult> SendTestEmailAsync(string to)
    {
        await LoadAsync(loadSettings: true);
        Results = [await check.SendTestEmailAsync(to)];
        ResultsTitle = L["Test email"].Value;
        return Page();
    }

    public bool Connected { get; private set; }
    public bool FilledFromSetup { get; private set; }

    public HealthReport? Health { get; private set; }

    public async Task<IActionResult> OnPostHealthAsync()
    {
        await health.RunAsync(HttpContext.RequestAborted);
        return RedirectToPage(null, null, "health");
    }

    private async Task RefreshHealthAsync()
    {
        try
        {
            // Cancellation still propagates, while any other failure is logged so the change that
            // triggered the run still completes.
            await health.RunAsync(HttpContext.RequestAborted);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            logger.LogWarning(exception, "Integration health check after a Microsoft 365 change failed.");
        }
    }

    /// <summary>
    /// Only blank fields take configured defaults, trimmed, and nothing is saved here;
    /// FilledFromSetup tells the page that at least one field came from them.
    /// </summary>
    private void FillFromSetup()
    {
        var preset = setupAnswers.Value;
        if (string.IsNullOrWhiteSpace(Settings.SiteUrl) && !string.IsNullOrWhiteSpace(preset.SiteUrl))
        {
            Settings.SiteUrl = preset.SiteUrl.Trim();
            FilledFromSetup = true;
        }

        if (string.IsNullOrWhiteSpace(Settings.SenderMailbox) && !string.IsNullOrWhiteSpace(preset.SenderMailbox))
        {
            Settings.SenderMailbox = preset.SenderMailbox.Trim();
            FilledFromSetup = true;
        }

        if (string.IsNullOrWhiteSpace(Settings.TenantId) && !string.IsNullOrWhiteSpace(preset.TenantId))
        {
            Settings.TenantId = preset.TenantId.Trim();
            FilledFromSetup = true;
        }
    }

    /// <summary>
    /// Throws if the name identifier claim is missing or isn't a GUID.
    /// </summary>
    private Guid CurrentUserId() => Guid.Parse(User.FindFirstValue(ClaimTypes.NameIdentifier)!);

    private async Task LoadAsync(bool loadSettings)
    {
        Now = clock.GetUtcNow();
        if (loadSettings)
        {
            Settings = await settingsStore.GetAsync();
            FillFromSetup();
        }

        Certificates = await certificates.ListAsync();
        RecentEmailsOn = await recentEmails.EnabledAsync();
        AdvisorGroupName = await advisorMail.GroupNameAsync();
        Connected = await settingsStore.IsConnectedAsync();
        Health = await health.LastReportAsync();
        var current = sessions.Get(CurrentUserId());
        // A setup session exists for this user but hasn't reached Done.
        ConnectInProgress = current is not null && current.Stage != SetupStage.Done;

        var at = Settings.SenderMailbox?.LastIndexOf('@') ?? -1;
        ConnectAddress = at > 0 ? Settings.SenderMailbox![(at + 1)..] : null;
        IncomingMailOn = await incomingMail.EnabledAsync();
        IncomingMailMoves = await incomingMail.MovesHandledAsync();
        IncomingMailPass = await incomingMail.LastPassAsync();
        // Counts stored incoming mails whose sender wasn't recognized.
        UnknownSenders = await db.IncomingMails.CountAsync(m => m.Status == IncomingMailStatus.UnknownSender);
    }
}
