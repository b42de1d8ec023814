namespace CustomerPortal.Services.LawWatch;

/// <summary>The last run of the law-change fetch, for the status page.</summary>
public sealed record LawWatchJobState(
    bool Running,
    DateTimeOffset? StartedUtc,
    DateTimeOffset? FinishedUtc,
    bool? LastOk,
    int? LastNewItems,
    string? LastMessage);
