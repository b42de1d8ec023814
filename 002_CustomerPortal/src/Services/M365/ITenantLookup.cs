namespace CustomerPortal.Services.M365;

/// <summary>
/// A null result means no tenant, not a failure.
/// </summary>
public interface ITenantLookup
{
    /// <summary><c>null</c> when the domain has no such tenant — which is an answer, not an error.</summary>
    Task<string?> FindTenantIdAsync(string domain, CancellationToken ct);
}
