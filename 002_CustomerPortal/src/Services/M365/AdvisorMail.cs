using System.Net;
using CustomerPortal.Data;
using CustomerPortal.Services.Branding;
using CustomerPortal.Services.Localization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Services.M365;

/// <summary>
/// Sending as the account managers: a document request or reminder to a customer then leaves from the
/// mailbox of the advisor who looks after them, and that advisor's reply lands in their inbox.
///
/// <para>Exchange decides which mailboxes the application may send as, through an application access
/// policy that points at a mail-enabled group; only the group's name is kept here.</para>
///
/// <para>When a send from an advisor's mailbox is refused or the mailbox doesn't exist, the mail goes
/// from the general mailbox instead and the reason is kept, so the notice on the Microsoft 365 page
/// can say what to fix.</para>
/// </summary>
public partial class AdvisorMail(
    AppDbContext db,
    MicrosoftSettingsStore settingsStore,
    GraphConnector connector,
    BrandingCache branding,
    LanguageSettings languages,
    AuditLog audit,
    TimeProvider clock,
    IStringLocalizer<SharedResource> L,
    ILogger<AdvisorMail> logger)
{
    private const string Prefix = "M365:AdvisorMail:";

    /// <summary>On/off: turn it off and everything sends as before, including people whose advisor has their own mailbox.</summary>
    public const string EnabledKey = "M365:AdvisorMail:Enabled";

    /// <summary>
    /// The mail-enabled group (or Microsoft 365 group) whose members the policy lets the application
    /// send as. Only the name is stored here.
    /// </summary>
    public const string GroupNameKey = "M365:AdvisorMail:GroupName";

    private const string TestKeyPrefix = Prefix + "Test:";

    /// <summary>The group used unless another one was saved.</summary>
    public const string DefaultGroupName = "Portal advisors";

    /// <summary>Fallbacks older than this are no longer reported.</summary>
    public static readonly TimeSpan NoticeWindow = TimeSpan.FromDays(14);

    /// <summary>
    /// Why the mail went from the general mailbox instead. "denied" is the application access
    /// policy refusing the advisor's mailbox; "not_found" means Microsoft 365 has no
    /// mailbox with the advisor's address at all.
    /// </summary>
    public const string ReasonDenied = "denied";
    public const string ReasonNotFound = "not_found";

    public async Task<bool> EnabledAsync(CancellationToken ct = default)
        => await settingsStore.GetValueAsync(EnabledKey, ct) == "true";

    public async Task SetEnabledAsync(bool enabled, Guid userId, CancellationToken ct = default)
    {
        var before = await EnabledAsync(ct);
        // Saving the same value again writes nothing and adds no audit entry.
        if (before == enabled) return;

        await settingsStore.SetAsync(EnabledKey, enabled ? "true" : "false", userId, ct);
        audit.Add("microsoft.advisor_mail_setting_changed", metadata: new { from = before, to = enabled });
        await db.SaveChangesAsync(ct);
    }

    public async Task<string> GroupNameAsync(CancellationToken ct = default)
    {
        var stored = await settingsStore.GetValueAsync(GroupNameKey, ct);
        // A missing or empty setting falls back to the default group.
        return string.IsNullOrEmpty(stored) ? DefaultGroupName : stored;
    }

    /// <summary>
    /// A group name starts with a letter or digit, holds at most 64 letters, digits, spaces, dots,
    /// underscores and hyphens, and is checked after trimming.
    /// </summary>
    public static bool IsValidGroupName(string? name)
        => name != null && GroupNamePattern().IsMatch(name.Trim());

    /// <param name="name">Validated again rather than trusted; a group that doesn't exist yet may still be saved.</param>
    public async Task<bool> SetGroupNameAsync(string name, Guid userId, CancellationToken ct = default)
    {
        // The name is validated before trimming is used, because IsValidGroupName trims too. A
        // name with only outer spaces is accepted and stored trimmed.
        if (!IsValidGroupName(name)) return false;

        var before = await GroupNameAsync(ct);
        var after = name.Trim();
        // The change is audited only when SetAsync reports that the value was stored. The method
        // still returns true when the value was already the same.
        if (await settingsStore.SetAsync(GroupNameKey, after, userId, ct))
        {
            // Only a stored change is audited.
            audit.Add("microsoft.advisor_mail_group_changed", metadata: new { from = before, to = after });
            await db.SaveChangesAsync(ct);
        }

        return true;
    }

    /// <summary>
    /// The address of the customer's account manager, or null: none assigned, the advisor isn't active, or
    /// their address isn't safe to use as a sender. Callers turn null into the general mailbox.
    /// </summary>
    public async Task<string?> AdvisorMailboxAsync(Guid? customerId, CancellationToken ct = default)
    {
        // With no customer there is no advisor, so the general mailbox is used.
        if (customerId is not { } id) return null;

        // Only an active account manager is returned. A customer with no manager, or an inactive
        // one, yields null.
        var address = (await db.Customers.AsNoTracking()
            .Where(c => c.Id == id && c.AccountManager.IsActive)
            .Select(c => c.AccountManager.Email)
            .SingleOrDefaultAsync(ct))
            ?.Trim();

        // The address is checked in lowercase but returned with its original casing. A blank
        // address or one that isn't safe gives null, so the caller uses the general mailbox.
        return string.IsNullOrEmpty(address) || !RecentEmails.IsSafeAddress(address.ToLowerInvariant()) ? null : address;
    }

    /// <summary>
    /// Why a send from an advisor's mailbox failed, as one of the reasons above, or null for any
    /// other failure.
    /// </summary>
    public static string? FallbackReason(GraphException ex) => ex.Status switch
    {
        HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden => ReasonDenied,
        HttpStatusCode.NotFound => ReasonNotFound,
        _ when ex.Code is "MailboxNotEnabledForRESTAPI" or "ErrorInvalidUser" or "ResourceNotFound" => ReasonNotFound,
        _ when ex.Code is "ErrorAccessDenied" or "ErrorSendAsDenied" => ReasonDenied,
        _ => null,
    };

    /// <summary>
    /// The notice for one fallback, in plain language: who it was for and what won't work until the
    /// admin acts (and where), which is the whole point of surfacing it.
    /// </summary>
    public string NoticeText(AdvisorMailNotice notice, string groupName)
    {
        // A blank display name leaves just the address. Otherwise the name is shown with the
        // address in brackets.
        var who = string.IsNullOrWhiteSpace(notice.Name) ? notice.Mailbox : $"{notice.Name} ({notice.Mailbox})";

        // Any reason other than "not_found" gets the group-membership text. That includes "denied"
        // and any other stored reason.
        return notice.Reason == ReasonNotFound
            ? L["Mail for {0} was sent from the general mailbox because Microsoft 365 has no mailbox with that address. Check the advisor's email address in the portal.", who]
            : L["Mail for {0} was sent from the general mailbox because the portal may not send from that mailbox yet. Add {1} to the group \"{2}\" in the Microsoft 365 admin center (changes take 30 minutes to 2 hours).", who, notice.Name?.Length > 0 ? notice.Name : notice.Mailbox, groupName];
    }

    /// <summary>
    /// The fallbacks worth telling somebody about: outbox entries that were sent from somewhere other
    /// than the advisor's own address and carry why, from the last <see cref="NoticeWindow"/>,
    /// grouped to one notice per mailbox so a batch of twelve reminders is one line rather than
    /// twelve, and trimmed to the ones nothing since then has cleared: a successful test or a
    /// successful send from that mailbox.
    /// </summary>
    public async Task<List<AdvisorMailNotice>> NoticesAsync(CancellationToken ct = default)
    {
        var since = clock.GetUtcNow().Subtract(NoticeWindow);

        var rows = await db.EmailOutbox.AsNoTracking()
            .Where(m => m.IntendedFrom != null && m.FallbackReason != null && m.SentAt != null)
            .Select(m => new { m.IntendedFrom, m.FallbackReason, m.SentAt })
            .ToListAsync(ct);

        // The window and grouping are applied in memory, and addresses are compared
        // case-insensitively. That way "A@x" and "a@x" count as one mailbox and give one notice.
        var byMailbox = rows.Where(m => m.SentAt > since).GroupBy(m => m.IntendedFrom!.ToLowerInvariant()).ToList();
        if (byMailbox.Count == 0) return [];

        var mailboxes = byMailbox.Select(g => g.Key).ToList();

        // Ordinary sends only: IntendedFrom is null, meaning no fallback happened, and
        // unclassified mail is left out. Filtering on mailboxes happens in memory after loading,
        // because the comparison needs ToLowerInvariant.
        var lastSent = await db.EmailOutbox.AsNoTracking()
            .Where(m => m.SentFrom != null && m.SentAt != null && m.IntendedFrom == null && m.Kind != EmailKind.Unclassified)
            .Select(m => new { m.SentFrom, m.SentAt })
            .ToListAsync(ct);

        var worked = lastSent
            .Where(m => mailboxes.Contains(m.SentFrom!.ToLowerInvariant()))
            .GroupBy(m => m.SentFrom!.ToLowerInvariant())
            .ToDictionary(g => g.Key, g => g.Max(m => m.SentAt!.Value));

        var advisors = (await db.AccountManagers.AsNoTracking()
                .Select(m => new { m.Id, m.DisplayName, m.Email })
                .ToListAsync(ct))
            .GroupBy(m => m.Email.Trim().ToLowerInvariant())
            .ToDictionary(g => g.Key, g => g.First());

        var tests = await TestsAsync(ct);

        var notices = new List<AdvisorMailNotice>();
        foreach (var group in byMailbox)
        {
            var latest = group.OrderByDescending(m => m.SentAt).First();

            advisors.TryGetValue(group.Key, out var advisor);

            // A successful send or a successful test after a fallback clears it.
            var since2 = worked.GetValueOrDefault(group.Key);
            // A fallback is cleared by whichever came last: a later ordinary send from that
            // address, or a later test whose result is "ok". If neither exists, since2 stays at
            // its default, so every fallback in the window counts.
            if (advisor is { } a && tests.TryGetValue(a.Id, out var test) && test.Result == "ok" && test.At > since2) since2 = test.At;

            // The count covers only fallbacks after the clearing point. For example, five
            // fallbacks, then an ok test, then two more fallbacks gives one notice with a count of
            // 2.
            if (latest.SentAt > since2)
                notices.Add(new AdvisorMailNotice(latest.IntendedFrom!, advisor?.DisplayName, latest.FallbackReason!, group.Count(m => m.SentAt > since2), latest.SentAt!.Value));
        }

        return notices.OrderByDescending(n => n.LastAt).ToList();
    }

    /// <summary>The management page's table: every active account manager with whether the address is safe to send from, the latest test, the latest send and any notice.</summary>
    public async Task<List<AdvisorMailboxStatus>> AdvisorsAsync(CancellationToken ct = default)
    {
        var milestones = await db.AccountManagers.AsNoTracking()
            .Where(m => m.IsActive)
            .Select(m => new { m.Id, m.DisplayName, m.Email })
            .ToListAsync(ct);

        var tests = await TestsAsync(ct);

        // Keys come from NoticesAsync, which already yields one notice per lowercased mailbox, so
        // ToDictionary cannot see duplicates here.
        var notices = (await NoticesAsync(ct)).ToDictionary(n => n.Mailbox.ToLowerInvariant());

        // Trimmed and lowercased the same way as the outbox and notice keys, so the lookups below
        // match.
        var addresses = milestones.Select(m => m.Email.Trim().ToLowerInvariant()).ToList();

        var lastSent = (await db.EmailOutbox.AsNoTracking()
                .Where(m => m.SentFrom != null && m.SentAt != null && m.IntendedFrom == null && m.Kind != EmailKind.Unclassified)
                .Select(m => new { m.SentFrom, m.SentAt })
                .ToListAsync(ct))
            .Where(r => addresses.Contains(r.SentFrom!.ToLowerInvariant()))
            .GroupBy(r => r.SentFrom!.ToLowerInvariant())
            .ToDictionary(g => g.Key, g => g.Max(m => m.SentAt));

        return milestones.Select(m =>
        {
            var address = m.Email.Trim().ToLowerInvariant();
            tests.TryGetValue(m.Id, out var test);

            return new AdvisorMailboxStatus(
                m.Id, m.DisplayName, m.Email,
                RecentEmails.IsSafeAddress(address), test?.Result, test?.At,
                lastSent.GetValueOrDefault(address), notices.GetValueOrDefault(address));
        }).OrderBy(m => m.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>The stored checks, one per account manager, keyed by their id (the id is the last part of the key, so the value is free to be the code and the time).</summary>
    private sealed record TestRecord(string Result, DateTimeOffset At);

    private async Task<Dictionary<Guid, TestRecord>> TestsAsync(CancellationToken ct)
    {
        var rows = await db.Settings.AsNoTracking()
            .Where(s => s.Key.StartsWith(TestKeyPrefix))
            .Select(s => new { s.Key, s.Value })
            .ToListAsync(ct);

        var tests = new Dictionary<Guid, TestRecord>();
        foreach (var row in rows)
        {
            // A null value becomes an empty string, which gives one part and so gets skipped.
            var parts = (row.Value ?? "").Split('|', 2);
            // Rows whose key isn't a Guid, or whose value lacks a '|' or a parsable time, are
            // skipped rather than failing the whole page. A later row for the same id overwrites
            // an earlier one.
            if (Guid.TryParse(row.Key[TestKeyPrefix.Length..], out var id) && parts.Length == 2 && DateTimeOffset.TryParse(parts[1], System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out var at))
                tests[id] = new TestRecord(parts[0], at);
        }

        return tests;
    }

    /// <summary>
    /// Sends one message from the advisor's own mailbox and reports what happened, for the
    /// Microsoft 365 page's Test button: it's the way to find a wrong email address or a missing
    /// group membership before a customer message hits it.
    /// </summary>
    public async Task<AdvisorTestResult> SendTestAsync(Guid accountManagerId, Guid userId, CancellationToken ct = default)
    {
        var manager = await db.AccountManagers.AsNoTracking().Include(m => m.User).SingleOrDefaultAsync(m => m.Id == accountManagerId && m.IsActive, ct);
        // Inactive managers are treated the same as missing ones.
        if (manager is null) return new AdvisorTestResult(false, L["This advisor was not found or is no longer active."]);

        var address = manager.Email.Trim();
        if (!RecentEmails.IsSafeAddress(address.ToLowerInvariant()))
            return new AdvisorTestResult(false, L["The email address of {0} can't be used as a mailbox.", manager.DisplayName]);

        GraphConnection connection;
        // When the connection isn't configured yet, its message is shown as the result, and
        // nothing is stored or audited.
        try { connection = await connector.ConnectAsync(ct); }
        catch (GraphNotReadyException ex) { return new AdvisorTestResult(false, ex.Message); }

        var brand = await branding.GetAsync(ct);

        Dictionary<string, object> message;
        // The test mail is written in the advisor's language, with the user's own language taken
        // first. The scope ends before the send, so the result messages use the caller's culture.
        using (CultureScope.Use(await languages.ForAsync(ct, manager.User?.Language, manager.Language)))
        {
            var body = L["Hello {0},", manager.DisplayName] + "\n\n"
                + L["This test email was sent by {0} from your own mailbox. From now on customers can receive document requests, reminders and the WWFT questionnaire from you personally, and their replies arrive in your inbox.", brand.Settings.PortalName] + "\n\n"
                + L["You don't need to do anything."];

            message = BrandedEmail.Message(brand, address, L["{0}: test email from your own mailbox", brand.Settings.PortalName], body);
        }

        AdvisorTestResult result;
        string code;
        try
        {
            // From the advisor's own mailbox, to that same mailbox, so a wrong address fails here.
            await connection.Graph.PostAsync($"users/{Uri.EscapeDataString(address)}/sendMail", new { message, saveToSentItems = false }, ct);

            code = "ok";
            result = new AdvisorTestResult(true, L["Sent from the mailbox of {0} to {1}. It works: their emails to customers can leave from their own mailbox.", manager.DisplayName, address]);
        }
        catch (GraphException ex)
        {
            // Unclassified Graph errors are stored as "failed". Only "ok" later clears notices.
            code = FallbackReason(ex) ?? "failed";
            logger.LogWarning("Test send from an advisor mailbox failed: {Status} {Code}", (int)ex.Status, ex.Code);

            LocalizedString message2 = code switch
            {
                ReasonDenied => L["The portal may not send from the mailbox of {0} yet. Add {0} to the group \"{1}\" in the Microsoft 365 admin center, or run the setup script again. Changes take 30 minutes to 2 hours.", manager.DisplayName, await GroupNameAsync(ct)],
                ReasonNotFound => L["Microsoft 365 has no mailbox {0}. Check the advisor's email address.", address],
                _ => L["Sending failed: {0}", ex.Message],
            };

            result = new AdvisorTestResult(false, message2);
        }
        catch (Exception ex) when (ex is HttpRequestException || ex is OperationCanceledException && !ct.IsCancellationRequested)
        {
            code = "failed";
            result = new AdvisorTestResult(false, L["Microsoft Graph could not be reached. Try again in a moment."]);
        }

        // Stored as "code|timestamp" in round-trip format with invariant culture, which is what
        // TestsAsync splits on the first '|' and parses back with AssumeUniversal. The key ends in
        // the id written with "N", and Guid.TryParse reads that form back. A test that fails, or
        // cannot reach Graph, is recorded too. Only an "ok" result clears a notice.
        await settingsStore.SetAsync($"{TestKeyPrefix}{manager.Id:N}", $"{code}|{clock.GetUtcNow().ToString("O", System.Globalization.CultureInfo.InvariantCulture)}", userId, ct);
        audit.Add("microsoft.advisor_mail_test", null, "AccountManager", manager.Id.ToString(), new { mailbox = address, result = code });
        await db.SaveChangesAsync(ct);

        return result;
    }

    /// <summary>
    /// Up to 64 characters in total: one leading letter or digit plus up to 63 more.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("^[A-Za-z0-9][A-Za-z0-9 ._-]{0,63}$")]
    private static partial System.Text.RegularExpressions.Regex GroupNamePattern();
}
