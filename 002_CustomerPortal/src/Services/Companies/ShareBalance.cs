using CustomerPortal.Data;

namespace CustomerPortal.Services.Companies;

/// <summary>
/// One family of ownership lines into a company in the ownership chart: lines of the same
/// family balance against 100 % together.
/// </summary>
public sealed record ShareGroup(string Family, List<StructureEdge> Lines)
{
    /// <summary>What is known of the total, in per cent. Lines without a percentage do not count.</summary>
    public decimal Known => Lines.Where(e => e.Percent is not null).Sum(e => e.Percent!.Value);

    /// <summary>Every line's percentage is known.</summary>
    public bool Complete => Lines.All(e => e.Percent is not null);
}

/// <summary>
/// The stakes of a company's owners in the ownership chart: shareholders, certificate holders
/// and partners. Per company, every family of owners has to add up to 100 %; for partnerships
/// the owners count as partners.
/// </summary>
public static class ShareBalance
{
    /// <summary>Tolerance when checking against 100 %: rounding is not an error.</summary>
    public const decimal Margin = 0.1m;

    /// <summary>
    /// These strings are the keys used to group lines and to compare against Partners; they are not
    /// display text.
    /// </summary>
    public const string Shares = "shares";
    public const string Certificates = "certificates";
    public const string Partners = "partners";

    /// <summary>The family of a role: shares, certificates or partners; null if the role has none.</summary>
    public static string? Family(CompanyRole role, LegalForm form) => role switch
    {
        CompanyRole.Shareholder => Shares,
        CompanyRole.CertificateHolder => Certificates,
        CompanyRole.Partner or CompanyRole.LimitedPartner => Partners,
        CompanyRole.Owner when LegalStructureRules.IsPartnership(form) => Partners,
        _ => null,
    } ;

    /// <summary>Can a staff member set the percentage of this chart line: by the legal rules, or as a partner in the chart.</summary>
    public static bool Editable(CompanyRole role, LegalForm form)
        => LegalStructureRules.HasPercent(role, form)
        || (StructureRoles.HasPercent(role) && Family(role, form) == Partners);

    /// <summary>
    /// The families of editable lines into this company, with at least <paramref name="min"/>
    /// lines each.
    /// </summary>
    public static List<ShareGroup> Groups(StructureGraph graph, StructureNode node,
        IEnumerable<StructureEdge> into, int min = 2)
        => into.Where(e => e.To == node.Key && Editable(e.Role, node.Form) && Family(e.Role, node.Form) != null)
            .GroupBy(e => Family(e.Role, node.Form)!)
            .Select(g => new ShareGroup(g.Key, g.ToList()))
            .Where(g => g.Lines.Count >= min)
            .ToList();

    /// <summary>
    /// Fill the values that were not typed with an even share of what is left of 100 %
    /// (zero if nothing is left). The shares are rounded down to hundredths and the last
    /// missing value takes the remainder.
    /// </summary>
    public static decimal?[] Balance(IReadOnlyList<decimal?> values, IReadOnlyList<bool> typed)
    {
        var result = values.ToArray();
        var missing = Enumerable.Range(0, values.Count).Where(i => !typed[i]).ToList();
        if (missing.Count == 0) return result;

        // Typed values that are blank count as 0 toward what is already taken.
        var taken = Enumerable.Range(0, values.Count).Where(i => typed[i]).Sum(i => values[i].GetValueOrDefault());
        // When typed values exceed 100 the rest is 0, so missing values are filled with 0, not
        // negative numbers.
        var left = Math.Max(0m, 100m - taken);
        // Example: 100 left over 3 missing gives 33.33, 33.33 and 33.34; the last value absorbs
        // the rounding.
        var share = Math.Floor(left * 100m / missing.Count) / 100m;
        for (var n = 0; n < missing.Count; n++)
            result[missing[n]] = n == missing.Count - 1 ? left - share * (missing.Count - 1) : share;

        return result;
    }

    /// <summary>
    /// What the lines of a family shall become if it is split: keep the known percentages and
    /// fill in the missing ones with an even share of the rest. Null when every line already
    /// has a percentage.
    /// </summary>
    public static decimal?[]? Proposal(ShareGroup group)
    {
        if (group.Complete) return null;
        var values = group.Lines.Select(e => e.Percent).ToList();
        // A line counts as typed exactly when it has a percentage, so only the empty ones get
        // filled.
        return Balance(values, values.Select(v => v is not null).ToList());
    }

    /// <summary>
    /// The families that do not add up to 100 % (within <see cref="Margin"/>), per company that
    /// is not a person or a draft, ignoring draft lines. A family counts when all its
    /// percentages are known, or, for partners, when any of them is known.
    /// </summary>
    public static List<(StructureNode Company, ShareGroup Family, decimal Known)> NotHundred(StructureGraph graph)
    {
        var wrong = new List<(StructureNode, ShareGroup, decimal)>();
        foreach (var node in graph.Nodes.Where(n => !n.IsPerson && !n.IsDraft))
        {
            var into = graph.Edges.Where(e => e.To == node.Key && e.Source != EdgeSource.Draft).ToList();
            // A minimum of 1 checks a single owner as well, which Groups otherwise skips by
            // default.
            foreach (var family in Groups(graph, node, into, 1))
            {
                var known = family.Known;
                // A partner family with some values known is checked against its partial sum, so a
                // partly filled partner list under 100 % is reported; other families wait until
                // complete.
                if (((family.Complete || (family.Family == Partners && family.Lines.Any(e => e.Percent is not null)))
                     && Math.Abs(known - 100m) > Margin))
                    wrong.Add((node, family, known));
            }
        }
        return wrong;
    }
}
