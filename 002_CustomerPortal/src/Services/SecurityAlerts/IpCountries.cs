using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Options;

namespace CustomerPortal.Services.SecurityAlerts;

/// <summary>
/// Roughly what country an IP address belongs to, from ranges a plain CSV holds: <c>start,end,XX</c>
/// with IPv4 and IPv6 addresses as they are written. That covers "sign-in from abroad", not a
/// city-level picture: the country of a (mobile) address is not always exact.
///
/// A file <c>ip-country.csv</c> in the data folder overrides the ranges packed with the portal
/// (a restart of the service is enough).
/// </summary>
public sealed class IpCountries
{
    /// <summary>The "home" country of the portal: an address there is, as far as one can tell, not from abroad.</summary>
    public const string Home = "NL";

    /// <summary>Name of the optional override of the packed ranges.</summary>
    public const string OverrideFileName = "ip-country.csv";

    /// <summary>What stands for: nothing found here.</summary>
    public const string Unknown = "";

    /// <summary>
    /// The table loads once, on first lookup, which is why a new override needs a restart. Lazy's
    /// default mode also caches an exception thrown by Load for every later call.
    /// </summary>
    private readonly Lazy<Table> _table;

    public IpCountries(IOptions<PortalOptions> options, IWebHostEnvironment environment, ILogger<IpCountries> logger)
    {
        _table = new Lazy<Table>(
            () => Load(options.Value.ResolveDataDirectory(environment.ContentRootPath), logger));
    }

    /// <summary>
    /// The country two letters (upper case) for this address, <see langword="null"/> for a
    /// home-network address (nothing to say about it), <see cref="Unknown"/> without a range.
    /// </summary>
    public string? CountryOf(IPAddress? address)
    {
        if (address is null)
        {
            return null;
        }

        // A mapped ::ffff:a.b.c.d would otherwise be searched in the IPv6 table and miss the IPv4
        // private ranges.
        if (address.IsIPv4MappedToIPv6)
        {
            address = address.MapToIPv4();
        }

        if (IsLocal(address))
        {
            return null;
        }

        // Without a range the result is Unknown (""), which IsAbroad counts as abroad. The packed
        // list holds only home ranges, so any other country code can come only from an override.
        return _table.Value.Find(address) ?? Unknown;
    }

    /// <summary>
    /// Whether this is an address from the internet outside the home country. A home-network
    /// address counts as not; an address without a range counts as abroad.
    /// </summary>
    public bool IsAbroad(IPAddress? address)
    {
        var country = CountryOf(address);
        // A local address (null) is never abroad.
        return country is not null && country != Home;
    }

    /// <summary>
    /// A private, local or otherwise not public address: nothing can be known about its country.
    /// </summary>
    public static bool IsLocal(IPAddress address)
    {
        if (IPAddress.IsLoopback(address)
            || address.Equals(IPAddress.Any)
            || address.Equals(IPAddress.IPv6Any))
        {
            return true;
        }

        var raw = address.GetAddressBytes();
        if (address.AddressFamily == AddressFamily.InterNetwork)
        {
            return raw[0] == 10                                  // 10.0.0.0/8
                   || (raw[0] == 172 && raw[1] is >= 16 and <= 31) // 172.16.0.0/12
                   || (raw[0] == 192 && raw[1] == 168)             // 192.168.0.0/16
                   || (raw[0] == 100 && raw[1] is >= 64 and <= 127) // shared address space
                   || (raw[0] == 169 && raw[1] == 254);            // automatic (no DHCP)
        }

        // Masking the low bit of the first byte matches both 0xFC and 0xFD.
        return address.IsIPv6LinkLocal || address.IsIPv6SiteLocal || (raw[0] & 0xFE) == 0xFC; // fc00::/7 unique local
    }

    /// <summary>
    /// The override beside the database, or otherwise the ranges packed with the portal. An
    /// override that cannot be read or holds no ranges counts as missing.
    /// </summary>
    private static Table Load(string dataFolder, ILogger logger)
    {
        var overridePath = Path.Combine(dataFolder, OverrideFileName);
        if (File.Exists(overridePath))
        {
            try
            {
                using var reader = new StreamReader(overridePath);
                var table = Table.Parse(reader, homeOnly: false);
                // An override with no usable lines falls back to the packed list without a log
                // entry; only a read failure is logged.
                if (table.Count > 0)
                {
                    return table;
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                logger.LogWarning("{File} could not be read; the built-in list of Dutch IP addresses is used: {Message}", OverrideFileName, exception.Message);
            }
        }

        // This name must match the embedded resource.
        var resource = typeof(IpCountries).Assembly.GetManifestResourceStream("CustomerPortal.nl-ip-ranges.csv.gz")
                       ?? throw new InvalidOperationException("The built-in list of Dutch IP addresses is missing.");
        using var packed = resource;
        using var decoded = new GZipStream(packed, CompressionMode.Decompress);
        using var lines = new StreamReader(decoded);
        return Table.Parse(lines, homeOnly: true);
    }

    /// <summary>Ranges as a searchable table: a binary search per address family.</summary>
    private sealed class Table
    {
        /// <summary>
        /// Both families use UInt128 so one Number serves 4- and 16-byte addresses; IPv4 fills only
        /// the low 32 bits.
        /// </summary>
        private readonly List<(UInt128 Start, UInt128 End, string Country)> _v4 = [];
        private readonly List<(UInt128 Start, UInt128 End, string Country)> _v6 = [];

        /// <summary>Whether the ranges come from the packed list, which holds only <see cref="Home"/> ranges.</summary>
        public bool HomeOnly { get; private init; }

        public int Count => _v4.Count + _v6.Count;

        public static Table Parse(TextReader reader, bool homeOnly)
        {
            var table = new Table { HomeOnly = homeOnly };
            string? line;
            while ((line = reader.ReadLine()) is not null)
            {
                // Blank and '#' lines are skipped, as are lines with fewer than three fields,
                // unparsable addresses or mixed families. Fields past the third are ignored.
                if (line.Length == 0 || line[0] == '#')
                {
                    continue;
                }

                var parts = line.Split(',');
                if (parts.Length < 3
                    || !IPAddress.TryParse(parts[0].Trim(), out var start)
                    || !IPAddress.TryParse(parts[1].Trim(), out var end)
                    || start.AddressFamily != end.AddressFamily)
                {
                    continue;
                }

                // Upper-casing lets the result compare with Home; an empty field yields "", the
                // same as Unknown.
                var country = parts[2].Trim().ToUpperInvariant();
                (start.AddressFamily == AddressFamily.InterNetwork ? table._v4 : table._v6)
                    .Add((Number(start), Number(end), country));
            }

            table._v4.Sort((a, b) => a.Start.CompareTo(b.Start));
            table._v6.Sort((a, b) => a.Start.CompareTo(b.Start));
            return table;
        }

        /// <summary>The country of the range the address lies in (upper case), <see langword="null"/> when none.</summary>
        public string? Find(IPAddress address)
        {
            var ranges = address.AddressFamily == AddressFamily.InterNetwork ? _v4 : _v6;
            var value = Number(address);
            var low = 0;
            var high = ranges.Count - 1;
            var candidate = -1; // the last range that begins at or before the address
            while (low <= high)
            {
                var mid = (low + high) / 2;
                if (ranges[mid].Start <= value)
                {
                    candidate = mid;
                    low = mid + 1;
                }
                else
                {
                    high = mid - 1;
                }
            }

            // Example: with starts 10, 20 and 30 and the value 25, the candidate is the range
            // starting at 20, and it matches only if 25 ≤ its End.
            return candidate >= 0 && value <= ranges[candidate].End ? ranges[candidate].Country : null;
        }

        private static UInt128 Number(IPAddress address)
        {
            UInt128 value = 0;
            foreach (var b in address.GetAddressBytes())
            {
                value = (value << 8) | b;
            }

            return value;
        }
    }
}
