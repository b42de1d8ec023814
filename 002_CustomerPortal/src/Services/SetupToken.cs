using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.WebUtilities;

namespace CustomerPortal.Services;

/// <summary>
///     A one-time code that proves the visitor reached the server's own data folder, and therefore owns the
///     machine.
/// </summary>
/// <remarks>
///     The first administrator is created from the web, before anyone has signed in, so the address is
///     reachable by strangers for as long as the counter stays at zero. The code closes that window: it is
///     written to a file next to the database, which only someone with access to the server can read.
///     The file is deleted the moment the first administrator exists, so later visits, even to a stale copy
///     of the address, cannot use it.
/// </remarks>
public class SetupToken
{
    private readonly ILogger<SetupToken> _logger;
    private readonly string _path;

    public SetupToken(string dataDirectory, ILogger<SetupToken> logger)
    {
        this._logger = logger;
        _path = Path.Combine(dataDirectory, "setup-token.txt");
    }

    /// <summary>Creates the code when it is missing, and returns it.</summary>
    public string EnsureCreated()
    {
        // An existing non-empty code is reused, so a restart does not invalidate the code already
        // read from the file.
        if (File.Exists(_path))
        {
            var existing = File.ReadAllText(_path).Trim();
            if (existing.Length > 0)
            {
                return existing;
            }
        }

        // 24 random bytes become a 32-character URL-safe string with no padding.
        var token = WebEncoders.Base64UrlEncode(RandomNumberGenerator.GetBytes(24));
        File.WriteAllText(_path, token);

        _logger.LogWarning("No administrator exists yet. Open /Setup and enter the setup code from {Path}.",
            _path);
        return token;
    }

    /// <summary>Whether the candidate is the code, compared without stopping at the first differing letter.</summary>
    public bool Verify(string? candidate)
    {
        // Blank input never matches, and once the file is deleted every code is refused.
        if (string.IsNullOrWhiteSpace(candidate) || !File.Exists(_path))
        {
            return false;
        }

        // Both sides are trimmed, so stray whitespace or a newline from copying the file does not
        // cause a mismatch.
        var stored = Encoding.UTF8.GetBytes(File.ReadAllText(_path).Trim());
        var given = Encoding.UTF8.GetBytes(candidate.Trim());
        // Arrays of different lengths return false; equal lengths are compared in full, so timing
        // does not reveal how many leading characters matched.
        return CryptographicOperations.FixedTimeEquals(stored, given);
    }

    /// <summary>Called once the first administrator exists.</summary>
    public void Delete()
    {
        if (File.Exists(_path))
        {
            File.Delete(_path);
        }
    }
}
