/*
 * Rates who can open the data folder on Windows, from the folder's access-list facts on the
 * context's host, and returns that one result: Unknown when the list could not be read, Ok when
 * inheritance is off and no other accounts are listed, otherwise Warning with icacls commands to
 * close the folder. RunAsync only wraps the synchronous, static Evaluate in a finished task as a
 * one-item list, so Evaluate can also be called on its own.
 */
namespace CustomerPortal.Services.Security.Checks;

/// <summary>
/// Who else may open the folder the data, the keys and the logs lie in. Rights on a folder are
/// inherited: here that is usually ProgramData itself and everything above it.
/// </summary>
public sealed class DataFolderCheck : ISecurityCheck
{
    /// <summary>Key of this check.</summary>
    public const string Key = "data-folder";

    private const string Title = "Rights on the data folder";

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

        var folder = host.DataFolder;
        if (folder is null || folder.Problem is not null)
        {
            return new SecurityCheckResult(Key, SecurityGroup.Server, Title, SecurityLevel.Unknown,
                new SecurityText("Can't be determined: the access list of {0} could not be read.", host.DataDirectory));
        }

        // Both conditions must hold. Inheritance off but extra accounts present still warns, and
        // no extra accounts but inheritance on also warns, since the parent's rights keep flowing
        // in.
        if (folder.InheritanceOff && folder.Others.Count == 0)
        {
            return new SecurityCheckResult(Key, SecurityGroup.Server, Title, SecurityLevel.Ok,
                       new SecurityText("Only SYSTEM, Administrators and the portal's service may open {0}.",
                           host.DataDirectory))
                   {
                       CheckedAt = context.Now,
                       Source = "service",
                   };
        }

        var folderPath = host.DataDirectory;
        // The order matters: /inheritance:r first drops the inherited entries, then each extra
        // account is removed, then the grant sets the final rights. With Others = ["Users"] that
        // gives three lines joined by "\n".
        var commands = new List<string> { $"icacls \"{folderPath}\" /inheritance:r" };
        commands.AddRange(folder.Others.Select(o => $"icacls \"{folderPath}\" /remove:g \"{o}\""));
        // The well-known SIDs for LocalSystem and Administrators do not depend on the Windows
        // language. (OI)(CI) passes the rights on to files and subfolders; F is full control, M is
        // modify. /grant:r replaces rather than adds.
        commands.Add(
            $"icacls \"{folderPath}\" /grant:r \"*S-1-5-18:(OI)(CI)F\" \"*S-1-5-32-544:(OI)(CI)F\" \"NT SERVICE\\CustomerPortal:(OI)(CI)M\"");

        // With extra accounts, their comma-joined names are shown. Otherwise the only reason left
        // for the warning is inherited rights.
        return new SecurityCheckResult(Key, SecurityGroup.Server, Title, SecurityLevel.Warning,
            folder.Others.Count > 0
                ? new SecurityText("Besides SYSTEM, Administrators and the portal, also {0} can open {1}, with the database and its keys.",
                    string.Join(", ", folder.Others), folderPath)
                : new SecurityText("{0} takes over rights from the folder above it, so more accounts may get in later.",
                    folderPath))
        {
            Steps =
            [
                "Close the folder with the commands below (PowerShell as administrator). The portal keeps working; other accounts on this PC no longer get in.",
            ],
            Command = string.Join("\n", commands),
            CheckedAt = context.Now,
            Source = "service",
        };
    }
}
