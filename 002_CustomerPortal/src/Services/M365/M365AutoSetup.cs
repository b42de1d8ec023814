/*
 * Reads a tenant's Microsoft 365 state over Microsoft Graph, then brings it into line with what
 * the portal needs, in two passes. AnalyseAsync changes nothing: it fills a SetupPlan with the app
 * registration, its certificates judged against the portal's own credential store, missing and
 * overbroad Graph permissions, the SharePoint site and the mailbox. ApplyAsync takes that plan and
 * the administrator's removal picks and runs the steps in a fixed order: app, saved settings,
 * certificates, service principal, application permissions, sign-in, site access, backup library,
 * mailbox. The app's object id, client id and service principal id flow from one step into the
 * next and are saved before later steps run. Each finished step adds a CheckResult, and a
 * GraphException that escapes a step ends the run with one failed result.
 */
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.RegularExpressions;
using CustomerPortal.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Services.M365;

/// <summary>
/// Connects the portal to Microsoft 365 with an administrator's delegated token, through Microsoft
/// Graph over HTTPS. It finds or creates the app registration and its service principal, puts this
/// portal's certificate on the app, grants the Microsoft Graph permissions, sets up Sign in with
/// Microsoft, access to the SharePoint site and the backup library, and checks the mailbox.
/// Each change is made only where it is missing. The private key stays on this server.
/// </summary>
public class M365AutoSetup(
    AppDbContext db, MicrosoftSettingsStore settingsStore, GraphCertificateStore certificates,
    IHttpClientFactory httpFactory, MicrosoftSignIn signIn, AuditLog audit, TimeProvider clock,
    IStringLocalizer<SharedResource> L, ILogger<M365AutoSetup> logger)
{
    /// <summary>Microsoft Graph's application id, the same in every tenant.</summary>
    public const string GraphAppId = "00000003-0000-0000-c000-000000000000";

    /// <summary>The setting that holds the app's service principal id in this tenant.</summary>
    public const string ServicePrincipalIdKey = "Microsoft:ServicePrincipalId";

    /// <summary>The application permissions the portal needs.</summary>
    public static readonly string[] Wanted =
        ["Sites.Selected", "User.Read.All", "ProfilePhoto.Read.All", "Application.Read.All"];

    /// <summary>Tenant-wide rights that are never needed and are never added.</summary>
    public static readonly string[] TooBroad =
    [
        "Sites.Read.All", "Sites.ReadWrite.All", "Sites.Manage.All", "Sites.FullControl.All",
        "Files.Read.All", "Files.ReadWrite.All", "Mail.Send", "Mail.ReadWrite", "Mail.Read",
        "Directory.ReadWrite.All", "User.ReadWrite.All", "Mail.ReadBasic", "Mail.ReadBasic.All"
    ];

    private bool _justCreated;

    /// <summary>The wait before a request is retried.</summary>
    public static TimeSpan RetryDelay { get; set; } = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Builds a fresh client on the named "graph" HttpClient for each call, carrying the
    /// administrator's delegated token that the caller passes in.
    /// </summary>
    public GraphClient Client(string delegatedToken)
        => new(httpFactory.CreateClient("graph"), delegatedToken);

    /// <summary>
    /// Reads what is already there. In order: the app the administrator chose; otherwise the app the
    /// portal is configured to use; otherwise every app called CustomerPortal, where a single one is
    /// used and several are offered as a choice.
    /// </summary>
    public async Task<SetupPlan> AnalyseAsync(GraphClient graph, SetupRun run, string? chosenAppObjectId,
        CancellationToken ct)
    {
        SetupPlan plan = new();
        MicrosoftSettings settings = await settingsStore.GetAsync(ct);

        // An explicit choice wins and is read with GetAsync rather than GetOrNullAsync, so a wrong
        // object id throws a GraphException instead of falling back to the stored or named app.
        if (!string.IsNullOrEmpty(chosenAppObjectId))
        {
            JsonElement chosen = await graph.GetAsync(
                $"applications/{Uri.EscapeDataString(chosenAppObjectId)}?$select=id,appId,displayName,createdDateTime,keyCredentials", ct);
            plan.App = ToApp(chosen);
        }
        else if (Guid.TryParse(settings.ClientId, out Guid storedId))
        {
            // The stored client id is only tried when it parses as a GUID; it is looked up by
            // appId, and through GetOrNullAsync a 404, 400 or 403 counts as not found.
            JsonElement? stored = await GetOrNullAsync(graph,
                $"applications(appId='{storedId}')?{"$select=id,appId,displayName,createdDateTime,keyCredentials"}", ct);
            if (stored.HasValue)
            {
                plan.App = ToApp(stored.Value);
            }
            else
            {
                // Recording the id lets the screen say the configured app is gone; App stays null,
                // so the search by name below still runs.
                plan.StoredClientIdNotFound = storedId.ToString();
            }
        }

        if (plan.App is null)
        {
            // The whole filter is escaped so its quotes and spaces survive in the query string.
            string filter = Uri.EscapeDataString("displayName eq 'CustomerPortal'");
            JsonElement found = await graph.GetAsync(
                $"applications?$filter={filter}&$select=id,appId,displayName,createdDateTime,keyCredentials", ct);
            JsonElement values = found.GetProperty("value");
            // Matches are sorted oldest first by createdDateTime, so the offered choices appear in
            // creation order.
            List<FoundApp> ordered = values.EnumerateArray().Select(ToApp)
                .OrderBy(a => a.CreatedAt).ToList();
            // Exactly one match is used without asking; with several, App stays null and the list
            // becomes the choice the administrator must make.
            if (ordered.Count == 1)
            {
                plan.App = ordered[0];
            }
            else
            {
                plan.Apps.AddRange(ordered);
            }
        }

        // Certificates and permissions can only be read when there is an app to read them from.
        if (plan.App is { } app)
        {
            await ReadCertificatesAsync(graph, app, plan, ct);
            await ReadPermissionsAsync(graph, app, plan, ct);
        }
        else if (plan.CreatesApp)
        {
            // Nothing to read, so the screen shows what the click is about to add.
            plan.MissingPermissions.AddRange(Wanted);
        }

        // The site given for this run overrides the stored one; with neither, ReadSiteAsync lists
        // sites to pick from instead of checking one.
        await ReadSiteAsync(graph, run.SiteUrl ?? settings.SiteUrl, plan, ct);
        // The mailbox is checked whether or not an app was found, since the check doesn't depend
        // on it.
        await ReadMailboxAsync(graph, run.Mailbox, plan, ct);

        return plan;
    }

    /// <summary>
    /// Every certificate on the app, judged against this portal's own store: expired, held by the
    /// portal, retired by the portal, named like the portal but unknown to it, or someone else's.
    /// </summary>
    private async Task ReadCertificatesAsync(GraphClient graph, FoundApp app, SetupPlan plan, CancellationToken ct)
    {
        // Only thumbprint and status of the portal's credentials are needed for the classification
        // below; AsNoTracking keeps them out of the change tracker.
        var own = await db.GraphCredentials.AsNoTracking()
            .Select(c => new { c.Thumbprint, c.Status })
            .ToListAsync(ct);
        // Read once so every certificate is judged against the same instant.
        DateTimeOffset now = clock.GetUtcNow();
        foreach (KeyCredential credential in await KeyCredentialsAsync(graph, app.ObjectId, ct))
        {
            // Compared without case, since the stored thumbprints may be cased differently from
            // the upper-cased ones KeyCredentialsAsync returns.
            var known = own.FirstOrDefault(k => string.Equals(k.Thumbprint, credential.Thumbprint, StringComparison.OrdinalIgnoreCase));
            // Expiry is tested first, so an expired certificate is Expired even when the portal
            // holds it; a null EndsAt makes the lifted comparison false, so an undated certificate
            // is never Expired. Then a known non-retired one is ThisPortal, a known retired one
            // Retired, an unknown one with a portal-like name Unknown, anything else Foreign.
            AppCertificateKind kind = credential.EndsAt <= now
                ? AppCertificateKind.Expired
                : known is not null
                    ? known.Status != GraphCredentialStatus.Retired ? AppCertificateKind.ThisPortal : AppCertificateKind.Retired
                    : IsPortalName(credential.DisplayName) ? AppCertificateKind.Unknown : AppCertificateKind.Foreign;
            plan.Certificates.Add(new AppCertificate(
                credential.Thumbprint, credential.DisplayName, credential.EndsAt, kind));
        }
    }

    /// <summary>
    /// Any display name containing CustomerPortal, in any case, counts as the portal's, which
    /// covers the name given to certificates added by SetCertificatesAsync; a null name never does.
    /// </summary>
    private static bool IsPortalName(string? name)
        => name is not null && (name.Contains("CN=CustomerPortal Microsoft Graph", StringComparison.OrdinalIgnoreCase)
           || name.Contains("CustomerPortal", StringComparison.OrdinalIgnoreCase));

    private async Task ReadPermissionsAsync(GraphClient graph, FoundApp app, SetupPlan plan, CancellationToken ct)
    {
        // Without a service principal nothing can be assigned, so granted stays empty and every
        // wanted permission is reported missing.
        JsonElement? principal = await GetOrNullAsync(graph, $"servicePrincipals(appId='{app.AppId}')?$select=id", ct);
        List<string> granted = [];
        if (principal is { } p)
        {
            // Microsoft Graph's own service principal gives both its id, to pick out assignments
            // to it, and its appRoles, to turn role ids into names.
            JsonElement graphSp = await graph.GetAsync("servicePrincipals(appId='00000003-0000-0000-c000-000000000000')?$select=id,appRoles", ct);
            Dictionary<string, string> names = RoleNames(graphSp);
            // All of the app's role assignments are read in one call; those to other resources are
            // dropped just below.
            JsonElement assignments = await graph.GetAsync($"servicePrincipals/{p.GetProperty("id").GetString()}/appRoleAssignments", ct);
            JsonElement values = assignments.GetProperty("value");

            // Only the assignments to Microsoft Graph, by the names Microsoft Graph gives its roles.
            granted.AddRange(values.EnumerateArray()
                .Where(a => a.GetProperty("resourceId").GetString() == graphSp.GetProperty("id").GetString())
                .Select(a => names.GetValueOrDefault(a.GetProperty("appRoleId").GetString() ?? "") ?? ""));
        }
        // The comparison is by name, so an assignment whose role id Microsoft Graph doesn't list
        // maps to an empty name and satisfies nothing.
        plan.MissingPermissions.AddRange(
            Wanted.Where(w => !granted.Contains(w, StringComparer.OrdinalIgnoreCase)));
        // Only broad rights outside Wanted are offered for removal, each once and sorted, for the
        // list the administrator picks from.
        plan.BroadPermissions.AddRange(
            granted.Where(g => TooBroad.Contains(g, StringComparer.OrdinalIgnoreCase) && !Wanted.Contains(g))
                .Distinct().Order());
    }

    private async Task ReadSiteAsync(GraphClient graph, string? siteUrl, SetupPlan plan, CancellationToken ct)
    {
        // With no site to check, the plan gets choices instead; a failed listing is only logged,
        // leaving no choices, no SiteUrl and no SiteError.
        if (string.IsNullOrWhiteSpace(siteUrl))
        {
            // `search=*` lists the sites the signed-in administrator can see, so one can be picked.
            const int maximumSites = 200;
            try
            {
                // One request of at most 200 sites.
                JsonElement found = await graph.GetAsync($"sites?search=*&$select=displayName,webUrl&$top={maximumSites}", ct);
                // Each webUrl is cut down to a site address and kept only if it is https with
                // exactly one segment under /sites/ or /teams/; for example a tenant's root site
                // or a subsite under a team site is left out. Duplicates by address go, then the
                // rest is sorted by name.
                plan.SiteChoices.AddRange(found.GetProperty("value").EnumerateArray()
                    .Select(s => (Name: s.TryGetProperty("displayName", out JsonElement n) ? n.GetString() ?? "" : "",
                                  Address: MicrosoftSettings.SiteAddressFrom(s.GetProperty("webUrl").GetString()) ?? ""))
                    .Where(s => Regex.IsMatch(s.Address, @"^https://[A-Za-z0-9.-]+/(sites|teams)/[A-Za-z0-9_.%-]+$"))
                    .DistinctBy(s => s.Address, StringComparer.OrdinalIgnoreCase)
                    .OrderBy(s => s.Name, StringComparer.CurrentCultureIgnoreCase));
            }
            catch (GraphException ex)
            {
                // Listing is only a convenience, so its failure is logged at information level and
                // the analysis goes on.
                logger.LogInformation("Listing SharePoint sites for the setup failed: {Status}", ex.Status);
            }
            return;
        }

        plan.SiteUrl = siteUrl;
        // A throwaway settings object reuses MicrosoftSettings' parsing of a site URL into host
        // and path.
        MicrosoftSettings probe = new() { SiteUrl = siteUrl };
        if (!probe.TryGetSiteAddress(out string? host, out string? path))
        {
            // An address that can't be parsed is reported without asking Graph.
            plan.SiteError = L["The SharePoint site URL should look like https://yourcompany.sharepoint.com/sites/CustomerUploads."];
            return;
        }
        try
        {
            // Graph addresses a site by path as host:path; only 400 and 404 are taken as a missing
            // site, and any other Graph error propagates out of AnalyseAsync.
            JsonElement site = await graph.GetAsync($"sites/{host}:{path}?$select=id,displayName,webUrl", ct);
            plan.SiteName = site.TryGetProperty("displayName", out JsonElement name) ? name.GetString() : null;
        }
        catch (GraphException ex) when (ex.Status is HttpStatusCode.BadRequest or HttpStatusCode.NotFound)
        {
            plan.SiteError = L["The SharePoint site {0} doesn't exist. Create it first (SharePoint admin center > Sites > Active sites > Create > Team site), or choose another one.", siteUrl];
        }
    }

    /// <summary>
    /// Whether the mailbox exists, and whether it is shared: a shared mailbox's account is disabled,
    /// so <c>accountEnabled</c> false means shared.
    /// </summary>
    private static async Task ReadMailboxAsync(GraphClient graph, string mailbox, SetupPlan plan, CancellationToken ct)
    {
        try
        {
            // The address is escaped so an @ or other characters stay in one path segment; 404,
            // 400 and 403 all mean no mailbox.
            JsonElement? user = await GetOrNullAsync(graph,
                $"users/{Uri.EscapeDataString(mailbox)}?$select=id,displayName,mail,accountEnabled", ct);
            plan.MailboxExists = user.HasValue;
            JsonElement enabled;
            // MailboxShared stays null when the user is missing or accountEnabled is absent or not
            // a boolean, so "unknown" stays apart from "not shared"; for example accountEnabled
            // true gives false.
            plan.MailboxShared = user is { } u && u.TryGetProperty("accountEnabled", out enabled)
                && enabled.ValueKind is JsonValueKind.True or JsonValueKind.False ? !enabled.GetBoolean() : null;
        }
        catch (GraphException)
        {
            // Any other Graph error leaves the shared flag unknown and doesn't set MailboxExists.
            plan.MailboxShared = null;
        }
    }

    /// <summary>
    /// removeThumbprints and removePermissions are the administrator's picks from the plan; each is
    /// checked again in its own step before anything is removed.
    /// </summary>
    public async Task<List<CheckResult>> ApplyAsync(GraphClient graph, SetupRun run, SetupPlan plan,
        IReadOnlyCollection<string> removeThumbprints, IReadOnlyCollection<string> removePermissions, CancellationToken ct)
    {
        List<CheckResult> results = [];
        string clientId;
        try
        {
            // 1. The app registration.
            JsonElement application;
            if (plan.App is { } found)
            {
                // The plan holds only a summary of an existing app, so it is read again in full.
                application = await graph.GetAsync($"applications/{found.ObjectId}", ct);
                results.Add(new CheckResult("App registration", CheckStatus.Passed,
                    L["Using the existing app {0} ({1}).", found.DisplayName, found.AppId]));
            }
            else if (plan.CreatesApp)
            {
                // The created app starts with only a name and audience; certificates, permissions
                // and the redirect address are added by the steps below.
                application = await graph.PostAsync("applications", new
                {
                    displayName = "CustomerPortal",
                    // This tenant, and only this one.
                    signInAudience = "AzureADMyOrg"
                }, ct);
                _justCreated = true;
                results.Add(new CheckResult("App registration", CheckStatus.Passed,
                    L["Created the app registration {0}.", "CustomerPortal"]));
            }
            else
            {
                // Several candidates and no choice: nothing is changed, and the early return also
                // skips the audit entry.
                results.Add(new CheckResult("App registration", CheckStatus.Failed,
                    L["Choose which app the portal should use."]));
                return results;
            }
            // Both ids come from the response, so an existing and a new app take the same path
            // from here; objectId addresses the application object, clientId the app elsewhere.
            string objectId = application.GetProperty("id").GetString()!;
            clientId = application.GetProperty("appId").GetString()!;

            // The client id is kept whatever else goes wrong, so a retry finds the app rather than
            // creating another one.
            run.ClientId = clientId;
            // Saved right away with its own SaveChanges, ahead of the certificates and service
            // principal.
            await SaveSettingsAsync(run, clientId, ct);

            // The certificate goes on before the service principal is looked up;
            // SetCertificatesAsync retries its own calls for a newly made app.
            results.Add(await SetCertificatesAsync(graph, objectId, removeThumbprints, ct));

            // 2. The service principal, read or created with the retry, since a new app may not be
            // visible yet.
            JsonElement? existing = await RetryAsync(
                () => GetOrNullAsync(graph, $"servicePrincipals(appId='{clientId}')?$select=id", ct), ct);
            // A service principal is created only when the lookup found none.
            JsonElement principal = existing
                ?? await RetryAsync(() => graph.PostAsync("servicePrincipals", new { appId = clientId }, ct), ct);
            // Kept on the run and in settings under ServicePrincipalIdKey.
            string spId = principal.GetProperty("id").GetString()!;
            run.ServicePrincipalId = spId;
            await settingsStore.SetAsync(ServicePrincipalIdKey, spId, run.UserId, ct);
            // Kept before the permissions are asked, so a failure below doesn't lose it.
            await db.SaveChangesAsync(ct);

            // Application permissions must exist before sign-in, whose read of
            // requiredResourceAccess then already holds them. Sign-in and backup library turn
            // their Graph errors into warnings; an error from the permissions or site step ends
            // the run through the catch below.
            results.Add(await SetPermissionsAsync(graph, objectId, spId, removePermissions, ct));
            results.Add(await SetSignInAsync(graph, objectId, spId, ct));
            results.Add(await SetSiteAccessAsync(graph, run.SiteUrl, clientId, ct));
            results.Add(await SetBackupLibraryAsync(graph, run.SiteUrl, ct));
            // The mailbox is reported from the plan's reading, not read again.
            results.Add(MailboxResult(run.Mailbox, plan));
        }
        catch (GraphException ex)
        {
            // Status and Code are logged for diagnosis; the administrator sees the explained
            // message instead.
            logger.LogWarning("Connect to Microsoft 365 stopped: {Status} {Code}", ex.Status, ex.Code);
            // Steps that completed before the error keep their results, so the list shows how far
            // the run got.
            results.Add(new CheckResult("Microsoft 365", CheckStatus.Failed, Explain(ex)));
        }

        // Written after a failure as well, with the client id as far as the run got and the
        // removals that were asked for.
        audit.Add("microsoft.connected_in_portal", data: new
        {
            account = run.Account,
            clientId = run.ClientId,
            results = results.Select(r => new { r.Name, status = r.Status.ToString() }),
            removeThumbprints,
            removePermissions
        });
        await db.SaveChangesAsync(ct);
        return results;
    }

    /// <summary>
    /// Stores the tenant, the app's client id, the mailbox and, when one was given, the site.
    /// </summary>
    private async Task SaveSettingsAsync(SetupRun run, string clientId, CancellationToken ct)
    {
        // The stored settings are loaded first so fields this run doesn't set keep their values.
        MicrosoftSettings settings = await settingsStore.GetAsync(ct);
        settings.TenantId = run.TenantId;
        settings.ClientId = clientId;
        settings.SenderMailbox = run.Mailbox;
        // A blank site address keeps the stored one.
        if (!string.IsNullOrWhiteSpace(run.SiteUrl))
        {
            settings.SiteUrl = run.SiteUrl;
        }
        // SaveAsync reports what changed; the audit entry is written only when something did.
        List<string> changed = await settingsStore.SaveAsync(settings, run.UserId, ct);
        if (changed.Count > 0)
        {
            audit.Add("microsoft.settings_changed",
                data: new { changed, source = "connect" });
        }
        await db.SaveChangesAsync(ct);
    }

    /// <remarks>
    /// Makes sure the app carries a certificate of this portal's that is not close to expiry,
    /// generating one when there is none, and drops the certificates asked for that are not the
    /// portal's own. One PATCH writes <c>keyCredentials</c> in full, so additions and removals are
    /// one call.
    /// </remarks>
    private async Task<CheckResult> SetCertificatesAsync(GraphClient graph, string objectId,
        IReadOnlyCollection<string> removeThumbprints, CancellationToken ct)
    {
        DateTimeOffset now = clock.GetUtcNow();
        // Thumbprint and base64 public certificate of each portal certificate that should be on
        // the app.
        List<(string Thumbprint, string Key)> portalCertificates = [];
        // Retired credentials are never put back on the app; the rest are taken oldest first.
        List<GraphCredential> credentials = await db.GraphCredentials.AsNoTracking()
            .Where(c => c.Status != GraphCredentialStatus.Retired)
            .OrderBy(c => c.CreatedAt).ToListAsync(ct);
        // Only unexpired credentials are exported; one whose export returns null or throws
        // CryptographicException is left out, as if the portal didn't hold it.
        foreach (GraphCredential own in credentials.Where(c => c.NotAfter > now))
        {
            try
            {
                (byte[], string)? exported = await certificates.ExportPublicAsync(own.Id, ct);
                if (exported is { } export)
                {
                    portalCertificates.Add((export.Item2, Convert.ToBase64String(export.Item1)));
                }
            }
            catch (CryptographicException)
            {
            }
        }
        // A new certificate is generated unless some credential has more than ExpiryWarning left
        // and was exported. For example, if ExpiryWarning were 30 days and the only certificate
        // ended in 20, that one would still be kept and a second one generated, so both end up on
        // the app.
        if (!credentials.Any(c => c.NotAfter - now > GraphCertificateStore.ExpiryWarning
            && portalCertificates.Any(p => string.Equals(p.Thumbprint, c.Thumbprint, StringComparison.OrdinalIgnoreCase))))
        {
            GraphCredential generated = await certificates.GenerateAsync(ct);
            (byte[], string) export = (await certificates.ExportPublicAsync(generated.Id, ct)).Value;
            portalCertificates.Add((export.Item2, Convert.ToBase64String(export.Item1)));
        }

        // Retried because on a newly made app the read may refer to an object Microsoft doesn't
        // see yet.
        List<KeyCredential> existing = await RetryAsync(() => KeyCredentialsAsync(graph, objectId, ct), ct);
        // Lookup without case, as the thumbprints may come from the administrator's picks in any
        // case.
        HashSet<string> removing = removeThumbprints.ToHashSet(StringComparer.OrdinalIgnoreCase);
        List<object> keep = [];
        int removed = 0;
        int added = 0;
        foreach (KeyCredential credential in existing)
        {
            // Only certificates that are not the portal's can be removed; a portal thumbprint in
            // removeThumbprints is kept.
            if (!portalCertificates.Any(p => string.Equals(p.Thumbprint, credential.Thumbprint, StringComparison.OrdinalIgnoreCase))
                && removing.Contains(credential.Thumbprint))
            {
                removed++;
                continue;
            }
            // The PATCH replaces the whole list, so a credential without its key data couldn't be
            // written back and would be dropped; the step fails instead, before any change is
            // made.
            if (credential.Key is null)
            {
                return new CheckResult("Certificate", CheckStatus.Failed,
                    L["The app has a certificate ({0}) whose data Microsoft didn't return, so the portal can't update the certificates safely. Use \"Manually with the script\" below, or add the portal's certificate by hand.",
                    credential.DisplayName ?? credential.Thumbprint]);
            }
            // Kept entries are written back with their own type, usage and name, or defaults where
            // Microsoft returned none, the thumbprint standing in for a missing name.
            keep.Add(new
            {
                type = credential.Type ?? "AsymmetricX509Cert",
                usage = credential.Usage ?? "Verify",
                key = credential.Key,
                displayName = credential.DisplayName ?? credential.Thumbprint
            });
        }

        // Portal certificates not yet on the app are appended under the portal's name, which
        // IsPortalName later recognises.
        foreach ((string thumbprint, string key) in portalCertificates)
        {
            if (!existing.Any(c => string.Equals(c.Thumbprint, thumbprint, StringComparison.OrdinalIgnoreCase)))
            {
                keep.Add(new
                {
                    type = "AsymmetricX509Cert",
                    usage = "Verify",
                    key,
                    displayName = "CN=CustomerPortal Microsoft Graph"
                });
                added++;
            }
        }
        // Nothing added or removed: no PATCH is sent.
        if (removed == 0 && added == 0)
        {
            return new CheckResult("Certificate", CheckStatus.Passed,
                L["This portal's certificate is already on the app."]);
        }
        // One PATCH for additions and removals together, retried for a newly made app.
        await RetryAsync(() => graph.PatchAsync($"applications/{objectId}", new { keyCredentials = keep }, ct), ct);

        audit.Add("microsoft.app_certificates_updated", data: new
        {
            added,
            removed,
            portal = removeThumbprints
        });
        // keep.Count is the total the app now carries: kept existing entries plus the added ones.
        return new CheckResult("Certificate", CheckStatus.Passed,
            L["Certificates updated: {0} added, {1} removed. The app now has {2} certificate(s). The private key stays on this server.",
                added, removed, keep.Count]);
    }

    /// <summary>
    /// The application permissions of <see cref="Wanted"/>, declared in <c>requiredResourceAccess</c>
    /// and granted as app role assignments. A removal is made only for a permission asked for that is
    /// in <see cref="TooBroad"/> and not in <see cref="Wanted"/>.
    /// </summary>
    private async Task<CheckResult> SetPermissionsAsync(GraphClient graph, string objectId, string spId,
        IReadOnlyCollection<string> removePermissions, CancellationToken ct)
    {
        // Microsoft Graph's service principal gives its id, as the resource of each assignment,
        // and its appRoles, to map permission names to ids.
        JsonElement sp = await graph.GetAsync(
            "servicePrincipals(appId='00000003-0000-0000-c000-000000000000')?$select=id,appRoles", ct);
        JsonElement graphSp = sp;
        string graphSpId = graphSp.GetProperty("id").GetString()!;
        Dictionary<string, string> names = RoleNames(graphSp);
        // Filled with the id of every entry in Wanted, or the step returns early.
        Dictionary<string, string> roleIds = new(StringComparer.OrdinalIgnoreCase);
        foreach (string wanted in Wanted)
        {
            // Only a role that applications may hold counts; a role with the same value meant for
            // users alone is passed over.
            JsonElement role = sp.GetProperty("appRoles").EnumerateArray()
                .FirstOrDefault(r => r.GetProperty("value").GetString() == wanted
                    && r.GetProperty("allowedMemberTypes").EnumerateArray().Any(t => t.GetString() == "Application"));
            // FirstOrDefault on JsonElement gives default, whose ValueKind is Undefined, meaning
            // not found; any missing role stops the step before anything changes.
            if (role.ValueKind == JsonValueKind.Undefined)
            {
                return new CheckResult("Graph permissions", CheckStatus.Failed,
                    L["Microsoft Graph has no application permission {0} in this organization.", wanted]);
            }
            roleIds[wanted] = role.GetProperty("id").GetString()!;
        }

        // requiredResourceAccess is an array, one entry per resource. Adding a permission means
        // filling in Microsoft Graph's entry without removing the resources already there. The
        // permissions being removed below are dropped from the same entry in the same PATCH.
        JsonElement app = await graph.GetAsync($"applications/{objectId}?$select=requiredResourceAccess", ct);
        // Read fresh here so entries for other resources are written back unchanged.
        List<RequiredAccess> required = ReadRequired(app);
        // graphAccess is the same object as the entry in required, or is added to it just below,
        // so edits to its Access list reach the later PATCH through Body(required).
        RequiredAccess graphAccess = required.FirstOrDefault(r => r.ResourceAppId == GraphAppId)
            ?? new RequiredAccess(GraphAppId, []);
        if (!required.Contains(graphAccess))
        {
            required.Add(graphAccess);
        }
        bool changedApp = false;
        // Each wanted role id is declared as a Role once; entries already there, including
        // delegated scopes, stay as they are.
        foreach (string id in roleIds.Values.Where(id =>
            !graphAccess.Access.Any(a => a.Id == id && a.Type == "Role")))
        {
            graphAccess.Access.Add(new ResourceAccess(id, "Role"));
            changedApp = true;
        }

        // The assignments already made to Microsoft Graph.
        JsonElement existing = await graph.GetAsync($"servicePrincipals/{spId}/appRoleAssignments", ct);
        // Assignment id and role id of each assignment to Microsoft Graph; the assignment id is
        // what a removal deletes.
        List<(string assignmentId, string roleId)> assignments = existing.GetProperty("value").EnumerateArray()
            .Where(a => a.GetProperty("resourceId").GetString() == graphSpId)
            .Select(a => (a.GetProperty("id").GetString()!, a.GetProperty("appRoleId").GetString()!))
            .ToList();

        List<string> added = [];
        // A role already assigned is skipped; a missing one is assigned with the administrator's
        // token and retried while the new service principal may not be visible yet.
        foreach ((string name, string roleId) in roleIds)
        {
            if (assignments.Any(a => a.roleId == roleId))
            {
                continue;
            }
            await RetryAsync(() => graph.PostAsync(
                $"servicePrincipals/{spId}/appRoleAssignments",
                new { principalId = spId, resourceId = graphSpId, appRoleId = roleId }, ct), ct);
            added.Add(name);
        }

        List<string> removed = [];
        // A removal needs four things: Microsoft Graph knows the role id, the administrator asked
        // for it, it is in TooBroad, and it is not in Wanted. For example a request for Mail.Send
        // removes it, a request for User.Read.All is ignored.
        foreach ((string assignmentId, string roleId) in assignments)
        {
            string? name = names.GetValueOrDefault(roleId);
            if (name is null || !removePermissions.Contains(name, StringComparer.OrdinalIgnoreCase)
                || !TooBroad.Contains(name) || Wanted.Contains(name))
            {
                continue;
            }
            // Deleting the assignment revokes the right, and dropping the role id from the
            // declaration stops the app asking for it again.
            await graph.DeleteAsync($"servicePrincipals/{spId}/appRoleAssignments/{assignmentId}", ct);
            graphAccess.Access.RemoveAll(a => a.Id == roleId);
            removed.Add(name);
            changedApp = true;
        }

        // One PATCH covers every declaration added or removed above; Body leaves out a resource
        // with no entries left.
        if (changedApp)
        {
            await graph.PatchAsync($"applications/{objectId}", new { requiredResourceAccess = Body(required) }, ct);
        }

        // Broad rights still assigned after this run, because they weren't picked, turn the result
        // into a warning.
        List<string> still = assignments.Select(a => names.GetValueOrDefault(a.roleId))
            .Where(n => n is not null && TooBroad.Contains(n) && !Wanted.Contains(n) && !removed.Contains(n))
            .Select(n => n!).ToList();
        if (added.Count > 0 || removed.Count > 0)
        {
            audit.Add("microsoft.app_permissions_updated", data: new { added, removed });
        }
        // The summary names the rights just granted, otherwise confirms all wanted ones.
        string summary = added.Count > 0
            ? L["Granted {0} with admin consent.", string.Join(", ", added)].Value
            : L["{0} are granted.", string.Join(", ", Wanted)].Value;
        if (removed.Count > 0)
        {
            summary += " " + L["Removed {0}.", string.Join(", ", removed)];
        }
        return still.Count > 0
            ? new CheckResult("Graph permissions", CheckStatus.Warning,
                summary + " " + L["The app also still has {0}, which reaches far more than one site or mailbox.",
                    string.Join(", ", still)])
            : new CheckResult("Graph permissions", CheckStatus.Passed, summary);
    }

    /// <summary>
    /// Sign in with Microsoft for staff: the portal's redirect address on the app, the delegated
    /// scopes in <c>requiredResourceAccess</c>, and one AllPrincipals grant from this app's service
    /// principal to Microsoft Graph's. Skipped without a public https address.
    /// </summary>
    private async Task<CheckResult> SetSignInAsync(GraphClient graph, string objectId, string spId, CancellationToken ct)
    {
        string redirectUri = signIn.RedirectUri();
        // Only an absolute https redirect address is set up; an http or relative address skips the
        // step with its own status rather than failing.
        if (!Uri.TryCreate(redirectUri, UriKind.Absolute, out Uri? uri) || uri.Scheme != Uri.UriSchemeHttps)
        {
            return new CheckResult("Sign in with Microsoft", CheckStatus.Skipped,
                L["The portal has no public https address yet, so Sign in with Microsoft for staff is not set up. Everything else works."]);
        }
        try
        {
            JsonElement app = await graph.GetAsync($"applications/{objectId}?$select=web,requiredResourceAccess", ct);
            // A missing or non-object web property becomes default, which the pattern checks below
            // treat as nothing there.
            JsonElement existing = app.TryGetProperty("web", out JsonElement w) && w.ValueKind == JsonValueKind.Object
                ? w : default;
            // The existing redirect addresses, with empty or non-string entries dropped.
            List<string> uris = existing is { ValueKind: JsonValueKind.Object } o
                && o.TryGetProperty("redirectUris", out JsonElement r) && r.ValueKind == JsonValueKind.Array
                    ? r.EnumerateArray().Select(u => u.GetString() ?? "").Where(u => u.Length > 0).ToList()
                    : [];
            // Exact, case-sensitive match; when the address is already listed, web is not touched.
            if (!uris.Contains(redirectUri))
            {
                // The new list is the old one plus the portal's address, so other apps' redirects
                // stay.
                Dictionary<string, object?> web = new() { ["redirectUris"] = uris.Append(redirectUri).ToArray() };
                // What is already there is kept: homePageUrl, logoutUrl and both token flags.
                if (existing is { ValueKind: JsonValueKind.Object } c)
                {
                    foreach (string property in new[] { "homePageUrl", "logoutUrl" })
                    {
                        if (c.TryGetProperty(property, out JsonElement propertyValue) && propertyValue.ValueKind == JsonValueKind.String)
                        {
                            web[property] = propertyValue.GetString();
                        }
                    }
                    if (c.TryGetProperty("implicitGrantSettings", out JsonElement settings)
                        && settings.ValueKind == JsonValueKind.Object)
                    {
                        // Only a flag that is true stays true; a missing or non-boolean flag is
                        // written as false.
                        web["implicitGrantSettings"] = new
                        {
                            enableIdTokenIssuance = settings.TryGetProperty("enableIdTokenIssuance", out JsonElement id) && id.ValueKind == JsonValueKind.True,
                            enableAccessTokenIssuance = settings.TryGetProperty("enableAccessTokenIssuance", out JsonElement access) && access.ValueKind == JsonValueKind.True
                        };
                    }
                }
                await graph.PatchAsync($"applications/{objectId}", new { web }, ct);
            }

            JsonElement graphSp = await graph.GetAsync(
                "servicePrincipals(appId='00000003-0000-0000-c000-000000000000')?$select=id,oauth2PermissionScopes", ct);
            string graphSpId = graphSp.GetProperty("id").GetString()!;
            List<string> scopeIds = [];
            // Each scope the sign-in asks for must exist as a delegated permission; a missing one
            // ends the step at a warning, after the redirect address may already have been
            // written.
            foreach (string scope in MicrosoftSignIn.Scopes)
            {
                JsonElement permission = graphSp.GetProperty("oauth2PermissionScopes").EnumerateArray()
                    .FirstOrDefault(s => s.GetProperty("value").GetString() == scope);
                if (permission.ValueKind == JsonValueKind.Undefined)
                {
                    return new CheckResult("Sign in with Microsoft", CheckStatus.Warning,
                        L["Microsoft Graph has no delegated permission {0} in this organization.", scope]);
                }
                scopeIds.Add(permission.GetProperty("id").GetString()!);
            }

            // This requiredResourceAccess was read at the start of the step, after
            // SetPermissionsAsync's PATCH, so it already holds the application roles and they are
            // written back with the scopes.
            List<RequiredAccess> required = ReadRequired(app);
            RequiredAccess? graphAccess = required.FirstOrDefault(x => x.ResourceAppId == GraphAppId);
            if (graphAccess is null)
            {
                graphAccess = new RequiredAccess(GraphAppId, []);
                required.Add(graphAccess);
            }
            // Only scopes not yet declared as type Scope are added; none missing means no PATCH.
            List<string> add = scopeIds.Where(id => !graphAccess.Access.Any(a => a.Id == id && a.Type == "Scope")).ToList();
            if (add.Count > 0)
            {
                graphAccess.Access.AddRange(add.Select(id => new ResourceAccess(id, "Scope")));
                await graph.PatchAsync($"applications/{objectId}", new { requiredResourceAccess = Body(required) }, ct);
            }

            // The filter finds the tenant-wide grant from this app to Microsoft Graph; only the
            // first match is used.
            string filter = Uri.EscapeDataString($"clientId eq '{spId}' and consentType eq 'AllPrincipals' and resourceId eq '{graphSpId}'");
            JsonElement granted = await graph.GetAsync($"oauth2PermissionGrants?$filter={filter}", ct);
            JsonElement value = granted.GetProperty("value").EnumerateArray().FirstOrDefault();
            if (value.ValueKind == JsonValueKind.Undefined)
            {
                // No grant yet: one is created with every sign-in scope, space-separated.
                await graph.PostAsync("oauth2PermissionGrants", new
                {
                    clientId = spId,
                    consentType = "AllPrincipals",
                    resourceId = graphSpId,
                    // The scopes the portal asks for at sign-in.
                    scope = string.Join(' ', MicrosoftSignIn.Scopes)
                }, ct);
            }
            else
            {
                // Missing scopes are appended after the ones already granted, which are kept in
                // their order; for example a grant of "a b" missing "c" becomes "a b c".
                string have = value.TryGetProperty("scope", out JsonElement s) ? s.GetString() ?? "" : "";
                List<string> missing = MicrosoftSignIn.Scopes.Where(x => !have.Split(' ', StringSplitOptions.RemoveEmptyEntries).Contains(x)).ToList();
                if (missing.Count > 0)
                {
                    await graph.PatchAsync($"oauth2PermissionGrants/{value.GetProperty("id").GetString()}", new
                    {
                        scope = string.Join(' ', have.Split(' ', StringSplitOptions.RemoveEmptyEntries).Concat(missing))
                    }, ct);
                }
            }
            return new CheckResult("Sign in with Microsoft", CheckStatus.Passed,
                L["Staff can sign in with Microsoft once an owner turns it on under Settings > Sign-in."]);
        }
        catch (GraphException ex)
        {
            // A Graph error here becomes a warning, so the remaining steps still run.
            return new CheckResult("Sign in with Microsoft", CheckStatus.Warning,
                L["Sign in with Microsoft could not be set up: {0} Everything else works.", Explain(ex)]);
        }
    }

    /// <summary>
    /// Write access for the app to the one SharePoint site, through <c>sites/{id}/permissions</c>:
    /// granted when no grant names the app yet, and raised to write when one only reads.
    /// </summary>
    private async Task<CheckResult> SetSiteAccessAsync(GraphClient graph, string? siteUrl, string clientId, CancellationToken ct)
    {
        // Unlike ReadSiteAsync, no site means the step fails, since access can't be granted to
        // nothing.
        MicrosoftSettings probe = new() { SiteUrl = siteUrl };
        if (!probe.TryGetSiteAddress(out string? host, out string? path))
        {
            return new CheckResult("SharePoint site", CheckStatus.Failed,
                L["Choose the SharePoint site for customer files."]);
        }
        JsonElement site;
        try
        {
            // 400 and 404 mean the site doesn't exist; any other Graph error propagates and ends
            // the run.
            site = await graph.GetAsync($"sites/{host}:{path}?$select=id,displayName,webUrl", ct);
        }
        catch (GraphException ex) when (ex.Status is HttpStatusCode.BadRequest or HttpStatusCode.NotFound)
        {
            return new CheckResult("SharePoint site", CheckStatus.Failed,
                L["The SharePoint site {0} doesn't exist. Create it first (SharePoint admin center > Sites > Active sites > Create > Team site), or choose another one.", siteUrl ?? ""]);
        }
        string siteId = site.GetProperty("id").GetString()!;
        string siteName = site.TryGetProperty("displayName", out JsonElement name) ? name.GetString() ?? "" : "";

        // Only grants naming the app, in either identity property, matched on client id without
        // case.
        JsonElement existing = await graph.GetAsync($"sites/{siteId}/permissions", ct);
        List<JsonElement> grants = existing.GetProperty("value").EnumerateArray()
            .Where(p => Identities(p).Contains(clientId, StringComparer.OrdinalIgnoreCase)).ToList();
        // Any grant with write, owner or fullcontrol is enough; for example one with roles
        // ["read"] is raised below.
        if (grants.Any(p => Roles(p).Any(r => r is "write" or "owner" or "fullcontrol")))
        {
            return new CheckResult("SharePoint site", CheckStatus.Passed,
                L["The app may write to the site \"{0}\".", siteName]);
        }
        if (grants.Count > 0)
        {
            // Only the first grant naming the app is raised to write; any others are left as they
            // are.
            await graph.PatchAsync($"sites/{siteId}/permissions/{grants[0].GetProperty("id").GetString()}",
                new { roles = new[] { "write" } }, ct);
            return new CheckResult("SharePoint site", CheckStatus.Passed,
                L["Changed the app's access to the site \"{0}\" from read to write.", siteName]);
        }

        // A new grant for this one site only, retried while a newly made app may not be visible to
        // SharePoint yet.
        await RetryAsync(() => graph.PostAsync($"sites/{siteId}/permissions",
            new
            {
                roles = new[] { "write" },
                grantedToIdentities = new[] { new { application = new { id = clientId, displayName = "CustomerPortal" } } }
            }, ct), ct);
        audit.Add("microsoft.site_access_granted", data: new { site = siteUrl, role = "write" });
        return new CheckResult("SharePoint site", CheckStatus.Passed,
            L["Gave the app write access to the site \"{0}\" only.", siteName]);
    }

    /// <summary>
    /// The document library for the portal's backups, made on the site when it is not there yet.
    /// </summary>
    private async Task<CheckResult> SetBackupLibraryAsync(GraphClient graph, string? siteUrl, CancellationToken ct)
    {
        // The library's name comes from Microsoft365SetupScript's helper, which reads it from the
        // database.
        string name = await Microsoft365SetupScript.BackupLibraryAsync(db, ct);
        MicrosoftSettings probe = new() { SiteUrl = siteUrl };
        // Without a site this is only a warning, as the site step already reports the failure.
        if (!probe.TryGetSiteAddress(out string? host, out string? path))
        {
            return new CheckResult("Backup library", CheckStatus.Warning,
                L["Choose the SharePoint site for customer files."]);
        }
        try
        {
            JsonElement site = await graph.GetAsync($"sites/{host}:{path}?$select=id", ct);
            string siteId = site.GetProperty("id").GetString()!;
            JsonElement drives = await graph.GetAsync($"sites/{siteId}/drives?$select=id,name", ct);
            // A drive with the same name, compared without case, counts as the library.
            if (drives.GetProperty("value").EnumerateArray()
                .Any(d => string.Equals(d.GetProperty("name").GetString(), name, StringComparison.OrdinalIgnoreCase)))
            {
                return new CheckResult("Backup library", CheckStatus.Passed,
                    L["The backup library \"{0}\" exists.", name]);
            }
            try
            {
                // Making a list with the documentLibrary template makes the library; a 409
                // Conflict means it already exists and is treated as success.
                await graph.PostAsync($"sites/{siteId}/lists", new Dictionary<string, object>
                {
                    ["displayName"] = name,
                    ["list"] = new { template = "documentLibrary" }
                }, ct);
            }
            catch (GraphException ex) when (ex.Status == HttpStatusCode.Conflict)
            {
                return new CheckResult("Backup library", CheckStatus.Passed,
                    L["The backup library \"{0}\" exists.", name]);
            }
            audit.Add("microsoft.backup_library_created", data: new
            {
                site = siteUrl,
                library = name
            });
            return new CheckResult("Backup library", CheckStatus.Passed,
                L["Made the document library \"{0}\" for the portal's backups.", name]);
        }
        catch (GraphException ex)
        {
            // Any other Graph error is logged and becomes a warning with Microsoft's message and
            // the manual steps, so setup still completes.
            logger.LogWarning("The backup library could not be made: {Status} {Code}", ex.Status, ex.Code);
            return new CheckResult("Backup library", CheckStatus.Warning,
                L["The backup library \"{0}\" could not be made ({1}). Make it on the SharePoint site: Site contents > New > Document library, name \"{0}\".",
                    name, ex.Message]);
        }
    }

    private CheckResult MailboxResult(string mailbox, SetupPlan plan)
    {
        // A missing mailbox is only a warning, as it is made in a later step outside this service.
        if (!plan.MailboxExists)
        {
            return new CheckResult("Portal mailbox", CheckStatus.Warning,
                L["There is no mailbox {0} yet. The Exchange step below creates it as a free shared mailbox.", mailbox]);
        }
        // Only a known personal mailbox gets the note; null, meaning unknown, gets the plain
        // message.
        return plan.MailboxShared == false
            ? new CheckResult("Portal mailbox", CheckStatus.Passed,
                L["The mailbox {0} exists. It is a user's own mailbox; a shared mailbox would be free.", mailbox])
            : new CheckResult("Portal mailbox", CheckStatus.Passed,
                L["The mailbox {0} exists.", mailbox]);
    }

    /// <summary>
    /// The app's key credentials. The thumbprint comes from the certificate itself, otherwise from
    /// <c>customKeyIdentifier</c>, otherwise from <c>keyId</c>; a credential whose key data Microsoft
    /// didn't return is still listed.
    /// </summary>
    private static async Task<List<KeyCredential>> KeyCredentialsAsync(GraphClient graph, string objectId, CancellationToken ct)
    {
        // Read on its own so the certificate step and the analysis share one parser.
        JsonElement application = await graph.GetAsync($"applications/{objectId}?$select=keyCredentials", ct);
        List<KeyCredential> credentials = [];
        // An app without a keyCredentials array yields an empty list.
        if (!application.TryGetProperty("keyCredentials", out JsonElement list) || list.ValueKind != JsonValueKind.Array)
        {
            return credentials;
        }
        foreach (JsonElement item in list.EnumerateArray())
        {
            // Microsoft may leave key out; such an entry is still listed, with a null Key.
            string? key = item.TryGetProperty("key", out JsonElement k) && k.ValueKind == JsonValueKind.String
                ? k.GetString() : null;
            string? thumbprint = null;
            if (key is not null)
            {
                // A thumbprint taken from the certificate bytes, when they load, is the most
                // reliable; unreadable bytes fall through to the next source.
                try
                {
                    using X509Certificate2 cert = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(key));
                    thumbprint = cert.Thumbprint;
                }
                catch (Exception ex) when (ex is CryptographicException or FormatException) { }
            }
            if (thumbprint is null && item.TryGetProperty("customKeyIdentifier", out JsonElement cki)
                && cki.ValueKind == JsonValueKind.String)
            {
                try
                {
                    // customKeyIdentifier is tried as base64 and turned into hex; a value that
                    // isn't base64 is used as it stands.
                    thumbprint = Convert.ToHexString(Convert.FromBase64String(cki.GetString()!));
                }
                catch (FormatException)
                {
                    thumbprint = cki.GetString();
                }
            }
            // keyId is the last resort, and an empty thumbprint is used when even that is missing.
            thumbprint ??= item.TryGetProperty("keyId", out JsonElement kid) ? kid.GetString() ?? "" : "";
            // null when missing or unparsable, which ReadCertificatesAsync treats as not expired.
            DateTimeOffset? endsAt = item.TryGetProperty("endDateTime", out JsonElement end)
                && end.ValueKind == JsonValueKind.String
                && DateTimeOffset.TryParse(end.GetString(), out DateTimeOffset parsed) ? parsed : null;
            // Upper-cased so comparisons with hex thumbprints line up.
            credentials.Add(new KeyCredential(
                thumbprint.ToUpperInvariant(),
                Str(item, "displayName"),
                endsAt,
                key,
                Str(item, "type"),
                Str(item, "usage")));
        }
        return credentials;
    }

    private sealed record KeyCredential(
        string Thumbprint, string? DisplayName, DateTimeOffset? EndsAt, string? Key, string? Type, string? Usage);

    /// <summary>
    /// id and appId must be present or GetProperty throws; the certificate count is the length of
    /// keyCredentials, or 0 when it is missing.
    /// </summary>
    private static FoundApp ToApp(JsonElement a)
        => new(
            a.GetProperty("id").GetString()!,
            a.GetProperty("appId").GetString()!,
            Str(a, "displayName") ?? "",
            a.TryGetProperty("createdDateTime", out JsonElement created)
                && created.ValueKind == JsonValueKind.String
                && DateTimeOffset.TryParse(created.GetString(), out DateTimeOffset createdAt)
                    ? createdAt : null,
            a.TryGetProperty("keyCredentials", out JsonElement certs) && certs.ValueKind == JsonValueKind.Array
                ? certs.GetArrayLength() : 0);

    /// <summary>
    /// Grouping by id first keeps a duplicated role id from throwing in ToDictionary; the first
    /// role's value wins.
    /// </summary>
    private static Dictionary<string, string> RoleNames(JsonElement graphServicePrincipal)
        => graphServicePrincipal.GetProperty("appRoles").EnumerateArray()
            .GroupBy(r => r.GetProperty("id").GetString() ?? "")
            .ToDictionary(g => g.Key, g => g.First().GetProperty("value").GetString() ?? "");

    /// <summary>
    /// Returns new, editable lists so callers can change the entries and write them back with Body.
    /// </summary>
    private static List<RequiredAccess> ReadRequired(JsonElement app)
    {
        if (!app.TryGetProperty("requiredResourceAccess", out JsonElement required) || required.ValueKind != JsonValueKind.Array)
        {
            return [];
        }
        return required.EnumerateArray().Select(r => new RequiredAccess(
            r.GetProperty("resourceAppId").GetString()!,
            r.TryGetProperty("resourceAccess", out JsonElement access) && access.ValueKind == JsonValueKind.Array
                ? access.EnumerateArray().Select(a => new ResourceAccess(a.GetProperty("id").GetString()!, a.GetProperty("type").GetString()!)).ToList()
                : [])).ToList();
    }

    /// <summary>
    /// Shapes the entries into Graph's JSON form and drops any resource with no entries left.
    /// </summary>
    private static object Body(List<RequiredAccess> required)
        => required.Where(r => r.Access.Count > 0)
            .Select(r => new { resourceAppId = r.ResourceAppId, resourceAccess = r.Access.Select(a => new { id = a.Id, type = a.Type }) })
            .ToList();

    private sealed record ResourceAccess(string Id, string Type);

    /// <summary>
    /// Access is an editable list; the permission steps change it in place.
    /// </summary>
    private sealed record RequiredAccess(string ResourceAppId, List<ResourceAccess> Access);

    /// <summary>
    /// Reads both identity properties; an app named in both yields its id twice, which doesn't
    /// matter to the Contains test that uses this.
    /// </summary>
    private static IEnumerable<string> Identities(JsonElement permission)
    {
        foreach (string property in new[] { "grantedToIdentitiesV2", "grantedToIdentities" })
        {
            if (!permission.TryGetProperty(property, out JsonElement identities) || identities.ValueKind != JsonValueKind.Array)
            {
                continue;
            }
            foreach (JsonElement i in identities.EnumerateArray())
            {
                if (i.TryGetProperty("application", out JsonElement app) && app.ValueKind == JsonValueKind.Object)
                {
                    string? id = Str(app, "id");
                    if (id is not null)
                    {
                        yield return id;
                    }
                }
            }
        }
    }

    /// <summary>
    /// A permission without a roles array has no roles; null entries become empty strings.
    /// </summary>
    private static IEnumerable<string> Roles(JsonElement permission)
        => permission.TryGetProperty("roles", out JsonElement roles) && roles.ValueKind == JsonValueKind.Array
            ? roles.EnumerateArray().Select(r => r.GetString() ?? "") : [];

    /// <summary>
    /// Returns the value only for a string; any other kind, a missing property or a non-object
    /// element gives null.
    /// </summary>
    private static string? Str(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;

    /// <summary>
    /// 404, 400 and 403 all read as "not there", so an object the account may not read looks
    /// absent; any other Graph error propagates.
    /// </summary>
    private static async Task<JsonElement?> GetOrNullAsync(GraphClient graph, string path, CancellationToken ct)
    {
        try
        {
            return await graph.GetAsync(path, ct);
        }
        catch (GraphException ex) when (ex.Status is HttpStatusCode.NotFound or HttpStatusCode.BadRequest
                                            or HttpStatusCode.Forbidden)
        {
            return null;
        }
    }

    /// <summary>Retries a request that refers to an object Microsoft has only just created.</summary>
    private async Task<T> RetryAsync<T>(Func<Task<T>> action, CancellationToken ct)
    {
        // attempt runs from 0; retries are allowed while it is below 8, so at most nine calls and
        // eight waits, which at the default RetryDelay of 5 seconds is 40 seconds.
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                // Any other error, or this error on the last attempt, leaves the loop through the
                // exception.
                return await action();
            }
            catch (GraphException ex) when (
                ex.Status == HttpStatusCode.BadRequest
                && ex.Message.Contains("does not reference a valid", StringComparison.OrdinalIgnoreCase)
                && attempt < 8)
            {
                // The wait honours cancellation, which ends the retries with an exception.
                await Task.Delay(RetryDelay, ct);
            }
        }
    }

    /// <summary>
    /// 401 and 403 point to missing admin rights; every other status gets the general refusal, both
    /// with Microsoft's own message.
    /// </summary>
    public string Explain(GraphException ex)
        => ex.Status is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden
            ? L["Your account may not do this in Microsoft 365. Sign in as a Global Administrator and try again. Microsoft says: {0}", ex.Message]
            : L["Microsoft 365 refused the change. Microsoft says: {0}", ex.Message];
}
