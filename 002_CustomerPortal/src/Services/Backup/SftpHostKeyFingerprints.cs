namespace CustomerPortal.Services.Backup;

/// <summary>
/// The fingerprint a server key has and how it is typed into the settings, in one place so the
/// page, the validation and the connection cannot disagree about the format.
/// </summary>
public static class SftpHostKeyFingerprints
{
    /// <summary>
    /// What the key is written as: <c>SHA256:</c> and the unpadded base64 of a 32-byte SHA-256
    /// hash. Null for anything else.
    /// </summary>
    public static string? Normalize(string? value)
    {
        var s = value?.Trim();
        if (string.IsNullOrEmpty(s))
        {
            return null;
        }

        // The prefix is optional and of any case, so a bare hash and "sha256:..." give the same
        // result.
        if (s.StartsWith("SHA256:", StringComparison.OrdinalIgnoreCase))
        {
            s = s[7..];
        }

        // Padding is stripped and rebuilt from the length so both padded and unpadded input
        // decode: 43 characters need one '='.
        s = s.TrimEnd('=');

        try
        {
            var raw = Convert.FromBase64String(s + new string('=', (4 - s.Length % 4) % 4));
            // Re-encoding yields one spelling for equal keys; a 32-byte hash always comes back as
            // 43 characters.
            return raw.Length == 32 ? "SHA256:" + Convert.ToBase64String(raw).TrimEnd('=') : null;
        }
        catch (FormatException)
        {
            return null;
        }
    }
}
