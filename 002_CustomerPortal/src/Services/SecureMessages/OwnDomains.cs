using CustomerPortal.Data;
using CustomerPortal.Services.M365;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.SecureMessages;

/// <summary>
/// The organization's own mail domains: those of the desk's Microsoft 365 account, the
/// adviser accounts' own addresses, and those of the colleagues with an account (admins
/// and managers). Everything else is outside the organization.
/// </summary>
public class OwnDomains(AppDbContext db, M365.MicrosoftSettingsStore microsoft)
{
    /// <summary>Mail services serving several people, not of the organization, so a domain is not counted for them.</summary>
    public static readonly IReadOnlySet<string> PublicProviders = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "gmail.com", "googlemail.com", "outlook.com", "outlook.nl", "hotmail.com", "hotmail.nl", "live.com", "live.nl",
        "msn.com", "icloud.com", "me.com", "mac.com", "yahoo.com", "yahoo.nl", "proton.me", "protonmail.com", "gmx.com",
        "gmx.net", "ziggo.nl", "kpnmail.nl", "kpnplanet.nl", "planet.nl", "home.nl", "xs4all.nl", "hetnet.nl",
        "casema.nl", "chello.nl", "upcmail.nl", "telfort.nl", "tele2.nl", "online.nl", "quicknet.nl", "zeelandnet.nl",
        "solcon.nl", "caiway.nl", "delta.nl",
    };

    /// <remarks>The domain of an e-mail address in lower case, or nothing when there is no proper one.</remarks>
    public static string? DomainOf(string? address)
    {
        var at = address?.LastIndexOf('@') ?? -1;
        return address is not null && at >= 0 && at < address.Length - 1
            ? (address[(at + 1)..].Trim().TrimEnd('.').ToLowerInvariant() is { Length: > 0 } d ? d : null)
            : null;
    }

    public async Task<IReadOnlySet<string>> GetAsync(CancellationToken ct = default)
    {
        var microsoftSettings = await microsoft.GetAsync(ct);
        // The desk's sender mailbox may be null; DomainOf drops it then.
        var mailboxes = new List<string> { microsoftSettings.SenderMailbox };
        var colleagues = await db.Users.AsNoTracking()
            .Where(u => u.UserType == UserType.Admin || u.UserType == UserType.Manager)
            .Select(u => new { u.Email, u.MicrosoftUserName })
            .ToListAsync(ct);
        // Both the email and the Microsoft user name of each admin or manager count; null values
        // fall out at DomainOf.
        mailboxes.AddRange(colleagues.SelectMany(u => (string?[])[u.Email, u.MicrosoftUserName]));
        mailboxes.AddRange(await db.AccountManagers.AsNoTracking().Select(m => m.Email).ToListAsync(ct));
        // A domain needs a dot, which excludes bare host names. Public providers are excluded, so
        // one colleague on gmail.com doesn't make every gmail.com address internal.
        return mailboxes.Select(DomainOf).OfType<string>()
            .Where(d => d.Contains('.') && !PublicProviders.Contains(d))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    public static bool IsOwn(string address, IReadOnlySet<string> own)
    {
        var domain = DomainOf(address);
        // Subdomains count: with "example.nl" own, "mail.example.nl" is too. The leading dot keeps
        // "otherexample.nl" out. Both sides are lower case, so an ordinal comparison is enough.
        return domain is not null && own.Any(d => domain == d || domain.EndsWith("." + d, StringComparison.Ordinal));
    }

    /// <summary>Whether an e-mail address is inside the organization: its (sub)domain is of it, or it is the address of a colleague or an adviser.</summary>
    public async Task<bool> IsOwnAsync(string? address, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(address)) return false;
        var lower = address.Trim().ToLowerInvariant();
        // NormalizedEmail is stored upper case by Identity, so it is compared with the upper-cased
        // form.
        var upper = lower.ToUpperInvariant();
        // The domain check comes first. The exact-address lookups after it also catch colleagues
        // and advisers whose mail is at a public provider.
        if (IsOwn(address, await GetAsync(ct))) return true;
        return await db.Users.AsNoTracking()
                .AnyAsync(u => (u.UserType == UserType.Admin || u.UserType == UserType.Manager)
                    && (u.NormalizedEmail == upper || (u.MicrosoftUserName != null && u.MicrosoftUserName.ToLower() == lower)), ct)
            || await db.AccountManagers.AsNoTracking().AnyAsync(m => m.Email.ToLower() == lower, ct);
    }
}
