/*
 * Runs one pass of signing-certificate checks: it reads the clock once, loads the active
 * certificate and stops if there is none, then runs the expiry check before the token check. Both
 * checks keep their progress as rows in db.Settings under the key constants, queue warnings
 * through the notifier and add audit entries. Setting changes are only tracked until the single
 * SaveChangesAsync at the end of RunAsync writes them together.
 */
using System.Globalization;
using CustomerPortal.Data;
using CustomerPortal.Services.Expiry;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace CustomerPortal.Services.Signing;

public class SigningCertificateWatch(
    AppDbContext db,
    SigningCertificateStore certificates,
    Notifier notifier,
    AuditLog audit,
    IOptions<PortalOptions> portal,
    TimeProvider clock)
{
    public const string ExpiryNotifiedKey = "Signing:ExpiryNotified";
    public const string TokenMissingSinceKey = "Signing:TokenMissingSince";
    public const string TokenMissingNotifiedKey = "Signing:TokenMissingNotified";
    public const string ExplainerPath = "/Admin/Signing/Token";

    // How long a certificate may be missing from the store before the admin is warned.
    public static readonly TimeSpan MissingGrace = TimeSpan.FromHours(24);

    public async Task RunAsync(CancellationToken ct = default)
    {
        var now = clock.GetUtcNow();
        var active = await certificates.GetActiveAsync(ct);
        if (active is null) return;

        await CheckExpiryAsync(active, now, ct);
        await CheckTokenAsync(active, now, ct);
        await db.SaveChangesAsync(ct);
    }

    // The greatest notice step passed tells which single warning is due, and a step already sent for this
    // thumbprint is not sent again. Step 0, or an end date already past, is reported as expired.
    private async Task CheckExpiryAsync(SigningCertificate active, DateTimeOffset now, CancellationToken ct)
    {
        var step = ExpiryRule.StepFor(active.NotAfter, now, 60);
        if (step is null) return;

        var notified = await GetAsync(ExpiryNotifiedKey, ct);
        var sent = ExpirySteps.Sent(notified, active.Thumbprint);
        if (!ExpirySteps.ShouldSend(sent, step.Value)) return;

        var daysLeft = ExpiryRule.DaysLeft(active.NotAfter, now);
        await notifier.QueueSigningCertificateWarningAsync(
            active,
            step.Value == 0 || active.NotAfter <= now ? SigningCertificateWarning.Expired : SigningCertificateWarning.Expiring,
            daysLeft,
            ExplainerUrl(),
            ct
        );
        audit.Add("signing.certificate_expiry_warned", entity: "SigningCertificate", entityId: active.Thumbprint,
            meta: new { Step = step.Value, DaysLeft = daysLeft, active.NotAfter, Source = active.Source.ToString() });

        sent.Add(step.Value);
        // The sent steps are stored with the thumbprint, which is passed to ExpirySteps.Sent on
        // later runs when reading this value back.
        await SetAsync(ExpiryNotifiedKey, ExpirySteps.Write(active.Thumbprint, sent), now, ct);
    }

    // Only a certificate from the Windows store has a token to check. For any other source, or a token that is
    // present, the missing markers are cleared. A token missing from the store is recorded first and warned about
    // once, after MissingGrace has passed.
    private async Task CheckTokenAsync(SigningCertificate active, DateTimeOffset now, CancellationToken ct)
    {
        var check = active.Source == SigningCertificateSource.WindowsStore
            ? await certificates.CheckTokenAsync(ct)
            : null;
        // The check is null for a source other than the Windows store, so check?.Failure is null
        // and the markers are cleared; a token with no failure or a different failure kind is
        // cleared the same way.
        if (check?.Failure != TokenFailure.NotFound)
        {
            await RemoveAsync(TokenMissingSinceKey, ct);
            await RemoveAsync(TokenMissingNotifiedKey, ct);
            return;
        }

        var previous = (await GetAsync(TokenMissingSinceKey, ct))?.Split('|');
        DateTimeOffset since;
        // The stored value has the form "thumbprint|time". If it is absent, malformed, unparsable
        // or belongs to another thumbprint, the clock restarts at now, so the grace period counts
        // from the first run that saw this certificate's token missing.
        if (previous is not [var thumbprint, var at] || !string.Equals(thumbprint, active.Thumbprint, StringComparison.OrdinalIgnoreCase)
            || !DateTimeOffset.TryParse(at, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out since))
        {
            // The "O" round-trip format is what TryParse with RoundtripKind reads back above.
            await SetAsync(TokenMissingSinceKey, $"{active.Thumbprint}|{now.ToString("O", CultureInfo.InvariantCulture)}", now, ct);
            return;
        }

        // For example, if the token was first seen missing at 10:00, no warning is sent before
        // 10:00 the next day.
        if (now - since < MissingGrace) return;
        // The notified marker holds the thumbprint, so each missing spell gets one warning until
        // the token reappears and both markers are cleared.
        if (string.Equals(await GetAsync(TokenMissingNotifiedKey, ct), active.Thumbprint, StringComparison.OrdinalIgnoreCase)) return;

        await notifier.QueueSigningCertificateWarningAsync(active, SigningCertificateWarning.TokenMissing, 0, ExplainerUrl(), ct, missingSince: since);
        audit.Add("signing.token_missing_warned", entity: "SigningCertificate", entityId: active.Thumbprint, meta: new { MissingSince = since });
        await SetAsync(TokenMissingNotifiedKey, active.Thumbprint, now, ct);
    }

    private string? ExplainerUrl()
    {
        // Returns null when PublicBaseUrl is not an absolute URI. The trailing slash is trimmed so
        // the path's leading slash is not doubled.
        return Uri.TryCreate(portal.Value.PublicBaseUrl, UriKind.Absolute, out var url) ? url.ToString().TrimEnd('/') + ExplainerPath : null;
    }

    private async Task<string?> GetAsync(string key, CancellationToken ct)
    {
        // Local is checked first so a value set earlier in this pass, and not saved yet, is found.
        // SingleOrDefaultAsync throws if two rows share the key.
        return (db.Settings.Local.FirstOrDefault(s => s.Key == key)
            ?? await db.Settings.SingleOrDefaultAsync(s => s.Key == key, ct))?.Value;
    }

    private async Task SetAsync(string key, string value, DateTimeOffset now, CancellationToken ct)
    {
        var setting = db.Settings.Local.FirstOrDefault(s => s.Key == key)
            ?? await db.Settings.SingleOrDefaultAsync(s => s.Key == key, ct);
        if (setting is null)
        {
            db.Settings.Add(setting = new Setting { Key = key });
        }

        setting.Value = value;
        setting.UpdatedAt = now;
    }

    private async Task RemoveAsync(string key, CancellationToken ct)
    {
        // A key with no row is a no-op. The removal takes effect at SaveChangesAsync.
        var setting = await db.Settings.SingleOrDefaultAsync(s => s.Key == key, ct);
        if (setting != null)
        {
            db.Settings.Remove(setting);
        }
    }
}
