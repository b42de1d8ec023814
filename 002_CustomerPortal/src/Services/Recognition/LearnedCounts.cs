using System.ComponentModel.DataAnnotations;

namespace CustomerPortal.Services.Recognition;

/// <summary>
/// How much the recognition has learned.
/// </summary>
public sealed record LearnedCounts(int Layouts, int Kinds, int IdLayouts, int Rules, int IdCorrections)
{
    /// <summary>
    /// The sum of everything learned.
    /// </summary>
    public int Total => Layouts + Kinds + IdLayouts + Rules + IdCorrections;
}
