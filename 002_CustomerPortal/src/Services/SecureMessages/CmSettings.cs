namespace CustomerPortal.Services.SecureMessages;

/// <summary>
/// The CM.com SMS settings. The product token is a secret: <see cref="MaskedToken"/> is the form of it meant for display.
/// </summary>
public sealed class CmSettings
{
    /// <summary>
    /// The product token, in plain text in memory only. Stored encrypted, and <c>null</c> here either because it
    /// has never been set or because it could not be decrypted.
    /// </summary>
    public string? ProductToken { get; set; }

    /// <summary>The sender name or number; <c>null</c> when it has never been set.</summary>
    public string? Sender { get; set; }

    /// <summary>
    /// <c>true</c> when the CM.com account is a trial account.
    /// </summary>
    public bool Trial { get; set; }

    /// <summary><c>true</c> when there is both a product token and a sender to transmit with.</summary>
    public bool IsConfigured => !string.IsNullOrWhiteSpace(ProductToken) && !string.IsNullOrWhiteSpace(Sender);

    /// <summary>The last four characters of the token, for display; <c>null</c> when there is no token.</summary>
    public string? MaskedToken
    {
        get
        {
            // Read once so the null check and the slice see the same value.
            var token = ProductToken;

            // A token of four characters or fewer shows only the ellipsis, so a short token is
            // never displayed whole. "abcd1234" shows as "…1234".
            return token is null ? null : token.Length > 4 ? "…" + token[^4..] : "…";
        }
    }
}
