namespace CustomerPortal.Services.Recognition;

/// <summary>
/// An account holder's name as the source document writes it, with the kind the document itself says.
/// </summary>
public sealed record HolderName(string Name, HolderKind Kind);

/// <summary>
/// Names keeps the document's order, which Display and Persons both follow.
/// </summary>
public sealed record AccountHolderRead(IReadOnlyList<HolderName> Names, string Line, string How)
{
    /// <summary>Every holder, separated by a slash.</summary>
    public string Display => string.Join(" / ", Names.Select(n => n.Name));

    /// <summary>The natural persons among them.</summary>
    public IReadOnlyList<HolderName> Persons => Names.Where(n => n.Kind == HolderKind.Person).ToList();
}
