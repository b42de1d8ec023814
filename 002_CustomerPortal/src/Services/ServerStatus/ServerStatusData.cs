namespace CustomerPortal.Services.ServerStatus;

using CustomerPortal.Services.Licensing;

/// <summary>
/// Reine Daten für die Serverstatus-Seite — ohne DI- oder DB-Bezug.
/// </summary>

/// <summary>Zählerstände für die Serverstatus-Seite.</summary>
public sealed record PortalCounts(
    int BusinessClients, int PrivateClients, int StructureOnly, int InactiveClients,
    int Persons, int Families, int Uploads, int FilesRead, int RecognitionWaiting,
    int LearnedRules, int TrainingFiles, int MailsSent, int MailsWaiting, int MailsFailed,
    int OpenInvitations);

/// <summary>Lizenzübersicht — Schlüssel maskiert.</summary>
public sealed record LicenseSummary(
    LicenseStatus Status, string Holder, string MaskedKey, int ActiveClients,
    int? MaxClients, DateOnly? Expires, IReadOnlyList<string> Modules, string? Problem);

/// <summary>Freier Speicherplatz eines Laufwerks, mit Prozentangabe.</summary>
public sealed record DiskSpace(string Drive, long FreeBytes, long TotalBytes)
{
    /// <summary>
    /// Returns 0 when TotalBytes is zero or negative, so the division never produces NaN or
    /// infinity. Otherwise the result is a share of 100, e.g. 25 GB free of 100 GB gives 25.0.
    /// Double arithmetic keeps fractions and avoids long overflow in the multiplication.
    /// </summary>
    public double FreePercent => TotalBytes <= 0 ? 0 : 100.0 * FreeBytes / TotalBytes;
}

/// <summary>Benannter Ablaufzeitpunkt.</summary>
public sealed record Expiry(string Name, DateTimeOffset At);
