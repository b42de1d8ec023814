using System.Diagnostics;

using Microsoft.Extensions.Logging;

namespace CustomerPortal.Services.VirusScan;

/// <summary>
/// Scans with Microsoft Defender's own tool (MpCmdRun.exe), which is present on
/// every Windows installation. No separate scanner to install.
/// <para>
/// Exit code 0 means clean and exit code 2 means a threat was found; the threat
/// name is read from the text the tool prints.
/// </para>
/// </summary>
public sealed class DefenderFileScanner(ILogger<DefenderFileScanner> logger) : IFileScanner
{
  public ScannerInfo Describe()
  {
    if (!OperatingSystem.IsWindows())
    {
      return new ScannerInfo(false, null, FileScanner.NotWindows);
    }

    var location = Locate();

    return location is null
      ? new ScannerInfo(false, null, FileScanner.NotFound)
      : new ScannerInfo(true, location, null);
  }

  /// <summary>
  /// Finds MpCmdRun.exe. Defender keeps its program files under a changing version
  /// directory, and it can be updated while the service is running, so the newest
  /// version is taken from the platform folder and the fixed location is only a
  /// fallback.
  /// </summary>
  public static string? Locate()
  {
    try
    {
      var platform = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "Microsoft", "Windows Defender", "Platform");

      if (Directory.Exists(platform))
      {
        // Folder names are parsed up to the first dash, so "4.18.1-0" orders as 4.18.1; names that
        // do not parse are skipped.
        var newest = Directory.EnumerateDirectories(platform)
          .Select(d => (dir: d, version: Version.TryParse(Path.GetFileName(d).Split('-')[0], out var v) ? v : null))
          .Where(d => d.version is not null && File.Exists(Path.Combine(d.dir, "MpCmdRun.exe")))
          .OrderByDescending(d => d.version)
          .Select(d => Path.Combine(d.dir, "MpCmdRun.exe"))
          .FirstOrDefault();

        if (newest is not null)
        {
          return newest;
        }
      }

      var legacy = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
        "Windows Defender", "MpCmdRun.exe");

      return File.Exists(legacy) ? legacy : null;
    }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
    {
      return null;
    }
  }

  public async Task<FileScanResult> ScanAsync(string path, TimeSpan timeout, CancellationToken ct)
  {
    var scanner = Describe();
    if (!scanner.Available)
    {
      return FileScanResult.Missing(scanner.Problem!);
    }

    // A path that has vanished by now is reported as infected rather than as a missing file.
    if (!File.Exists(path) && !Directory.Exists(path))
    {
      // Real-time protection can remove a file before the scan sees it.
      return new FileScanResult(ScanVerdict.Infected, Threat: "removed by real-time protection");
    }

    var info = new ProcessStartInfo(scanner.Location!)
    {
      UseShellExecute = false,
      CreateNoWindow = true,
      RedirectStandardOutput = true,
      RedirectStandardError = true,
    };

    // ArgumentList passes each argument separately, so a path with spaces needs no quoting.
    foreach (var argument in new[] { "-Scan", "-ScanType", "3", "-File", Path.GetFullPath(path), "-DisableRemediation" })
    {
      info.ArgumentList.Add(argument);
    }

    using var process = new Process { StartInfo = info };

    try
    {
      process.Start();
    }
    catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
    {
      logger.LogWarning("Microsoft Defender could not be started: {Message}", ex.Message);
      return FileScanResult.Missing(FileScanner.NotFound);
    }

    // Both streams are drained from the start so a full pipe buffer cannot stall the tool before
    // it exits.
    var output = process.StandardOutput.ReadToEndAsync(CancellationToken.None);
    _ = process.StandardError.ReadToEndAsync(CancellationToken.None);

    using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
    limit.CancelAfter(timeout);

    try
    {
      // The linked source ends the wait either on the caller's cancellation or when the timeout
      // elapses.
      await process.WaitForExitAsync(limit.Token);
    }
    catch (OperationCanceledException)
    {
      // Kill throws InvalidOperationException if the process has already exited; that race is
      // ignored.
      try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }

      // A caller's cancellation is rethrown; only the timeout becomes a not-scanned result.
      ct.ThrowIfCancellationRequested();
      logger.LogWarning("Microsoft Defender did not finish scanning within {Seconds} s.", (int)timeout.TotalSeconds);

      return FileScanResult.Missing(FileScanner.TimedOut);
    }

    // The output is awaited only after exit, once the stream has closed.
    var text = await output;
    var code = process.ExitCode;

    return code switch
    {
      0 => FileScanResult.Clean,
      2 => new FileScanResult(ScanVerdict.Infected, ThreatName(text)),
      _ => LogFailure(code, text),
    };
  }

  private FileScanResult LogFailure(int code, string output)
  {
    logger.LogWarning(
      "Microsoft Defender did not scan (exit code {Code}): {Output}",
      code, output.Length > 500 ? output[..500] : output);

    // Any other exit code becomes a not-scanned problem such as "exit_1", formatted
    // culture-independently.
    return FileScanResult.Missing("exit_" + code.ToString(System.Globalization.CultureInfo.InvariantCulture));
  }

  /// <summary>
  /// The threat name from the output, when there is one: the text after the colon
  /// on the first line that starts with "Threat " and holds a colon.
  /// </summary>
  public static string? ThreatName(string output)
  {
    // Splitting on '\n' leaves any '\r' at the line end, which Trim removes.
    foreach (var line in output.Split('\n'))
    {
      var trimmed = line.Trim();

      if (trimmed.StartsWith("Threat ", StringComparison.OrdinalIgnoreCase))
      {
        var colon = trimmed.IndexOf(':');

        if (colon > 0)
        {
          var name = trimmed[(colon + 1)..].Trim();

          // A "Threat" line with nothing after its colon ends the search with no name rather than
          // trying later lines.
          if (name.Length == 0)
          {
            return null;
          }

          // Names are capped at 200 characters, so a 250-character name keeps its first 200.
          return name.Length <= 200 ? name : name[..200];
        }
      }
    }

    return null;
  }
}
