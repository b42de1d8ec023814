using System.Globalization;
using System.Net;
using System.Net.Sockets;

namespace CustomerPortal.Services;

// The admin network list, as the admin types it: one network or address per line, a subnet given
// with its bits ("10.0.0.0/8", "fd00::/8") or a bare address for one host, "#" starting a comment.
// A text (rather than a table) because it still reads and is typed as one; the runtime parses it
// into networks to compare against.
//
// Networks here, not bare strings: an address comparison is bits under a mask, normalised so a
// subnet is kept spelled the way it is meant ("192.168.1.5/24" is the network "192.168.1.0") and
// an IPv4 address compares equal however an IPv6 stack happens to write it.
public static class AdminNetworkList
{
    // Parse the text into networks, collecting what it could not read rather than dropping it
    // in silence; the page turns those lines back to the admin to correct.
    public static Result Parse(string? text)
    {
        var networks = new List<IPNetwork>();
        var errors = new List<Error>();
        // Lines are split on "\n" once "\r\n" is folded, so a list typed or pasted on Windows
        // yields the same entries and line numbers as one typed elsewhere.
        var lines = (text ?? "").Replace("\r\n", "\n").Split('\n');
        for (var i = 0; i < lines.Length; i++)
        {
            var entry = Strip(lines[i]);
            if (entry.Length == 0) continue;
            if (TryParseEntry(entry, out var network))
            {
                if (!networks.Contains(network)) networks.Add(network);
            }
            else
            {
                // Line numbers count from 1 and include blank and comment-only lines, so they
                // match what the admin sees in the text box.
                errors.Add(new Error(i + 1, entry));
            }
        }
        return new Result(networks, errors);
    }

    // One entry: an address, or one with its prefix length in bits. Rejected when it has a zone id,
    // more than two parts, a prefix outside what the family carries, or an IPv4 address not written
    // with dots. The host bits are cleared so the entry stands for its network.
    public static bool TryParseEntry(string value, out IPNetwork network)
    {
        network = default;
        var parts = value.Trim().Split('/');
        // A zone id ("fe80::1%eth0") is refused even though the address itself parses; a prefix
        // written as "a/b/c" is refused before any parsing happens.
        if (parts.Length > 2 || !IPAddress.TryParse(parts[0], out var address) || parts[0].Contains('%')) return false;
        // The address is normalised before its family is read, so an IPv4 address written in IPv6
        // form counts as IPv4 and is limited to 32 bits.
        address = StaffAccess.Normal(address);
        var max = address.AddressFamily == AddressFamily.InterNetwork ? 32 : 128;
        var bits = max;
        if (parts.Length == 2)
        {
            // NumberStyles.None refuses a sign, spaces and a leading "+", so "/ 8" and "/+8" fail,
            // and "/0" is refused so one line can never admit every address.
            if (!int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out bits) || bits < 1 || bits > max) return false;
        }
        // Parsing accepts an IPv4 address with no dots (for example a bare integer), and those
        // entries are refused here.
        if (address.AddressFamily == AddressFamily.InterNetwork && !parts[0].Contains('.')) return false;
        var bytes = address.GetAddressBytes();
        for (var i = 0; i < bytes.Length; i++)
        {
            var kept = Math.Clamp(bits - (i * 8), 0, 8);
            bytes[i] &= (byte)(0xFF << (8 - kept));
        }
        network = new IPNetwork(new IPAddress(bytes), bits);
        return true;
    }

    // Loopback is always allowed, whatever the list says: standing at the machine is standing on
    // the network, and it is the floor that keeps an emergency staff account reachable when the
    // list empties. A missing address is refused.
    public static bool IsAllowed(IReadOnlyList<IPNetwork> networks, IPAddress address)
    {
        address = StaffAccess.Normal(address);
        return address is not null && (IPAddress.IsLoopback(address) || networks.Any(n => n.Contains(address)));
    }

    // The list as it is stored: one entry per line, as typed but trimmed, empty lines dropped.
    public static string Normalize(string? text) =>
        string.Join("\n", (text ?? "").Replace("\r\n", "\n").Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0));

    private static string Strip(string line)
    {
        var hash = line.IndexOf('#');
        return (hash < 0 ? line : line[..hash]).Trim();
    }

    // What the page says next to a line it could not read.
    public sealed record Error(int Line, string Text);

    public sealed record Result(IReadOnlyList<IPNetwork> List, IReadOnlyList<Error> Errors);
}
