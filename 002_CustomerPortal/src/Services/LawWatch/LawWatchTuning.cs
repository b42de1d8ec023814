using System;

namespace CustomerPortal.Services.LawWatch;

/// <summary>
/// The knobs of the polling machinery, in one place so that a test can turn
/// the wait times right down.
/// </summary>
public sealed class LawWatchTuning
{
    /// <summary>
    /// Each entry is the wait before one more attempt, so two entries allow three attempts in all;
    /// an empty array means no retry.
    /// </summary>
    public TimeSpan[] RetryDelays { get; init; } = new[]
    {
        TimeSpan.FromSeconds(5),
        TimeSpan.FromSeconds(30)
    };
}
