namespace CustomerPortal.Services.Persons;

/// <summary>One field as it would change, carried for review.</summary>
public sealed record ExtractField(string Key, string Label, string? Current, string? Proposed,
                                   bool Same, bool Ticked, string? Note = null);

/// <summary>A titled group of proposed fields, with notes.</summary>
public sealed record ExtractGroup(string Key, string Title,
                                   System.Collections.Generic.List<ExtractField> Fields,
                                   System.Collections.Generic.List<string> Notes)
{
    /// <summary>
    /// A group counts as ticked when at least one of its fields is; an empty group never is.
    /// </summary>
    public bool Ticked => Fields.Any(f => f.Ticked);
}
