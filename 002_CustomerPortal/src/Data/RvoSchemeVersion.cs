namespace CustomerPortal.Data;

/// <summary>A scheme as it was seen at one fetch: "new" or "changed", with what it held then.</summary>
public class RvoSchemeVersion
{
    public Guid Id { get; set; }
    public Guid SchemeId { get; set; }
    public string Kind { get; set; } = "";
    public string Title { get; set; } = "";
    public DateTimeOffset? ChangedAtRvo { get; set; }
    public string ContentHash { get; set; } = "";
    public DateTimeOffset SeenAt { get; set; }
}
