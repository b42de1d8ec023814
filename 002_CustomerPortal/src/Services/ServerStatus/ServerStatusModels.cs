using System;
using Microsoft.AspNetCore.Authorization;

namespace CustomerPortal.Services.ServerStatus;

/// <summary>A staff account as the dashboard shows it: enough to see who can log in, who hasn't enrolled, and who's locked out. No password hash — there is no reason to carry one onto a screen.</summary>
public sealed record StaffAccount(string Name, string Email, bool IsOwner, bool IsPrimaryOwner, bool TwoFactor, bool Active, bool LockedOut, DateTimeOffset? LastSignInAt);

/// <summary>A local backup folder as the dashboard shows it: where it is, when it was written, and how big it is.</summary>
public sealed record LocalBackup(string Folder, DateTimeOffset WrittenAt, long Bytes);

/// <summary>The dashboard's reading of the off-site shipper's state file: what was last shipped off the box, and whether the last run said it couldn't.</summary>
public sealed record OffsiteBackupState(string Destination, DateTimeOffset? LastSuccessUtc, string? LastSuccessFile, DateTimeOffset? LastFailureUtc, string? LastError);
