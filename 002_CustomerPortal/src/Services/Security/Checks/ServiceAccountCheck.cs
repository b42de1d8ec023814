/*
 * Rates the account the portal's Windows service logs on as: Ok for the portal's own service
 * account, Critical for LocalSystem, Warning for any other account. Unknown off Windows or when
 * the portal was not started as a service. Non-Ok results carry commands that switch the service
 * back and give that account modify rights on the data folder.
 */
namespace CustomerPortal.Services.Security.Checks;

/// <summary>
/// The account the service runs as. LocalSystem sits above the administrators: a flaw in the
/// portal then reaches all of Windows on this PC. Setup puts the portal on its own account,
/// unless someone hands LocalSystem to it later.
/// </summary>
public sealed class ServiceAccountCheck : ISecurityCheck
{
    /// <summary>Key of this check.</summary>
    public const string Key = "service-account";

    private const string Title = "Account the portal runs as";

    public Task<IReadOnlyList<SecurityCheckResult>> RunAsync(SecurityCheckContext context,
        CancellationToken ct) => Task.FromResult<IReadOnlyList<SecurityCheckResult>>([Evaluate(context)]);

    /// <summary>Evaluates the measurement.</summary>
    public static SecurityCheckResult Evaluate(SecurityCheckContext context)
    {
        var host = context.Host;
        if (!host.IsWindows)
        {
            return CheckHelpers.NotWindows(Key, SecurityGroup.Server, Title);
        }

        // Without a service there is no logon account to judge, so this stops before the account
        // is read.
        if (!host.RunsAsService)
        {
            return new SecurityCheckResult(Key, SecurityGroup.Server, Title, SecurityLevel.Unknown,
                (SecurityText)"Can't be determined: the portal does not run as a Windows service here (started by hand).");
        }

        // A null account becomes "?", which matches neither test below and so ends as Warning.
        var account = host.Account ?? "?";
        // Exact match, ignoring case.
        if (account.Equals("NT SERVICE\\CustomerPortal", StringComparison.OrdinalIgnoreCase))
        {
            return new SecurityCheckResult(Key, SecurityGroup.Server, Title, SecurityLevel.Ok,
                new SecurityText("The portal runs under its own restricted account {0}.", account))
            {
                CheckedAt = context.Now,
                Source = "service",
            };
        }

        // Any name ending in "\SYSTEM" (such as "NT AUTHORITY\SYSTEM"), or the literal
        // "LocalSystem", counts. "NT AUTHORITY\NetworkService" or a user account lands on Warning.
        var isLocalSystem = account.EndsWith("\\SYSTEM", StringComparison.OrdinalIgnoreCase)
                            || account.Equals("LocalSystem", StringComparison.OrdinalIgnoreCase);
        // The commands run in order: sc.exe sets the logon account ("obj= " with a space after the
        // sign is sc.exe syntax). Next, icacls lets that account modify the data folder. Last, the
        // restart makes the new account take effect.
        return new SecurityCheckResult(Key, SecurityGroup.Server, Title,
            isLocalSystem ? SecurityLevel.Critical : SecurityLevel.Warning,
            isLocalSystem
                ? new SecurityText("The portal runs as {0} (LocalSystem), which may do everything on this PC. A flaw in the portal would then reach all of Windows.", account)
                : new SecurityText("The portal runs as {0} instead of its own account {1}.", account, "NT SERVICE\\CustomerPortal"))
        {
            Steps =
            [
                "Run Setup of the portal again (it keeps all data); it puts the service back on its own account. Or run the commands below in PowerShell as administrator.",
            ],
            Command =
                $"sc.exe config CustomerPortal obj= \"NT SERVICE\\CustomerPortal\"\nicacls \"{host.DataDirectory}\" /grant:r \"NT SERVICE\\CustomerPortal:(OI)(CI)M\"\nRestart-Service CustomerPortal",
            CheckedAt = context.Now,
            Source = "service",
        };
    }
}
