using CustomerPortal.Data;

using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.VirusScan;

/// <summary>
/// What is known about a file that is scanned.
/// </summary>
/// <param name="Source">What produced the file.</param>
/// <param name="FileName">The file name, for the message and the log.</param>
/// <param name="CustomerId">The customer whose work it is, if there is one.</param>
/// <param name="UserId">Whoever uploaded it, if there is one.</param>
/// <param name="UserName">Their name, for the log.</param>
public sealed record ScanSubject(
  string Source,
  string FileName,
  Guid? CustomerId = null,
  Guid? UserId = null,
  string? UserName = null);

/// <summary>
/// The decision about one file.
/// </summary>
public sealed record ScanCheck(bool Allowed, string? Code = null, string? Message = null)
{
  /// <summary>The file may be used.</summary>
  public static readonly ScanCheck Ok = new(true);

  /// <summary>Scanning it found a virus.</summary>
  public bool Infected => Code == "virus_found";
}

/// <summary>
/// What a batch of scans turned up: the infected files, and the check that
/// refused them all.
/// </summary>
public sealed record BatchScan(IReadOnlySet<string> Infected, ScanCheck RefusedAll);
