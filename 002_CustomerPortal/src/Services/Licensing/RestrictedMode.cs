using CustomerPortal.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Services.Licensing;

/// <summary>
/// Whether the licence status restricts the portal, and so refuses new clients, invitations,
/// mailings, secure messages, document requests and signing rounds. Only a valid licence can be
/// restricted: the status file names licences, and without one nothing restricts.
/// </summary>
public class RestrictedMode(AppDbContext db, LicenseVerifier verifier, TimeProvider clock,
    IStringLocalizer<SharedResource> L)
{
    public async Task<Restriction> GetAsync(CancellationToken ct = default)
    {
        var stored = await db.Settings.AsNoTracking()
            .Where(s => s.Key == LicenseService.SettingKey).Select(s => s.Value).SingleOrDefaultAsync(ct);
        Guid? licenseId = string.IsNullOrEmpty(stored) ? null : verifier.Verify(stored, out _)?.LicenseId;
        var file = await StatusFileCheck.LoadAsync(db, ct);
        var now = clock.GetUtcNow();
        return file.For(licenseId, DateOnly.FromDateTime(now.ToLocalTime().DateTime), now);
    }

    public async Task<bool> IsRestrictedAsync(CancellationToken ct = default)
        => (await GetAsync(ct)).IsRestricted;

    /// <summary>Null when the action is allowed; else the message that refuses it.</summary>
    public async Task<string?> CheckAsync(RestrictedAction action, CancellationToken ct = default)
        => await IsRestrictedAsync(ct)
            ? L["The portal is restricted by its licence status: this is not possible now ({0}).", action].Value
            : null;

    /// <summary>Throws when the action is refused.</summary>
    public async Task EnsureAllowedAsync(RestrictedAction action, CancellationToken ct = default)
    {
        if (await CheckAsync(action, ct) is { } refused)
        {
            throw new InvalidOperationException(refused);
        }
    }
}
