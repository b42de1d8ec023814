namespace CustomerPortal.Services.Woz;

/// One resolve attempt: the objects found, the problem if any, and whether the answer
/// came from the cache.
public sealed record WozResult(
    List<WozObject> Objects, WozProblem Problem = WozProblem.None,
    string? Detail = null, bool FromCache = false)
{
    /// <summary>
    /// Ok depends only on Problem, so an empty Objects list with no problem still counts as Ok.
    /// </summary>
    public bool Ok => Problem == WozProblem.None;
}
