using System;

namespace CustomerPortal.Services.Integrations;

// The facts about one integration key that the page may read:
// when it last succeeded, when it last failed, and whether a failure
// looked like a refused key or something else. `None` when nothing
// is recorded.
public sealed record ActivityState(
    DateTimeOffset? LastSuccess,
    DateTimeOffset? LastFailure,
    bool KeyRefused)
{
    /// <summary>
    /// Shared empty state; reads start from it and fill in one field per row found.
    /// </summary>
    public static readonly ActivityState None = new(null, null, false);

    /// <summary>
    /// A failure counts as last only when strictly later than any success; equal times read as
    /// success.
    /// </summary>
    public bool LastFailed =>
        LastFailure is { } failure && (LastSuccess is not { } success || success < failure);
}
