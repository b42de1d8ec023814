namespace CustomerPortal.Services.Backup;

/// <summary>The customer's record of a move that has started but not finished on the other machine - kept in the settings ledger until the backup is
/// restored there.</summary>
public sealed record MoveInProgress(DateTimeOffset StartedUtc, Guid? ByUserId, string ByName);

/// <summary>The most recent restore (a backup or a move): what can differ between the machines afterwards.</summary>
public sealed record MoveRestored(DateTimeOffset RestoredUtc, string FileName, string FromMachine, DateTimeOffset? PackageMadeUtc);

/// <summary>The sidecar file a restore writes on the restored machine - the program finds it on the first start afterwards.</summary>
public sealed record RestoreMarker(
    DateTimeOffset RestoredUtc,
    string FileName,
    int Format,
    bool KeysPortable,
    string Purpose,
    string MachineName,
    DateTimeOffset CreatedUtc);
