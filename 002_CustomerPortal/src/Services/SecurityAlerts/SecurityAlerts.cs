/*
 * Judges audit-log events in batches and records security alerts, mailing the portal's owners
 * about some of them. ProcessAuditAsync reads the highest audit id, walks the watched events above
 * the stored watermark in id order, and hands each to HandleAsync, which routes it to a rule for
 * admin grants, two-step resets, bank changes, failed sign-ins, foreign sign-ins or bulk
 * downloads. Each rule that fires calls RaiseAsync, which saves an alert row and, unless that kind
 * was already mailed about recently, queues one localized outbox email per recipient through
 * QueueMailsAsync. Rules look at earlier alerts through RecentAsync, so they rely on RaiseAsync
 * saving before the next event is judged.
 */
using System.Globalization;
using System.Net;
using System.Text.Json;
using CustomerPortal.Data;
using CustomerPortal.Services.Branding;
using CustomerPortal.Services.Localization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Services.SecurityAlerts;

/// <summary>
/// Turns sign-in and account events from the audit log into a short list of warnings. There is
/// one row per thing that happened, and an email to the owners that says which, at most once an
/// hour about the same thing. See SecurityAlert.
///
/// It is a watermark over the existing log: call ProcessAuditAsync from a recurring job, and
/// whatever was logged since the last sweep is judged.
/// </summary>
public class SecurityAlerts
{
    /// <summary>
    /// Between sweeps, state lives in the database (the watermark setting and the alert rows) and
    /// in the static Gate.
    /// </summary>
    private AppDbContext db;
    private AuditLog audit;
    private IpCountries countries;
    private BrandingCache branding;
    private LanguageSettings languages;
    private TimeProvider clock;
    private IStringLocalizer<SharedResource> L;
    private ILogger<SecurityAlerts> logger;

    /// <summary>
    /// Thresholds: 10 failures for one account or 30 across the portal inside FailedWindow, 100
    /// downloads by one account in an hour, and at most 3 different subjects mailed about per kind
    /// per MailInterval.
    /// </summary>
    public const int FailedPerAccount = 10;
    public const int FailedOverall = 30;
    public const int DownloadsPerHour = 100;
    public const int MaxMailedSubjectsPerHour = 3;
    /// <summary>
    /// Key of the Settings row that holds the highest audit id already swept, stored as an
    /// invariant-culture integer string.
    /// </summary>
    public const string WatermarkKey = "SecurityAlerts:LastAuditId";
    /// <summary>
    /// Event type written for every raised alert; it is not in Watched, so a sweep never judges the
    /// alerts it raised itself.
    /// </summary>
    public const string AuditEvent = "security.alert";

    public SecurityAlerts(AppDbContext db, AuditLog audit, IpCountries countries,
        BrandingCache branding, LanguageSettings languages, TimeProvider clock, IStringLocalizer<SharedResource> L,
        ILogger<SecurityAlerts> logger)
    {
        this.db = db;
        this.audit = audit;
        this.countries = countries;
        this.branding = branding;
        this.languages = languages;
        this.clock = clock;
        this.L = L;
        this.logger = logger;
    }

    /// <summary>
    /// Failed sign-ins are counted over the 15 minutes before the sweep runs, and a repeat failure
    /// alert for the same subject is held back for the same span.
    /// </summary>
    public static readonly TimeSpan FailedWindow = TimeSpan.FromMinutes(15);

    /// <summary>A second mail about the same thing inside this window says nothing new.</summary>
    public static readonly TimeSpan MailInterval = TimeSpan.FromHours(1);

    /// <summary>The events that count as a download.</summary>
    public static readonly string[] DownloadEvents = { "upload.opened", "signing.downloaded",
        "backup.downloaded", "securemsg.file_downloaded" };

    /// <summary>
    /// The subset of Watched that FailedSignInAsync counts; both types feed one shared count.
    /// </summary>
    private static readonly string[] FailureEvents = { "signin.failed", "2fa.failed" };
    /// <summary>
    /// A sweep loads only these event types; any other type is skipped, though the watermark still
    /// moves past it.
    /// </summary>
    private static readonly string[] Watched =
    {
        "signin.failed", "2fa.failed", "signin.succeeded",
        "invitation.redeemed", "user.owner_granted", "2fa.reset",
        "customer.bank_change_requested",
        "upload.opened", "signing.downloaded", "backup.downloaded",
        "securemsg.file_downloaded",
    };

    /// <summary>One sweep at a time; there is no reason for two to judge the same event twice.</summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);

    /// <summary>
    /// The same options write ArgsJson here and read it back in Args.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public async Task<SecurityAlert> RaiseAsync(string kind, string subject, string text, string[] args,
        Guid? customerId = null, Guid? userId = null, IReadOnlyCollection<string>? alsoTo = null, CancellationToken ct = default)
    {
        var now = clock.GetUtcNow();

        // Whether to mail is read from the alerts already mailed in the last interval, so it
        // holds across restarts. The send itself is a row in the outbox.
        var silencedAfter = now - MailInterval;
        // Distinct subjects of mailed alerts of this kind in the last hour. With the limit of 3:
        // if two subjects were mailed, a new third subject is mailed and a fourth is not, and a
        // repeat of either of the two is not mailed until its hour has passed.
        var mailed = await db.SecurityAlerts.AsNoTracking()
            .Where(a => a.Kind == kind && a.Mailed && a.At > silencedAfter)
            .Select(a => a.Subject).Distinct().ToListAsync(ct);
        var mail = !mailed.Contains(subject) && mailed.Count < MaxMailedSubjectsPerHour;

        // The subject is cut to 320 characters, each argument to 300 and the whole JSON to 4000; a
        // null argument is stored as an empty string. The alert row is kept whether or not it is
        // mailed.
        var alert = new SecurityAlert
        {
            Id = Guid.NewGuid(),
            At = now,
            Kind = kind,
            Subject = Cut(subject, 320),
            Text = text,
            ArgsJson = Cut(JsonSerializer.Serialize(args.Select(a => Cut(a ?? "", 300)), Json), 4000),
            CustomerId = customerId,
            UserId = userId,
            Mailed = mail,
        };

        db.SecurityAlerts.Add(alert);
        audit.Add(AuditEvent, customerId, "SecurityAlert", alert.Id.ToString(),
            new { kind, subject = alert.Subject, mail });

        if (mail)
        {
            // The emails are built from the arguments as passed in, not from the shortened copies
            // stored on the alert.
            await QueueMailsAsync(alert, args, alsoTo ?? Array.Empty<string>(), ct);
        }

        // One save covers the alert and any queued outbox rows; saving before returning is what
        // lets RecentAsync and the mail check see this alert while the same sweep carries on.
        await db.SaveChangesAsync(ct);
        return alert;
    }

    /// <summary>The arguments, for the email and the page. As recorded, which is what it says.</summary>
    public static object[] Args(SecurityAlert alert)
    {
        // No stored arguments, or JSON that does not parse as a string array, yields an empty
        // array rather than an exception.
        if (string.IsNullOrEmpty(alert.ArgsJson))
        {
            return Array.Empty<object>();
        }

        try
        {
            // Each string is cast to object so the result can serve directly as the argument array
            // for the {0}, {1} placeholders.
            return (JsonSerializer.Deserialize<string[]>(alert.ArgsJson, Json) ?? Array.Empty<string>()).Cast<object>().ToArray();
        }
        catch (JsonException)
        {
            return Array.Empty<object>();
        }
    }

    /// <summary>The alerts nobody has looked at yet.</summary>
    public Task<int> UnseenCountAsync(CancellationToken ct = default) =>
        db.SecurityAlerts.CountAsync(a => a.SeenAt == null, ct);

    /// <summary>
    /// One email per active Owner with an address, plus the extra addresses given, in that
    /// person's recorded language.
    /// </summary>
    private async Task QueueMailsAsync(SecurityAlert alert, string[] args, IReadOnlyCollection<string> alsoTo, CancellationToken ct)
    {
        var portalName = (await branding.GetAsync(ct)).Settings.PortalName;
        // Owner role ids are fetched first and used in the join below, so recipients are users
        // holding such a role who are active and have an email.
        var ownerRoles = await db.Roles.AsNoTracking().Where(r => r.Name == "Owner").Select(r => r.Id).ToListAsync(ct);

        // The language is the recipient's own, not that of whoever the sweep happens to serve.
        var owners = await (from ur in db.UserRoles
                            join u in db.Users on ur.UserId equals u.Id
                            where ownerRoles.Contains(ur.RoleId) && u.IsActive && u.Email != null
                            select new { u.Email, u.Language }).ToListAsync(ct);
        var recipients = owners.Select(o => (o.Email!, o.Language)).ToList();
        // Extra addresses are added unless blank or already present, ignoring case; their language
        // comes from a user with that normalized email, or stays null when none matches.
        foreach (var extra in alsoTo.Where(a => !string.IsNullOrWhiteSpace(a)))
        {
            if (recipients.Any(r => string.Equals(r.Item1, extra, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            var language = await db.Users.AsNoTracking().Where(u => u.NormalizedEmail == extra.ToUpperInvariant())
                .Select(u => u.Language).FirstOrDefaultAsync(ct);
            recipients.Add((extra, language));
        }

        var when = clock.GetUtcNow();
        // Removes entries sharing one address in different letter case, so each mailbox gets one
        // message.
        var subjects = recipients.DistinctBy(r => r.Item1.ToLowerInvariant()).ToList();

        // Deliberately no "log in and look" link and no one-time token, because the email
        // itself is the thing that an impostor's message is doing its best to resemble.
        foreach (var (to, language) in subjects)
        {
            // Each message is built inside the recipient's culture scope, so the localizer picks
            // that language for subject and body, and the message records that culture.
            var culture = await languages.ForAsync(ct, language);
            using (CultureScope.Use(culture))
            {
                // Queued as pending and due at once; the body's time is UTC in the invariant
                // yyyy-MM-dd HH:mm form.
                db.EmailOutbox.Add(new EmailOutboxMessage
                {
                    Id = Guid.NewGuid(),
                    Kind = EmailKind.SystemNotice,
                    To = to,
                    Subject = L["{0}: security alert - {1}", portalName, L[SecurityAlertKinds.Label(alert.Kind)].Value],
                    BodyText = L[alert.Text, args.Cast<object>().ToArray()] + "\n\n"
                        + L["Time (UTC): {0}", when.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)] + "\n\n"
                        + L["All alerts are under Settings > Security alerts. You get at most one email an hour about the same thing; the others are only listed there."],
                    Language = culture,
                    RelatedCustomerId = alert.CustomerId,
                    Status = EmailStatus.Pending,
                    CreatedAt = when,
                    NextAttemptAt = when,
                });
            }
        }
    }

    /// <returns>How many new alerts the sweep raised.</returns>
    public async Task<int> ProcessAuditAsync(CancellationToken ct = default)
    {
        // The static gate lets one sweep per process run at a time; a second caller waits rather
        // than skipping.
        await Gate.WaitAsync(ct);
        try
        {
            var raised = 0;
            // The top id is read once up front, so events logged during the sweep are left for the
            // next one; an empty log gives 0.
            var top = await db.Set<AuditEvent>().MaxAsync(e => (long?)e.Id, ct) ?? 0;

            // On the first sweep the setting starts at 0, so every watched event already in the
            // log is judged.
            var watermark = await db.Settings.SingleOrDefaultAsync(s => s.Key == WatermarkKey, ct);
            if (watermark == null)
            {
                watermark = new Setting { Key = WatermarkKey, Value = "0" };
                db.Settings.Add(watermark);
            }

            // A value that doesn't parse counts as 0.
            var from = long.TryParse(watermark.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var last) ? last : 0;
            // Nothing new: return without saving, so a newly created watermark row is not stored
            // in this case.
            if (top <= from)
            {
                return raised;
            }

            // Ids in the range (from, top], oldest first, so each rule sees events in the order
            // they were logged.
            var batch = await db.Set<AuditEvent>().AsNoTracking()
                .Where(e => e.Id > from && e.Id <= top && Watched.Contains(e.EventType))
                .OrderBy(e => e.Id).ToListAsync(ct);
            foreach (var e in batch)
            {
                if (await HandleAsync(e, ct))
                {
                    raised++;
                }
            }

            // Advanced to top only after every event was handled; if a handler throws, the
            // watermark stays and the same range is read again next sweep.
            watermark.Value = top.ToString(CultureInfo.InvariantCulture);
            await db.SaveChangesAsync(ct);
            return raised;
        }
        finally
        {
            Gate.Release();
        }
    }

    /// <returns>Whether this event raised an alert.</returns>
    private async Task<bool> HandleAsync(AuditEvent e, CancellationToken ct)
    {
        // Each branch returns whether an alert was raised, which ProcessAuditAsync counts.
        switch (e.EventType)
        {
            case "signin.succeeded":
                return await SignInAsync(e, ct);
            case "invitation.redeemed":
                // Only invitations of kind Admin count; a redeemed invitation that is missing or
                // of another kind raises nothing. The subject is the actor's user id, else the
                // email, so the mail limit applies per person.
                if (Guid.TryParse(e.TargetId, out var invitationId)
                    && await db.Invitations.AsNoTracking().AnyAsync(i => i.Id == invitationId && i.Kind == InvitationKind.Admin, ct))
                {
                    var email = Detail(e, "Email") ?? e.ActorName ?? "";
                    await RaiseAsync("new_admin", e.ActorUserId?.ToString() ?? email, "{0} is now an administrator: they accepted an administrator invitation.",
                        new[] { email }, userId: e.ActorUserId, alsoTo: null, ct: ct);
                    return true;
                }
                return false;
            case "user.owner_granted":
                {
                    var email = Detail(e, "Email") ?? "";
                    // The subject is the target id as text; userId is set only when that id parses
                    // as a Guid.
                    await RaiseAsync("new_admin", e.TargetId ?? email, "{0} was made an owner by {1}.",
                        new[] { email, e.ActorName ?? "-" },
                        userId: Guid.TryParse(e.TargetId, out var owned) ? owned : null, alsoTo: null, ct: ct);
                    return true;
                }
            case "2fa.reset":
                {
                    var email = Detail(e, "Email") ?? "";
                    // With no actor name the reset is credited to the server console, localized in
                    // the sweep's current culture.
                    await RaiseAsync("two_factor_reset", e.TargetId ?? email,
                        "The two-step sign-in of {0} was reset by {1}. They set up a new authenticator with the emailed link.",
                        new[] { email, e.ActorName ?? L["the server console"].Value }, customerId: e.CustomerId,
                        userId: Guid.TryParse(e.TargetId, out var reset) ? reset : null, ct: ct);
                    return true;
                }
            case "customer.bank_change_requested":
                {
                    // The display name is looked up only when the event has a customer id; with
                    // none, or no such customer, "-" is shown.
                    var customer = e.CustomerId == null ? null
                        : await db.Customers.AsNoTracking().Where(c => c.Id == e.CustomerId).Select(c => c.DisplayName).SingleOrDefaultAsync(ct);
                    // The customer id is the subject, so RaiseAsync's mail limit groups repeated
                    // proposals for one customer.
                    await RaiseAsync("iban_change", e.CustomerId?.ToString() ?? "-",
                        "{0} proposed a new bank account ({1}) for {2}. Check it with the client by phone, on a number you already had, before you confirm it.",
                        new[] { e.ActorName ?? "-", Detail(e, "Iban") ?? "-", customer ?? "-" },
                        customerId: e.CustomerId, userId: e.ActorUserId, ct: ct);
                    return true;
                }
            case "signin.failed":
            case "2fa.failed":
                return await FailedSignInAsync(e, ct);
        }

        // Download events are not in the switch and are matched here against DownloadEvents.
        if (DownloadEvents.Contains(e.EventType))
        {
            return await DownloadAsync(e, ct);
        }

        return false;
    }

    /// <returns>Whether the failed sign-ins in the window raised an alert, for the account or for the whole portal.</returns>
    private async Task<bool> FailedSignInAsync(AuditEvent e, CancellationToken ct)
    {
        // The window ends at the sweep's clock, not at the event's time, so in a backlog only
        // failures still inside the last 15 minutes count.
        var since = clock.GetUtcNow() - FailedWindow;
        var recent = await db.Set<AuditEvent>().AsNoTracking()
            .Where(x => FailureEvents.Contains(x.EventType) && x.At > since)
            .Select(x => new { x.ActorUserId, x.ActorName, x.DetailsJson }).ToListAsync(ct);
        var account = AccountOf(e.ActorUserId, e.ActorName, e.DetailsJson);
        // Counted in memory because AccountOf parses the details. Example: an event with no user
        // id and Email detail " ADMIN ", and one with ActorName "admin", both count for account
        // "admin".
        var count = recent.Count(x => AccountOf(x.ActorUserId, x.ActorName, x.DetailsJson) == account);
        var alerted = false;

        // Every failure event in the batch reruns this check, so once ten are reached each later
        // one would qualify; RecentAsync stops a second account alert within 15 minutes because
        // RaiseAsync already saved the first.
        if (count >= FailedPerAccount && !await RecentAsync("sign_in_failures", account, FailedWindow, ct))
        {
            var email = Detail(e, "Email") ?? e.ActorName ?? "";
            await RaiseAsync("sign_in_failures", account,
                "Ten failed sign-ins to {0} in fifteen minutes. Somebody is trying this account; it is locked for 15 minutes after three.",
                new[] { email }, customerId: e.CustomerId, ct: ct);
            alerted = true;
        }

        // The portal-wide check counts every failure in the window, for any account, under the
        // fixed subject "all accounts"; one event can raise both alerts.
        if (recent.Count >= FailedOverall && !await RecentAsync("sign_in_failures", "all accounts", FailedWindow, ct))
        {
            await RaiseAsync("sign_in_failures", "all accounts", // one alert covers every account getting this.
                "Thirty failed sign-ins across the portal in fifteen minutes: somebody is trying everywhere, not guessing one account.",
                Array.Empty<string>(), ct: ct);
            alerted = true;
        }

        return alerted;
    }

    /// <summary>
    /// Needs a user id, a parseable IP and a non-null country from CountryOf; an empty country code
    /// still goes on and is shown as outside the Netherlands.
    /// </summary>
    private async Task<bool> SignInAsync(AuditEvent e, CancellationToken ct)
    {
        // Only a staff account signing in from a country other than the Netherlands is odd.
        if (e.ActorUserId is not Guid userId || !IPAddress.TryParse(e.Ip, out var ip)
            || countries.CountryOf(ip) is not { } sign || sign == "NL")
        {
            return false;
        }

        // Staff means holding Owner, Admin or Manager; any other account signs in abroad without
        // an alert.
        var staffRoles = await db.Roles.AsNoTracking()
            .Where(r => r.Name == "Owner" || r.Name == "Admin" || r.Name == "Manager").Select(r => r.Id).ToListAsync(ct);
        if (!await db.UserRoles.AnyAsync(ur => ur.UserId == userId && staffRoles.Contains(ur.RoleId), ct))
        {
            return false;
        }

        // Example: code "DE" is shown as "Germany (DE)".
        var place = sign.Length == 0 ? L["outside the Netherlands"].Value : CountryName(sign);
        // No RecentAsync check here, so every qualifying sign-in adds an alert row; only the mail
        // is limited, by RaiseAsync.
        await RaiseAsync("signin_abroad", userId.ToString(),
            "{0} signed in from {1} (IP address {2}).",
            new[] { e.ActorName ?? "-", place, e.Ip },
            customerId: null, userId: userId, ct: ct);
        return true;
    }

    private async Task<bool> DownloadAsync(AuditEvent e, CancellationToken ct)
    {
        // Downloads without a user id are not counted.
        if (e.ActorUserId is not Guid userId)
        {
            return false;
        }

        // The downloads by the same account in the hour up to this one.
        var since = e.At - TimeSpan.FromHours(1);
        // The window is anchored on the event's own time and includes it: from just after since up
        // to and including e.At, so the 100th download in that hour reaches the threshold.
        var count = await db.Set<AuditEvent>().AsNoTracking()
            .CountAsync(x => x.ActorUserId == userId && DownloadEvents.Contains(x.EventType) && x.At > since && x.At <= e.At, ct);
        // Below 100, or already alerted for this user within the hour, nothing is raised, so one
        // burst gives at most one alert per hour however many events follow.
        if (count < DownloadsPerHour || await RecentAsync("mass_download", userId.ToString(), MailInterval, ct))
        {
            return false;
        }

        await RaiseAsync("mass_download", userId.ToString(),
            "{0} downloaded a hundred or more files from the portal within an hour. That is more of them than real use is.",
            new[] { e.ActorName ?? "-" }, customerId: null, userId: userId, ct: ct);
        return true;
    }

    /// <summary>
    /// True when an alert of this kind and subject was raised within window before now; the failure
    /// and download rules use it to avoid repeats.
    /// </summary>
    private async Task<bool> RecentAsync(string kind, string subject, TimeSpan window, CancellationToken ct)
    {
        var since = clock.GetUtcNow() - window;
        return await db.SecurityAlerts.AnyAsync(a => a.Kind == kind && a.Subject == subject && a.At > since, ct);
    }

    /// <summary>The account a sign-in event is about: the user id, or else the email or name tried.</summary>
    private static string AccountOf(Guid? userId, string? actorName, string? details) =>
        userId?.ToString() ?? (DetailOf(details, "Email") ?? actorName ?? "-").Trim().ToLowerInvariant();

    private static string? Detail(AuditEvent e, string name) =>
        DetailOf(e.DetailsJson, name);

    /// <summary>
    /// Returns the named property only when the details are a JSON object and the value is a
    /// string; empty, malformed, non-object or non-string input gives null.
    /// </summary>
    private static string? DetailOf(string? json, string name)
    {
        if (string.IsNullOrEmpty(json))
        {
            return null;
        }

        try
        {
            using var doc = JsonDocument.Parse(json);
            return doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty(name, out var v)
                && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>The English name of the region, with the code alongside.</summary>
    private static string CountryName(string code)
    {
        try
        {
            // RegionInfo throws ArgumentException for a code it does not know, and then the bare
            // code is shown instead.
            return new RegionInfo(code).EnglishName + " (" + code + ")";
        }
        catch (ArgumentException)
        {
            return code;
        }
    }

    /// <summary>
    /// Keeps the first max characters; a string of max or fewer is returned as it is.
    /// </summary>
    private static string Cut(string value, int max) => value.Length <= max ? value : value[..max];
}
