using DnsClient;
using DnsClient.Protocol;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Services.DnsCheck;

/// <summary>
/// The DNS records one mail authorization should consist of.
/// </summary>
public record DnsRecordSuggestion(string Type, string Name, string Host, string Value);

/// <summary>
/// A host that has no such records is not an error - that is a valid answer - but a resolver that
/// did not answer at all is. The two have to be told apart, or an empty result reads as a finding.
/// </summary>
public class DnsLookupException : Exception
{
    public DnsLookupException(string message) : base(message) { }
}

/// <summary>
/// DNS lookups that ask public resolvers rather than the portal's own machine. If the public
/// resolvers do not answer at all - a network that blocks outbound DNS - the machine's own are
/// used instead, and <see cref="Servers"/> says which one was asked.
/// </summary>
public class PublicDnsLookup : IDnsLookup
{
    public PublicDnsLookup(IStringLocalizer<SharedResource> L, IConfiguration configuration)
    {
        _L = L;
        // DnsCheck:PublicServers ("host:port" each) replaces the public resolvers, e.g. with one on this machine.
        var servers = configuration.GetSection("DnsCheck:PublicServers").Get<string[]>() is { Length: > 0 } configured
            ? configured.Select(System.Net.IPEndPoint.Parse).ToArray()
            : new[] { NameServer.Cloudflare, NameServer.GooglePublicDns };
        // A resolver that does not answer at all within 3 seconds and one retry surfaces as
        // DnsResponseException, which triggers the fallback. An error code in an actual answer is
        // returned as a response and checked in Answers.
        _public = new LookupClient(new LookupClientOptions(servers)
        {
            UseCache = false,
            Timeout = TimeSpan.FromSeconds(3),
            Retries = 1,
            ContinueOnDnsError = false,
        });
        _local = new LookupClient(new LookupClientOptions
        {
            UseCache = false,
            Timeout = TimeSpan.FromSeconds(3),
            Retries = 1,
        });
    }

    private readonly LookupClient _public;
    private readonly LookupClient _local;
    private readonly IStringLocalizer<SharedResource> _L;
    /// <summary>
    /// Once set, this flag is never cleared, so this instance keeps using the machine's resolvers
    /// from then on. Lookups running at the same time may each still try the public resolvers
    /// before they see the flag.
    /// </summary>
    private volatile bool _usedLocal;

    /// <inheritdoc />
    public string Servers => _usedLocal
        ? _L["this PC's own DNS servers (public DNS could not be reached)"]
        : _L["public DNS (Cloudflare 1.1.1.1 and Google 8.8.8.8), as mail servers on the internet see it"];

    /// <inheritdoc />
    public async Task<IReadOnlyList<string>> TxtAsync(string name, CancellationToken ct) =>
        (await QueryAsync(name, QueryType.TXT, ct)).OfType<TxtRecord>().Select(t => string.Concat(t.Text)).ToList();

    /// <inheritdoc />
    public async Task<IReadOnlyList<string>> CnameAsync(string name, CancellationToken ct) =>
        (await QueryAsync(name, QueryType.CNAME, ct)).OfType<CNameRecord>().Select(c => c.CanonicalName.Value.TrimEnd('.')).ToList();

    /// <inheritdoc />
    public async Task<IReadOnlyList<string>> MxAsync(string name, CancellationToken ct) =>
        (await QueryAsync(name, QueryType.MX, ct)).OfType<MxRecord>().OrderBy(m => m.Preference).Select(m => m.Exchange.Value.TrimEnd('.')).ToList();

    /// <inheritdoc />
    public async Task<IReadOnlyList<string>> AddressesAsync(string name, bool ipv6, CancellationToken ct) =>
        ipv6
            ? (await QueryAsync(name, QueryType.AAAA, ct)).OfType<AaaaRecord>().Select(a => a.Address.ToString()).ToList()
            : (await QueryAsync(name, QueryType.A, ct)).OfType<ARecord>().Select(a => a.Address.ToString()).ToList();

    /// <summary>
    /// The public resolvers first; only when they do not answer at all - a network that blocks
    /// outbound DNS - the machine's own are asked. A definite answer, including a clean "no such
    /// name", is never replaced by a lookup elsewhere.
    /// </summary>
    private async Task<IReadOnlyList<DnsResourceRecord>> QueryAsync(string name, QueryType type, CancellationToken ct)
    {
        if (!_usedLocal)
        {
            // Only a failure to get an answer moves the lookup to the local resolvers. A cancelled
            // token is not caught here, so it propagates instead of falling back.
            try { return Answers(await _public.QueryAsync(name, type, QueryClass.IN, ct)); }
            catch (DnsResponseException) { _usedLocal = true; }
        }

        try { return Answers(await _local.QueryAsync(name, type, QueryClass.IN, ct)); }
        catch (DnsResponseException e) { throw new DnsLookupException(_L["No DNS server answered for {0}: {1}", name, e.Message]); }
    }

    private IReadOnlyList<DnsResourceRecord> Answers(IDnsQueryResponse response)
    {
        // NXDOMAIN counts as a valid, empty answer, so a name that does not exist yields an empty
        // list. Any other error code throws, so it never reads as "no records".
        if (response.HasError && response.Header.ResponseCode != DnsHeaderResponseCode.NotExistentDomain)
            throw new DnsLookupException(_L["The DNS server answered with an error: {0}", response.ErrorMessage ?? ""]);
        return response.Answers;
    }
}
