namespace CustomerPortal.Services.Manual;

/// <summary>
/// A searchable piece of a chapter, identified by its anchor Id within that chapter.
/// </summary>
public sealed record ManualSection(ManualChapter Chapter, string Id, string Title, string Text);

public sealed record ManualHeading(int Level, string Id, string Text);

/// <summary>
/// One chapter of the handbook: its Markdown text together with its headings
/// and anchors.
/// </summary>
public sealed class ManualChapter
{
    public required string Slug { get; init; }
    public required string Title { get; init; }
    public required int Order { get; init; }
    public string? Summary { get; init; }
    public string? Audience { get; init; }
    public required string Markdown { get; init; }
    /// <summary>
    /// Headings and Anchors are filled in after construction from inside the assembly; they start
    /// empty.
    /// </summary>
    public IReadOnlyList<ManualHeading> Headings { get; internal set; } = [];
    public IReadOnlySet<string> Anchors { get; internal set; } = new HashSet<string>();
}
