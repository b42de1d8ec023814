namespace CustomerPortal.Services.Updates;

/// <summary>What the last version list says for this portal: how urgent, the newest version, the newer
/// versions with their notes, and whether .NET is behind.</summary>
public sealed record UpdateAdvice(
    UpdateLevel Level,
    string LatestVersion,
    List<UpdateRelease> Newer,
    bool DotnetBehind,
    string? LatestDotnet,
    string? DownloadUrl);
