using System.Security.Cryptography;

namespace CustomerPortal.Services.Backup;

/// <summary>One backup from a place other than this server.</summary>
public sealed record RestorePoint(string Source, RemoteBackup Backup);
