namespace CustomerPortal.Services.Updates;

/// <summary>One published version of the portal on the version list.</summary>
public sealed record UpdateRelease(string Version, DateOnly? Date, bool Security, string? Notes);
