namespace CustomerPortal.Services.DnsCheck;

/// <summary>
/// The one thing between the mail setup and the network — behind a seam both ways, so the
/// tests answer from a fixed set of records rather than from whatever the DNS says today.
/// </summary>
public interface IDnsLookup
{
    /// <summary>
    /// The servers answering.
    /// </summary>
    string Servers { get; }

    /// <summary>
    /// Each call returns a list. An empty list is a possible answer, and callers must handle it.
    /// </summary>
    Task<IReadOnlyList<string>> TxtAsync(string name, CancellationToken ct);
    Task<IReadOnlyList<string>> CnameAsync(string name, CancellationToken ct);
    Task<IReadOnlyList<string>> MxAsync(string name, CancellationToken ct);
    /// <summary>
    /// ipv6 chooses between AAAA and A records.
    /// </summary>
    Task<IReadOnlyList<string>> AddressesAsync(string name, bool ipv6, CancellationToken ct);
}
