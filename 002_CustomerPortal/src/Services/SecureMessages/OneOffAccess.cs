using System.Security.Cryptography;
using System.Text;
using CustomerPortal.Data;
using CustomerPortal.Services.Branding;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Services.SecureMessages;

/// <summary>
/// The access a single (invited) external person gets to a double checked message. No
/// account, no password, nothing that stays around. The sign in is twofold: the emailed
/// link is the first factor and is only the message itself (it opens the code form and
/// nothing else), and a six digit code sent by text message is the second factor; only
/// a correct code unlocks the message, and only for one sitting.
///
/// <para>What is kept:</para>
/// <list type="bullet">
///   <item>The link's token on the recipient, as a SHA-256 hash, and an end date for the
///         access. Valid until then.</item>
///   <item>The current six digit code on the recipient, as a hash, with the time it was
///         sent and how often a code was asked for. And after a correct code, the hash of
///         the sitting's cookie and when it runs out.</item>
/// </list>
/// </summary>
public class OneOffAccess(AppDbContext db, ISmsSender sms,
    CmSettingsStore cm, BrandingCache branding, AuditLog audit,
    TimeProvider clock, IStringLocalizer<SharedResource> L)
{
    /// <summary>How long a code is good for.</summary>
    public static readonly TimeSpan CodeLifetime = TimeSpan.FromMinutes(10);

    /// <summary>How long the page stays open after a correct code. After that a fresh code is needed.</summary>
    public static readonly TimeSpan SessionLifetime = TimeSpan.FromHours(1);

    /// <summary>How many wrong codes one code stands.</summary>
    public const int MaxAttempts = 5;

    /// <summary>How many texts one account may ask for within 24 hours, so it can't be twisted into an SMS bill.</summary>
    public const int MaxSmsPerDay = 5;

    /// <summary>Between two texts.</summary>
    public static readonly TimeSpan SmsInterval = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Six digits, matching the "D6" format in NewCode and the length check in VerifyAsync; a given
    /// code of any other length is never compared.
    /// </summary>
    public const int CodeLength = 6;
    public const string CookieName = "portal-message";
    /// <summary>
    /// The browser only sends the cookie to requests under this path.
    /// </summary>
    public const string CookiePath = "/Bericht";

    /// <summary>
    /// Lower-case hex SHA-256, always 64 characters. Tokens, codes and sessions are stored only as
    /// this value, so the raw value lives just in the email, the text or the cookie.
    /// </summary>
    public static string Hash(string value) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(value)));

    /// <summary>The code bound to its account, so that one that was guessed or read somewhere doesn't open others.</summary>
    private static string CodeHash(Guid recipientId, string code) => Hash(recipientId.ToString("N") + ":" + code);

    public async Task<bool> SmsAvailableAsync(CancellationToken ct = default) =>
        (await cm.GetAsync(ct)).IsConfigured;

    /// <summary>Makes a new token (it is only kept as a hash) and gives it back, for the email.</summary>
    public string IssueToken(SecureMessageRecipient recipient, int days)
    {
        // 32 random bytes come out as 43 Base64url characters, well under the 100-character limit
        // in FindAsync.
        var token = WebEncoders.Base64UrlEncode(RandomNumberGenerator.GetBytes(32));
        recipient.TokenHash = Hash(token);
        // The access ends this many days from now; FindAsync treats that moment itself as expired.
        recipient.AccessExpiresAt = clock.GetUtcNow().AddDays(days);
        return token;
    }

    /// <summary>Checks a token and gives back the invited person and their message, or nothing when it isn't right, has run out, or goes with a message that has since been deleted.</summary>
    public async Task<(SecureMessageRecipient Recipient, SecureMessage Message)?> FindAsync(string token, CancellationToken ct = default)
    {
        // Rejects empty or oversized input before any hashing or database query.
        if (string.IsNullOrWhiteSpace(token) || token.Length > 100) return null;
        var hash = Hash(token);
        var recipient = await db.SecureMessageRecipients
            .SingleOrDefaultAsync(r => r.TokenHash == hash
                && (r.Kind == SecureRecipientKind.OneOff || r.Kind == SecureRecipientKind.External), ct);
        // A recipient without an end date never gets access.
        if (recipient is null || recipient.AccessExpiresAt is not { } expires || expires <= clock.GetUtcNow()) return null;
        var message = await db.SecureMessages.SingleOrDefaultAsync(m => m.Id == recipient.MessageId, ct);
        // The recipient is found, but the message has been deleted, so there is no access.
        return message is null ? null : (recipient, message);
    }

    /// <summary>Makes a new six digit code, keeps it as a hash, and starts its ten minutes. What it also does: resets how often a code has been wrong, because that belonged to the old one.</summary>
    private string NewCode(SecureMessageRecipient recipient)
    {
        // A number from 0 to 999999, zero-padded, so 42 becomes "000042". The invariant culture
        // keeps the digits ASCII.
        var code = RandomNumberGenerator.GetInt32(0, 1000000).ToString("D6", System.Globalization.CultureInfo.InvariantCulture);
        var now = clock.GetUtcNow();
        recipient.CodeHash = CodeHash(recipient.Id, code);
        recipient.CodeExpiresAt = now.Add(CodeLifetime);
        // The attempt count belongs to the old code, so each new code gets the full MaxAttempts.
        recipient.CodeAttempts = 0;
        recipient.CodeSentAt = now;
        return code;
    }

    /// <summary>Makes a new code and sends it by text message to the recipient's mobile number. Returns null when it went out; otherwise why not.</summary>
    public async Task<string?> SendSmsAsync(SecureMessageRecipient recipient, Guid customerId, CancellationToken ct = default)
    {
        var now = clock.GetUtcNow();
        if (recipient.Mobile is null) return L["No mobile number is known for this message. Ask your contact at the office to add it and send the message again."];
        if (!await SmsAvailableAsync(ct)) return L["Text messages can't be sent right now. Ask your contact at the office."];

        // The interval between two sendings, and the limit of this many texts a day, watch over fast enough ringing and over having the recipient's phone rung that they didn't notice.
        if (recipient.CodeSentAt is { } last && now - last < SmsInterval
            && recipient.CodeExpiresAt is { } until && until > now)
            return L["A code was sent less than a minute ago. Wait a moment before asking for a new one."];
        // The day window is rolling from the first text in it. Texts at 09:00 and 09:30 share a
        // window until 09:00 the next day; after that the count starts again.
        if (recipient.SmsWindowStart is not { } window || now - window > TimeSpan.FromDays(1))
            { recipient.SmsWindowStart = now; recipient.SmsCount = 0; }
        if (recipient.SmsCount >= MaxSmsPerDay) return L["Too many codes were asked for today. Try again tomorrow."];

        // The code and the count are recorded before sending, so the text carries the code just
        // stored. Both are rolled back below if the send fails.
        var code = NewCode(recipient);
        recipient.SmsCount++;

        var brand = await branding.GetAsync(ct);
        var name = brand.Settings.CompanyName ?? brand.DisplayName;
        // The third argument is "msg-" plus the first 12 hex characters of the recipient id.
        var result = await sms.SendAsync(recipient.Mobile,
            L["Your code for the secure message from {0}: {1}. It is valid for 10 minutes. Never share this code.", name, code],
            "msg-" + recipient.Id.ToString("N")[..12], ct);
        // Every attempt is audited, sent or not, with the number masked and the send problem
        // recorded.
        audit.Add("securemsg.code_sent", customerId, "SecureMessageRecipient", recipient.Id.ToString(),
            new { channel = "sms", to = PhoneNumbers.Masked(recipient.Mobile), problem = result.Problem.ToString() },
            title: recipient.Name);
        // A failed send does not count towards the daily limit.
        if (!result.Sent)
        {
            // If the text wasn't even sent, a code nobody got is no code: it isn't to be checked against.
            recipient.CodeHash = null;
            recipient.CodeExpiresAt = null;
            recipient.SmsCount--;
        }
        // Saved in both outcomes, so the counters and the cleared code are persisted either way.
        await db.SaveChangesAsync(ct);
        return result.Sent ? null : L[CmSms.Message(result.Problem)].Value;
    }

    /// <summary>Checks a code and, when it is right, readies one sitting and returns the value for its cookie. And when a wrong code uses up the last attempt, the code is taken back.</summary>
    public async Task<(CodeCheck Result, string? Session)> VerifyAsync(SecureMessageRecipient recipient, Guid customerId, string? code, CancellationToken ct = default)
    {
        var now = clock.GetUtcNow();
        // Keeps only ASCII digits, so "123 456" or "123-456" is checked as "123456". A null code
        // becomes empty and fails the length check.
        var given = new string((code ?? "").Where(char.IsAsciiDigit).ToArray());
        string? session = null;
        CodeCheck result;

        // Expiry is checked before attempts, so an expired or withdrawn code reports Expired even
        // when its attempts are used up.
        if (recipient.CodeHash is null || recipient.CodeExpiresAt is not { } until || until <= now)
            result = CodeCheck.Expired;
        else if (recipient.CodeAttempts >= MaxAttempts)
            result = CodeCheck.TooManyAttempts;
        else if (given.Length == CodeLength && CryptographicOperations.FixedTimeEquals(
                     Encoding.ASCII.GetBytes(CodeHash(recipient.Id, given)),
                     Encoding.ASCII.GetBytes(recipient.CodeHash)))
        {
            result = CodeCheck.Accepted;
            // The raw session goes back to the caller once, for the cookie; only its hash is kept.
            session = WebEncoders.Base64UrlEncode(RandomNumberGenerator.GetBytes(32));
            recipient.SessionHash = Hash(session);
            recipient.SessionExpiresAt = now.Add(SessionLifetime);
            // One code may not be good for more than one sitting.
            recipient.CodeHash = null;
            recipient.CodeExpiresAt = null;
        }
        else
        {
            // The fifth wrong code gives TooManyAttempts and withdraws the code.
            recipient.CodeAttempts++;
            result = recipient.CodeAttempts >= MaxAttempts ? CodeCheck.TooManyAttempts : CodeCheck.Wrong;
            if (result == CodeCheck.TooManyAttempts)
            {
                // No new code is made; a new one has to be asked for.
                recipient.CodeHash = null;
                recipient.CodeExpiresAt = null;
            }
        }

        // Attempts is logged after the change, so it shows the count including this try.
        audit.Add(result == CodeCheck.Accepted ? "securemsg.code_accepted" : "securemsg.code_failed", customerId, "SecureMessageRecipient", recipient.Id.ToString(),
            new { result = result.ToString(), attempts = recipient.CodeAttempts }, title: recipient.Name);
        await db.SaveChangesAsync(ct);
        return (result, session);
    }

    /// <summary>Whether a cookie is the current sitting of a message.</summary>
    public bool HasSession(SecureMessageRecipient recipient, string? session) =>
        !string.IsNullOrEmpty(session) && recipient.SessionHash is { } hash
        && recipient.SessionExpiresAt is { } until && until > clock.GetUtcNow()
        && CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(Hash(session)), Encoding.ASCII.GetBytes(hash));

    /// <remarks>The cookie as it goes in the browser: a protected value, so it can't be read or altered.</remarks>
    public static string CookieValue(IDataProtectionProvider protection, Guid recipientId, string session) =>
        protection.CreateProtector("CustomerPortal.SecureMessages.v1.Session").Protect(recipientId.ToString("N") + "|" + session);

    /// <summary>
    /// Returns null for an empty value, one that fails to unprotect, or one that is not
    /// "id|session".
    /// </summary>
    public static (Guid RecipientId, string Session)? ReadCookie(IDataProtectionProvider protection, string? value)
    {
        if (string.IsNullOrEmpty(value)) return null;
        try
        {
            // The purpose string must match CookieValue exactly; changing it in either place makes
            // every existing cookie unreadable.
            var parts = protection.CreateProtector("CustomerPortal.SecureMessages.v1.Session").Unprotect(value).Split('|', 2);
            return parts.Length == 2 && Guid.TryParseExact(parts[0], "N", out var id) ? (id, parts[1]) : null;
        }
        catch (CryptographicException) { return null; }
    }
}
