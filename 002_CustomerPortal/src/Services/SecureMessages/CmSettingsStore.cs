using System.Text.RegularExpressions;

using CustomerPortal.Data;

using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.SecureMessages;

/// <summary>
/// The CM.com settings — the product token, the sender and the trial flag — kept in the app's <c>settings</c> table.
/// </summary>
/// <remarks>
/// The token is <b>encrypted</b> for storage, with this app's data protection — so a database dump or a backup alone
/// does not hand over the credential. If the key is lost, the stored token becomes unreadable and has to be set
/// again. The sender is not encrypted.
/// </remarks>
public partial class CmSettingsStore(AppDbContext db, IDataProtectionProvider protection, TimeProvider clock)
{
    /// <summary>The <c>settings.key</c> the encrypted product token is under.</summary>
    public const string TokenKey = "CmCom:ProductToken";

    /// <summary>The <c>settings.key</c> the sender name is under.</summary>
    public const string SenderKey = "CmCom:Sender";

    /// <summary>The <c>settings.key</c> the trial flag is under — <c>"true"</c> when it is on, absent when it is off.</summary>
    public const string TrialKey = "CmCom:Trial";

    /// <summary>The longest sender name accepted.</summary>
    public const int MaxSenderLength = 11;

    /// <summary>
    /// How much of the sender the form will take: <see cref="MaxSenderLength"/> characters plus seven.
    /// </summary>
    public const int MaxSenderInputLength = MaxSenderLength + 7;

    /// <summary>
    /// The purpose string keys the encryption: changing it makes every stored token undecryptable,
    /// which GetAsync then reports as unset.
    /// </summary>
    private IDataProtector Protector => protection.CreateProtector("CustomerPortal.CmComSettings.v1");

    /// <summary>
    /// Whether <paramref name="sender"/> is a valid sender once trimmed.
    /// </summary>
    /// <returns>
    /// <c>true</c> for a short name <b>or</b> a number: a name of 1 to 11 letters, digits and spaces that starts with
    /// a letter or digit, or a number of 3 to 16 digits, optionally preceded by <c>+</c> or <c>00</c>.
    /// </returns>
    public static bool IsValidSender(string? sender) =>
        sender is not null && (SenderPattern().IsMatch(sender.Trim()) || SenderNumberPattern().IsMatch(sender.Trim()));

    /// <summary>
    /// Whether <paramref name="token"/> is in the shape CM.com issues it in — a GUID, hyphenated and any letter case.
    /// A token that fails this is certainly wrong, and one that passes may still be wrong.
    /// </summary>
    public static bool IsValidToken(string? token) => token is not null && Guid.TryParseExact(token.Trim(), "D", out _);

    /// <summary>
    /// Reads the settings from the database. The token comes back in plain text.
    /// </summary>
    public async Task<CmSettings> GetAsync(CancellationToken ct = default)
    {
        var rows = await db.Settings.AsNoTracking()
            .Where(s => s.Key == TokenKey || s.Key == SenderKey || s.Key == TrialKey)
            .ToListAsync(ct);

        // A trial row holding anything but exactly "true" reads as off.
        var settings = new CmSettings { Sender = rows.FirstOrDefault(r => r.Key == SenderKey)?.Value, Trial = rows.FirstOrDefault(r => r.Key == TrialKey)?.Value == "true" };
        var token = rows.FirstOrDefault(r => r.Key == TokenKey)?.Value;

        // An empty stored value is treated as no token rather than handed to Unprotect.
        if (token is { Length: > 0 })
        {
            try
            {
                settings.ProductToken = Protector.Unprotect(token);
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
                // The token cannot be decrypted, so treat it as unset rather than failing the page.
                settings.ProductToken = null;
            }
        }

        return settings;
    }

    /// <summary>
    /// Saves the settings and returns what changed, for the audit log. An empty <paramref name="newToken"/>
    /// keeps the token that is already stored; <paramref name="clearToken"/> removes it.
    /// </summary>
    public async Task<List<string>> SaveAsync(string? newToken, bool clearToken, string? sender, Guid userId, CancellationToken ct = default, bool trial = false)
    {
        var changed = new List<string>();

        // Clearing wins over a new token passed in the same call.
        if (clearToken)
        {
            if (await SetAsync(TokenKey, value: null, isProtected: true, userId, ct))
            {
                changed.Add("Product token removed");
            }
        }
        else if (!string.IsNullOrWhiteSpace(newToken) && await SetAsync(TokenKey, Protector.Protect(newToken.Trim()), isProtected: true, userId, ct))
        {
            changed.Add("Product token");
        }

        // Blank input removes the sender row instead of storing whitespace. It is saved without
        // validation here.
        var senderValue = string.IsNullOrWhiteSpace(sender) ? null : sender.Trim();

        if (await SetAsync(SenderKey, senderValue, isProtected: false, userId, ct))
        {
            changed.Add("Sender name");
        }

        // Off is stored by deleting the value rather than writing "false", matching TrialKey's
        // rule.
        if (await SetAsync(TrialKey, trial ? "true" : null, isProtected: false, userId, ct))
        {
            changed.Add(trial ? "Trial account on" : "Trial account off");
        }

        // Nothing is written to the database here; the caller must save the context for these
        // changes to persist.
        return changed;
    }

    // Writes one row, creating it when it is not there. Returns whether anything actually changed, so the audit log
    // records real changes only.
    private async Task<bool> SetAsync(string key, string? value, bool isProtected, Guid userId, CancellationToken ct)
    {
        // SingleOrDefault throws if a key appears twice, so keys are expected to be unique.
        var existing = await db.Settings.SingleOrDefaultAsync(s => s.Key == key, ct);

        if (existing is null)
        {
            // Setting a missing row to null is no change, so no empty row is created.
            if (value is null)
            {
                return false;
            }

            existing = new Setting { Key = key };
            db.Settings.Add(existing);
        }
        else if (existing.Value == value)
        {
            return false;
        }

        // A null value blanks the row but keeps it, recording who cleared it and when.
        existing.Value = value;
        existing.IsProtected = isProtected;
        existing.UpdatedAt = clock.GetUtcNow();
        existing.UpdatedByUserId = userId;

        return true;
    }

    /// <summary>
    /// One leading letter or digit plus up to ten more gives the 11-character limit; leading spaces
    /// are already trimmed away by the caller.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9][A-Za-z0-9 ]{0,10}$")]
    private static partial Regex SenderPattern();

    /// <summary>
    /// The digit count excludes the prefix, so "+" and 16 digits is 17 characters, and "00" and 16
    /// digits is 18, the same as MaxSenderInputLength.
    /// </summary>
    [GeneratedRegex("^(?:\\+|00)?[0-9]{3,16}$")]
    private static partial Regex SenderNumberPattern();
}
