/*
 * Gathers Windows security facts (Defender state, antivirus products, firewall profiles, the
 * portal's firewall rule, last update) into records, by running an embedded PowerShell script in a
 * child process. The collector takes the last stdout line that starts with '{', gives it to
 * WindowsFacts.Parse, and stamps the result with the collection time and the caller's source. On
 * failure it returns null and stores a short reason in LastProblem.
 */
using System.Diagnostics;
using System.Runtime.Versioning;

namespace CustomerPortal.Services.Security;

/// <summary>Microsoft Defender's own view of the machine.</summary>
public sealed record DefenderFacts(
    bool ServiceEnabled, bool AntivirusEnabled, bool RealTimeProtectionEnabled,
    DateTimeOffset? SignaturesUpdated, string? RunningMode)
{
    /// <summary>
    /// A null RunningMode gives false, because null == true is false.
    /// </summary>
    public bool Passive =>
        RunningMode?.Contains("Passive", StringComparison.OrdinalIgnoreCase) == true;
}

/// <summary>One product the Windows security centre knows about.</summary>
public sealed record AntivirusFacts(string Name, int State)
{
    /// <summary>
    /// Shift binds tighter than &amp;, so this reads the second byte of State: 0x061100 gives 0x11
    /// (on), while 0x060100 gives 0x01 (off).
    /// </summary>
    public bool IsOn => (State >> 8 & 0xFF) is 0x10 or 0x11;

    public bool IsDefender => Name.Contains("Defender", StringComparison.OrdinalIgnoreCase);
}

public sealed record FirewallFacts(bool Domain, bool Private, bool Public);

/// <summary>The firewall rule for this portal.</summary>
public sealed record PortalRuleFacts(
    bool Exists, bool Enabled, List<string> Remote);

public sealed record LastUpdateFacts(DateTimeOffset? InstalledOn, string? Id);

/// <summary>
/// Reads WindowsFacts by running an embedded PowerShell script and
/// parsing the last JSON line it prints.
/// </summary>
public sealed class PowerShellFactsCollector(TimeProvider clock) : IWindowsFactsCollector
{
    /// <summary>
    /// One budget covers the reads and the wait together, not each step.
    /// </summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(90);

    public bool IsWindows => OperatingSystem.IsWindows();
    public string? LastProblem { get; private set; }

    /// <summary>
    /// Re-reads the resource on every call and throws if it is absent.
    /// </summary>
    public static string Script()
    {
        using var stream = typeof(PowerShellFactsCollector).Assembly
            .GetManifestResourceStream("CustomerPortal.SecurityFacts.ps1")
            ?? throw new InvalidOperationException("SecurityFacts.ps1 is not embedded.");

        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    public async Task<WindowsFacts?> CollectAsync(string source, CancellationToken ct)
    {
        // Returns early without changing LastProblem.
        if (!IsWindows)
        {
            return null;
        }

        // Prefers the full System folder path and falls back to a PATH lookup of the bare name.
        var shell = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.System),
            "WindowsPowerShell", "v1.0", "powershell.exe");

        var start = new ProcessStartInfo(File.Exists(shell) ? shell : "powershell.exe")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardOutputEncoding = System.Text.Encoding.UTF8,
        };

        // -EncodedCommand takes Unicode, base64'd, which sidesteps quoting.
        foreach (var argument in new[]
        {
            "-NoProfile", "-NonInteractive", "-ExecutionPolicy",
            "Bypass", "-EncodedCommand",
            Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(
                "[Console]::OutputEncoding = [Text.Encoding]::UTF8\n" + Script())),
        })
        {
            start.ArgumentList.Add(argument);
        }

        // The linked source lets either the caller's token or the timeout stop the reads and the
        // wait.
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);

        limit.CancelAfter(Timeout);

        try
        {
            using var process = Process.Start(start)
                ?? throw new InvalidOperationException("PowerShell could not be started.");

            // Both streams are read before waiting, so a full pipe buffer cannot stall the child.
            var output = process.StandardOutput.ReadToEndAsync(limit.Token);

            var error = process.StandardError.ReadToEndAsync(limit.Token);

            try
            {
                await process.WaitForExitAsync(limit.Token);
            }
            catch (OperationCanceledException)
            {
                // Kills the whole tree so no child outlives a cancel or timeout, then rethrows to
                // the filter below.
                process.Kill(entireProcessTree: true);
                throw;
            }

            // Earlier output is ignored; if no line starts with '{', line is null.
            var line = (await output).Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .LastOrDefault(l => l.StartsWith('{'));

            var facts = WindowsFacts.Parse(line);

            // A failed parse records stderr, or a fixed message if stderr is blank; a success
            // clears any earlier problem.
            LastProblem = facts is null
                ? Shorten((await error).Trim()) is { Length: > 0 } problem
                    ? problem : "PowerShell gave no answer."
                : null;

            return facts is null ? null : facts with
            {
                CollectedAt = clock.GetUtcNow(),
                Source = source,
            };
        }
        catch (Exception exception) when (
            exception is System.ComponentModel.Win32Exception
            or InvalidOperationException or IOException
            or OperationCanceledException && !ct.IsCancellationRequested)
        {
            // The filter turns a timeout into a recorded problem, while cancellation by the
            // caller's own token propagates.
            LastProblem = Shorten(exception.Message);
            return null;
        }
    }

    /// <summary>
    /// Text of 450 characters becomes its first 300 plus an ellipsis.
    /// </summary>
    private static string Shorten(string text) =>
        text.Length <= 300 ? text : text[..300] + "…";
}
