/*
 * One fetched item from a watched source, identified by its Hash, with title, link, summary and
 * the law it concerns.
 */
namespace CustomerPortal.Data;

public class LawWatchItem
{
    public Guid Id { get; set; }
    public LawWatchSource Source { get; set; }
    public string Hash { get; set; } = "";
    public string Title { get; set; } = "";
    public string? Url { get; set; }
    public string? Summary { get; set; }
    /// <summary>
    /// PublishedAt is a moment with an offset, while EffectiveDate is a plain calendar date; either
    /// may be unknown.
    /// </summary>
    public DateTimeOffset? PublishedAt { get; set; }
    public DateOnly? EffectiveDate { get; set; }
    public string? LawId { get; set; }
    public string? LawTitle { get; set; }
    public string? Feed { get; set; }
    public string? Topics { get; set; }
    public DateTimeOffset FetchedAt { get; set; }
}
