/*
 * Runs the guided Microsoft 365 connection for the signed-in owner as a staged setup run kept in a
 * per-user session store. Start resolves the organization and opens a device-code sign-in. Polling
 * exchanges the code for a token and then analyses the organization into a plan. Apply carries the
 * plan out, and the checks may activate a pending credential. A gate on the run keeps polling,
 * analysis and apply from changing the same run at once, and the run's stage decides which handler
 * does any work. Fail clears the token and plan and leaves only an error message.
 */
using System.Collections.Concurrent;
using System.ComponentModel.DataAnnotations;
using System.Security.Claims;
using System.Text.RegularExpressions;
using CustomerPortal.Data;
using CustomerPortal.Services;
using CustomerPortal.Services.M365;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Options;

namespace CustomerPortal.Pages.Admin.Microsoft365;

/// <summary>
/// The guided Microsoft 365 setup: find the organization, sign in with a
/// device code, review and apply the setup plan, then check the connection.
/// The Exchange step can also be done with a downloaded script.
/// </summary>
[Authorize(Policy = "Owner")]
public partial class ConnectModel(
    M365SetupSessions sessions,
    DeviceCodeSignIn deviceCode,
    M365AutoSetup setup,
    ITenantLookup tenantLookup,
    MicrosoftSettingsStore settingsStore,
    GraphCertificateStore certificates,
    MicrosoftConnectionCheck check,
    IGraphTokenSource tokens,
    IntegrationHealth health,
    Microsoft365SetupScript setupScript,
    AppDbContext db,
    AuditLog audit,
    TimeProvider clock,
    IStringLocalizer<SharedResource> L,
    ILogger<ConnectModel> logger) : PageModel
{
    /// <summary>The setup run of this sign-in, or null when none is open.</summary>
    public SetupRun? Run { get; private set; }

    /// <summary>The connection checks after the application is created.</summary>
    public List<CheckResult> Checks { get; private set; } = [];

    /// <summary>Whether the incoming mail check has passed.</summary>
    public bool ExchangeDone =>
        Checks.Any(c => c.Name == "Incoming mail" && c.Status == CheckStatus.Passed);

    /// <summary>
    /// Shows the open run; without a run for this user it sends them back to Index.
    /// </summary>
    public IActionResult OnGet()
    {
        Run = sessions.Get(UserId);
        if (Run is null)
        {
            return RedirectToPage("Index");
        }
        // Copies the run's stored check results so the page shows them after a redirect.
        Checks = Run.Checks;
        return Page();
    }

    /// <summary>
    /// Step one of the setup: from the address of the organization to a code
    /// and URL Microsoft issues for it.
    /// </summary>
    public async Task<IActionResult> OnPostStartAsync(string? address, string? mailbox, string? siteUrl)
    {
        var domain = DomainOf(address);
        if (domain is null)
        {
            return Back(L["Enter an email address of your organization, like you@yourcompany.com, or its domain, like yourcompany.com."]);
        }
        var tenantId = await tenantLookup.FindTenantIdAsync(domain, HttpContext.RequestAborted);
        if (tenantId is null)
        {
            return Back(L["No Microsoft 365 organization was found for {0}. Check the address, or use \"Manually with the script\" below.", domain]);
        }

        mailbox = string.IsNullOrWhiteSpace(mailbox) ? SuggestedMailbox(domain) : mailbox.Trim().ToLowerInvariant();
        if (!MailboxPattern().IsMatch(mailbox) || mailbox.Length > 320)
        {
            return Back(L["Enter one email address, like portal@yourcompany.com."]);
        }

        // A blank site field falls back to the stored site setting; an empty site is allowed here,
        // but apply demands one later.
        var site = MicrosoftSettings.SiteAddressFrom(string.IsNullOrWhiteSpace(siteUrl)
            ? (await settingsStore.GetAsync()).SiteUrl
            : siteUrl);
        // Only a non-empty site is checked against SitePattern, so leaving it out passes.
        if (!string.IsNullOrWhiteSpace(site) && !SitePattern().IsMatch(site))
        {
            return Back(L["Paste the site's address as the browser shows it, like https://yourcompany.sharepoint.com/sites/CustomerUploads."]);
        }

        DeviceCodeStart start;
        try
        {
            start = await deviceCode.StartAsync(tenantId, HttpContext.RequestAborted);
        }
        catch (Exception ex) when (ex is DeviceCodeException or HttpRequestException or TaskCanceledException)
        {
            // Logs the device-code error code, or the exception type name when there is none.
            logger.LogWarning("Starting the Microsoft sign-in with a code failed: {Error}",
                (ex as DeviceCodeException)?.Error ?? ex.GetType().Name);
            return Back(L["Microsoft did not start the sign-in: {0} Your organization may block signing in with a code; then use \"Manually with the script\" below.",
                (ex as DeviceCodeException)?.Description ?? ex.Message]);
        }

        var now = clock.GetUtcNow();
        // The run starts in SignIn holding the code; with an interval of 5 seconds, unforced polls
        // before now plus 5 s do nothing.
        sessions.Set(new SetupRun
        {
            UserId = UserId,
            Domain = domain,
            TenantId = tenantId,
            Mailbox = mailbox,
            SiteUrl = string.IsNullOrWhiteSpace(site) ? null : site,
            StartedAt = now,
            Stage = SetupStage.SignIn,
            Code = start,
            NextPollAt = now.AddSeconds(start.IntervalSeconds),
        });
        audit.Add("microsoft.connect_started", details: new { domain, tenantId, mailbox });
        await db.SaveChangesAsync();
        // Redirecting back to this page lets OnGet show the code and URL from the stored run.
        return RedirectToPage();
    }

    /// <summary>
    /// The browser's periodic question whether the sign-in has gone through;
    /// answers with the stage of the run.
    /// </summary>
    public async Task<IActionResult> OnGetPollAsync()
    {
        var run = sessions.Get(UserId);
        if (run is null)
        {
            // "none" lets the browser stop polling when there is no run.
            return new JsonResult(new { stage = "none" });
        }
        // An unforced poll keeps to NextPollAt, so frequent browser polls don't each reach
        // Microsoft.
        await PollAsync(run, force: false);
        return new JsonResult(new { stage = run.Stage.ToString() });
    }

    /// <summary>The browser's "I've signed in": check now, don't wait for the next beat.</summary>
    public async Task<IActionResult> OnPostPollAsync()
    {
        var run = sessions.Get(UserId);
        if (run is null)
        {
            return RedirectToPage("Index");
        }
        // A forced poll skips the interval wait but still checks expiry and the stage.
        await PollAsync(run, force: true);
        return RedirectToPage();
    }

    /// <summary>
    /// The organization already runs other apps: the chosen one is taken
    /// from the plan, after which the analysis runs once more.
    /// </summary>
    public async Task<IActionResult> OnPostChooseAppAsync(string? appObjectId)
    {
        var run = sessions.Get(UserId);
        var plan = run?.Plan;
        // Choosing an app only makes sense while a plan is on show; any other stage goes back to
        // Index.
        if (plan is null || run!.Stage != SetupStage.Plan)
        {
            return RedirectToPage("Index");
        }
        // The posted id must match one of the plan's apps; an unknown or missing id gives an error
        // instead.
        var chosen = plan.Apps.FirstOrDefault(a => a.ObjectId == appObjectId);
        if (chosen is null)
        {
            TempData["Error"] = L["Choose which app the portal should use."].Value;
            return RedirectToPage();
        }
        // An analysis may still be running for the last poll; the gate keeps
        // two analyses from overlapping.
        await run.Gate.WaitAsync();
        try
        {
            await AnalyseAsync(run, chosenAppObjectId: chosen.ObjectId);
        }
        finally
        {
            run.Gate.Release();
        }
        return RedirectToPage();
    }

    /// <summary>
    /// Applies the reviewed plan with the user's checkbox choices, under the run's gate, and moves
    /// the run to Done. When no step failed, it runs the connection checks.
    /// </summary>
    public async Task<IActionResult> OnPostApplyAsync(string[]? removeCertificates,
        string[]? removePermissions, string? siteUrl)
    {
        var run = sessions.Get(UserId);
        var plan = run?.Plan;
        if (plan is null || run!.Stage != SetupStage.Plan)
        {
            return RedirectToPage("Index");
        }

        // The checkboxes' answers: only what the plan itself offers can be
        // chosen or removed.
        await run.Gate.WaitAsync();
        try
        {
        // Another apply may have finished this run while this one waited at the gate.
        if (run.Stage != SetupStage.Plan || run.Plan is null)
        {
            // Rechecked after the gate because the earlier check ran before waiting.
            return RedirectToPage();
        }
        // The token is checked against the current time; an expired sign-in fails the run instead
        // of calling Graph.
        var token = run.Token(clock.GetUtcNow());
        if (token is null)
        {
            Fail(run, L["Your Microsoft sign-in has expired. Start again; finished steps are skipped."]);
            return RedirectToPage();
        }

        // Apply stays blocked until OnPostChooseAppAsync has narrowed the plan to one app.
        if (plan.NeedsAppChoice)
        {
            TempData["Error"] = L["Choose which app the portal should use."].Value;
            return RedirectToPage();
        }

        // A posted site is taken only when it matches one of the plan's site choices, ignoring
        // case; otherwise the run keeps its earlier site.
        if (!string.IsNullOrWhiteSpace(siteUrl)
            && plan.SiteChoices.Any(s => string.Equals(s.Address, siteUrl, StringComparison.OrdinalIgnoreCase)))
        {
            run.SiteUrl = siteUrl;
        }
        if (string.IsNullOrWhiteSpace(run.SiteUrl))
        {
            TempData["Error"] = L["Choose the SharePoint site for customer files."].Value;
            return RedirectToPage();
        }

        // Only thumbprints listed in the plan and not of kind ThisPortal are kept, so the form
        // can't remove the portal's own certificate.
        var removeSecrets = (removeCertificates ?? [])
            .Where(t => plan.Certificates.Any(c => c.Thumbprint == t && c.Kind != AppCertificateKind.ThisPortal))
            .ToList();
        // Posted permissions outside the plan's BroadPermissions are dropped.
        var removeGrants = (removePermissions ?? [])
            .Where(p => plan.BroadPermissions.Contains(p))
            .ToList();

        run.Results = await setup.ApplyAsync(setup.Client(token), run, plan,
            removeSecrets, removeGrants, HttpContext.RequestAborted);
        // After apply the token is dropped and the stage becomes Done, even when some results
        // failed.
        run.ForgetToken();
        run.Plan = null;
        run.Stage = SetupStage.Done;

        // Checks run only when no apply step failed; otherwise run.Checks keeps its earlier value.
        if (run.Results.All(r => r.Status != CheckStatus.Failed))
        {
            run.Checks = await CheckAndActivateAsync();
        }
        }
        finally
        {
            run.Gate.Release();
        }
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostCheckAsync()
    {
        var run = sessions.Get(UserId);
        if (run is null)
        {
            return RedirectToPage("Index");
        }
        // Runs the checks whatever stage the run is in, e.g. after the Exchange step was done by
        // script.
        run.Checks = await CheckAndActivateAsync();
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostExchangeScriptAsync()
    {
        var settings = await settingsStore.GetAsync();
        var servicePrincipalId = await settingsStore.GetValueAsync("Microsoft:ServicePrincipalId");
        // The script needs the stored client id, service principal id and sender mailbox; if any
        // is blank, the user is sent to connect first.
        if (string.IsNullOrWhiteSpace(settings.ClientId) || string.IsNullOrWhiteSpace(servicePrincipalId)
            || string.IsNullOrWhiteSpace(settings.SenderMailbox))
        {
            TempData["Error"] = L["Connect to Microsoft 365 first."].Value;
            return RedirectToPage("Index");
        }

        audit.Add("microsoft.exchange_script_downloaded");
        await db.SaveChangesAsync();

        // The cast turns the pair into a nullable tuple to match the parameter of BuildAsync.
        var body = await setupScript.BuildAsync(HttpContext.RequestAborted,
            ((string ClientId, string ServicePrincipalId)?)(settings.ClientId, servicePrincipalId));
        return File(Microsoft365SetupScript.Encode(body), "application/octet-stream", "customerportal-exchange-step.ps1");
    }

    public IActionResult OnPostCancel()
    {
        // Dropping the run discards any code, token and plan it held.
        sessions.Remove(UserId);
        return RedirectToPage("Index");
    }

    /// <summary>
    /// Exchanges the device code at most once per Microsoft's interval,
    /// unless forced; fails the run when the code has expired or the
    /// sign-in was refused, and analyses the organization once it succeeds.
    /// </summary>
    private async Task PollAsync(SetupRun run, bool force)
    {
        // A cheap check before taking the gate; the stage is checked again inside the gate because
        // another request may have changed it meanwhile.
        if (run.Stage != SetupStage.SignIn || run.Code is not { } code)
        {
            return;
        }
        await run.Gate.WaitAsync();
        try
        {
            var now = clock.GetUtcNow();
            if (run.Stage != SetupStage.SignIn || (!force && now < run.NextPollAt))
            {
                return;
            }
            // An expired code fails the run without asking Microsoft.
            if (now >= code.ExpiresAt)
            {
                Fail(run, L["The code has expired. Start again."]);
                return;
            }

            DeviceCodePoll poll;
            try
            {
                poll = await deviceCode.PollAsync(run.TenantId, code.DeviceCode, HttpContext.RequestAborted);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                // A network error or timeout doesn't fail the run; the next try waits one more
                // interval.
                run.NextPollAt = now.AddSeconds(code.IntervalSeconds);
                return;
            }
            if (poll.Pending)
            {
                // slow_down adds 5 seconds, so an interval of 5 gives the next poll 10 s from now.
                run.NextPollAt = now.AddSeconds(code.IntervalSeconds + (poll.Error == "slow_down" ? 5 : 0));
                return;
            }

            var accessToken = poll.AccessToken;
            if (accessToken is null)
            {
                logger.LogInformation("Microsoft sign-in with a code ended: {Error}", poll.Error);
                // Declined, expired and bad-code errors get their own messages; any other error
                // shows Microsoft's description, or the bare code.
                Fail(run, poll.Error switch
                {
                    "authorization_declined" => L["The sign-in was cancelled at Microsoft. Start again."],
                    "expired_token" or "bad_verification_code" => L["The code has expired. Start again."],
                    _ => L["Microsoft refused the sign-in: {0}", poll.ErrorDescription ?? poll.Error ?? ""],
                });
                return;
            }

            var (name, tenant, roles) = DeviceCodeSignIn.ReadToken(accessToken);
            // A token from another tenant fails the run; a token without a tenant passes this
            // check.
            if (tenant is not null && !string.Equals(tenant, run.TenantId, StringComparison.OrdinalIgnoreCase))
            {
                Fail(run, L["You signed in to another Microsoft 365 organization than the one of {0}. Start again and sign in with an account of that organization.", run.Domain]);
                return;
            }

            // Without an expiry from Microsoft, the token is kept for 30 minutes.
            run.SetToken(accessToken, poll.ExpiresAt ?? now.AddMinutes(30));
            run.Code = null;
            run.Account = name;
            // Consent is assumed when the token carries no roles at all, or when any of its roles
            // is one of ConsentRoles, ignoring case.
            run.MayConsent = roles.Count == 0 || roles.Intersect(DeviceCodeSignIn.ConsentRoles, StringComparer.OrdinalIgnoreCase).Any();
            audit.Add("microsoft.connect_signed_in", details: new { account = name, tenantId = run.TenantId });
            await db.SaveChangesAsync();

            // The analysis runs while this method still holds the gate, so no apply can start in
            // between.
            await AnalyseAsync(run, chosenAppObjectId: null);
        }
        finally
        {
            run.Gate.Release();
        }
    }

    /// <summary>
    /// Expects the caller to hold the run's gate; it doesn't take it itself. On success the run
    /// moves to Plan.
    /// </summary>
    private async Task AnalyseAsync(SetupRun run, string? chosenAppObjectId)
    {
        var token = run.Token(clock.GetUtcNow());
        if (token is null)
        {
            Fail(run, L["Your Microsoft sign-in has expired. Start again; finished steps are skipped."]);
            return;
        }
        try
        {
            run.Plan = await setup.AnalyseAsync(setup.Client(token), run, chosenAppObjectId, HttpContext.RequestAborted);
            run.Stage = SetupStage.Plan;
        }
        catch (GraphException ex)
        {
            logger.LogWarning("Looking at Microsoft 365 for the setup failed: {Status} {Code}", ex.Status, ex.Code);
            Fail(run, setup.Explain(ex));
        }
    }

    private async Task<List<CheckResult>> CheckAndActivateAsync()
    {
        tokens.Forget();
        // Takes the newest credential still pending, by CreatedAt; with none, the checks run with
        // a null id.
        var pending = await db.GraphCredentials.AsNoTracking()
            .Where(c => c.Status == GraphCredentialStatus.Pending).OrderByDescending(c => c.CreatedAt)
            .FirstOrDefaultAsync();
        var results = await check.RunAsync(pending?.Id);
        // The pending credential is activated only when no check failed.
        if (pending is not null && results.All(r => r.Status != CheckStatus.Failed))
        {
            await certificates.ActivateAsync(pending.Id);
        }
        try
        {
            // Refresh the integration health after the connection change.
            await health.RunAsync(HttpContext.RequestAborted);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogWarning(ex, "Integration health check after connecting Microsoft 365 failed.");
        }
        return results;
    }

    private void Fail(SetupRun run, string message)
    {
        // Clears the token and the plan, so nothing further can act on the run until the user
        // starts again.
        run.ForgetToken();
        run.Plan = null;
        run.Stage = SetupStage.Failed;
        run.Error = message;
    }

    private IActionResult Back(string error)
    {
        TempData["Error"] = error;
        // Errors from the start step go back to Index with the "connect" fragment.
        return RedirectToPage("Index", null, "connect");
    }

    /// <summary>
    /// Throws when the name identifier claim is missing or is not a Guid.
    /// </summary>
    private Guid UserId => Guid.Parse(User.FindFirstValue(ClaimTypes.NameIdentifier)!);

    /// <summary>The domain of an email address or a bare domain, or null when it is none.</summary>
    public static string? DomainOf(string? address)
    {
        var text = (address ?? "").Trim().ToLowerInvariant();
        var at = text.LastIndexOf('@');
        var domain = at >= 0 ? text.Substring(at + 1) : text;
        if (!DomainPattern().IsMatch(domain))
        {
            return null;
        }
        return domain;
    }

    public static string SuggestedMailbox(string domain) => "portal@" + domain;

    /// <summary>
    /// Requires 3 to 253 characters with at least one dot, in lowercase only, which holds because
    /// DomainOf lowercases first.
    /// </summary>
    [GeneratedRegex("^(?=.{3,253}$)[a-z0-9-]+(\\.[a-z0-9-]+)+$")]
    private static partial Regex DomainPattern();

    /// <summary>
    /// One local part, an @, and a host with at least one dot; the length limit is checked
    /// separately.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9._%+-]+@[A-Za-z0-9-]+(\\.[A-Za-z0-9-]+)+$")]
    private static partial Regex MailboxPattern();

    /// <summary>
    /// An https host followed by /sites/ or /teams/ and exactly one name segment, with an optional
    /// trailing slash.
    /// </summary>
    [GeneratedRegex("^https://[A-Za-z0-9.-]+/(sites|teams)/[A-Za-z0-9_.%-]+/?$")]
    private static partial Regex SitePattern();
}
