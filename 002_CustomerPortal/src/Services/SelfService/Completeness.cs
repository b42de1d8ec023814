using System.Collections.Generic;

namespace CustomerPortal.Services.SelfService;

/// <summary>
/// Шугаман хувь (0–100) == drill-in-тэй ижил хуваарь = done/total
/// (taskCompleteness). 100% болмогц ажил хийгдсэн бол Completed руу.
/// </summary>
public sealed record Completeness(int Percent, int Missing, int Pending, List<string> Hints, int Total = 1)
{
    /// <summary>
    /// Complete depends only on Missing; pending items and Percent are ignored, so zero missing
    /// counts as complete even with proposals pending.
    /// </summary>
    public bool Complete => Missing == 0;
}
