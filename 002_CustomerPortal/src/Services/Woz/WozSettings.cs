namespace CustomerPortal.Services.Woz;

// WOZ API settings.
public sealed class WozSettings
{
    // WOZ-API.NL's API key, sent as X-Api-Key.
    public string? ApiKey { get; set; }

    /// <summary>
    /// A key of only whitespace counts as not configured.
    /// </summary>
    public bool IsConfigured => !string.IsNullOrWhiteSpace(ApiKey);

    // What the settings page may show of the key: not all of it.
    public string? MaskedKey
    {
        get
        {
            var k = ApiKey;
            // A key of 4 characters or fewer shows only the ellipsis. "abcdef12" shows as "…ef12".
            return k is null ? null : k.Length <= 4 ? "…" : "…" + k[^4..];
        }
    }
}
