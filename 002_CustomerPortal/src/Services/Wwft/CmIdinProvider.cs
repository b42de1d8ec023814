using System.Globalization;
using System.Linq;
using System.Net.Http.Json;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using CustomerPortal.Data;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;

namespace CustomerPortal.Services.Wwft;

public partial class CmIdinProvider : IIdentityVerificationProvider
{
    /// <summary>
    /// How long the bank directory is kept. A fresh request (<see cref="DirectoryAsync"/> with <paramref name="fresh"/> = true, as the
    /// connection test does) bypasses this and rewrites the cache. Live and test each get their own entry (the key carries the token and the mode).
    /// </summary>
    public static readonly TimeSpan DirectoryCacheFor = TimeSpan.FromDays(1);
        
    public const string HttpClientName = "CmIdin";
    public const string LiveBase = "https://api.cm.com/idin/v1.0/";
    public const string TestBase = "https://api.cm.com/idin/v1.0/test/";
    public const string ActivityName = "idin";
    public const string ProviderName = "iDIN (CM.com)";
    public const string TestProviderName = "iDIN (CM.com test environment)";
    public const string ContractUrl = "https://www.cm.com/nl-nl/idin/";
    public const string RegistrationUrl = "https://www.cm.com/app/idin-registration/";
    public const string DocsUrl = "https://developers.cm.com/verification/docs/idin";

    /// <summary>The characters of the entrance code: upper and lower case letters and digits.</summary>
    const string EntranceAlphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";

    /// <summary>The message for an answer that does not belong to this identity check.</summary>
    const string NotThisCheck = "The answer does not belong to this identity check. Start again.";

    readonly IHttpClientFactory _clients;
    readonly AppDbContext _db;
    readonly IDataProtectionProvider _protection;
    readonly IMemoryCache _cache;
    readonly Integrations.IntegrationActivity _activity;
    readonly AuditLog _audit;
    readonly TimeProvider _clock;
    readonly CmIdinOptions _defaults;

    public CmIdinProvider(IHttpClientFactory clients, AppDbContext db, IDataProtectionProvider protection, IMemoryCache cache,
        Integrations.IntegrationActivity activity, AuditLog audit, TimeProvider clock, CmIdinOptions options)
    {
        _clients = clients;
        _db = db;
        _protection = protection;
        _cache = cache;
        _activity = activity;
        _audit = audit;
        _clock = clock;
        _defaults = options;
    }

    public string Name => ProviderName;
    public bool Simulated => false;
    IDataProtector Protector => _protection.CreateProtector("CustomerPortal.CmIdin.v1");

    /// <summary>
    /// Checks the shape of a CM.com transaction id (an 8-4-4-12 GUID). The "D" format allows no braces.
    /// </summary>
    public static bool IsValidToken(string? token) => token is not null && Guid.TryParseExact(token.Trim(), "D", out _);

    /// <summary>An issuer id has the shape of a BIC: eight or eleven upper case letters and digits.</summary>
    public static bool IsValidIssuer(string? issuerId) => issuerId is not null && IssuerPattern().IsMatch(issuerId);

    public static string BaseUrl(bool testMode) => testMode ? TestBase : LiveBase;

    /// <summary>
    /// The entrance code: 32 random characters, mixed case.
    /// </summary>
    public static string EntranceCode() => RandomNumberGenerator.GetString(EntranceAlphabet, 32);

    /// <summary>
    /// Lower case hex of the SHA-256 of the UTF-8 bytes.
    /// </summary>
    public static string Hash(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();

    /// <summary>
    /// A bank must be chosen first, so this overload cannot be used; go through
    /// <see cref="StartAsync(WwftSettings, string, string, Guid, Guid, Guid?, CancellationToken)"/>.
    /// </summary>
    public Task<IdentityChallenge> BeginAsync(WwftSettings settings, string callbackUrl, CancellationToken ct)
        => throw new IdentityVerificationException("Choose your bank first.");

    /// <summary>
    /// The list of banks per CM.com country, each country's banks sorted by name. Cached for <see cref="DirectoryCacheFor"/>;
    /// banks that fall outside <see cref="IsValidIssuer"/> or have no name are left out.
    /// </summary>
    public async Task<IReadOnlyList<IdinCountry>> DirectoryAsync(CmIdinSettings s, bool fresh = false, CancellationToken ct = default)
    {
        // The key holds only the first 16 hex characters of the token's SHA-256, so the token
        // itself never appears in the cache, and live and test never share an entry; a missing
        // token hashes as the empty string.
        var key = $"cmidin:directory:{(s.TestMode ? "test" : "live")}:{Hash(s.MerchantToken ?? "")[..16]}";
        // A cached list is returned as is, so callers must not change it; a fresh call skips the
        // read but still overwrites the entry below.
        if (!fresh && _cache.TryGetValue(key, out IReadOnlyList<IdinCountry>? banks) && banks is not null)
        {
            return banks;
        }
        using var r = await PostAsync(s, "directory", new Dictionary<string, object?> { ["merchant_token"] = s.MerchantToken }, ct);
        var countries = new List<IdinCountry>();
        if (r.RootElement.ValueKind == JsonValueKind.Array)
        {
            // Bank names are sorted the Dutch way and case-insensitively, so the order matches
            // what a Dutch customer expects rather than ordinal order.
            var byName = StringComparer.Create(CultureInfo.GetCultureInfo("nl-NL"), ignoreCase: true);
            foreach (var country in r.RootElement.EnumerateArray())
            {
                // A country that is not an object or has no issuer array is skipped rather than
                // failing the whole directory.
                if (country.ValueKind != JsonValueKind.Object || !country.TryGetProperty("issuers", out var issuers) || issuers.ValueKind != JsonValueKind.Array)
                {
                    continue;
                }
                var list = issuers.EnumerateArray().Where(i => i.ValueKind == JsonValueKind.Object)
                    .Select(i => new IdinBank(Text(i, "issuer_id") ?? "", (Text(i, "issuer_name") ?? "").Trim()))
                    .Where(b => IsValidIssuer(b.IssuerId) && b.Name.Length > 0)
                    .DistinctBy(b => b.IssuerId, StringComparer.Ordinal)
                    .OrderBy(b => b.Name, byName)
                    .ToList();
                // Countries left with no valid bank are dropped, so the picker never shows an
                // empty country.
                if (list.Count > 0)
                {
                    countries.Add(new IdinCountry((Text(country, "country") ?? "").Trim(), list));
                }
            }
        }
        // An empty directory is an error rather than a cached empty list, so a bad answer is not
        // kept for a whole day.
        if (countries.Count == 0)
        {
            throw new CmIdinException("CM.com sent no banks.", "The directory was empty.");
        }
        _cache.Set(key, (IReadOnlyList<IdinCountry>)countries, DirectoryCacheFor);
        return countries;
    }

    /// <summary>
    /// Starts a transaction at the chosen bank, which must be in the directory. Stores the transaction's id, the encrypted merchant
    /// reference and a hash of the entrance code, and returns the bank's https address to send the customer to.
    /// </summary>
    public async Task<IdentityChallenge> StartAsync(WwftSettings settings, string callbackUrl, string issuerId, Guid customerId, Guid userId, Guid? personId, CancellationToken ct = default)
    {
        var s = settings.CmIdin;
        var countries = await DirectoryAsync(s, ct: ct);
        // The issuer must come from the directory, so a posted id that CM.com did not list is
        // refused before any transaction is started.
        var bank = countries.SelectMany(c => c.Banks).FirstOrDefault(b => b.IssuerId == issuerId)
            ?? throw new IdentityVerificationException("Choose your bank.");
        // The plain entrance code goes to CM.com and back to the caller; only its hash is stored,
        // for comparing with the code on return.
        var entrance = EntranceCode();
        var row = new IdinTransaction
        {
            Id = Guid.NewGuid(),
            CustomerId = customerId,
            UserId = userId,
            PersonId = personId,
            TestMode = s.TestMode,
            IssuerId = bank.IssuerId,
            EntranceCodeHash = Hash(entrance),
            CreatedAt = _clock.GetUtcNow(),
        };
        // The row's own id is sent as the transaction reference, in the 32-digit "N" form, which
        // ties the answer back to this row.
        var body = TransactionRequest(s, bank.IssuerId, entrance, callbackUrl, row.Id, Localization.Languages.Current);
        var json = await PostAsync(s, "transaction", body, ct);
        string? transactionId;
        string? bankUrl;
        string? reference;
        try
        {
            transactionId = Text(json.RootElement, "transaction_id");
            bankUrl = Text(json.RootElement, "issuer_authentication_url");
            reference = Text(json.RootElement, "merchant_reference");
            // An id over 40 characters, a missing merchant reference, or a bank address that is
            // not absolute https is refused before anything is stored, so the customer is never
            // sent to a plain http address.
            if (string.IsNullOrWhiteSpace(transactionId) || transactionId.Length > 40 || string.IsNullOrWhiteSpace(reference) || !Uri.TryCreate(bankUrl, UriKind.Absolute, out var u) || u.Scheme != Uri.UriSchemeHttps)
            {
                await _activity.FailedAsync(ActivityName, false, ct);
                throw new CmIdinException("CM.com sent an incomplete answer.", "The transaction answer lacked a transaction id, a merchant reference or an https bank address.");
            }
            row.TransactionId = transactionId;
            // The merchant reference is kept only encrypted with this provider's protector;
            // SaveStatusAsync clears it once the status is final.
            row.MerchantReference = Protector.Protect(reference);
            _db.IdinTransactions.Add(row);
            _audit.Add("wwft.idin_transaction_started", customerId, "IdinTransaction", row.Id.ToString(),
                new { Provider = ProviderName, Issuer = bank.IssuerId, Transaction = transactionId, row.TestMode, PersonId = personId });
            // The row and the audit entry are saved together, and only after the answer has been
            // checked, so a failed start leaves no transaction behind.
            await _db.SaveChangesAsync(ct);
            return new IdentityChallenge(u.AbsoluteUri, entrance, row.Id.ToString("N"), "");
        }
        finally
        {
            // The document is disposed in finally because every value used from it has already
            // been copied into strings.
            json.Dispose();
        }
    }

    /// <summary>The body of the transaction request — exposed separately so the request can be asserted without an HTTP call.</summary>
    public static Dictionary<string, object?> TransactionRequest(CmIdinSettings s, string issuerId, string entranceCode, string returnUrl, Guid reference, string language) =>
        new()
        {
            ["merchant_token"] = s.MerchantToken,
            ["issuer_id"] = issuerId,
            ["entrance_code"] = entranceCode,
            ["merchant_return_url"] = returnUrl,
            ["identity"] = true,
            ["name"] = true,
            ["address"] = true,
            ["date_of_birth"] = true,
            ["language"] = language == "en" ? "en" : "nl",
            ["transaction_reference"] = reference.ToString("N"),
        };

    /// <summary>
    /// Always fetches anew, so a connection test checks the current token and mode, and it
    /// refreshes the cache as a side effect. It returns the number of banks over all countries.
    /// </summary>
    public async Task<int> TestAsync(CmIdinSettings s, CancellationToken ct = default)
        => (await DirectoryAsync(s, fresh: true, ct)).Sum(c => c.Banks.Count);

    /// <summary>
    /// The verified name: the initials (with a dot after each letter when the bank sent none), the surname prefix and the last name.
    /// </summary>
    /// <returns>The name, at most 250 characters, or <c>null</c> if there is no last name.</returns>
    public static string? VerifiedName(JsonElement root)
    {
        if (!root.TryGetProperty("name", out var n) || n.ValueKind != JsonValueKind.Object || Text(n, "last_name") is not { Length: > 0 } last)
        {
            return null;
        }
        var initials = (Text(n, "initials") ?? "").Trim();
        // Initials that already hold a dot are kept as sent; otherwise every letter gets its own
        // dot and everything else is dropped, so "JP" becomes "J.P.".
        if (initials.Length > 0 && !initials.Contains('.'))
        {
            initials = string.Concat(initials.Where(char.IsLetter).Select(c => $"{c}."));
        }
        var full = string.Join(" ", new[] { initials, Text(n, "last_name_prefix")?.Trim(), last.Trim() }.Where(p => !string.IsNullOrEmpty(p)));
        // Names are cut at 250 characters, and a missing prefix or initials leaves no double
        // space.
        return full.Length is <= 250 ? full : full[..250];
    }

    /// <summary>
    /// The address from the <c>address</c> object as one line: street and house number, postal code and city, and the country
    /// unless it is NL. Cleaned by <see cref="OidcIdentityProvider.CleanAddress"/>.
    /// </summary>
    /// <returns>The address line, or <c>null</c> if there is no address object.</returns>
    public static string? Address(JsonElement root)
    {
        if (root.TryGetProperty("address", out var a) && a.ValueKind == JsonValueKind.Object)
        {
            var houseNumber = Text(a, "house_number_suffix")?.Trim();
            // A single-letter suffix is joined to the number, so "12" and "a" give "12a"; a longer
            // suffix is set off by a space, so "12" and "bis" give "12 bis".
            var number = Text(a, "house_number") + (string.IsNullOrEmpty(houseNumber) ? "" : houseNumber.Length is 1 && char.IsLetter(houseNumber[0]) ? houseNumber : " " + houseNumber);
            var postalCode = (Text(a, "postal_code") ?? "").Replace(" ", "");
            // Only a Dutch-shaped postcode is reformatted, so "1234ab" becomes "1234 AB"; any
            // other postal code is kept as sent with its spaces removed.
            if (PostcodePattern().IsMatch(postalCode))
            {
                postalCode = postalCode[..4] + " " + postalCode[4..].ToUpperInvariant();
            }
            var street = string.Join(" ", new[] { Text(a, "street")?.Trim(), number.Trim() }.Where(p => !string.IsNullOrEmpty(p)));
            var localityFace = string.Join(" ", new[] { postalCode, Text(a, "city")?.Trim() }.Where(p => !string.IsNullOrEmpty(p)));
            var land = Text(a, "country")?.Trim();
            // The country is left out when it is NL, in any case, and parts that are empty are
            // skipped, so no stray commas appear.
            var composed = string.Join(", ", new[] { street, localityFace, land is { Length: > 0 } && !land.Equals("NL", StringComparison.OrdinalIgnoreCase) ? land : null }.Where(p => !string.IsNullOrEmpty(p)));
            return OidcIdentityProvider.CleanAddress(composed);
        }
        return null;
    }

    /// <summary>
    /// One call to CM.com: the body as JSON to the path under the base address (live or test). The named client's base
    /// address, when set, stands in for <see cref="LiveBase"/>, with "test/" under it for the test environment.
    /// </summary>
    async Task<JsonDocument> PostAsync(CmIdinSettings s, string path, Dictionary<string, object?> body, CancellationToken ct)
    {
        var client = _clients.CreateClient(HttpClientName);
        var baseUrl = client.BaseAddress is { } b ? new Uri(b, s.TestMode ? "test/" : "").AbsoluteUri : BaseUrl(s.TestMode);
        using var response = await client.PostAsJsonAsync(baseUrl + path, body, ct);
        var text = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode)
        {
            await _activity.FailedAsync(ActivityName, response.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden, ct);
            throw new CmIdinException("CM.com refused the request.", ErrorMessage(text));
        }
        try
        {
            var doc = JsonDocument.Parse(text);
            await _activity.SucceededAsync(ActivityName, ct);
            return doc;
        }
        catch (JsonException)
        {
            await _activity.FailedAsync(ActivityName, false, ct);
            throw new CmIdinException("CM.com sent an answer that could not be read.");
        }
    }

    /// <summary>
    /// The return from the bank: the entrance code must be the one kept and the transaction this check's own. The status
    /// is asked until it is final (<see cref="CmIdinOptions"/>); on success the name, date of birth and address come back.
    /// </summary>
    public async Task<VerifiedIdentity> CompleteAsync(WwftSettings settings, string callbackUrl, IdentityChallenge kept,
        string? state, string? code, string? error, CancellationToken ct)
    {
        var s = settings.CmIdin;
        if (string.IsNullOrEmpty(state) || string.IsNullOrEmpty(code) || !FixedEquals(kept.State, state)
            || !Guid.TryParseExact(kept.Nonce, "N", out var rowId))
            throw new IdentityVerificationException(NotThisCheck);
        var row = await _db.IdinTransactions.SingleOrDefaultAsync(t => t.Id == rowId, ct);
        if (row?.TransactionId is null || !FixedEquals(row.TransactionId, code) || !FixedEquals(row.EntranceCodeHash, Hash(state)))
            throw new IdentityVerificationException(NotThisCheck);
        if (IdinTransactionStatus.IsFinal(row.Status) || row.MerchantReference is null)
            throw new IdentityVerificationException("This identity check was already completed. Start again.");

        var reference = Protector.Unprotect(row.MerchantReference);
        for (var attempt = 1; ; attempt++)
        {
            using var doc = await PostAsync(s, "status", new Dictionary<string, object?>
            {
                ["merchant_token"] = s.MerchantToken,
                ["transaction_id"] = row.TransactionId,
                ["merchant_reference"] = reference,
            }, ct);
            var root = doc.RootElement;
            var status = Text(root, "status")?.ToLowerInvariant() ?? IdinTransactionStatus.Failure;
            if (status == IdinTransactionStatus.Success)
            {
                var name = VerifiedName(root) ?? throw new CmIdinException("CM.com sent no name.");
                DateOnly? birth = DateOnly.TryParseExact(Text(root, "date_of_birth"), ["yyyy-MM-dd", "yyyyMMdd"],
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;
                var bin = Text(root, "bin");
                row.Bin = bin is { Length: > 256 } ? bin[..256] : bin;
                await SaveStatusAsync(row, status, ct);
                return new VerifiedIdentity(name, birth, row.Bin ?? row.TransactionId, row.TestMode ? TestProviderName : ProviderName,
                    true, Address(root));
            }
            if (IdinTransactionStatus.IsFinal(status) || attempt >= Math.Max(1, _defaults.StatusAttempts))
            {
                await SaveStatusAsync(row, status, ct);
                throw new IdentityVerificationException(status switch
                {
                    IdinTransactionStatus.Cancelled => "You cancelled the identification at your bank.",
                    IdinTransactionStatus.Expired => "The identification at your bank expired. Start again.",
                    IdinTransactionStatus.Open or IdinTransactionStatus.Pending => "Your bank has not finished the identification yet. Try again in a moment.",
                    _ => "Your bank could not identify you.",
                });
            }
            await Task.Delay(_defaults.StatusRetryDelay, _clock, ct);
        }
    }

    async Task SaveStatusAsync(IdinTransaction row, string status, CancellationToken ct)
    {
        row.Status = status;
        row.CheckedAt = _clock.GetUtcNow();
        // Once the status is final the reference is no longer kept, so a finished transaction
        // holds no encrypted reference.
        if (IdinTransactionStatus.IsFinal(status))
        {
            row.MerchantReference = null;
        }
        await _db.SaveChangesAsync(ct);
    }

    public static string ErrorMessage(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            var message = Text(doc.RootElement, "message");
            var code = Text(doc.RootElement, "code");
            // With a message and a code this gives "message (code X)"; without a message the code
            // is dropped as well.
            return message is null ? "(no message)" : code is null ? message : message + " (code " + code + ")";
        }
        catch (JsonException)
        {
            return "(no message)";
        }
    }

    /// <summary>
    /// Compares in time that does not depend on where the strings first differ, so the time taken
    /// does not reveal how much of a value matched.
    /// </summary>
    static bool FixedEquals(string left, string right) =>
        CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(left), Encoding.UTF8.GetBytes(right));

    /// <summary>
    /// A number is returned as its raw JSON text, so numeric ids and house numbers read the same as
    /// strings; any other kind gives null.
    /// </summary>
    static string? Text(JsonElement e, string name) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var p)
        ? p.ValueKind switch { JsonValueKind.String => p.GetString(), JsonValueKind.Number => p.GetRawText(), _ => null }
        : null;

    /// <summary>
    /// A BIC: a six-letter bank and country part, a location code, and an optional three-character
    /// branch code.
    /// </summary>
    [GeneratedRegex("^[A-Z]{6}[A-Z2-9][A-NP-Z0-9]([A-Z0-9]{3})?$")]
    private static partial Regex IssuerPattern();

    [GeneratedRegex("^[0-9]{4}[A-Za-z]{2}$")]
    private static partial Regex PostcodePattern();
}
