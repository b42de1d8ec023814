using System.Diagnostics;

namespace CustomerPortal.Services.ServerStatus;

/// <summary>
/// The live implementation: runs an action by starting the portal's own program with the console command
/// of the same name.
/// </summary>
public sealed class ProcessStatusActions : IStatusActions
{
    public bool IsElevated => Environment.IsPrivilegedProcess;

    /// <summary>
    /// Returns the command's exit code and its standard output followed by standard error, trimmed.
    /// </summary>
    public async Task<(int Code, string Output)> ResetTwoFactorAsync(string email, CancellationToken ct)
    {
        var startInfo = new ProcessStartInfo(StatusConsole.ProgramPath())
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        // When the program is the dotnet host, the assembly path goes first so the host knows what
        // to run.
        if (StatusConsole.RunsThroughDotnet())
            startInfo.ArgumentList.Add(typeof(StatusConsole).Assembly.Location);
        startInfo.ArgumentList.Add("reset-two-factor");
        // ArgumentList, not Arguments: the e-mail is typed by a signed-in admin and is never stitched
        // into a command line by hand.
        startInfo.ArgumentList.Add(email);

        using var process = Process.Start(startInfo)
            ?? throw new InvalidOperationException("The command could not be started.");
        // Both streams are read while the process runs; waiting for exit first could hang once a
        // full pipe blocks the child.
        var output = process.StandardOutput.ReadToEndAsync(ct);
        var error = process.StandardError.ReadToEndAsync(ct);
        // Cancelling stops the wait but does not kill the child process.
        await process.WaitForExitAsync(ct);
        return (process.ExitCode, (await output + await error).Trim());
    }
}
