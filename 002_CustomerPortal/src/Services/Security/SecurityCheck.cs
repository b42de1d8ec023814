/*
 * Security levels, check groups, and the contract every security check implements: it takes a
 * context and returns a list of results.
 */
namespace CustomerPortal.Services.Security;

public enum SecurityLevel { Ok, Warning, Critical, Unknown }

public enum SecurityGroup { Server, Accounts, Backups, Connections, Software }

public interface ISecurityCheck
{
    Task<IReadOnlyList<SecurityCheckResult>> RunAsync(SecurityCheckContext context, CancellationToken ct);
}
