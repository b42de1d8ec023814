/*
 * Records describing items to classify and the classification result, whose Best gives the first
 * ranked candidate only when it clears fixed thresholds.
 */
namespace CustomerPortal.Services.Recognition;

public record ClassifierItem(Guid Id, string Title, string Section, string Key, int? Year, string? PeriodKey);
public record ClassifierCandidate(Guid Id, string Title, int Score, int Confidence);
public record Classification(int? Year, string? Period, IReadOnlyList<ClassifierCandidate> Ranked)
{
    /// <summary>
    /// Null when Ranked is empty or its first entry has Score below 4 or Confidence below 35; Score
    /// 5 with Confidence 30 gives null.
    /// </summary>
    public ClassifierCandidate? Best => Ranked.Count > 0 && Ranked[0].Score >= 4 && Ranked[0].Confidence >= 35 ? Ranked[0] : null;
}
