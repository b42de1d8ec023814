// Stand-in for the public DNS resolvers the portal's DNS check asks (setting DnsCheck:PublicServers).
// A small UDP name server on 127.0.0.1 (port from the setting dns-port, 5053 when unset) answers
// from <data>/dns/records.txt, one record a line: "name TYPE value" with TYPE one of A, AAAA,
// CNAME, MX ("10 host") or TXT (the rest of the line). A name with no line at all is NXDOMAIN.
using System.Net;
using System.Net.Sockets;
using System.Text;

public static class DnsRoutes
{
    public static void Map(WebApplication app, string dataDirectory)
    {
        var port = int.TryParse(app.Configuration["dns-port"], out var p) ? p : 5053;
        var file = Path.Combine(dataDirectory, "dns", "records.txt");
        var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var request = await udp.ReceiveAsync();
                try { await udp.SendAsync(Answer(request.Buffer, file), request.RemoteEndPoint); }
                catch (Exception e) when (e is IndexOutOfRangeException or ArgumentException or FormatException) { }
            }
        });
    }

    private static readonly Dictionary<string, ushort> Types = new() { ["A"] = 1, ["CNAME"] = 5, ["MX"] = 15, ["TXT"] = 16, ["AAAA"] = 28 };

    private static byte[] Answer(byte[] query, string file)
    {
        // The question: labels from offset 12, then type and class.
        var labels = new List<string>();
        var at = 12;
        while (query[at] != 0) { labels.Add(Encoding.ASCII.GetString(query, at + 1, query[at])); at += query[at] + 1; }
        var end = at + 5;
        var name = string.Join('.', labels).ToLowerInvariant();
        var type = (ushort)(query[at + 1] << 8 | query[at + 2]);

        var lines = (File.Exists(file) ? File.ReadAllLines(file) : [])
            .Select(l => l.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries))
            .Where(f => f.Length == 3 && f[0].TrimEnd('.').Equals(name, StringComparison.OrdinalIgnoreCase))
            .ToList();
        var answers = new List<byte[]>();
        foreach (var f in lines.Where(f => Types.TryGetValue(f[1].ToUpperInvariant(), out var t) && (t == type || t == 5)))
        {
            var t = Types[f[1].ToUpperInvariant()];
            byte[] data = t switch
            {
                1 or 28 => IPAddress.Parse(f[2]).GetAddressBytes(),
                5 => Name(f[2]),
                15 => [.. BitConverter.GetBytes(IPAddress.HostToNetworkOrder(short.Parse(f[2].Split(' ')[0]))), .. Name(f[2].Split(' ', 2)[1])],
                _ => Encoding.UTF8.GetBytes(f[2]).Chunk(255).SelectMany(c => new[] { (byte)c.Length }.Concat(c)).ToArray(),
            };
            answers.Add([0xC0, 0x0C, (byte)(t >> 8), (byte)t, 0, 1, 0, 0, 0, 60, (byte)(data.Length >> 8), (byte)data.Length, .. data]);
        }

        var header = new byte[] { query[0], query[1], 0x81, (byte)(0x80 | (lines.Count == 0 ? 3 : 0)), 0, 1, 0, (byte)answers.Count, 0, 0, 0, 0 };
        return [.. header, .. query[12..end], .. answers.SelectMany(a => a)];
    }

    private static byte[] Name(string name) =>
        [.. name.TrimEnd('.').Split('.').SelectMany(l => new[] { (byte)l.Length }.Concat(Encoding.ASCII.GetBytes(l))), 0];
}
