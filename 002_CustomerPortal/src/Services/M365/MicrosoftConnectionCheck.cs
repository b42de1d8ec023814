/*
 * Runs an ordered series of checks on the portal's Microsoft 365 connection and returns one
 * CheckResult per step reached, in the order the steps ran. RunAsync goes through settings, the
 * stored certificate, Entra sign-in, the token's roles, the SharePoint site, the library and a
 * write test. Most failures end the run early, but permission and mailbox findings only add their
 * own result. Every exit from RunAsync goes through FinishAsync, which adds one audit entry
 * listing each step's outcome and saves the database context. SendTestEmailAsync is a separate
 * path that signs in, sends one branded message and audits the outcome, while ExtractAadsts and
 * ExplainSignInError turn Entra error text into localized advice.
 */
using System.Globalization;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using CustomerPortal.Data;
using CustomerPortal.Services.Branding;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Services.M365;

/// <summary>
/// Tests, step by step, that the portal can reach what it was given (admin › Tools, and the
/// setup script's output). Every step stands on its own, so an advisor who registered the app but
/// has not granted access yet still sees which permission is missing, and every message is in
/// the portal's own language rather than an exception.
/// </summary>
public class MicrosoftConnectionCheck
{
    /// <summary>
    /// The name of the step that checks the portal mailbox.
    /// </summary>
    public const string PortalMailboxCheck = "Incoming mail";

    // Roles that outreach could still use but which give far more than a list of users: anyone
    // able to read every site or every mailbox does not need Sites.Selected or User.Read.All.
    private static readonly string[] TooBroadRoles =
    [
        "Sites.Read.All", "Sites.ReadWrite.All", "Sites.Manage.All", "Sites.FullControl.All",
        "Files.Read.All", "Files.ReadWrite.All", "Mail.Send", "Mail.ReadWrite", "Mail.Read",
        "Directory.ReadWrite.All", "User.ReadWrite.All", "Mail.ReadBasic", "Mail.ReadBasic.All",
    ];

    private readonly MicrosoftSettingsStore settingsStore;
    private readonly GraphCertificateStore certificates;
    private readonly IGraphTokenSource tokens;
    private readonly IHttpClientFactory httpFactory;
    private readonly BrandingCache branding;
    /// <summary>
    /// Shared with FinishAsync and SendTestEmailAsync, which call SaveChangesAsync on it right
    /// after adding their audit entry. It is also the source of the credential and advisor lookups.
    /// </summary>
    private readonly AppDbContext db;
    private readonly AuditLog audit;
    private readonly TimeProvider clock;
    /// <summary>
    /// Indexing with an English text returns the localized text, and any extra arguments fill its
    /// {0} and {1} placeholders. Field names and messages are all passed through it, so results
    /// never show raw exception text except where ex.Message is placed into a placeholder.
    /// </summary>
    private readonly IStringLocalizer<SharedResource> L;
    private readonly ILogger<MicrosoftConnectionCheck> logger;

    public MicrosoftConnectionCheck(
        MicrosoftSettingsStore settingsStore,
        GraphCertificateStore certificates,
        IGraphTokenSource tokens,
        IHttpClientFactory httpFactory,
        BrandingCache branding,
        AppDbContext db,
        AuditLog audit,
        TimeProvider clock,
        IStringLocalizer<SharedResource> L,
        ILogger<MicrosoftConnectionCheck> logger)
    {
        this.settingsStore = settingsStore;
        this.certificates = certificates;
        this.tokens = tokens;
        this.httpFactory = httpFactory;
        this.branding = branding;
        this.db = db;
        this.audit = audit;
        this.clock = clock;
        this.L = L;
        this.logger = logger;
    }

    /// <param name="certificateId">
    /// The certificate the administrator's step-2 file was made for (the setup script stamps
    /// its id into the file). Lets the check confirm that the very certificate Entra now holds
    /// is the one registered under Settings, so replacing a certificate cannot leave sign-in
    /// broken in the background.
    /// </param>
    public async Task<List<CheckResult>> RunAsync(Guid? certificateId = null, CancellationToken ct = default)
    {
        // Results are appended in run order, so a caller sees the steps in sequence, ending with
        // the step that stopped the run.
        var results = new List<CheckResult>();
        var settings = await this.settingsStore.GetAsync(ct);

        // Each missing field's name is itself looked up in the localizer before the names are
        // joined with ", ". For example, two missing fields give one Failed result naming both.
        var missing = settings.MissingFields().Select(f => this.L[f].Value).ToList();
        if (missing.Count > 0)
        {
            results.Add(new CheckResult("Settings", CheckStatus.Failed,
                this.L["Fill in: {0}. The setup script (step 2) prints any IDs that are missing.",
                    string.Join(", ", missing)]));
            return await this.FinishAsync(results, ct);
        }

        // The two outputs form the Graph address sites/{hostName}:{sitePath} used in the site
        // lookup further down. A URL that cannot be split stops the run here.
        if (!settings.TryGetSiteAddress(out var hostName, out var sitePath))
        {
            results.Add(new CheckResult("Settings", CheckStatus.Failed,
                this.L["The SharePoint site URL should look like https://yourcompany.sharepoint.com/sites/CustomerUploads."]));
            return await this.FinishAsync(results, ct);
        }

        results.Add(new CheckResult("Settings", CheckStatus.Passed,
            this.L["All required settings are filled in."]));

        // Without an id, exactly one Active credential is looked for, and SingleOrDefaultAsync
        // throws rather than choosing if several match. With an id, a credential in any status
        // except Retired qualifies, so a certificate other than the active one can still be
        // tested.
        var credential = certificateId is null
            ? await this.db.GraphCredentials.AsNoTracking()
                .SingleOrDefaultAsync(c => c.Status == GraphCredentialStatus.Active, ct)
            : await this.db.GraphCredentials.AsNoTracking()
                .SingleOrDefaultAsync(
                    c => c.Id == certificateId && c.Status != GraphCredentialStatus.Retired, ct);
        if (credential is null)
        {
            results.Add(new CheckResult("Certificate", CheckStatus.Failed,
                this.L["No certificate yet. Save step 1, run the setup script (step 2), then select \"Check and finish\"."]));
            return await this.FinishAsync(results, ct);
        }

        // One clock reading is used for both comparisons below, so the expired and warning
        // decisions agree with each other.
        var now = this.clock.GetUtcNow();
        var expiry = credential.NotAfter.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        // The comparison is inclusive: a NotAfter exactly equal to now counts as expired, fails
        // the step and ends the run.
        if (credential.NotAfter <= now)
        {
            results.Add(new CheckResult("Certificate", CheckStatus.Failed,
                this.L["Certificate {0} expired on {1}. Create a new one.", credential.Thumbprint, expiry]));
            return await this.FinishAsync(results, ct);
        }

        // A certificate is Warning only while its remaining time is strictly less than
        // ExpiryWarning. A remaining span exactly equal to it passes, and either way the run
        // continues.
        results.Add(credential.NotAfter - now < GraphCertificateStore.ExpiryWarning
            ? new CheckResult("Certificate", CheckStatus.Warning,
                this.L["Certificate {0} expires on {1}. Create a new one and replace it soon.",
                    credential.Thumbprint, expiry])
            : new CheckResult("Certificate", CheckStatus.Passed,
                this.L["Using certificate {0}, valid until {1}.", credential.Thumbprint, expiry]));

        string token;
        // The certificate is disposed when this block ends, once the token has been requested.
        // Only AuthenticationFailedException becomes a result here, so any other exception leaves
        // RunAsync without reaching FinishAsync.
        using (var certificate = await this.certificates.LoadForSignInAsync(credential.Id, ct))
        {
            try
            {
                token = await this.tokens.GetTokenAsync(settings.TenantId, settings.ClientId, certificate, ct);
                results.Add(new CheckResult("Sign-in to Microsoft", CheckStatus.Passed,
                    this.L["The portal signed in to Microsoft Entra ID with its certificate."]));
            }
            catch (Azure.Identity.AuthenticationFailedException ex)
            {
                // Only the extracted AADSTS code is logged, not the full Entra message; "unknown"
                // stands in when the message holds no code.
                this.logger.LogWarning("Microsoft sign-in failed: {Code}", ExtractAadsts(ex.Message) ?? "unknown");
                results.Add(new CheckResult("Sign-in to Microsoft", CheckStatus.Failed, this.ExplainSignInError(ex.Message)));
                return await this.FinishAsync(results, ct);
            }
        }

        // The roles come from the token string itself, so the permission steps below need no Graph
        // call.
        var roles = GraphClient.ReadRoles(token);
        // The comparison is case-insensitive, and Intersect also removes duplicates, so each
        // too-broad role is listed once in the warning.
        var tooBroad = roles.Intersect(TooBroadRoles, StringComparer.OrdinalIgnoreCase).ToList();
        // A missing Sites.Selected is recorded as Failed but does not return. The later steps
        // still run and report their own outcome.
        if (!roles.Contains("Sites.Selected", StringComparer.OrdinalIgnoreCase))
        {
            results.Add(new CheckResult("Graph permissions", CheckStatus.Failed,
                this.L["The app does not have the Sites.Selected permission with admin consent yet. Run the setup script (step 2); it grants it."]));
        }
        else if (tooBroad.Count > 0)
        {
            results.Add(new CheckResult("Graph permissions", CheckStatus.Warning,
                this.L["Sites.Selected is granted, but so are broader permissions: {0}. Run the setup script (step 2) and let it remove them, so the portal can only reach its own site and mailbox.", string.Join(", ", tooBroad)]));
        }
        else
        {
            results.Add(new CheckResult("Graph permissions", CheckStatus.Passed,
                roles.Contains("User.Read.All", StringComparer.OrdinalIgnoreCase)
                    ? this.L["Sites.Selected is granted, as intended, and User.Read.All for the list of Microsoft 365 users."]
                    : this.L["Only Sites.Selected is granted, as intended."]));
        }

        // Both are optional: without them the feature stays hidden, everything else works.
        results.Add(roles.Contains("User.Read.All", StringComparer.OrdinalIgnoreCase)
            ? new CheckResult("User list permission", CheckStatus.Passed,
                this.L["User.Read.All is granted: administrators can invite colleagues from the list of Microsoft 365 users."])
            : new CheckResult("User list permission", CheckStatus.Skipped,
                this.L["User.Read.All is not granted, so the list of Microsoft 365 users is not available. Run the setup script (step 2) again to add it; everything else works without it."]));

        // Without a permission to read profile photos, initials are shown instead.
        results.Add(roles.Contains("ProfilePhoto.Read.All", StringComparer.OrdinalIgnoreCase)
            || roles.Contains("User.Read.All", StringComparer.OrdinalIgnoreCase)
            ? new CheckResult("Profile photos", CheckStatus.Passed,
                this.L["The portal may read profile photos from Microsoft 365."])
            : new CheckResult("Profile photos", CheckStatus.Skipped,
                this.L["ProfilePhoto.Read.All is not granted, so initials are shown instead of profile photos. Run the setup script (step 2) again to add it."]));

        // The named client "graph" is configured elsewhere. The token obtained above authorizes
        // every call made through this GraphClient.
        var graph = new GraphClient(this.httpFactory.CreateClient("graph"), token);

        string siteId;
        try
        {
            var site = await graph.GetAsync($"sites/{hostName}:{sitePath}", ct);
            // The null-forgiving operator takes the site id as always present. A response without
            // "id" would throw from GetProperty rather than produce a GraphException.
            siteId = site.GetProperty("id").GetString()!;
            results.Add(new CheckResult("SharePoint site", CheckStatus.Passed,
                this.L["Found the site \"{0}\".", site.GetProperty("displayName").GetString() ?? ""]));
        }
        catch (GraphException ex)
        {
            // 401 and 403 mean the site exists but the app lacks access, while 404 points at a
            // wrong URL. Any other status shows Graph's own message.
            results.Add(new CheckResult("SharePoint site", CheckStatus.Failed, ex.Status switch
            {
                HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden =>
                    this.L["The app may not open this site yet. Run the setup script (step 2); it gives the app write access to this one site."],
                HttpStatusCode.NotFound =>
                    this.L["The site was not found. Check the SharePoint site URL."],
                _ => this.L["Could not open the site: {0}", ex.Message],
            }));
            return await this.FinishAsync(results, ct);
        }

        string driveId;
        try
        {
            // $select keeps the response to each drive's id and name, which is all the name match
            // and the error listing below use.
            var drives = await graph.GetAsync($"sites/{siteId}/drives?$select=id,name", ct);
            var library = drives.GetProperty("value").EnumerateArray()
                .FirstOrDefault(d => string.Equals(
                    d.GetProperty("name").GetString(), settings.LibraryName, StringComparison.OrdinalIgnoreCase));
            // FirstOrDefault on JsonElement yields a default element, whose ValueKind is
            // Undefined, when no library name matches. That is how "not found" is detected here.
            if (library.ValueKind == JsonValueKind.Undefined)
            {
                // Every library name on the site is listed, so a typo in LibraryName can be
                // spotted against the real names.
                var names = drives.GetProperty("value").EnumerateArray()
                    .Select(d => d.GetProperty("name").GetString());
                results.Add(new CheckResult("Document library", CheckStatus.Failed,
                    this.L["No library named \"{0}\" on this site. Libraries found: {1}.",
                        settings.LibraryName ?? "", string.Join(", ", names)]));
                return await this.FinishAsync(results, ct);
            }

            driveId = library.GetProperty("id").GetString()!;
            results.Add(new CheckResult("Document library", CheckStatus.Passed,
                this.L["Found the library \"{0}\".", settings.LibraryName ?? ""]));
        }
        catch (GraphException ex)
        {
            results.Add(new CheckResult("Document library", CheckStatus.Failed,
                this.L["Could not list the site's libraries: {0}", ex.Message]));
            return await this.FinishAsync(results, ct);
        }

        // Write access is only proven by writing, so a test folder is created and removed again.
        try
        {
            // Format "N" gives 32 hex digits without hyphens, so each run uses a fresh folder
            // name. A "fail" conflict behaviour makes an existing name an error instead of a
            // silent rename.
            var folderName = "_portal-healthcheck-" + Guid.NewGuid().ToString("N");
            var created = await graph.PostAsync($"drives/{driveId}/root/children", new Dictionary<string, object?>
            {
                ["name"] = folderName,
                ["folder"] = new { },
                ["@microsoft.graph.conflictBehavior"] = "fail",
            }, ct);
            // The delete uses the id Graph returned for the new folder. If the delete raises a
            // GraphException, the folder stays and the step is reported as Failed.
            await graph.DeleteAsync($"drives/{driveId}/items/{created.GetProperty("id").GetString()}", ct);
            results.Add(new CheckResult("Write access", CheckStatus.Passed,
                this.L["The portal can create and remove folders in the library."]));
        }
        catch (GraphException ex)
        {
            results.Add(new CheckResult("Write access", CheckStatus.Failed,
                ex.Status == HttpStatusCode.Forbidden
                    ? this.L["The app can read the site but not write to it. Run the setup script (step 2); it changes the access to write."]
                    : this.L["Could not create a test folder: {0}", ex.Message]));
            return await this.FinishAsync(results, ct);
        }

        // The IDs are the heavy ones to look up, and the portal needs them on every request.
        await this.settingsStore.SetAsync("Microsoft:SiteId", siteId, null, ct);
        // Both ids are stored only after the write test has passed, so a run that stops earlier
        // keeps whatever values were stored before.
        await this.settingsStore.SetAsync("Microsoft:DriveId", driveId, null, ct);

        // Neither mailbox check can end the run: each returns Passed or Skipped, and the closing
        // Email result is always Skipped.
        results.Add(await this.CheckMailReadingAsync(graph, ct));
        results.Add(await this.CheckPortalMailboxAsync(graph, settings.SenderMailbox, ct));
        results.Add(new CheckResult("Email", CheckStatus.Skipped,
            this.L["Sending can't be checked without sending a message. Use \"Send test email\" below."]));

        return await this.FinishAsync(results, ct);
    }

    private async Task<CheckResult> CheckMailReadingAsync(GraphClient graph, CancellationToken ct)
    {
        // Only active advisors are considered, oldest first, so the same advisor is tested on each
        // run while that list stays unchanged.
        var managers = await this.db.AccountManagers.AsNoTracking()
            .Where(m => m.IsActive)
            .OrderBy(m => m.CreatedAt)
            .Select(m => m.Email)
            .ToListAsync(ct);

        // Only the first well-formed address is used: a stray pasted word
        // must not end up inside a URL of Microsoft's.
        var manager = managers.Select(e => e.Trim().ToLowerInvariant()).FirstOrDefault(RecentEmails.IsSafeAddress);
        // This is null both when there are no active advisors and when none of their addresses
        // passes IsSafeAddress.
        if (manager is null)
            return new CheckResult("Recent emails", CheckStatus.Skipped,
                this.L["There are no advisors yet, so reading their mailboxes can't be tested."]);

        try
        {
            // The address is URL-escaped and $top=1 with $select=id asks for at most one message
            // id. Any successful response proves read access, even for an empty mailbox.
            await graph.GetAsync(
                $"users/{Uri.EscapeDataString(manager)}/messages?$top=1&$select=id", ct);
            return new CheckResult("Recent emails", CheckStatus.Passed,
                this.L["The portal may read email subjects in the mailbox of {0}, for the recent emails on company pages.", manager]);
        }
        catch (GraphException ex) when (ex.Status is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            return new CheckResult("Recent emails", CheckStatus.Skipped,
                this.L["The portal may not read the advisors' mailboxes yet, so company pages show no recent emails. Run the setup script (step 2) again; Exchange can take up to two hours after that."]);
        }
        catch (GraphException ex) when (ex.Status == HttpStatusCode.NotFound)
        {
            return new CheckResult("Recent emails", CheckStatus.Skipped,
                this.L["No Microsoft 365 mailbox found for the advisor's address {0}.", manager]);
        }
        catch (GraphException ex)
        {
            return new CheckResult("Recent emails", CheckStatus.Skipped,
                this.L["Microsoft 365 did not return the emails: {0}", ex.Message]);
        }
    }

    private async Task<CheckResult> CheckPortalMailboxAsync(GraphClient graph, string mailbox, CancellationToken ct)
    {
        try
        {
            // The sender mailbox from settings is trimmed and escaped but not passed through
            // IsSafeAddress. Reading only the inbox folder's id is enough to prove access.
            await graph.GetAsync(
                $"users/{Uri.EscapeDataString(mailbox.Trim())}/mailFolders/inbox?$select=id", ct);
            return new CheckResult(PortalMailboxCheck, CheckStatus.Passed,
                this.L["The portal may read its mailbox {0}: incoming mail is linked to the client who sent it.", mailbox]);
        }
        catch (GraphException ex) when (ex.Status is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            // Every outcome of this check is Passed or Skipped, so a missing or unreachable portal
            // mailbox never marks the connection as failed.
            return new CheckResult(PortalMailboxCheck, CheckStatus.Skipped,
                this.L["The portal may not read its mailbox {0} yet, so incoming mail stays there unread. Do the Exchange step; Exchange can take up to two hours after that.", mailbox]);
        }
        catch (GraphException ex) when (ex.Status == HttpStatusCode.NotFound)
        {
            return new CheckResult(PortalMailboxCheck, CheckStatus.Skipped,
                this.L["There is no mailbox {0} yet. The Exchange step creates it as a free shared mailbox.", mailbox]);
        }
        catch (GraphException ex)
        {
            return new CheckResult(PortalMailboxCheck, CheckStatus.Skipped,
                this.L["Microsoft 365 did not return the emails: {0}", ex.Message]);
        }
    }

    /// <summary>Sends one message from the sender mailbox, so the permission for it can be verified on the spot.</summary>
    public async Task<CheckResult> SendTestEmailAsync(string to, CancellationToken ct = default)
    {
        var settings = await this.settingsStore.GetAsync(ct);
        // This uses IsComplete rather than MissingFields, and this early return comes before any
        // audit entry is added.
        if (!settings.IsComplete)
            return new CheckResult("Test email", CheckStatus.Failed, this.L["Fill in and save all settings first."]);

        // Passing null asks for the active certificate. The null check sits inside the try, and
        // its return also leaves before the audit entry.
        using var certificate = await this.certificates.LoadForSignInAsync(null, ct);

        CheckResult result;
        try
        {
            if (certificate is null)
                return new CheckResult("Test email", CheckStatus.Failed, this.L["There is no active certificate yet."]);

            var token = await this.tokens.GetTokenAsync(settings.TenantId, settings.ClientId, certificate, ct);
            var graph = new GraphClient(this.httpFactory.CreateClient("graph"), token);

            var portalBrand = await this.branding.GetAsync(ct);
            // The sender is the configured SenderMailbox and the recipient is the caller's
            // address. saveToSentItems = false keeps the test message out of that mailbox's Sent
            // Items.
            await graph.PostAsync($"users/{Uri.EscapeDataString(settings.SenderMailbox)}/sendMail", new
            {
                message = BrandedEmail.Message(
                    portalBrand,
                    to,
                    this.L["Customer portal test email"],
                    this.L["This test message confirms that the customer portal can send notifications."]),
                saveToSentItems = false,
            },
                ct);

            // Passed only means Graph accepted the request, not that the message reached the
            // inbox, which is why the text asks the user to check it.
            result = new CheckResult("Test email", CheckStatus.Passed,
                this.L["Microsoft accepted the message for {0}. Check that inbox (and its junk folder).", to]);
        }
        catch (Azure.Identity.AuthenticationFailedException ex)
        {
            result = new CheckResult("Test email", CheckStatus.Failed, this.ExplainSignInError(ex.Message));
        }
        catch (GraphException ex)
        {
            // 401 and 403 point at the mail permission, and 404 at the sender address. Other
            // statuses pass Graph's message through.
            result = new CheckResult("Test email", CheckStatus.Failed, ex.Status switch
            {
                HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden =>
                    this.L["The app may not send from this mailbox yet. Run the setup script (step 2). If you just did, Exchange can take up to two hours; try again later."],
                HttpStatusCode.NotFound =>
                    this.L["The sender mailbox was not found. Check the address."],
                _ => this.L["Sending failed: {0}", ex.Message],
            });
        }

        // Both success and failure are audited with the recipient and the outcome name. A sign-in
        // or Graph failure is still saved before the result is returned.
        this.audit.Add("microsoft.test_email", null,
            changes: new { To = to, Outcome = result.Status.ToString() });
        await this.db.SaveChangesAsync(ct);
        return result;
    }

    /// <summary>
    /// RunAsync returns through this method at every step that ends the run, so each run leaves one
    /// audit entry with the name and status of every step reached.
    /// </summary>
    private async Task<List<CheckResult>> FinishAsync(List<CheckResult> results, CancellationToken ct)
    {
        this.audit.Add("microsoft.connection_checked", null,
            changes: results.Select(r => new { r.Name, Outcome = r.Status.ToString() }));
        await this.db.SaveChangesAsync(ct);

        return results;
    }

    /// <summary>Extracts the AADSTS code from an Entra error message, if there is one.</summary>
    private static string? ExtractAadsts(string message)
    {
        // The search is ordinal and case-sensitive, so only an uppercase "AADSTS" is found. Only
        // the first occurrence in the message is used.
        var start = message.IndexOf("AADSTS", StringComparison.Ordinal);
        if (start < 0) return null;

        // Six is the length of "AADSTS", so the scan starts right after the prefix and takes the
        // digits that follow. For "Error AADSTS700016: app not found", the scan stops at the colon
        // and the result is "AADSTS700016"; a prefix with no digits after it returns just
        // "AADSTS".
        var end = start + 6;
        while (end < message.Length && char.IsDigit(message[end])) end++;

        return message[start..end];
    }

    private string ExplainSignInError(string message)
    {
        var code = ExtractAadsts(message);
        // Codes are matched exactly. An unlisted code, a bare "AADSTS" or no code at all falls
        // through to the generic refusal text.
        var text = code switch
        {
            "AADSTS700016" => this.L["The Application (client) ID was not found in this organization. Check the client ID and tenant ID, or run the setup script (step 2) and paste the IDs it prints."],
            "AADSTS900023" or "AADSTS90002" => this.L["The tenant was not found. Check the Directory (tenant) ID."],
            "AADSTS700027" => this.L["Microsoft did not accept the certificate. Download the setup script again (step 2) and run the newest file; it adds the portal's certificate to the app. Microsoft can take a few minutes to accept a new certificate."],
            "AADSTS7000222" => this.L["The certificate registered in Entra has expired. Create a replacement certificate below and run the setup script (step 2) again."],
            "AADSTS7000112" or "AADSTS7000114" => this.L["The app registration is disabled."],
            "AADSTS50034" => this.L["The tenant or user does not exist. Check the tenant ID."],
            _ => this.L["Microsoft refused the sign-in."],
        };

        // When a code was found it is appended in parentheses, e.g. "The tenant was not found.
        // Check the Directory (tenant) ID. (AADSTS90002)", so it can be looked up while the advice
        // stays localized.
        return code is null ? text.Value : $"{text.Value} ({code})";
    }
}
