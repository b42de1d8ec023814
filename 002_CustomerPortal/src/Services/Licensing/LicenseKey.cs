using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text.Json;

namespace CustomerPortal.Services.Licensing;

/// <summary>Reads and writes a license key.
///
/// <para>A key is "CP1." followed by the license data (which customer, how
/// many seats, which domain, when it expires - all readable) and a
/// signature over it that only whoever issues licenses can make.</para>
///
/// <para>The data is not secret, so Decode can always show what a key
/// contains even when it fails verification - which is the point of the
/// customer page: they see what their key is asking for, and we are not
/// the bottleneck when something is off.</para></summary>
public static class LicenseKey
{
    public const string Prefix = "CP1.";
    private const int MaxLength = 4000;

    // Low enough that a crafted key cannot make this allocate much.

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>Seat counts we sell at, for the key generator. A list,
    /// not a range: a per-customer price is how you end up arguing at
    /// renewal time.</summary>
    public static readonly int[] Tiers = { 10, 20, 50, 100, 250, 500, 1000 };

    public static readonly int[] Years = { 1, 2, 5 };

    public static string Sign(LicenseData license, ECDsa privateKey)
    {
        // The signature covers these exact bytes. Verify checks the bytes as received and never
        // re-serialises, so a change in property order or naming does not break keys already
        // issued.
        var payload = JsonSerializer.SerializeToUtf8Bytes(license, Json);
        var signature = privateKey.SignData(payload, HashAlgorithmName.SHA256);
        // Base64Url output has no '.' in it, so Split can rely on exactly two parts after the
        // prefix.
        return Prefix + Base64Url.EncodeToString(payload) + "." + Base64Url.EncodeToString(signature);
    }

    /// <summary>The license in a key, or null if it isn't a key at all.
    /// Does not check the signature - see <see cref="Verify"/>.</summary>
    public static LicenseData? Decode(string? key)
    {
        // Here a bad or missing signature is ignored on purpose, so the page can still show what
        // the key claims.
        if (!Split(key, out var payload, out _)) { return null; }
        return Parse(payload);
    }

    public static LicenseData? Verify(string? key, ECDsa? publicKey, out string? error)
    {
        if (!Split(key, out var payload, out var signature))
        {
            error = "This is not a license key. Copy the whole key, starting with CP1.";
            return null;
        }

        // With no public key nothing verifies. A build without a key rejects every license rather
        // than accepting every one.
        if (publicKey is null || !publicKey.VerifyData(payload, signature, HashAlgorithmName.SHA256))
        {
            error = "This license key is not valid. Check that you copied all of it.";
            return null;
        }

        // The claims are only parsed after the signature check passes. A signed payload that
        // breaks a claim rule still gets the same message as a bad signature.
        var license = Parse(payload);
        // On success the error is empty, not null.
        error = license is null ? "This license key is not valid. Check that you copied all of it." : "";
        return license;
    }

    /// <summary>Pasting from a PDF or an email drags in line breaks and
    /// spaces. Taking them back out is what makes that paste work.</summary>
    public static string Clean(string? key) =>
        new(string.IsNullOrEmpty(key)
            ? Array.Empty<char>()
            : key.Where(c => !char.IsWhiteSpace(c)).ToArray());

    private static bool Split(string? key, out byte[] payload, out byte[] signature)
    {
        payload = signature = Array.Empty<byte>();
        var text = Clean(key);
        // Whitespace is removed before the length check, so the 4000-character limit applies to
        // the key text without the pasted breaks.
        if (text.Length > MaxLength || !text.StartsWith(Prefix, StringComparison.Ordinal)) { return false; }
        // Anything other than one '.' after the prefix is rejected, including an empty part either
        // side of it.
        var parts = text[Prefix.Length..].Split('.');
        if (parts.Length != 2) { return false; }
        try
        {
            payload = Base64Url.DecodeFromChars(parts[0]);
            signature = Base64Url.DecodeFromChars(parts[1]);
            return payload.Length > 0 && signature.Length > 0;
        }
        catch (FormatException) { return false; }
    }

    // What turns bytes that verified into a license we will believe.
    // Plain claim checks - limits, a valid date range, and a module list
    // bounded in size and per entry.
    private static LicenseData? Parse(byte[] payload)
    {
        try
        {
            var data = JsonSerializer.Deserialize<LicenseData>(payload, Json);
            var viable = data is not null
                      && data.LicenseId != Guid.Empty
                      && !string.IsNullOrWhiteSpace(data.LicensedTo)
                      && (data.MaxCustomers is not { } limit || limit > 0) // null = unlimited
                      && (data.Expires is not { } ends || ends >= data.Issued)
                      && (data.Modules is null
                          || data.Modules.Count <= 20 && data.Modules.All(m => m is { Length: > 0 and <= 40 }));
            return viable ? data : null;
        }
        catch (JsonException) { return null; }
    }
}
