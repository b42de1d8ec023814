namespace CustomerPortal.Services.Security;

public interface IAdvisorScopeStatus
{
    /// <summary>Email addresses of advisors who can see every client.</summary>
    Task<IReadOnlyList<string>> AdvisorsSeeingAllClientsAsync(CancellationToken ct = default);
}
