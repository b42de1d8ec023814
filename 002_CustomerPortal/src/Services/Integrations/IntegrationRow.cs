/*
 * Holds one integration's display values as an immutable record, with five values required by the
 * constructor and the rest init-only, set by object initializers or `with`.
 */
using CustomerPortal.Services.Security;

namespace CustomerPortal.Services.Integrations;

public sealed record IntegrationRow(
    string Key,
    string Name,
    string Purpose,
    IntegrationState State,
    SecurityText Advice)
{
    public string[] NameArgs { get; init; } = Array.Empty<string>();
    public bool Optional { get; init; }
    public DateTimeOffset? LastSuccess { get; init; }
    /// <summary>
    /// This and OwnerPage start true, so a row must set them false explicitly.
    /// </summary>
    public bool ShowsLastSuccess { get; init; } = true;
    public DateTimeOffset? ExpiresAt { get; init; }
    public SecurityText ExpiresWhat { get; init; }
    public string? Page { get; init; }
    public string? Fragment { get; init; }
    public bool OwnerPage { get; init; } = true;
    public string? TestButton { get; init; }
    public SecurityText Note { get; init; }
}
