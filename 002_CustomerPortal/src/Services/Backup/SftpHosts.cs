using System.Globalization;

namespace CustomerPortal.Services.Backup;

/// <summary>
/// Turns what somebody types as a server into a host name and a port, so that a pasted
/// <c>sftp://user@host:22/path</c> gives the host and the port on their own.
/// </summary>
public static class SftpHosts
{
    public static (string Host, int Port) Clean(string? host, int port)
    {
        var s = host?.Trim();
        if (string.IsNullOrEmpty(s))
        {
            // Empty or blank input comes back unchanged, null included, with the port untouched.
            return (host!, port);
        }

        var scheme = s.IndexOf("://", StringComparison.Ordinal);
        if (scheme >= 0)
        {
            s = s[(scheme + 3)..];
        }
        var slash = s.IndexOf('/');
        if (slash >= 0)
        {
            s = s[..slash];
        }
        // The last '@' counts, so a user name that has an '@' of its own is dropped whole.
        var at = s.LastIndexOf('@');
        if (at >= 0)
        {
            s = s[(at + 1)..];
        }
        var colon = s.LastIndexOf(':');
        // A port is taken only when there is exactly one colon, so an IPv6 address keeps its
        // colons; an out-of-range number stays in the host.
        if (
            colon > 0
            && s.IndexOf(':') == colon
            && int.TryParse(
                s[(colon + 1)..],
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out var typedPort
            )
            && typedPort is > 0 and < 65536
        )
        {
            s = s[..colon];
            port = typedPort;
        }
        return (s.Trim(), port);
    }
}
