using CustomerPortal.Data;
using static CustomerPortal.Services.Companies.RuleHolder;

namespace CustomerPortal.Services.Companies;

/// <summary>How one structure window is sorted out, ready to be placed.
/// Who the view is about goes in the middle of the first row, with the
/// natural persons around it, alphabetical. Companies form a second row,
/// alphabetical, with drafts last.</summary>
public static class PersonViewRows
{
    public static List<List<StructureNode>> Of(StructureGraph view)
    {
        var names = StringComparer.CurrentCultureIgnoreCase;

        var anchor = view.Find(view.Anchor);

        var persons = view.Nodes
            .Where(n => n.IsPerson && n.Key != view.Anchor)
            .OrderBy(n => n.Name, names)
            .ToList();

        // the anchor in the middle of the persons
        var half = persons.Count / 2;
        // With an odd count the extra person goes after the anchor: three persons give one,
        // anchor, two. Find may return null, and then null is placed in the row.
        var personRow = persons.Take(half).Append(anchor!).Concat(persons.Skip(half))
            .ToList();

        var companies = view.Nodes
            .Where(n => !n.IsPerson)
            .OrderBy(n => n.IsDraft ? 1 : 0)
            .ThenBy(n => n.Name, names)
            .ToList();

        // No companies gives a single row, so callers must not assume two rows.
        return companies.Count == 0
            ? [personRow]
            : [personRow, companies];
    }
}
