namespace CustomerPortal.Services.Updates;

/// <summary>The version list as it is read: the published versions, the newest .NET they are built on,
/// and the download page.</summary>
public sealed record UpdateList(List<UpdateRelease> Releases, string? Dotnet, string? DownloadUrl);
