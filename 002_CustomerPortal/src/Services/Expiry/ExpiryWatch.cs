using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using CustomerPortal.Data;
using CustomerPortal.Services.Kvk.Dataservice;
using CustomerPortal.Services.M365;
using CustomerPortal.Services.Licensing;
using CustomerPortal.Services.Signing;

namespace CustomerPortal.Services.Expiry;

/// <summary>
/// Collects what is about to run out, and warns once about it. It does not
/// renew anything.
/// </summary>
public class ExpiryWatch(
    AppDbContext db,
    KvkDataserviceSettingsStore kvkDataservice,
    LicenseService licenses,
    SigningCertificateStore signing,
    Notifier notifier,
    AuditLog audit,
    IOptions<PortalOptions> portal,
    TimeProvider clock)
{
    /// <summary>The prefix of the idempotency key.</summary>
    public const string NotifiedPrefix = "Expiry:Notified:";

    public const string WarnedEvent = "integrations.expiry_warned";

    /// <summary>The prefix of the idempotency key for a certificate at KVK
    /// Dataservice.</summary>
    public const string KvkNotifiedPrefix = "KvkDataservice:ExpiryNotified:";

    /// <summary>
    /// How many days ahead the HTTPS certificate is warned about.
    /// </summary>
    public const int TlsWarnDays = 14;

    public const string KvkWarnedEvent = "kvk_dataservice.certificate_expiry_warned";

    /// <summary>The idempotency key a certificate set is kept under.</summary>
    public static string KvkNotifiedKey(KvkCertificateDue due) =>
        KvkNotifiedPrefix + due.Slot;

    /// <summary>
    /// Everything that is about to run out. It reads the stored health report
    /// and the stores; it does not run the health checks again.
    /// </summary>
    public async Task<List<ExpiringItem>> ItemsAsync(
        CancellationToken ct = default)
    {
        var items = new List<ExpiringItem>();
        var json = await db.Settings.AsNoTracking()
            .Where(s => s.Key == "Health:LastReport")
            .Select(s => s.Value).SingleOrDefaultAsync(ct);
        // The report is read as last stored; items that depend on it drop out when no report
        // exists yet.
        var report = IntegrationHealth.ReadReport(json);

        // Only the first active credential counts; with none, no certificate item is added and the
        // app registration is listed unconditionally.
        var credential = await db.GraphCredentials.AsNoTracking()
            .Where(c => c.Status == GraphCredentialStatus.Active)
            .Select(c => (DateTimeOffset?)c.NotAfter).FirstOrDefaultAsync(ct);
        if (credential is { } certificate)
        {
            items.Add(new ExpiringItem(
                "m365.certificate", "Microsoft 365 certificate",
                ExpiryRule.Day(certificate), certificate, "/Admin/Microsoft365/Index")
            {
                Integration = "m365",
                LegacyNotifiedKey = "Health:Notified:m365.certificate",
                ExpiringText = "The portal's Microsoft 365 certificate expires on {0}.",
                ExpiredText = "The portal's Microsoft 365 certificate expired on {0}.",
            });
        }

        if (report?.Items.FirstOrDefault(i => i.Key == "m365.app") is
                { ExpiresAt: { } appExpiresAt } app
            && (credential is null || ExpiryRule.Day(appExpiresAt) != ExpiryRule.Day(credential.Value)))
        {
            items.Add(new ExpiringItem(
                "m365.app", "App registration in Entra",
                ExpiryRule.Day(appExpiresAt), appExpiresAt, "/Admin/Microsoft365/Index")
            {
                Integration = "m365",
                LegacyNotifiedKey = "Health:Notified:m365.app",
                ExpiringText = "The certificate registered in Microsoft Entra expires on {0}.",
                ExpiredText = "The certificate registered in Microsoft Entra expired on {0}.",
            });
        }

        var state = await licenses.GetAsync(ct);
        // Only a valid or expired licence carries a date worth warning about; other statuses are
        // skipped even when a licence object is present.
        if (state.Status is LicenseStatus.Valid or LicenseStatus.Expired
            && state.License?.ExpiresAt is { } licenseExpiresAt)
        {
            items.Add(new ExpiringItem(
                "license", "License", ExpiryRule.Day(licenseExpiresAt), licenseExpiresAt, "/Admin/License/Index")
            {
                Integration = "license",
                LegacyNotifiedKey = "Health:Notified:license",
                ExpiringText = "The license expires on {0}.",
                ExpiredText = "The license expired on {0}.",
            });
        }

        if (report?.Items.FirstOrDefault(i => i.Key == "tls") is
            { ExpiresAt: { } tlsExpiresAt } tls)
        {
            // The host is the second report argument; when it is missing the text is filled with
            // an empty name rather than failing.
            var host = tls.Args.Length > 1 ? tls.Args[1] : "";
            items.Add(new ExpiringItem(
                "tls", "HTTPS certificate", ExpiryRule.Day(tlsExpiresAt), tlsExpiresAt, "/Admin/DnsCheck/Index")
            {
                Integration = "tls",
                WarnDays = TlsWarnDays,
                LegacyNotifiedKey = "Health:Notified:tls",
                ExpiringText = "The HTTPS certificate of {1} expires on {0}.",
                ExpiredText = "The HTTPS certificate of {1} expired on {0}.",
                TextArg = host,
            });
        }

        foreach (var due in await KvkDataserviceCertificatesAsync(ct))
        {
            var environment = Pages.Admin.KvkDataservice.IndexModel.EnvironmentName(due.Environment);
            items.Add(new ExpiringItem(
                "kvkds." + due.Slot,
                due.IsKvks ? "KVK's certificate ({0})" : "Your KVK Dataservice certificate ({0})",
                due.Thumbprint, due.NotAfter, "/Admin/KvkDataservice/Index")
            {
                Integration = "kvkds",
                NameArgs = [environment],
                NotifiedKey = KvkNotifiedKey(due),
                Kvk = due,
                AuditEvent = KvkWarnedEvent,
            });
        }

        var active = await signing.GetActiveAsync(ct);
        if (active is not null)
        {
            items.Add(new ExpiringItem(
                "signing.certificate", "Signing certificate",
                active.Thumbprint, active.NotAfter, "/Admin/Signing/Settings")
            {
                Integration = "signing",
                NotifiedKey = "Signing:ExpiryNotified",
                MailedElsewhere = true,
            });
        }

        // Soonest expiry first, across all kinds, so callers can show the most urgent item at the
        // top.
        return [.. items.OrderBy(i => i.NotAfter)];
    }

    /// <summary><see cref="ItemsAsync"/>, restricted to what is about to run out
    /// or already has.</summary>
    public async Task<List<ExpiringItem>> WarningsAsync(
        CancellationToken ct = default)
    {
        var now = clock.GetUtcNow();
        return [.. (await ItemsAsync(ct)).Where(i => i.Warns(now))];
    }

    /// <summary>
    /// Warns once about everything that is about to run out, and escalates once
    /// as each day approaches (<see cref="ExpiryRule"/>).
    /// </summary>
    public async Task RunAsync(CancellationToken ct = default)
    {
        var now = clock.GetUtcNow();
        foreach (var item in await ItemsAsync(ct))
        {
            // The signing certificate is listed for display but mailed by its own flow; sending
            // here as well would duplicate the mail.
            if (item.MailedElsewhere) continue;

            // Once per step, not once in total.
            var step = ExpiryRule.StepFor(item.NotAfter, now, item.WarnDays);
            if (step is null) continue;

            // The local cache is checked first because two items can share a notified key within
            // one run; a row added earlier but not yet saved is invisible to the query, and a
            // second Add would insert a duplicate key.
            var row = db.Settings.Local.FirstOrDefault(s => s.Key == item.NotifiedKey)
                ?? await db.Settings.SingleOrDefaultAsync(
                    s => s.Key == item.NotifiedKey, ct);
            var raw = row?.Value;

            // The older key held one single warning per item. Read it so nothing
            // is mailed a second time.
            if (raw is null && item.LegacyNotifiedKey is string legacy)
            {
                raw = await db.Settings.AsNoTracking()
                    .Where(s => s.Key == legacy)
                    .Select(s => s.Value).SingleOrDefaultAsync(ct);
            }

            // The stored steps are tied to the item's identity (the expiry day or thumbprint), so
            // a renewed certificate starts with no steps sent and is warned about afresh.
            var sent = ExpirySteps.Sent(raw, item.Identity);
            if (!ExpirySteps.ShouldSend(sent, step.Value)) continue;

            var daysLeft = ExpiryRule.DaysLeft(item.NotAfter, now);
            if (item.Kvk is { } kvk)
            {
                await notifier.QueueKvkCertificateWarningAsync(kvk, daysLeft, PageUrl(item.Page), ct);

                // Without the certificate body: only which certificate and how
                // long remains.
                audit.Add(item.AuditEvent, type: kvk.IsKvks ? "KvkCertificates" : "KvkDataserviceCertificate",
                    key: kvk.Thumbprint,
                    data: new { Environment = kvk.Environment.ToString(), Assigner = kvk.IsKvks ? "KVK" : "Own", Name = kvk.Name,
                                Step = step.Value, DaysLeft = daysLeft, kvk.NotAfter });
            }
            else
            {
                await notifier.QueueExpiryWarningAsync(item, daysLeft, PageUrl(item.Page), ct);
                audit.Add(item.AuditEvent, type: "Expiry", key: item.Key,
                    data: new { item.Key, Step = step.Value, DaysLeft = daysLeft, item.NotAfter });
            }
            // The step is recorded only after the mail is queued and the audit entry added; if
            // queuing throws, nothing is saved and the next run tries again.
            sent.Add(step.Value);

            // A new row is only added when neither the tracked set nor the database held one; the
            // legacy row is never rewritten, so from here on the new key takes precedence over it.
            row ??= db.Settings.Add(new Setting { Key = item.NotifiedKey }).Entity;
            row.Value = ExpirySteps.Write(item.Identity, sent);
            row.UpdatedAt = now;
        }
        // One save for all items: a failure part way through the loop leaves every item's steps
        // unwritten, so mails already queued in this run may be sent again.
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// The certificate sets KVK Dataservice wears, per environment: our own,
    /// and KVK's.
    /// </summary>
    public async Task<List<KvkCertificateDue>> KvkDataserviceCertificatesAsync(
        CancellationToken ct = default)
    {
        var settings = await kvkDataservice.GetAsync(ct);
        var list = new List<KvkCertificateDue>();
        foreach (var environment in new[]
        {
            KvkDataserviceEnvironment.Test, KvkDataserviceEnvironment.Production,
        })
        {
            // Our own certificate is stored in the settings.
            var mine = settings.Slot(environment);
            if (mine.IsSet && mine.NotAfter is { } mineUntil)
            {
                list.Add(new KvkCertificateDue(
                    environment,
                    IsKvks: false,
                    Name: mine.Subject is { Length: > 0 } subject
                        ? KvkCertificateSet.CommonName(subject) : "",
                    Thumbprint: mine.Thumbprint ?? "",
                    NotAfter: mineUntil));
            }

            // KVK's chain is not in the settings row; the earliest expiring of
            // its certificates counts.
            if ((await kvkDataservice.KvkCertificatesAsync(environment, ct)).EarliestExpiring
                is { } certificate)
            {
                list.Add(new KvkCertificateDue(
                    environment, IsKvks: true,
                    Name: KvkCertificateSet.CommonName(certificate.SubjectName),
                    Thumbprint: certificate.Thumbprint,
                    NotAfter: new DateTimeOffset(certificate.NotAfter.ToUniversalTime(), TimeSpan.Zero)));
            }
        }
        // Soonest first.
        return [.. list.OrderBy(d => d.NotAfter)];
    }

    /// <summary>
    /// Where a mail's link points to: the page that answers for the warning,
    /// relative to <see cref="PortalOptions.PublicBaseUrl"/>. Null if the base
    /// URL is not configured.
    /// </summary>
    private string? PageUrl(string page)
    {
        // A missing or relative base URL yields no link instead of a broken one; the mail is still
        // sent.
        if (!Uri.TryCreate(portal.Value.PublicBaseUrl, UriKind.Absolute, out var baseUrl))
        {
            return null;
        }
        return baseUrl.ToString().TrimEnd('/') + PagePath(page);
    }

    /// <summary>A page with a trailing <c>/Index</c> dropped: the route a page
    /// of this kind uses.</summary>
    public static string PagePath(string page) =>
        page.EndsWith("/Index", StringComparison.Ordinal)
            ? page[..^"/Index".Length] : page;
}
