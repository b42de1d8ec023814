using CustomerPortal.Data;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services;

/// <summary>
/// Encrypts the authenticator key and the recovery codes that Identity stores for a user, bound to
/// the user and the token's name, with the portal's data-protection keys.
/// </summary>
public class UserTokenProtection(IDataProtectionProvider provider)
{
    private const string Prefix = "dp1:";

    /// <summary>The provider under which Identity stores the authenticator key and recovery codes.</summary>
    public static bool Applies(string loginProvider) => loginProvider == "[AspNetUserStore]";

    private IDataProtector For(Guid userId, string name)
        => provider.CreateProtector("CustomerPortal.UserTokens", userId.ToString("N"), name);

    public string Protect(Guid userId, string name, string value)
        => value.StartsWith(Prefix, StringComparison.Ordinal) ? value : Prefix + For(userId, name).Protect(value);

    public bool TryUnprotect(Guid userId, string name, string stored, out string? plain)
    {
        if (!stored.StartsWith(Prefix, StringComparison.Ordinal))
        {
            // Written before encryption was switched on; EncryptExistingAsync converts it.
            plain = stored;
            return true;
        }
        try
        {
            plain = For(userId, name).Unprotect(stored[Prefix.Length..]);
            return true;
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            plain = null;
            return false;
        }
    }

    /// <summary>Encrypts the tokens still stored in plain form and returns how many there were.</summary>
    public async Task<int> EncryptExistingAsync(AppDbContext db, CancellationToken ct)
    {
        var plain = await db.UserTokens
            .Where(t => t.Value != null && !t.Value.StartsWith(Prefix))
            .ToListAsync(ct);
        var changed = 0;
        foreach (var token in plain.Where(t => Applies(t.LoginProvider)))
        {
            token.Value = Protect(token.UserId, token.Name, token.Value!);
            changed++;
        }
        if (changed > 0) await db.SaveChangesAsync(ct);
        return changed;
    }
}
