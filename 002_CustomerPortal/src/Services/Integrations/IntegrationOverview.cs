/*
 * Builds the administrator's list of integrations and their health from data that is already
 * stored: the last nightly health report, expiry dates, recorded activity, each integration's
 * settings and a few database tables. BuildAsync reads the shared inputs once and hands the same
 * report, dates, activity and moment to every row builder. Each builder starts from a Working row
 * with default advice. It either returns early as NotSet or Unknown, or feeds its findings into a
 * Verdict, which keeps only the most severe state and its advice. Backup can add zero, one or
 * several rows. At the end the rows are ordered by state, and rows with the same state keep the
 * order in which they were added.
 */
using Microsoft.EntityFrameworkCore;
using System.Globalization;
using Microsoft.Extensions.Options;
using CustomerPortal.Data;
using CustomerPortal.Services.Backup;
using CustomerPortal.Services.Bag;
using CustomerPortal.Services.Expiry;
using CustomerPortal.Services.Kvk.Dataservice;
using CustomerPortal.Services.Licensing;
using CustomerPortal.Services.SecureMessages;
using CustomerPortal.Services.Mailings;
using CustomerPortal.Services.Kvk;
using CustomerPortal.Services.M365;
using CustomerPortal.Services.Security;
using CustomerPortal.Services.Signing;
using CustomerPortal.Services.VirusScan;
using CustomerPortal.Services.Updates;
using CustomerPortal.Services.Woz;
using CustomerPortal.Services.Wwft;

namespace CustomerPortal.Services.Integrations;

/// <summary>
/// Draait de lijst van verbindingen langs: wat werkt, wat niet, en sinds wanneer geen resultaat. Leest
/// alleen wat er al is - de database, het rapport van de nachtelijke gezondheidscontrole, de
/// vervaldatums - en roept geen enkele verbinding zelf aan. De rijen staan gesorteerd op
/// <see cref="IntegrationState"/>, daarbinnen in vaste volgorde.
/// </summary>
public partial class IntegrationOverview(
    AppDbContext db,
    ExpiryWatch expiry,
    M365.MicrosoftSettingsStore microsoft,
    M365.IncomingMailReader incomingMail,
    Kvk.KvkSettingsStore kvk,
    Kvk.Dataservice.KvkDataserviceSettingsStore kvkDataservice,
    Bag.BagSettingsStore bag,
    Woz.WozSettingsStore woz,
    Wwft.WwftSettingsStore wwft,
    Mailings.DeepLSettingsStore deepl,
    SecureMessages.CmSettingsStore cm,
    Backup.BackupSettingsStore backups,
    Licensing.LicenseService licenses,
    Updates.UpdateCheck updates,
    Signing.SigningCertificateStore signing,
    VirusScan.ScannerStatus scanner,
    IOptions<PortalOptions> portal,
    TimeProvider clock)
{
    /// <summary>Het beheerderspaneel.</summary>
    public const string PagePath = "/Admin/Integrations/Index";

    /// <summary>
    /// Default advice for a healthy row. Verdict.Apply returns the row unchanged when no finding
    /// was added, so this text stays in place until a finding replaces it.
    /// </summary>
    private const string NothingToDo = "Nothing to do.";

    /// <summary>
    /// Each source is awaited before the next one starts because they share one AppDbContext, and
    /// EF Core does not allow concurrent operations on a single context.
    /// </summary>
    public async Task<IntegrationOverviewResult> BuildAsync(CancellationToken ct = default)
    {
        // Read once, so every staleness window and expiry level in every row is measured against
        // the same instant, which is also returned in the result.
        var now = clock.GetUtcNow();

        // SingleOrDefaultAsync yields null when the setting row does not exist. It throws if the
        // key occurs more than once.
        var json = await db.Settings.AsNoTracking().Where(s => s.Key == "Health:LastReport")
            .Select(s => s.Value).SingleOrDefaultAsync(ct);
        // The report may be null, for example before the first nightly run, so every builder reads
        // it through null-conditional access.
        var report = IntegrationHealth.ReadReport(json);

        // One shared list of expiry items. Each builder picks its own entries by the Integration
        // key ("m365", "kvkds", "tls", "license", "signing").
        var dates = await expiry.ItemsAsync(ct);
        // Keyed by integration ("kvk", "bag", "woz", "idin", "deepl", "cmcom"). A missing key
        // yields null through GetValueOrDefault, and Rate treats null as ActivityState.None.
        var activity = await IntegrationActivity.ReadAsync(db, ct);

        // Completeness of the Microsoft 365 setup is computed once and decides whether the
        // Microsoft, SharePoint and mailbox rows are judged at all.
        var m365 = (await microsoft.GetAsync(ct)).IsComplete;
        // The same license state feeds both the License row and the daily licence check row.
        var license = await licenses.GetAsync(ct);

        // The order of the Add calls below is the display order within each state.
        var rows = new List<IntegrationRow>();

        rows.Add(await MicrosoftAsync(m365, report, dates, now, ct));
        rows.Add(await SharePointAsync(m365, report, now, ct));
        rows.Add(await MailboxAsync(m365, report, now, ct));

        // Op activiteit: de verbinding zelf wordt niet teruggelezen.
        rows.Add(await KvkApiAsync(activity, now, ct));
        // KVK Dataservice is judged from its own fetch table and certificate dates, not from the
        // shared activity dictionary.
        rows.Add(await KvkDataserviceAsync(dates, now, ct));
        rows.Add(await BagAsync(activity, now, ct));
        rows.Add(await WozAsync(activity, now, ct));
        rows.Add(await IdinAsync(activity, now, ct));
        rows.Add(await DeepLAsync(activity, now, ct));
        rows.Add(await CmAsync(activity, now, ct));

        // Adds one Attention row when backup is not set up, otherwise one row per enabled
        // destination. That can be none when no destination is switched on.
        rows.AddRange(await BackupAsync(now, ct));
        rows.Add(Https(report, dates, now));
        rows.Add(License(license, dates, now));
        rows.Add(await LicenseCheckAsync(license, now, ct));
        rows.Add(await PriceFileAsync(now, ct));
        rows.Add(await UpdateCheckAsync(ct));
        // GetActiveAsync may return null, and SigningRow then reports NotSet.
        rows.Add(SigningRow(await signing.GetActiveAsync(ct), report, dates, now));
        rows.Add(VirusScanner(report));

        // Each row is paired with its position so ThenBy can keep the Add order among equal
        // states. Example: two Attention rows added at positions 10 and 16 stay in that order.
        // OrderBy is ascending, so lower state values come first; Verdict also treats lower values
        // as more severe.
        var ordered = rows.Select((r, i) => (row: r, i))
            .OrderBy(x => x.row.State).ThenBy(x => x.i).Select(x => x.row).ToList();

        // The report's check time is passed as null when there is no report.
        return new IntegrationOverviewResult(now, ordered, report?.CheckedAt);
    }

    /// <summary>
    /// Judges the Microsoft 365 connection from four inputs: whether setup is complete, the
    /// certificate's expiry date, the sign-in items in the health report, and the most recent
    /// successful contact.
    /// </summary>
    private async Task<IntegrationRow> MicrosoftAsync(bool connected, HealthReport? report,
        List<ExpiringItem> dates, DateTimeOffset now, CancellationToken ct)
    {
        var row = new IntegrationRow("m365", "Microsoft 365",
            "The portal signs in to Microsoft 365 with its own certificate: uploads to SharePoint, its email and staff sign-in depend on it.",
            IntegrationState.Working, IntegrationOverview.NothingToDo)
        {
            Page = "/Admin/Microsoft365/Index", Fragment = "health", TestButton = "Check expiry dates and connections now",
        };

        // All expiry items for m365. Their count decides below whether the certificate's name is
        // shown.
        var mine = dates.Where(d => d.Integration == "m365").ToList();
        // With no completed setup and no certificate date there is nothing to judge, so the row
        // points to the connect fragment and hides the test button. A stored certificate date
        // alone keeps the row in the normal path, so an expiring certificate is still reported.
        if (!connected && mine.Count == 0)
        {
            return row with
            {
                State = IntegrationState.NotSet,
                Advice = "Connect Microsoft 365 first: without it clients cannot upload and the portal sends no email.",
                Fragment = "connect", TestButton = null,
            };
        }

        // The verdict starts at Working with no advice. Each Add below is kept only if it is more
        // severe than what is already recorded.
        var verdict = new IntegrationOverview.Verdict();
        var lastGraph = await LastEmailSentAsync(ct);
        // The report's check time counts as a success only when the m365.signin item is Ok. The
        // report! dereference holds because an Ok level can only be read from a non-null report.
        var graphOk = report?.Items.FirstOrDefault(i => i.Key == "m365.signin")?.Level == HealthLevel.Ok
            ? report!.CheckedAt
            : (DateTimeOffset?)null;

        // Het laatste succes is het jongste van het laatst verstuurde bericht en de laatst
        // geslaagde aanmelding in de nachtelijke controle (die loopt zelfs als er deze week niets is verstuurd).
        row = row with { LastSuccess = IntegrationOverview.Latest(lastGraph, graphOk) };
        // An incomplete setup is only Attention, so a later Error from expiry or a failed sign-in
        // takes its place in the verdict.
        if (!connected)
        {
            verdict.Add(IntegrationState.Attention, "Microsoft 365 is not fully connected yet. Finish the steps on the Microsoft 365 page.");
        }

        // Only the first m365 item sets ExpiresAt and the verdict. When there are several items,
        // its name is shown so the administrator can tell which one is meant.
        var expiry = mine.FirstOrDefault();
        if (expiry is not null)
        {
            row = row with
            {
                ExpiresAt = expiry.NotAfter,
                ExpiresWhat = mine.Count > 1 ? new SecurityText(expiry.Name) : null,
            };
            // Expiry maps Expired and Urgent to Error and Warning to Attention. Any other level
            // adds nothing, so a certificate far from its date leaves the row as it is.
            verdict.Expiry(expiry.LevelAt(now),
                "Renew the certificate in time: Create a new certificate on the Microsoft 365 page and have the setup script run. You get an email 60, 30, 14 and 7 days before.",
                "The certificate has expired: uploads and email have stopped. Create a new certificate on the Microsoft 365 page and have the setup script run.");
        }

        // Of het inloggen lukt: uit het gezondheidsrapport, zonder de meldingen over de vervaldatum
        // (die staan hierboven al).
        foreach (var item in report?.Items.Where(i => i.Key is "m365.signin" or "m365.certificate"
            && !i.ExpiresAt.HasValue) ?? [])
        {
            // Only Critical sign-in or certificate items count here. Warnings under these keys are
            // ignored, and items that carry an expiry date were already filtered out because the
            // date was judged above.
            if (item.Level == HealthLevel.Critical)
            {
                verdict.Add(IntegrationState.Error, new SecurityText(item.Text, item.Args));
            }
        }

        // Stale only fires when a last success exists. Example: the last success was 4.6 days ago,
        // which is over 3 days, so the row gets Attention. The whole-day count 4 is passed as an
        // argument, although this text has no placeholder. A row with no success at all gets no
        // staleness advice.
        verdict.Stale(row.LastSuccess, now, TimeSpan.FromDays(3),
            "Microsoft 365 has not answered for more than 3 days. Use the check on the Microsoft 365 page; it names the problem.");
        // Returns the row untouched when no finding was added, keeping Working and the default
        // advice.
        return verdict.Apply(row);
    }

    /// <summary>
    /// SharePoint follows the Microsoft 365 connection. It is judged from the newest completed
    /// upload and the m365.site item in the report.
    /// </summary>
    private async Task<IntegrationRow> SharePointAsync(bool connected, HealthReport? report,
        DateTimeOffset now, CancellationToken ct)
    {
        var row = new IntegrationRow("sharepoint", "SharePoint", "Where the files of your clients are kept.",
            IntegrationState.Working, IntegrationOverview.NothingToDo)
        {
            Page = "/Admin/Microsoft365/Index", Fragment = "health", TestButton = "Check expiry dates and connections now",
        };
        // Without a completed Microsoft 365 setup there is nothing to check, so the row links to
        // the connect fragment and hides its test button.
        if (!connected)
        {
            return row with { State = IntegrationState.NotSet, Advice = "Comes with Microsoft 365: connect that first.", Fragment = "connect", TestButton = null };
        }

        // Only uploads that received a SharePoint item id count. The cast to a nullable value
        // makes an empty table yield null instead of a default date.
        var lastUpload = await db.Uploads.AsNoTracking().Where(u => u.SharePointItemId != "")
            .OrderByDescending(u => u.CompletedAt).Select(u => (DateTimeOffset?)u.CompletedAt).FirstOrDefaultAsync(ct);

        // An Ok m365.site item adds the report's check time as a success. Any other level, or a
        // missing item, adds nothing to LastSuccess.
        var item = report?.Items.FirstOrDefault(i => i.Key == "m365.site");
        row = row with
        {
            LastSuccess = IntegrationOverview.Latest(lastUpload,
                item?.Level == HealthLevel.Ok
                    ? report!.CheckedAt
                    : null),
        };

        var verdict = new IntegrationOverview.Verdict();
        // The pattern applies to item.Level, so a Warning becomes Attention and a Critical becomes
        // Error. Info or Ok items add nothing.
        if (item is not null && item.Level is HealthLevel.Warning or HealthLevel.Critical)
        {
            verdict.Add(item.Level == HealthLevel.Critical ? IntegrationState.Error : IntegrationState.Attention, new SecurityText(item.Text, item.Args));
        }

        // Same 3-day window as the Microsoft row, measured from the newer of upload and site
        // check.
        verdict.Stale(row.LastSuccess, now, TimeSpan.FromDays(3),
            "SharePoint has not answered for more than 3 days. Use the check on the Microsoft 365 page; it names the problem.");
        return verdict.Apply(row);
    }

    /// <summary>
    /// Judges outgoing mail from the outbox table and incoming mail from the last read pass. It
    /// only does so when Microsoft 365 is fully connected.
    /// </summary>
    private async Task<IntegrationRow> MailboxAsync(bool connected, HealthReport? report, DateTimeOffset now, CancellationToken ct)
    {
        var row = new IntegrationRow("mail", "Shared mailbox (email)",
            "Sends the portal's emails and reads the mail clients send to the portal.",
            IntegrationState.Working, IntegrationOverview.NothingToDo)
        {
            Page = "/Admin/Microsoft365/Index", Fragment = "incoming-mail", TestButton = "Send test email to me",
        };
        if (!connected)
        {
            return row with { State = IntegrationState.NotSet, Advice = "Comes with Microsoft 365: connect that first.", Fragment = "connect", TestButton = null };
        }

        // Start of the 7-day window for failed messages.
        var week = now.AddDays(-7);
        // All failed creation times are loaded, and only those created in the last 7 days are
        // counted in memory. Older failures no longer raise an error.
        var recent = await db.EmailOutbox.AsNoTracking().Where(m => m.Status == EmailStatus.Failed)
            .Select(m => m.CreatedAt).ToListAsync(ct);
        var failed = recent.Count(at => at >= week);
        // Stuck means still pending with an error already recorded and created at least an hour
        // ago. Example: created 70 minutes ago counts, created 50 minutes ago does not.
        var stuck = (await db.EmailOutbox.AsNoTracking()
            .Where(m => m.Status == EmailStatus.Pending && m.LastError != null)
            .Select(m => m.CreatedAt).ToListAsync(ct)).Count(at => at <= now.AddHours(-1));

        // Alleen als het lezen van inkomende mail aanstaat, telt de laatste leesronde mee.
        var pass = await incomingMail.EnabledAsync(ct) ? await incomingMail.LastPassAsync(ct) : null;
        // When incoming mail is switched off, pass is null, so only the newest sent message counts
        // as a success.
        row = row with
        {
            // Het jongste van het laatst verstuurde bericht en de laatste geslaagde leesronde.
            LastSuccess = IntegrationOverview.Latest(await LastEmailSentAsync(ct),
                pass is { Problem: null } ? pass.At : null),
        };
        var verdict = new IntegrationOverview.Verdict();
        // Failures take precedence. Stuck messages are only reported when nothing failed in the
        // week. Example: 2 failed and 5 stuck gives Error with the count 2.
        if (failed > 0)
        {
            verdict.Add(IntegrationState.Error, new SecurityText("{0} email(s) could not be sent in the last 7 days. Email status shows why.", failed.ToString(CultureInfo.InvariantCulture)));
        }
        else if (stuck > 0)
        {
            verdict.Add(IntegrationState.Attention, new SecurityText("{0} email(s) have been waiting for more than an hour. Email status shows why.", stuck.ToString(CultureInfo.InvariantCulture)));
        }

        // A problem in the last read pass is Attention. It does not replace an Error that failed
        // outgoing mail already recorded.
        if (pass is { Problem: not null })
        {
            verdict.Add(IntegrationState.Attention, "Reading the incoming mail failed the last time. The Microsoft 365 page shows the reason under Incoming email.");
        }
        else if (pass is not null && now - pass.At > TimeSpan.FromDays(1))
        {
            // The last read pass succeeded but is more than one day old. This branch is skipped
            // when reading is off (pass is null).
            verdict.Add(IntegrationState.Attention, "The incoming mail has not been read for more than a day. Check that the portal's service is running.");
        }

        return verdict.Apply(row);
    }

    /// <summary>Het tijdstip van het jongst verzonden bericht uit de database.</summary>
    private async Task<DateTimeOffset?> LastEmailSentAsync(CancellationToken ct)
        => await db.EmailOutbox.AsNoTracking().Where(m => m.Status == EmailStatus.Sent && m.SentAt != null)
            .OrderByDescending(m => m.SentAt).Select(m => m.SentAt).FirstOrDefaultAsync(ct);

    /// <summary>
    /// An optional integration judged only by recorded activity. Without a key it is NotSet and
    /// sorts away from the problems.
    /// </summary>
    private async Task<IntegrationRow> KvkApiAsync(Dictionary<string, ActivityState> activity, DateTimeOffset now, CancellationToken ct)
    {
        var settings = await kvk.GetAsync(ct);
        var row = new IntegrationRow("kvk", "KVK API", "Looks up company details by KVK number.",
            IntegrationState.Working, IntegrationOverview.NothingToDo)
        {
            Page = "/Admin/Kvk/Index", TestButton = "Test the connection", Optional = true,
        };
        if (!settings.IsConfigured)
        {
            return row with
            {
                State = IntegrationState.NotSet,
                Advice = "Not needed. Add a key when you want to look up company details at KVK.",
                TestButton = null,
            };
        }

        // The note only labels the test environment. It does not change the state.
        if (settings.Environment == KvkEnvironment.Test || settings.IsPublicTestKey)
        {
            row = row with { Note = "Test environment: fictitious companies only." };
        }

        // Failures and a 90-day silence are judged by Rate, with "KVK" filled into its texts.
        return Rate(row, activity.GetValueOrDefault("kvk"), now, TimeSpan.FromDays(90), "KVK");
    }

    /// <summary>
    /// Judges KVK Dataservice from its own fetch history in the current environment, the
    /// environment's last check time and its certificate dates.
    /// </summary>
    private async Task<IntegrationRow> KvkDataserviceAsync(List<ExpiringItem> dates, DateTimeOffset now, CancellationToken ct)
    {
        KvkDataserviceSettings settings = await kvkDataservice.GetAsync(ct);
        var row = new IntegrationRow("kvkds", "KVK Dataservice", "Everything from the trade register, including directors and their powers.",
            IntegrationState.Working, IntegrationOverview.NothingToDo)
        {
            Page = "/Admin/KvkDataservice/Index", TestButton = "Test the connection", Optional = true,
        };

        var mine = dates.Where(d => d.Integration == "kvkds").ToList();
        // Certificate dates alone keep the row active, so an expiring certificate is still
        // reported when the settings are incomplete.
        if (!settings.IsConfigured && mine.Count == 0)
        {
            return row with
            {
                State = IntegrationState.NotSet,
                Advice = "Not needed. The KVK Dataservice page explains the steps to connect.",
                TestButton = null,
            };
        }

        // Only fetches for the current environment key are loaded, so test and production
        // histories never mix. The filtering below runs in memory.
        var rows = await db.KvkDataserviceFetches.AsNoTracking()
            .Where(f => f.Environment == settings.EnvironmentKey)
            .Select(f => new { f.FetchedAt, f.Success, f.ReachedKvk })
            .ToListAsync(ct);

        // Max over nullable values returns null for an empty sequence instead of throwing, so no
        // successful fetch means no success from this source.
        var last = rows.Where(f => f.Success).Max(f => (DateTimeOffset?)f.FetchedAt);
        // The explicit connection check of the active environment also counts as a success.
        var checkedAt = settings.Environment == KvkDataserviceEnvironment.Production ? settings.ProductionCheckedAt : settings.TestCheckedAt;
        row = row with { LastSuccess = IntegrationOverview.Latest(last, checkedAt) };

        if (settings.Environment == KvkDataserviceEnvironment.Test)
        {
            row = row with { Note = "Test environment (PREPROD): KVK's test set only." };
        }

        var verdict = new IntegrationOverview.Verdict();
        var expiry = mine.FirstOrDefault();
        if (expiry is not null)
        {
            // Unlike the Microsoft row, the certificate's name is always shown here, with its name
            // arguments passed as keys.
            row = row with { ExpiresAt = expiry.NotAfter, ExpiresWhat = new SecurityText(expiry.Name, SecurityText.Keys(expiry.NameArgs)) };
            // IsKvks picks the texts for a certificate supplied by KVK itself. Otherwise the texts
            // for the portal's own certificate apply. Null Kvk details count as the portal's own.
            verdict.Expiry(expiry.LevelAt(now),
                expiry.Kvk?.IsKvks == true
                    ? "KVK will replace its certificate: download KVK's new certificates on KVK's page and upload them on the KVK Dataservice page."
                    : "Order a new PKIoverheid certificate in time (often one to two weeks), choose it on the KVK Dataservice page and send its public key to KVK.",
                expiry.Kvk?.IsKvks == true
                    ? "KVK's certificate has expired: upload KVK's new certificates on the KVK Dataservice page."
                    : "Your certificate has expired: KVK refuses requests. Choose a new certificate on the KVK Dataservice page and send its public key to KVK.");
        }

        // Een verzoek dat KVK niet bereikte en jonger is dan het laatste succes: de verbinding is nu stuk.
        var newerThanSuccess = rows.Where(f => !f.ReachedKvk).Max(f => (DateTimeOffset?)f.FetchedAt);
        // Compares the newest fetch that did not reach KVK with the last success, which includes
        // the check time. Example: a success on day 10 and an unreached fetch on day 12 give
        // Attention. An unreached fetch on day 8 is ignored.
        if (newerThanSuccess.HasValue && (row.LastSuccess is null || newerThanSuccess.Value > row.LastSuccess.Value))
        {
            verdict.Add(IntegrationState.Attention, "The last request did not reach KVK. Use Test the connection on the KVK Dataservice page; it names the problem.");
        }

        // {0} is filled with whole days since the last success, truncated. Example: 181.9 days
        // gives "181".
        verdict.Stale(row.LastSuccess, now, TimeSpan.FromDays(180), "Not used successfully for {0} days. Check with Test the connection that it still works.");

        return verdict.Apply(row);
    }

    /// <summary>
    /// Optional. Without a key the row is NotSet, and PDOK is named as the free alternative.
    /// </summary>
    private async Task<IntegrationRow> BagAsync(Dictionary<string, ActivityState> activity, DateTimeOffset now, CancellationToken ct)
    {
        var settings = await bag.GetAsync(ct);
        var row = new IntegrationRow("bag", "BAG API", "Addresses and buildings from the Kadaster.",
            IntegrationState.Working, IntegrationOverview.NothingToDo)
        {
            Page = "/Admin/Bag/Index", TestButton = "Test the connection", Optional = true,
        };
        if (!settings.IsConfigured)
        {
            return row with
            {
                State = IntegrationState.NotSet,
                Advice = "Not needed: without a key the portal finds addresses through PDOK (free).",
                TestButton = null,
            };
        }

        // Judged by Rate with a 90-day silence window. "Kadaster" names the service in the failure
        // texts.
        return Rate(row, activity.GetValueOrDefault("bag"), now, TimeSpan.FromDays(90), "Kadaster");
    }

    /// <summary>
    /// Optional WOZ lookup, judged only from recorded activity.
    /// </summary>
    private async Task<IntegrationRow> WozAsync(Dictionary<string, ActivityState> activity, DateTimeOffset now, CancellationToken ct)
    {
        var settings = await woz.GetAsync(ct);
        var row = new IntegrationRow("woz", "WOZ API", "WOZ values of an address.",
            IntegrationState.Working, IntegrationOverview.NothingToDo)
        {
            Page = "/Admin/Woz/Index", TestButton = "Test the connection", Optional = true,
        };
        if (!settings.IsConfigured)
        {
            return row with
            {
                State = IntegrationState.NotSet,
                Advice = "Not needed. Add a key when you want to look up WOZ values.",
                TestButton = null,
            };
        }

        // The longest silence window of the keyed APIs, 365 days.
        return Rate(row, activity.GetValueOrDefault("woz"), now, TimeSpan.FromDays(365), "WOZ-API.NL");
    }

    /// <summary>
    /// iDIN is judged by which provider is active. CM.com uses its activity record plus completed
    /// verifications; the other providers use the verifications alone.
    /// </summary>
    private async Task<IntegrationRow> IdinAsync(Dictionary<string, ActivityState> activity, DateTimeOffset now, CancellationToken ct)
    {
        var wwftSettings = await wwft.GetAsync(ct);
        // A null provider means no iDIN is set up. The string then picks the naming, the note and
        // the path below.
        var provider = wwft.ActiveProvider(wwftSettings);
        var row = new IntegrationRow("idin", provider is "oidc" or "simulated" ? "iDIN" : "CM.com iDIN",
            "Clients prove who they are with their own bank's login.",
            IntegrationState.Working, IntegrationOverview.NothingToDo)
        {
            Page = "/Admin/Idin/Index", TestButton = "Test the connection", Optional = true,
        };
        // No active provider gives a NotSet row without a test button.
        if (provider is null)
        {
            return row with
            {
                State = IntegrationState.NotSet,
                Advice = "Not needed. The iDIN page explains what a connection takes.",
                TestButton = null,
            };
        }

        // Simulated verifications are excluded because they never count as an identification. The
        // nullable cast gives null when none exist.
        var lastSuccess = await db.WwftIdentityVerifications.AsNoTracking().Where(v => !v.Simulated)
            .OrderByDescending(v => v.VerifiedAt).Select(v => (DateTimeOffset?)v.VerifiedAt).FirstOrDefaultAsync(ct);

        row = row with { LastSuccess = lastSuccess };
        // Only the CM.com path has an activity record, so only it goes through Rate.
        if (provider == "cmcom")
        {
            // The name becomes a template with the provider filled in as an argument.
            row = row with { Name = "iDIN via {0}", NameArgs = ["CM.com"] };
            if (wwftSettings.CmIdin.TestMode)
            {
                row = row with { Note = "CM.com test environment: dummy data, checks never count as an identification." };
            }

            // Rate reads failures and silence from the "idin" activity and sets LastSuccess from
            // it. The next line then widens LastSuccess with the verifications.
            var cmRow = Rate(row, activity.GetValueOrDefault("idin"), now, TimeSpan.FromDays(180), "CM.com");

            // Een geslaagde identificatie telt ook als succes, al staat die niet in de activiteit.
            return cmRow with { LastSuccess = IntegrationOverview.Latest(cmRow.LastSuccess, lastSuccess) };
        }

        // Simulated keeps the plain "iDIN" name chosen above. Any other provider takes the OpenID
        // Connect name.
        if (provider == "simulated")
        {
            row = row with { Note = "Simulated: test checks only, they never count as an identification." };
        }
        else
        {
            row = row with { Name = "iDIN via {0}", NameArgs = ["OpenID Connect"] };
        }

        // For these providers only silence over 180 days is judged. With no real verification at
        // all the row stays Working.
        var verdict = new IntegrationOverview.Verdict();
        verdict.Stale(lastSuccess, now, TimeSpan.FromDays(180),
            "Not used successfully for {0} days. Check with Test the connection that it still works.");
        return verdict.Apply(row);
    }

    /// <summary>
    /// Optional translation. OwnerPage is false and there is no test button, so the NotSet branch
    /// has no test button to clear.
    /// </summary>
    private async Task<IntegrationRow> DeepLAsync(Dictionary<string, ActivityState> activity, DateTimeOffset now, CancellationToken ct)
    {
        var settings = await deepl.GetAsync(ct);
        var row = new IntegrationRow("deepl", "DeepL translation", "Translates mailings into English.",
            IntegrationState.Working, IntegrationOverview.NothingToDo)
        {
            Page = "/Admin/DeepL/Index", OwnerPage = false, Optional = true,
        };
        // Without a key the row is NotSet with a hint on when to add one.
        if (!settings.IsConfigured)
        {
            return row with
            {
                State = IntegrationState.NotSet,
                Advice = "Not needed. Add a key when you want mailings translated into English.",
            };
        }

        // Judged by Rate with a 180-day silence window.
        return Rate(row, activity.GetValueOrDefault("deepl"), now, TimeSpan.FromDays(180), "DeepL");
    }

    /// <summary>
    /// Optional SMS delivery of the codes for secure messages, judged from the "cmcom" activity.
    /// </summary>
    private async Task<IntegrationRow> CmAsync(Dictionary<string, ActivityState> activity, DateTimeOffset now, CancellationToken ct)
    {
        var settings = await cm.GetAsync(ct);
        var row = new IntegrationRow("cmcom", "CM.com - SMS",
            "Sends the code by text message with which an outsider opens a secure message.",
            IntegrationState.Working, IntegrationOverview.NothingToDo)
        {
            Page = "/Admin/CmCom/Index", TestButton = "Test", Optional = true,
        };
        // Not configured means NotSet. It only matters when secure messages go to outsiders.
        if (!settings.IsConfigured)
        {
            return row with
            {
                State = IntegrationState.NotSet,
                Advice = "Not needed, unless you want to send secure messages to outsiders such as a notary or a bank.",
                TestButton = null,
            };
        }

        // The trial note explains the sending limits and leaves the state unchanged.
        if (settings.Trial)
        {
            row = row with { Note = "Trial account: sends only from CM.com's test number to your own verified mobile number." };
        }

        // Judged by Rate with a 90-day silence window.
        return Rate(row, activity.GetValueOrDefault("cmcom"), now, TimeSpan.FromDays(90), "CM.com");
    }

    /// <summary>De gemeenschappelijke telling voor de API's met een sleutel: het laatste succes, een laatste mislukking, en stilte.</summary>
    private static IntegrationRow Rate(IntegrationRow row, ActivityState state, DateTimeOffset now,
        TimeSpan stale, string service)
    {
        // A key with no activity record becomes ActivityState.None, so a configured but unused API
        // is judged as never used.
        state ??= ActivityState.None;
        // LastSuccess always comes from the activity record, replacing any value already on the
        // row.
        row = row with { LastSuccess = state.LastSuccess };

        var verdict = new IntegrationOverview.Verdict();
        // A failed last request takes precedence, and silence is only checked when the last
        // request did not fail. A refused key is Error; an unreachable service or an error is
        // Attention.
        if (state.LastFailed)
        {
            verdict.Add(state.KeyRefused ? IntegrationState.Error : IntegrationState.Attention,
                state.KeyRefused
                    ? new SecurityText("{0} refused the key the last time. Check the key on its page and use the test button.", service)
                    : new SecurityText("The last request to {0} failed (not reachable or an error). Try the test button on its page.", service));
        }
        else
        {
            // Example: window 90 days, last success 100.4 days ago gives Attention with "100". No
            // success at all gives no advice.
            verdict.Stale(state.LastSuccess, now, stale, "Not used successfully for {0} days. Check with the test button that the key still works.");
        }

        return verdict.Apply(row);
    }

    /// <summary>
    /// Backup: eerst of hij er überhaupt is ingericht, en daarna per bestemming het eigen oordeel.
    /// </summary>
    private async Task<List<IntegrationRow>> BackupAsync(DateTimeOffset now, CancellationToken ct)
    {
        // Backup is judged in two steps: whether it is set up at all, and then each enabled
        // destination from its own status.
        var settings = await backups.GetAsync(ct);
        const string what = "A copy of the portal's data outside this PC, every night.";
        // A missing backup is Attention rather than NotSet, so it sorts among the problems instead
        // of the optional items.
        if (!settings.Enabled || !settings.IsConfigured)
        {
            return [new IntegrationRow("backup", "Back-up", what, IntegrationState.Attention,
                "There is no backup outside this PC yet: if it breaks, the portal's data is lost. Set it up on the Back-up page.")
            {
                Page = "/Admin/Backup/Index",
            }];
        }

        var out_ = new List<IntegrationRow>();
        (string Key, string Name, bool On)[] destinations =
        [
            ("SharePoint", "Back-up to SharePoint", settings.UsesSharePoint),
            ("Sftp", "Back-up to SFTP (NAS)", settings.UsesSftp),
            ("Local", "Back-up to a folder", settings.UsesLocal),
        ];
        // Destinations that are switched off are skipped. Each enabled one gets its own row with a
        // lowercase key in its id, such as "backup.sftp".
        foreach (var (key, name, on) in destinations)
        {
            if (!on)
            {
                continue;
            }

            // Status is read separately for each destination key.
            var status = await backups.GetStatusAsync(key, ct);
            var row = new IntegrationRow($"backup.{key.ToLowerInvariant()}", name, what,
                IntegrationState.Working, IntegrationOverview.NothingToDo)
            {
                Page = "/Admin/Backup/Index", Fragment = "status", TestButton = "Back up now",
                LastSuccess = status.LastSuccessUtc,
            };

            // Good means a success no older than BackupSettingsStore.WarnAfter. No success at all
            // is never good.
            var good = status.LastSuccessUtc is { } ok && now - ok <= BackupSettingsStore.WarnAfter;
            // Checked in order. Not good with an attempt gives Error, worded for never succeeded
            // or too old. Good with an attempt after the last success gives Attention, because the
            // last run failed. Not good with no attempt gives Attention, because nothing has run
            // yet. Otherwise the row stays Working. Example: a success 1 day ago and a failed
            // attempt 2 hours ago give Attention.
            out_.Add(!good && status.LastAttemptUtc is not null
                        ? row with { State = IntegrationState.Error, Advice = status.LastSuccessUtc is null
                            ? "The backup here has not succeeded yet. The Back-up page shows why."
                            : "No successful backup here for more than two days. The Back-up page shows why." }
                : good && status.LastAttemptUtc is { } at && at > status.LastSuccessUtc
                    ? row with { State = IntegrationState.Attention, Advice = "The last backup here failed; the one before worked. The Back-up page shows why." }
                : !good
                    ? row with { State = IntegrationState.Attention, Advice = "No backup has run here yet. It runs tonight, or use Back up now." }
                    : row);
        }

        // May be empty when backup is enabled and configured but no destination is switched on.
        return out_;
    }

    /// <summary>HTTPS-certificaat: de vervaldatum uit de nachtelijke controle, mits het portaal een openbaar https-adres heeft.</summary>
    private IntegrationRow Https(HealthReport? report, List<ExpiringItem> dates, DateTimeOffset now)
    {
        // Default advice states that renewal happens by itself. The verdict only replaces it when
        // the expiry level warrants a finding.
        var row = new IntegrationRow("tls", "HTTPS certificate",
            "Makes the portal's web address safe in the browser (the lock).",
            IntegrationState.Working, "Nothing to do: Caddy renews it by itself about 30 days before it expires.")
        {
            Page = "/Admin/DnsCheck/Index", OwnerPage = false,
        };

        // The certificate can only be judged for an absolute https address that is not loopback.
        // Otherwise the state is Unknown and no last success is shown.
        if (!Uri.TryCreate(portal.Value.PublicBaseUrl, UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttps || uri.IsLoopback)
        {
            return row with
            {
                State = IntegrationState.Unknown,
                Advice = "Not known: the portal has no public https:// address set, so it cannot read the certificate.",
                ShowsLastSuccess = false,
            };
        }

        // The date comes from the shared expiry list. Without it the state is Unknown, and the
        // advice tells apart "the check has not run" (no tls item in the report) from "the check
        // could not read the certificate" (item present).
        var expiry = dates.FirstOrDefault(d => d.Integration == "tls");
        if (expiry is null)
        {
            var inReport = report?.Items.FirstOrDefault(i => i.Key == "tls");
            return row with
            {
                State = IntegrationState.Unknown,
                Advice = inReport is null
                    ? new SecurityText("Not known yet: the nightly check reads the certificate of {0}.", uri.Host)
                    : new SecurityText("Not known: this server could not read the certificate of {0} (common behind a router). Check the lock in your browser.", uri.Host),
                ShowsLastSuccess = false,
            };
        }

        var verdict = new IntegrationOverview.Verdict();
        // Warning gives Attention; Urgent and Expired give Error. Any other level keeps the
        // default advice.
        verdict.Expiry(expiry.LevelAt(now),
            "Caddy should have renewed it by now. Check that ports 80 and 443 reach this PC and that the DNS check is green, then restart Caddy.",
            "The certificate has expired: browsers warn visitors away. Check ports 80 and 443 and the DNS check, then restart Caddy.");
        // The nightly check time is shown as the last success, because that is when the
        // certificate was read.
        return verdict.Apply(row with { ExpiresAt = expiry.NotAfter, LastSuccess = report?.CheckedAt });
    }

    /// <summary>De licentie: zonder sleutel of met een ongeldige sleutel een melding, en anders alleen een oordeel als er een vervaldatum is.</summary>
    private static IntegrationRow License(LicenseState state, List<ExpiringItem> dates, DateTimeOffset now)
    {
        // Default advice says the license does not expire. It stays only when there is no expiry
        // date.
        var row = new IntegrationRow("license", "License",
            "Your right to use the portal for all your clients.",
            IntegrationState.Working, "Nothing to do. The license does not expire.")
        {
            Page = "/Admin/License/Index", ShowsLastSuccess = false,
        };

        // Unlicensed gives NotSet with the limit of 3 active clients in the text. Invalid gives
        // Error. Any other status falls through to the expiry check.
        switch (state.Status)
        {
            case LicenseStatus.Unlicensed:
                return row with
                {
                    State = IntegrationState.NotSet,
                    Advice = new SecurityText("Enter the license key from your supplier. Until then the portal allows {0} active clients.",
                        3.ToString(CultureInfo.InvariantCulture)),
                };
            case LicenseStatus.Invalid:
                return row with
                {
                    State = IntegrationState.Error,
                    Advice = "The license key is not valid for this portal. The License page shows why.",
                };
        }

        // No license expiry item means a license without an end date, so the row keeps its default
        // advice.
        var expiry = dates.FirstOrDefault(d => d.Integration == "license");
        if (expiry is null)
        {
            return row;
        }

        var verdict = new IntegrationOverview.Verdict();
        verdict.Expiry(expiry.LevelAt(now),
            "Ask your supplier for a new license key in time and enter it on the License page.",
            "The license has expired. Enter a new key on the License page; existing clients keep working.");
        // The advice is replaced before Apply, so a license that does have a date but is not yet
        // near it no longer says it never expires.
        return verdict.Apply(row with { ExpiresAt = expiry.NotAfter, Advice = IntegrationOverview.NothingToDo });
    }

    /// <summary>Het ondertekeningscertificaat: als het verloopt worden er geen documenten meer verzegeld. Het oordeel volgt de herkomst: zelf aangemaakte maakt het portaal opnieuw, andere vervangt de beheerder.</summary>
    private static IntegrationRow SigningRow(SigningCertificate? active, HealthReport? report,
        List<ExpiringItem> dates, DateTimeOffset now)
    {
        // Optional. Without an active certificate and its date the row is NotSet.
        var row = new IntegrationRow("signing", "Signing certificate",
            "Seals the documents clients sign in the portal.",
            IntegrationState.Working, IntegrationOverview.NothingToDo)
        {
            Page = "/Admin/Signing/Settings", ShowsLastSuccess = false, Optional = true,
        };

        // The date is only looked up when there is an active certificate, so a stale signing date
        // is not used once no certificate is active.
        var expiry = active is null ? null : dates.FirstOrDefault(d => d.Integration == "signing");
        if (expiry is null)
        {
            return row with
            {
                State = IntegrationState.NotSet,
                Advice = "Not needed until documents are signed in the portal.",
            };
        }

        // Een zelf aangemaakt certificaat vervangt het portaal zelf; een ander moet de beheerder vernieuwen.
        var verdict = new IntegrationOverview.Verdict();
        // active cannot be null here because expiry is only non-null when active is. Generated
        // certificates get advice that the portal renews them itself.
        var generated = active!.Source == SigningCertificateSource.Generated;
        // Warning gives Attention; Urgent and Expired give Error, each with advice that depends on
        // where the certificate comes from.
        verdict.Expiry(expiry.LevelAt(now),
            generated ? "Make a new certificate on the Signing page before then." : "Renew the certificate with your provider in time, then choose it on the Signing page.",
            generated ? "Nothing is required: the portal makes a new certificate of its own when the next document is sealed." : "The certificate has expired: documents are not sealed. Choose a renewed certificate on the Signing page.");

        // Een kritieke melding over de sleutel is een storing; een waarschuwing een wenk.
        var inReport = report?.Items.FirstOrDefault(i => i.Key == "signing.token");
        // A warning or critical item about the signing key is added after the expiry finding. It
        // only takes over when it is more severe.
        if (inReport is { Level: HealthLevel.Warning or HealthLevel.Critical })
        {
            verdict.Add(inReport.Level == HealthLevel.Critical ? IntegrationState.Error : IntegrationState.Attention, new SecurityText(inReport.Text, inReport.Args));
        }

        return verdict.Apply(row with { ExpiresAt = expiry.NotAfter });
    }

    /// <summary>
    /// Judged entirely from the virusscan item in the report. The last clean scan from
    /// ScannerStatus is shown as the last success.
    /// </summary>
    private IntegrationRow VirusScanner(HealthReport? report)
    {
        var row = new IntegrationRow("virusscan", "Virus scanner",
            "Microsoft Defender checks every upload for viruses.",
            IntegrationState.Working, IntegrationOverview.NothingToDo)
        {
            Page = "/Admin/Security/Index", OwnerPage = false, LastSuccess = scanner.LastCleanAt,
        };

        // Critical gives Error and Warning gives Attention. Info gives Unknown with the report's
        // text. A missing item or report gives Unknown. Any other level, such as Ok, leaves the
        // row Working.
        var inReport = report?.Items.FirstOrDefault(i => i.Key == "virusscan");
        return inReport?.Level switch
        {
            HealthLevel.Critical => row with { State = IntegrationState.Error, Advice = new SecurityText(inReport.Text, inReport.Args) },
            HealthLevel.Warning => row with { State = IntegrationState.Attention, Advice = new SecurityText(inReport.Text, inReport.Args) },
            HealthLevel.Info => row with { State = IntegrationState.Unknown, Advice = new SecurityText(inReport.Text, inReport.Args) },
            null => row with { State = IntegrationState.Unknown, Advice = "Not known yet: the nightly check tests it." },
            _ => row,
        };
    }

    /// <summary>De dagelijkse licentiecontrole: hoe lang er geen goede controle meer is geweest, en of het portaal daardoor beperkt gaat werken.</summary>
    private async Task<IntegrationRow> LicenseCheckAsync(LicenseState state, DateTimeOffset now, CancellationToken ct)
    {
        // Only relevant when there is a valid license with an id. Otherwise the row is NotSet and
        // optional.
        var row = new IntegrationRow("licensecheck", "Licence check",
            "Once a day the portal checks its licence with the supplier's status file.",
            IntegrationState.Working, IntegrationOverview.NothingToDo)
        {
            Page = "/Admin/License/Index",
        };

        // claimId binds the license id. Unlicensed or Invalid states are ruled out even when an id
        // is present.
        if (state.License?.LicenseId is not { } claimId || state.Status is LicenseStatus.Unlicensed or LicenseStatus.Invalid)
        {
            return row with { State = IntegrationState.NotSet, Optional = true, Advice = "Not needed without a license." };
        }

        // Loads the stored state of the status-file check, which holds the last good and last
        // successful check times.
        var file = await StatusFileCheck.LoadAsync(db, ct);
        // A good check is preferred as last success. The last successful read is the fallback.
        row = row with
        {
            LastSuccess = file.LastGoodCheckUtc ?? file.LastSuccessUtc,
        };

        // Offline returns null when the checks are recent enough. Otherwise Restricted gives
        // Error, and any other level gives Attention with the days already missed and the days
        // left before restriction.
        if (file.Offline(claimId, now) is { } loss)
        {
            row = loss.Level == RestrictionLevel.Restricted
                ? row with { State = IntegrationState.Error, Advice = new SecurityText("No good licence check for {0} days: the portal works in restricted mode. Check this PC's internet connection; the License page explains the unlock code.", loss.Days.ToString(CultureInfo.InvariantCulture)) }
                : row with { State = IntegrationState.Attention, Advice = new SecurityText("No good licence check for {0} days; in {1} days the portal works in restricted mode. Check this PC's internet connection.", loss.Days.ToString(CultureInfo.InvariantCulture), loss.DaysLeft.ToString(CultureInfo.InvariantCulture)) };
        }

        // Reached either with no loss, keeping Working, or with the state set from the loss.
        return row;
    }

    /// <summary>Het prijsbestand voor het maandelijkse gebruiksrapport, dat het portaal eens per dag leest.</summary>
    private async Task<IntegrationRow> PriceFileAsync(DateTimeOffset now, CancellationToken ct)
    {
        // Judged from the stored attempt and success times of the daily price-file read.
        PriceFileState state = await PriceFileCheck.LoadAsync(db, ct);
        var row = new IntegrationRow("pricefile", "Price file",
            "The current prices for the monthly usage report, read once a day.",
            IntegrationState.Working, IntegrationOverview.NothingToDo)
        {
            Page = "/Admin/License/Index", Fragment = "usage", LastSuccess = state.LastSuccessUtc,
        };

        // Never attempted gives Unknown: the daily read has not run yet.
        if (state.LastAttemptUtc is null)
        {
            return row with { State = IntegrationState.Unknown, Advice = "Not read yet: the portal reads it once a day." };
        }

        // Een enkele mislukte keer is geen probleem: pas na een week zonder geslaagde lezing volgt een wenk.

        if (!state.LastFailed || state.LastSuccessUtc.HasValue && now - state.LastSuccessUtc.Value <= TimeSpan.FromDays(7))
        {
            // Stays Working when the last attempt succeeded, or when it failed but a success lies
            // within 7 days. The && binds before the ||. Example: failed today, last success 5
            // days ago still counts as Working.
            return row;
        }

        // The last attempt failed and there has been no success in 7 days, or never any success.
        return row with { State = IntegrationState.Attention, Advice = "The price file could not be read for more than a week. Check this PC's internet connection." };
    }

    /// <summary>De dagelijkse controle op nieuwe versies: alleen of die controle aanstaat en lukt.</summary>
    private async Task<IntegrationRow> UpdateCheckAsync(CancellationToken ct)
    {
        // Judged only from whether the update check is switched on and whether its status asks for
        // a failure to be shown.
        var status = await updates.StatusAsync(ct);
        var row = new IntegrationRow("updates", "Update check",
            "Looks once a day whether there is a new version of the portal.",
            IntegrationState.Working, IntegrationOverview.NothingToDo)
        {
            Page = "/Admin/Updates/Index", OwnerPage = false, TestButton = "Check now",
            LastSuccess = status.LastSuccessUtc,
        };
        // Switched off gives NotSet and optional, with a warning about missed security updates.
        // The test button is hidden.
        if (!status.Enabled)
        {
            return row with { State = IntegrationState.NotSet, Optional = true, Advice = "Switched off. Then you are not told about security updates.", TestButton = null };
        }

        // Failures are reported only when the status flag says so. Otherwise the row stays
        // Working, whatever its last success time.
        return !status.ShowFailureOnDashboard
            ? row
            : row with { State = IntegrationState.Attention, Advice = "Checking for updates has failed for a few days. Check this PC's internet connection." };
    }
}
