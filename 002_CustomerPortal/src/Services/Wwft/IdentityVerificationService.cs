using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CustomerPortal.Data;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.Wwft;

/// <summary>
/// One identity check from the portal: start it at the provider the settings choose, keep what the return needs in a
/// protected cookie, and on the return record the verification and apply it to the person's files.
/// </summary>
public class IdentityVerificationService(AppDbContext db, WwftSettingsStore settings, WwftService wwft,
    IdinIdentification idin, SimulatedIdentityProvider simulated, CmIdinProvider cm, OidcIdentityProvider oidc,
    IDataProtectionProvider protection, AuditLog audit, TimeProvider clock)
{
    public const string CookieName = "portal-idcheck";
    /// <summary>How long a started check can be completed.</summary>
    public static readonly TimeSpan KeptFor = TimeSpan.FromMinutes(30);

    private IDataProtector Protector => protection.CreateProtector("CustomerPortal.IdentityCheck.v1");

    /// <summary>The portal's own return address for every provider.</summary>
    public static string ReturnUrl(HttpRequest request) =>
        $"{request.Scheme}://{request.Host}{request.PathBase}/Portal/Wwft/Callback";

    /// <summary>The provider in use, or null when none is configured.</summary>
    public async Task<IIdentityVerificationProvider?> ProviderAsync(CancellationToken ct = default)
    {
        var s = await settings.GetAsync(ct);
        return settings.ActiveProvider(s) switch
        {
            IdentityProviders.CmCom => cm,
            IdentityProviders.Oidc => oidc,
            IdentityProviders.Simulated => simulated,
            _ => null,
        };
    }

    /// <summary>Starts a check for the user (or a person of their circle) and returns where to send them.</summary>
    public async Task<string> BeginAsync(HttpContext http, Guid customerId, Guid userId, string returnUrl,
        CancellationToken ct = default, Guid? personId = null, string? back = null, string? issuer = null)
    {
        var s = await settings.GetAsync(ct);
        var provider = await ProviderAsync(ct)
            ?? throw new IdentityVerificationException("No identity check is set up.");
        var challenge = provider is CmIdinProvider
            ? await cm.StartAsync(s, returnUrl, issuer ?? "", customerId, userId, personId, ct)
            : await provider.BeginAsync(s, returnUrl, ct);
        var kept = new KeptCheck(customerId, userId, personId, provider.Name, challenge,
            IdinIdentification.SafeBack(back), clock.GetUtcNow());
        http.Response.Cookies.Append(CookieName, Protector.Protect(JsonSerializer.Serialize(kept)), new CookieOptions
        {
            HttpOnly = true, Secure = http.Request.IsHttps, SameSite = SameSiteMode.Lax, IsEssential = true,
            MaxAge = KeptFor, Path = "/",
        });
        return challenge.RedirectUrl;
    }

    /// <summary>The check this user started for this company, while it can still be completed.</summary>
    public KeptCheck? Kept(HttpContext http, Guid customerId, Guid userId)
    {
        if (http.Request.Cookies[CookieName] is not { Length: > 0 } value) return null;
        try
        {
            var kept = JsonSerializer.Deserialize<KeptCheck>(Protector.Unprotect(value));
            return kept is not null && kept.CustomerId == customerId && kept.UserId == userId
                && clock.GetUtcNow() - kept.At <= KeptFor ? kept : null;
        }
        catch (Exception e) when (e is CryptographicException or JsonException or FormatException)
        {
            return null;
        }
    }

    /// <summary>Reads the provider's answer, records the verification and, when it counts, applies it.</summary>
    public async Task<WwftIdentityVerification> CompleteAsync(HttpContext http, Guid customerId, Guid userId, string returnUrl,
        string? state, string? code, string? error, CancellationToken ct = default)
    {
        var kept = Kept(http, customerId, userId)
            ?? throw new IdentityVerificationException("The identity check has expired. Start again.");
        http.Response.Cookies.Delete(CookieName, new CookieOptions { Path = "/" });
        var provider = await ProviderAsync(ct);
        if (provider is null || provider.Name != kept.Provider)
            throw new IdentityVerificationException("The identity check has expired. Start again.");

        var s = await settings.GetAsync(ct);
        var identity = await provider.CompleteAsync(s, returnUrl, kept.Challenge, state, code, error, ct);

        var ownPerson = await db.Users.AsNoTracking().Where(u => u.Id == userId).Select(u => u.PersonId).SingleOrDefaultAsync(ct);
        var personId = kept.PersonId ?? ownPerson;
        var person = personId is { } pid ? await db.Persons.AsNoTracking().SingleOrDefaultAsync(p => p.Id == pid, ct) : null;
        var view = await wwft.LoadAsync(customerId, ct);
        var record = new WwftIdentityVerification
        {
            Id = Guid.NewGuid(),
            CustomerId = customerId,
            PersonId = person?.Id,
            UserId = userId,
            Provider = identity.Provider,
            TransactionId = identity.Identifier is { Length: > 200 } t ? t[..200] : identity.Identifier,
            VerifiedName = identity.Name.Length > 250 ? identity.Name[..250] : identity.Name,
            DateOfBirth = identity.DateOfBirth,
            VerifiedAddress = identity.Address,
            VerifiedAt = clock.GetUtcNow(),
            Simulated = provider.Simulated,
            NameMatched = person is not null && NameMatches(identity, person),
            RiskLevel = view?.Risk,
        };
        db.WwftIdentityVerifications.Add(record);
        audit.Add("wwft.identity_verified", customerId, nameof(WwftIdentityVerification), record.Id.ToString(), new
        {
            record.Provider, record.Simulated, record.NameMatched, record.PersonId,
        });
        // A simulated check or a name that does not match stays on record but identifies nobody.
        if (!record.Simulated && record.NameMatched && person is not null)
            await idin.ApplyAsync(record, person.Id, view?.LegalForm ?? LegalForm.Unknown, person.Id == ownPerson,
                http.User.Identity?.Name ?? identity.Provider, ct);
        await db.SaveChangesAsync(ct);
        return record;
    }

    /// <summary>
    /// The verified surname (what follows the initials) must end the person's name, and a date of birth both sides
    /// know must be the same. Case and accents do not count.
    /// </summary>
    public static bool NameMatches(VerifiedIdentity identity, Person person)
    {
        if (identity.DateOfBirth is { } a && person.DateOfBirth is { } b && a != b) return false;
        var words = Plain(identity.Name).Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .SkipWhile(w => w.EndsWith('.')).ToArray();
        if (words.Length == 0) return false;
        var surname = string.Join(" ", words);
        var name = Plain(person.DisplayName);
        return name == surname || name.EndsWith(" " + surname, StringComparison.Ordinal)
            || name.EndsWith(" " + words[^1], StringComparison.Ordinal) || name == words[^1];
    }

    private static string Plain(string? s) => string.Concat((s ?? "").Normalize(NormalizationForm.FormD)
            .Where(c => CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark))
        .ToLowerInvariant().Trim();
}

/// <summary>What a started check keeps for its return.</summary>
public sealed record KeptCheck(Guid CustomerId, Guid UserId, Guid? PersonId, string Provider, IdentityChallenge Challenge,
    string Back, DateTimeOffset At);
