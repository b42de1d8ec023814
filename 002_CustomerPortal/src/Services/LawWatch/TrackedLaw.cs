namespace CustomerPortal.Services.LawWatch;

/// <summary>A law being watched for changes.</summary>
public sealed record TrackedLaw(string Id, string Title);
