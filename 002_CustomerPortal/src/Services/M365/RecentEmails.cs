using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using CustomerPortal.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;

namespace CustomerPortal.Services.M365;

/// <summary>
/// The most-recent emails between the account manager and the customer's people.
///
/// <para>They are read from the account manager's mailbox through Microsoft Graph with
/// one $search over the participants. $select trims what comes back; a recipient is
/// reduced to a name and a label before it's out of this read, and no body is asked
/// for at all.</para>
/// </summary>
public partial class RecentEmails(
    GraphConnector connector, AppDbContext db, MicrosoftSettingsStore settingsStore,
    AuditLog audit, IMemoryCache cache, TimeProvider clock, ILogger<RecentEmails> logger)
{
    /// <summary>How many emails the panel shows.</summary>
    public const int Count = 5;

    /// <summary>The per-installation setting key (on unless it is "false").</summary>
    public const string SettingKey = "M365:RecentEmailsOnCompanyPages";

    /// <summary>The Exchange RBAC role this read needs, for error messages.</summary>
    public const string ExchangeRole = "Application Mail.ReadBasic";

    /// <summary>The Entra application permission this read needs, for error messages.</summary>
    public const string EntraPermission = "Mail.ReadBasic.All";

    /// <summary>How long to wait for Graph before giving up; nobody retries.</summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);

    /// <summary>Cap how many addresses go into the search.</summary>
    public const int MaxAddresses = 20;

    private static readonly TimeSpan CacheTime = TimeSpan.FromMinutes(2);

    /// <summary>Is the panel shown at all?</summary>
    public async Task<bool> EnabledAsync(CancellationToken ct = default) =>
        await db.Settings.AsNoTracking()
            .Where(s => s.Key == SettingKey)
            .Select(s => s.Value).SingleOrDefaultAsync(ct) != "false";

    /// <summary>Turn the panel on or off, and audit the change.</summary>
    public async Task SetEnabledAsync(bool enabled, Guid userId, CancellationToken ct = default)
    {
        // Saving the value it already has returns early, so it writes no setting row and no audit
        // entry.
        var before = await EnabledAsync(ct);
        if (before == enabled) return;
        await settingsStore.SetAsync(SettingKey, enabled ? "true" : "false", userId, ct);
        // The audit entry is only added here; SaveChangesAsync below writes it.
        audit.Add("microsoft.recent_emails_setting_changed", detail: new { before, after = enabled });
        await db.SaveChangesAsync(ct);
    }

    /// <summary>The customer's distinct email addresses (its signed-in users', its
    /// profile's, and its current people's) — trimmed, lower-cased and in order.</summary>
    public async Task<List<string>> AddressesAsync(Guid customerId, CancellationToken ct = default)
    {
        // The people who sign in for the customer are found by their email;
        // its profile's addresses are the customer's.
        var signedIn = await db.CompanyUsers(customerId).AsNoTracking()
            .Where(u => u.Email != null).Select(u => u.Email!).ToListAsync(ct);
        var profile = await db.CompanyProfiles.AsNoTracking()
            .Where(p => p.CustomerId == customerId)
            .Select(p => new { p.Email, p.InvoiceEmail }).SingleOrDefaultAsync(ct);
        // A role is current through its end date: one ending today still counts, and from tomorrow
        // its person's address is left out.
        var today = DateOnly.FromDateTime(clock.GetUtcNow().UtcDateTime);
        var people = await db.PersonCompanyRoles.AsNoTracking()
            .Where(r => r.CustomerId == customerId
                && (r.EndDate == null || r.EndDate >= today)
                && r.Person.Email != null)
            .Select(r => r.Person.Email!)
            .ToListAsync(ct);
        // The profile's two addresses may each be null; the whitespace filter drops those before
        // Trim. Lower-casing comes before Distinct, so addresses differing only in case count
        // once, and the ordinal order keeps the cache key stable.
        return signedIn.Concat([profile?.Email, profile?.InvoiceEmail])
            .Concat(people)
            .Where(a => !string.IsNullOrWhiteSpace(a)).Select(a => a!.Trim().ToLowerInvariant())
            .Where(IsSafeAddress).Distinct().Order(StringComparer.Ordinal).ToList();
    }

    /// <summary>The emails for a customer, or nothing, and for why.</summary>
    public async Task<RecentEmailsResult> GetAsync(Guid customerId, CancellationToken ct = default)
    {
        // The setting is checked before the cache, so turning the panel off takes effect at once,
        // even while results are cached.
        if (!await EnabledAsync(ct))
            return new RecentEmailsResult(RecentEmailsState.Disabled, [], null);
        var customer = await db.Customers.AsNoTracking().Include(c => c.AccountManager)
            .SingleOrDefaultAsync(c => c.Id == customerId, ct);
        if (customer is null)
            return new RecentEmailsResult(RecentEmailsState.NoAddresses, [], null);
        var manager = customer.AccountManager.Email.Trim().ToLowerInvariant();
        // The manager is removed before the cap, so the manager never takes one of the
        // MaxAddresses slots. With more than 20, only the first 20 in ordinal order are searched.
        var addresses = (await AddressesAsync(customerId, ct))
            .Where(a => a != manager).Take(MaxAddresses).ToList();
        // IsSafeAddress runs on the manager only here; the customer's addresses passed it in
        // AddressesAsync, and the manager's address goes into both the URL path and the query, so
        // an unusual one returns NoAddresses before any request.
        if (addresses.Count == 0 || !IsSafeAddress(manager))
            // Nothing to search for, or a manager's address not fit for a query.
            return new RecentEmailsResult(RecentEmailsState.NoAddresses, [], null);
        // The key carries the manager and the exact address list, so a new manager or a changed
        // contact misses the cache instead of returning mail chosen for the old participants.
        var key = $"{CacheKeyPrefix}{customerId:N}:{manager}:{string.Join(',', addresses)}";
        if (cache.TryGetValue(key, out RecentEmailsResult? hit) && hit is not null) return hit;
        // Linking to the caller's token lets a closed page stop the read, while CancelAfter adds
        // the five-second limit on top of it.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(Timeout);
        RecentEmailsResult result;
        try
        {
            result = await ReadAsync(manager, addresses, timeout.Token);
        }
        catch (GraphNotReadyException e)
        {
            return new RecentEmailsResult(RecentEmailsState.NotConnected, [], e.Message);
        }
        catch (GraphException e) when (e.Status is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            // Both 401 and 403 are shown as a missing permission, and Graph's message is not
            // passed on.
            return new RecentEmailsResult(RecentEmailsState.PermissionMissing, [], null);
        }
        catch (GraphException e) when (e.Status == HttpStatusCode.NotFound)
        {
            // Graph's message is not shown; this says only which account manager's
            // mailbox it was.
            return new RecentEmailsResult(RecentEmailsState.MailboxNotFound, [], customer.AccountManager.Email);
        }
        catch (Exception e) when ((e is GraphException or HttpRequestException or OperationCanceledException)
            && !ct.IsCancellationRequested)
        {
            logger.LogWarning("Could not read recent emails from Microsoft Graph: {Message}", e.Message);
            return new RecentEmailsResult(RecentEmailsState.Failed, [],
                e is OperationCanceledException ? null : e.Message);
        }
        // Only a successful read is cached; every failure returns before this line, so the next
        // page load tries Graph again instead of showing a cached error for two minutes.
        cache.Set(key, result, CacheTime);
        return result;
    }

    /// <summary>The $search query for those addresses: any of them as a participant.</summary>
    public static string Query(IEnumerable<string> addresses) =>
        string.Join(" OR ", addresses.Select(a => "participants:" + a));

    /// <summary>Does this look like an address? Only these go into a query over
    /// people's mail and into the URL of a Graph request.</summary>
    public static bool IsSafeAddress(string address) =>
        address.Length <= 254 && SafeAddress().IsMatch(address);

    /// <summary>
    /// The pattern has only lower-case letters, so it expects an address already lower-cased; a
    /// mixed-case address fails. It allows no spaces, quotes or colons, which would change the
    /// meaning of the $search query.
    /// </summary>
    [GeneratedRegex("^[a-z0-9._%+-]+@[a-z0-9-]+(\\.[a-z0-9-]+)+$")]
    private static partial Regex SafeAddress();

    private async Task<RecentEmailsResult> ReadAsync(
        string manager, List<string> addresses, CancellationToken ct)
    {
        var connected = (await connector.ConnectAsync(ct, false));
        var graph = connected.Graph;
        // The account manager's address and the query are escaped for the URL.
        var json = await graph.GetAsync(
            $"users/{Uri.EscapeDataString(manager)}/messages"
            + $"?$search={Uri.EscapeDataString($"\"{Query(addresses)}\"")}&$top={Count * 2}"
            + "&$select=subject,sentDateTime,receivedDateTime,from,toRecipients,ccRecipients,isDraft",
            ct);
        // Ten back from Graph; drafts are dropped, and the newest five are kept.
        var on = addresses.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var mail = new List<RecentEmail>();
        if (json.TryGetProperty("value", out var value) && value.ValueKind == JsonValueKind.Array)
            foreach (var m in value.EnumerateArray())
            {
                // Drafts aren't shown.
                if (m.TryGetProperty("isDraft", out var d) && d.ValueKind == JsonValueKind.True)
                    continue;
                // A message with no from has an empty address; that matches neither the manager
                // nor a customer address, so it is shown as Other.
                var from = m.TryGetProperty("from", out var f) ? Address(f) : (Name: "", Email: "");
                // Everyone else on the email, shortened; neither name nor address
                // is kept longer than this read.
                var others = new List<(string Name, string Email)>();
                // Bcc recipients are not selected, so they are never listed; at most ten of the
                // rest are kept.
                foreach (var field in new[] { "toRecipients", "ccRecipients" })
                    if (m.TryGetProperty(field, out var recipients) && recipients.ValueKind == JsonValueKind.Array)
                        others.AddRange(recipients.EnumerateArray().Select(Address)
                            .Where(a => a.Name.Length > 0 || a.Email.Length > 0));
                // Whose side of the thread: from the account manager — You; from
                // one of the customer's addresses — Customer; from anywhere else — Other.
                var direction = string.Equals(from.Email, manager, StringComparison.OrdinalIgnoreCase)
                    ? EmailDirection.FromManager
                    : on.Contains(from.Email)
                        ? EmailDirection.FromCustomer
                        : EmailDirection.Other;
                // Subjects are cut at 300 characters and names at 120, so a long value from a
                // mailbox can't grow what the panel holds.
                mail.Add(new RecentEmail(
                    Subject: Shorten(m.TryGetProperty("subject", out var s) && s.ValueKind == JsonValueKind.String ? s.GetString()! : "", 300),
                    // Sent for the manager's own mail, received for the rest;
                    // the other one when that is missing.
                    Date: Date(m, direction == EmailDirection.FromManager ? "sentDateTime" : "receivedDateTime")
                        ?? Date(m, "sentDateTime") ?? Date(m, "receivedDateTime"),
                    Direction: direction,
                    From: Label(from),
                    To: [.. others.Take(10).Select(Label)]));
            }
        // Graph is asked for Count * 2 messages, so that up to Count are still left after drafts
        // are dropped; a page with more than Count drafts can show fewer than five. Emails with no
        // parsable date sort last.
        return new RecentEmailsResult(mail.Count == 0 ? RecentEmailsState.NoneFound : RecentEmailsState.Found,
            mail.OrderByDescending(e => e.Date ?? DateTimeOffset.MinValue).Take(Count).ToList());
    }

    /// <summary>A recipient's name and lower-cased address, trimmed and shortened;
    /// both empty when the element isn't one.</summary>
    private static (string Name, string Email) Address(JsonElement recipient)
    {
        string Text(JsonElement e, string name) =>
            e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
                ? (v.GetString() ?? "").Trim() : "";
        if (recipient.ValueKind != JsonValueKind.Object
            || !recipient.TryGetProperty("emailAddress", out var email)
            || email.ValueKind != JsonValueKind.Object)
            return ("", "");
        // The address is lower-cased so that it can be compared with the lower-cased manager and
        // customer addresses.
        return (Shorten(Text(email, "name"), 120), Shorten(Text(email, "address"), 254).ToLowerInvariant());
    }

    /// <summary>Their name, where the directory has one, and otherwise their address.</summary>
    private static string Label((string Name, string Email) a) => a.Name.Length > 0 ? a.Name : a.Email;

    /// <summary>
    /// A missing, non-string or unparsable date gives null, so the next choice in the fallback
    /// chain is tried.
    /// </summary>
    private static DateTimeOffset? Date(JsonElement m, string name) =>
        m.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
        && DateTimeOffset.TryParse(v.GetString(), out var d)
            ? d : null;

    private static string Shorten(string text, int length) =>
        text.Length <= length ? text : text[..length];

    private const string CacheKeyPrefix = "m365-recent-emails:";
}
