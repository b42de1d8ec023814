using CustomerPortal.Data;

namespace CustomerPortal.Services.Wwft;

/// <summary>
/// Suggests a risk level from the client's facts, and explains why. The compliance officer owns the result: the
/// suggestion is a starting point, never the decision.
/// </summary>
public static class WwftRisk
{
    // The structure reasons, public so other code can match on the same words.
    public const string ManyLayers = "Complex structure: more than two layers of companies above it. Review who owns and controls it";
    public const string StakInChain = "A STAK in the structure: the certificate holders count for the UBO. Review it";
    public const string TrustInChain = "A trust or fund in the structure: record its settlor, trustees and beneficiaries. Review it";
    public const string ForeignInChain = "A foreign company in the structure. Review who owns and controls it";

    /// <summary>
    /// Structure reasons, read from the stored chain. Walk it from the client upwards: more than two layers, a STAK in
    /// the chain, a trust or fund, a foreign company. Each says the structure deserves a closer look.
    /// </summary>
    public static List<string> StructureReasons(
        Guid customerId,
        IReadOnlyDictionary<Guid, UboCompany> chain,
        IReadOnlySet<Guid> stak,
        IReadOnlySet<Guid> foreign)
    {
        // The order of the checks below fixes the order of the reasons shown: layers, STAK, trust
        // or fund, foreign.
        var reasons = new List<string>();

        // Depth of each entity in the chain: the client is zero, its first company one, and so on.
        var depth = new Dictionary<Guid, int> { [customerId] = 0 };
        var queue = new Queue<Guid>([customerId]);

        // Breadth-first, so each entity keeps the depth of its shortest path; an entity reached
        // twice keeps its first depth and is walked once, which also stops cycles.
        while (queue.Count > 0)
        {
            var id = queue.Dequeue();
            // An id with no stored entity still counts for depth and the checks below, but its own
            // holders are not followed.
            if (!chain.TryGetValue(id, out var c))
            {
                continue;
            }

            // What counts as a company here: anything that holds or heads the entity, and the parent.
            var linked = (c.CompanyHolders ?? [])
                .Where(h => h.Role is CompanyRole.Shareholder or CompanyRole.Member or CompanyRole.ParentCompany
                    or CompanyRole.Founder or CompanyRole.Director or CompanyRole.Partner)
                .Select(h => h.CompanyId)
                .Concat(c.ParentId is { } p ? [p] : Array.Empty<Guid>())
                .Where(k => !depth.ContainsKey(k));

            foreach (var k in linked)
            {
                depth[k] = depth[id] + 1;
                queue.Enqueue(k);
            }
        }

        // The chain reasons look only at the entities above the client.
        var above = depth.Keys.Where(k => k != customerId).ToList();

        // Depth three or more trips this: client, company, company, company. The client alone
        // gives zero.
        if (depth.Values.DefaultIfEmpty(0).Max() > 2)
        {
            reasons.Add(ManyLayers);
        }

        if (above.Any(stak.Contains))
        {
            reasons.Add(StakInChain);
        }

        // Entities missing from the chain give null here and never match.
        if (above.Any(k => chain.GetValueOrDefault(k)?.LegalForm == LegalForm.TrustOrFund))
        {
            reasons.Add(TrustInChain);
        }

        if (above.Any(k => foreign.Contains(k) || chain.GetValueOrDefault(k)?.LegalForm == LegalForm.ForeignEntity))
        {
            reasons.Add(ForeignInChain);
        }

        return reasons;
    }

    /// <summary>
    /// Any high reason returns High with only the high reasons; the standard reasons are then not
    /// gathered at all. Low comes only when no reason of either kind applies.
    /// </summary>
    public static (WwftRiskLevel Level, List<string> Reasons) Suggest(RiskFacts f)
    {
        var high = new List<string>();
        if (f.AnyPep)
        {
            high.Add("A politically exposed person (PEP) is involved");
        }

        if (f.AnyOpenOrConfirmedSanctionsHit)
        {
            high.Add("Possible or confirmed match on the sanctions list");
        }

        if (f.HighRiskCountriesInvolved.Count > 0)
        {
            // Sorted so the same countries always give the same text, whatever order they arrive
            // in.
            high.Add("High-risk third country involved: " + string.Join(", ", f.HighRiskCountriesInvolved.Order()));
        }

        // Nominees under AMLR annex III. Under the Wwft they go to the standard reasons instead.
        if (f.Nominees && f.Regime == ComplianceRegime.Amlr)
        {
            high.Add("Nominee shareholders or directors (AMLR annex III)");
        }

        if (high.Count > 0)
        {
            return (WwftRiskLevel.High, high);
        }

        var standard = new List<string>();
        // An empty or missing country counts as Dutch here; the match on NL ignores case.
        if (!string.IsNullOrEmpty(f.CompanyCountry) && !string.Equals(f.CompanyCountry, "NL", StringComparison.OrdinalIgnoreCase))
        {
            standard.Add("Company established outside the Netherlands");
        }

        if (f.HasParent)
        {
            standard.Add("Part of a holding structure");
        }

        if (f.OnlyPseudoUbos)
        {
            standard.Add(f.Regime == ComplianceRegime.Amlr
                ? "No beneficial owner found: senior managing officials recorded"
                : "No UBO found: directors listed as pseudo-UBO");
        }

        // Under the Wwft nominees are a standard reason; under AMLR they were already counted as high.
        if (f.Nominees && f.Regime != ComplianceRegime.Amlr)
        {
            standard.Add("Nominee shareholders or directors");
        }

        // StructureReasons defaults to null in RiskFacts, so the guard is needed when the caller
        // leaves it out.
        standard.AddRange(f.StructureReasons ?? Array.Empty<string>());

        // Unknown and Other sit in this list too, so a form not yet recorded never yields Low.
        if (f.LegalForm is LegalForm.Unknown or LegalForm.Foundation or LegalForm.Association or LegalForm.HomeownersAssociation
            or LegalForm.ForeignEntity or LegalForm.TrustOrFund or LegalForm.StichtingAdministratiekantoor or LegalForm.EESV or LegalForm.Rederij
            or LegalForm.Other)
        {
            standard.Add("Legal form where ownership and control need extra attention");
        }

        return standard.Count > 0
            ? (WwftRiskLevel.Standard, standard)
            : (WwftRiskLevel.Low, ["Dutch client with a simple structure"]);
    }
}
