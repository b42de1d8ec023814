namespace CustomerPortal.Services.Backup;

/// <summary>Where the restore helper is (status.json). Step is a text key.</summary>
public sealed record RestoreProgress(Guid JobId, string Step, DateTimeOffset AtUtc);
