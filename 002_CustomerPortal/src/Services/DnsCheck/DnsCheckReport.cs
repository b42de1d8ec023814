namespace CustomerPortal.Services.DnsCheck;

#if DNSCHECK_REPORT_REPEATS // repeats of DnsCheckStatus (DnsCheckStatus.cs) and DnsRecordSuggestion (DnsLookup.cs), the copies the check and its page use
/// <summary>The state of one check.</summary>
public enum DnsCheckStatus
{
    /// <summary>
    /// Ok is the first member and so the default value of the enum, which is what an unset status
    /// reads as.
    /// </summary>
    Ok,
    /// <summary>Not wrong, but worth knowing.</summary>
    Warning,
    /// <summary>Something to fix.</summary>
    Problem,
    /// <summary>Could not check right now, for example lookup timeouts.</summary>
    Unknown,
}

#endif

/// <summary>One check on a domain, with what we found.</summary>
/// <param name="Title">What was checked, for example "SPF" or "CAA".</param>
/// <param name="Status">How it went.</param>
/// <param name="Summary">Short verdict in plain language.</param>
/// <param name="Found">What the DNS actually had, to show verbatim.</param>
/// <param name="Fix">Plain-language hint, when there is something to do.</param>
/// <param name="Record">The exact record to add, when we know it.</param>
/// <param name="DocsUrl">Manufacturer page with the exact record they should use.</param>
public record DnsCheckResult(
    string Title,
    DnsCheckStatus Status,
    string Summary,
    IReadOnlyList<string> Found,
    string? Fix = null,
    DnsRecordSuggestion? Record = null,
    string? DocsUrl = null);

#if DNSCHECK_REPORT_REPEATS
/// <summary>
/// A DNS record that would add the missing enforcement, for example put
/// SPF on a subdomain via its parent (subdomain spoofing protection).
/// </summary>
/// <param name="Host">DNS name to create.</param>
/// <param name="Value">Record value.</param>
/// <param name="Explanation">What to tell the customer's IT or DNS provider.</param>
public record DnsRecordSuggestion(string Host, string Value, string Explanation);
#endif

/// <summary>The whole domain check, in the order shown on screen.</summary>
public record DnsCheckReport(
    string SenderDomain,
    string PortalHost,
    string Servers,
    DateTimeOffset CheckedAt,
    IReadOnlyList<DnsCheckResult> Results)
{
    /// <summary>
    /// Counts only results with status Problem; Warning and Unknown are not included here. The
    /// count is re-run over Results on every read, so an empty list gives zero.
    /// </summary>
    public int Problems => Results.Count(r => r.Status == DnsCheckStatus.Problem);
    /// <summary>
    /// Unknown results fall in neither count, so a report whose lookups all timed out shows zero
    /// problems and zero warnings.
    /// </summary>
    public int Warnings => Results.Count(r => r.Status == DnsCheckStatus.Warning);
}
