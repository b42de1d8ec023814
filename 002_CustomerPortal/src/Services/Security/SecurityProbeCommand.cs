/*
 * Runs as a separate command-line mode that collects the Windows facts and writes them to the path
 * given after --out. The exit code is 2 for a usage error, 1 when not on Windows or when
 * collection fails, and 0 on success.
 */
namespace CustomerPortal.Services.Security;

/// <summary>
/// Command-line mode that collects the Windows facts and writes them as JSON to the given file.
/// </summary>
public static class SecurityProbeCommand
{
    public static bool IsCommand(string[] args) => args.Length >= 1 && args[0] == "security-probe";

    public static async Task<int> RunAsync(
        string[] args,
        TextWriter output,
        TextWriter error,
        IWindowsFactsCollector? collector = null,
        CancellationToken ct = default)
    {
        var index = Array.IndexOf(args, "--out");
        // Gives the usage error when --out is missing, is the last argument, or is followed by a
        // blank value.
        if (index < 0 || index + 1 >= args.Length || string.IsNullOrWhiteSpace(args[index + 1]))
        {
            error.WriteLine("Use: CustomerPortal.exe security-probe --out <data folder>\\security-probe.json");
            return 2;
        }

        var path = Path.GetFullPath(args[index + 1]);
        collector ??= new PowerShellFactsCollector(TimeProvider.System);
        if (!collector.IsWindows)
        {
            error.WriteLine("The security probe only reads Windows.");
            return 1;
        }

        var facts = await collector.CollectAsync("probe", ct);
        if (facts is null)
        {
            // Adds the collector's LastProblem text only when the collector is a
            // PowerShellFactsCollector and that text is set.
            error.WriteLine("The Windows facts could not be read" + (collector is PowerShellFactsCollector { LastProblem: { } problem } ? ": " + problem : "."));
            return 1;
        }

        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Writing to a .tmp file and then moving it over the target means readers see either the
        // old file or the complete new one, never a partly written file.
        var temporary = path + ".tmp";
        await File.WriteAllTextAsync(temporary, facts.ToJson(), ct);
        File.Move(temporary, path, overwrite: true);

        output.WriteLine("Security facts written to " + path + ".");
        return 0;
    }
}
