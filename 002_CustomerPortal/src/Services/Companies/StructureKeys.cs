namespace CustomerPortal.Services.Companies;

/// <summary>
/// The keys of the boxes in a structure drawing: a company ("c:" and its id), a person ("p:"
/// and its id) or a dashed box of the draft ("d:" and the box's own key).
/// </summary>
public static class StructureKeys
{
    public static string Company(Guid id) => "c:" + id;

    public static string Person(Guid id) => "p:" + id;

    public static string Draft(string boxKey) => "d:" + boxKey;

    /// <summary>
    /// The kind letter, the id (empty for a dashed box) and the text after the kind. Null for a key
    /// that is none of the three.
    /// </summary>
    public static (char Kind, Guid id, string Text)? Parse(string? key)
    {
        if (key is not { Length: > 2 } || key[1] != ':') return null;
        if (key[0] == 'd') return ('d', Guid.Empty, key[2..]);
        if ((key[0] == 'c' || key[0] == 'p') && Guid.TryParse(key[2..], out var id))
            return (key[0], id, key[2..]);
        return null;
    }
}
