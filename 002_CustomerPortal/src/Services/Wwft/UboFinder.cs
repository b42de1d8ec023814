using CustomerPortal.Data;
using CustomerPortal.Services.Companies;

namespace CustomerPortal.Services.Wwft;

/// <summary>
/// The UBOs of a company from its ownership structure. Persons with more than 25 %
/// interest (shares, certificates, or through a STAK), and per WWFT also persons with voting rights of
/// more than 25 %, or marked UBO / actual control on the company itself.
///
/// Percentages are multiplied along the chain (e.g. 50 % of a holding's shares at 40 % of the holding =
/// 20 % of the company). Cycles in the chain are stopped by a depth limit and, for the stichtingen above,
/// a visited set.
/// </summary>
public static class UboFinder
{
    public const string BeneficiaryReason = "Beneficiary of more than 25 % of the stichting's assets (directly or through the chain)";
    public const string OwnControlReason = "Actual control of the stichting (feitelijke zeggenschap)";
    public const string ControlAboveReason = "Control through a stichting above (feitelijke zeggenschap)";
    public const string DirectorPseudoReason = "Director (pseudo-UBO: no UBO could be found)";
    public const string VotingRightsReason = "Voting rights of more than 25 %";
    public const string VotingRightsAboveReason = "Voting rights of more than 25 % in a stichting above";
    public const string ShareUnknownReason = "Share unknown";
    public const string BoardAbovePseudoReason = "Board member of the stichting above (pseudo-UBO: no UBO could be found)";
    public const string TrustReason = "Settlor, trustee, protector or beneficiary of the trust or fund (Uitvoeringsbesluit Wwft 2018 art. 4)";
    public const string PartnerCompanyReason = "Interest of more than 25 % through a company that is partner or member";
    public const string CompanyDirectorPseudoReason = "Director of a company that is director (pseudo-UBO: no UBO could be found)";
    public const int MaxDepth = 25;

    public static bool NotApplicable(LegalForm form) => form == LegalForm.PrivateIndividual;

    /// <summary>
    /// Who counts as UBO of a legal person, per (pseudo-)UBO type:
    /// <para>
    /// <i>Ownership</i> — natural persons with more than 25 % interest through shares, certificates,
    /// partnerships or as beneficiary of a stichting, directly or through the chain.
    /// </para>
    /// <para>
    /// <i>Control</i> — persons with more than 25 % voting rights and any marked as actual UBO / actual
    /// control, here and in stichtingen above; the named persons of a trust or fund; and, only when no UBO
    /// at all was found, the directors as pseudo-UBO.
    /// </para>
    /// Where a person is found more than once, the highest percentage found is used.
    /// </summary>
    public static List<UboCandidate> Find(Guid companyId, IReadOnlyDictionary<Guid, UboCompany> companies, ComplianceRegime regime = ComplianceRegime.Wwft)
    {
        if (!companies.TryGetValue(companyId, out var company) || NotApplicable(company.LegalForm))
        {
            return [];
        }
        if (regime == ComplianceRegime.Amlr) return AmlrUbos.Find(company, companies);
        var found = new Dictionary<Guid, UboCandidate>();
        void Add(Guid id, string name, decimal? percent, string reason, UboBasis basis = UboBasis.Ownership)
        {
            if (found.TryGetValue(id, out var existing))
            {
                // A person found on several grounds keeps the first reason and basis; only the
                // percent is raised to the higher one, with null losing to any number.
                found[id] = existing with { Percent = Max(existing.Percent, percent) };
                return;
            }
            found[id] = new UboCandidate(id, name, percent, reason, false, basis);
        }

        var form = LegalForms.RuleForm(company.LegalForm);

        // Sole proprietorship: the owner is the UBO.
        if (form == LegalForm.SoleProprietorship)
        {
            foreach (var r in company.Roles.Where(r => r.Role == CompanyRole.Owner))
            {
                Add(r.PersonId, r.Name, 100, "Owner of the sole proprietorship");
            }
        }

        // Partnerships: partners share the profits; holding more than 25 % (or, for a partner whose
        // share is unknown, any share) makes them UBO.
        if (form is LegalForm.GeneralPartnership or LegalForm.LimitedPartnership or LegalForm.ProfessionalPartnership)
        {
            foreach (var r in company.Roles.Where(r => r.Role is CompanyRole.Partner or CompanyRole.LimitedPartner or CompanyRole.Member).ToList())
            {
                // && binds tighter than ||, so a LimitedPartner enters this branch even with a
                // known share and is added with a null percent. Members with no share fall through
                // and are not added here.
                if (r.SharePercent is null && r.Role is CompanyRole.Partner or CompanyRole.LimitedPartner)
                {
                    Add(r.PersonId, r.Name, null, "Partner (share not known)");
                }
                else if (r.SharePercent > Threshold)
                {
                    Add(r.PersonId, r.Name, r.SharePercent, "Partner with more than 25 %");
                }
            }
        }

        // Trust / fund: persons named by law are UBOs to identify (Uitvoeringsbesluit Wwft 2018 art. 4):
        // settlor (oprichter), trustee (bestuurder), protector, and beneficiaries.
        if (form == LegalForm.TrustOrFund)
        {
            foreach (var r in company.Roles.Where(r => r.Role is CompanyRole.Director or CompanyRole.Protector or CompanyRole.Founder or CompanyRole.Beneficiary))
            {
                // Only beneficiaries carry a share and count as ownership; settlor, trustee and
                // protector count as control with no percent.
                Add(r.PersonId, r.Name, r.Role == CompanyRole.Beneficiary ? r.SharePercent : null, TrustReason, r.Role == CompanyRole.Beneficiary ? UboBasis.Ownership : UboBasis.Control);
            }
        }

        // Ownership — the chain, following both dependent stichtingen and legal persons.
        foreach (var (id, (name, percent, kind)) in Interests(companyId, companies, 0, null))
        {
            // Strictly above 25, so exactly 25 % is not a UBO; the same rule holds for voting
            // rights and partners.
            if (percent > Threshold)
            {
                var reason = kind switch
                {
                    Kind.Certificates => "Certificate holder with more than 25 % (directly or through a STAK)",
                    Kind.Beneficiary => BeneficiaryReason,
                    Kind.Partnership => PartnerCompanyReason,
                    _ => "Shareholder with more than 25 % (directly or through a holding)",
                };
                Add(id, name, percent, reason);
            }
        }

        // Control: who may direct the instelling through voting rights, marked control, or one
        // stichting above.
        foreach (var r in company.Roles.Where(r => r.Role == CompanyRole.VotingRights && r.SharePercent is { } p && p > Threshold))
        {
            Add(r.PersonId, r.Name, r.SharePercent, VotingRightsReason, UboBasis.VotingRights);
        }

        // ActualControl counts on its own only for a stichting; on other forms it must also be
        // marked IsUbo.
        bool AllRight(UboRole r) => r.IsUbo || (r.Role == CompanyRole.ActualControl && IsStichting(company));
        foreach (var r in company.Roles.Where(AllRight))
        {
            // ActualControl gets no percent since control is not a stake; other marked roles keep
            // their share.
            Add(r.PersonId, r.Name, r.Role == CompanyRole.ActualControl ? null : r.SharePercent, r.Role == CompanyRole.ActualControl ? OwnControlReason : "Marked as UBO (control or voting rights)", r.Role == CompanyRole.VotingRights ? UboBasis.VotingRights : UboBasis.Control);
        }

        var above = FoundationsAbove(companyId, companies);
        // Voting rights above are not multiplied down the chain, so the percent is left null and
        // only the more-than-25 % test on the stichting above applies.
        foreach (var r in above.SelectMany(f => f.Roles).Where(r => r.Role == CompanyRole.VotingRights && r.SharePercent is { } p && p > Threshold))
        {
            Add(r.PersonId, r.Name, null, VotingRightsAboveReason, UboBasis.VotingRights);
        }

        foreach (var r in above.SelectMany(f => f.Roles).Where(r => r.IsUbo || r.Role == CompanyRole.ActualControl))
        {
            Add(r.PersonId, r.Name, null, ControlAboveReason, r.Role == CompanyRole.VotingRights ? UboBasis.VotingRights : UboBasis.Control);
        }

        // Pseudo-UBO 'control of the instelling via the board': only when no UBO could be found — the
        // directors of the stichting itself and of the stichtingen above.
        if (found.Count == 0)
        {
            foreach (var r in company.Roles.Where(r => r.Role == CompanyRole.Director).DistinctBy(r => r.PersonId))
            {
                // Direct directors are written first, so a person who also sits on a board above
                // keeps the own-board reason; the later loops use TryAdd and never overwrite.
                found[r.PersonId] = new UboCandidate(r.PersonId, r.Name, null, DirectorPseudoReason, true, UboBasis.Pseudo);
            }
            foreach (var r in above.SelectMany(f => f.Roles).Where(r => r.Role == CompanyRole.Director).DistinctBy(r => r.PersonId))
            {
                found.TryAdd(r.PersonId, new UboCandidate(r.PersonId, r.Name, null, BoardAbovePseudoReason, true, UboBasis.Pseudo));
            }
            // Also the directors of a company that is itself director of the stichting.
            foreach (var r in CompanyDirectors(company, companies).SelectMany(d => d.Roles).Where(r => r.Role == CompanyRole.Director).DistinctBy(r => r.PersonId))
            {
                found.TryAdd(r.PersonId, new UboCandidate(r.PersonId, r.Name, null, CompanyDirectorPseudoReason, true, UboBasis.Pseudo));
            }
        }

        // Null percents sort as 0, after every known percent, then by name ignoring case.
        return found.Values
            .OrderByDescending(c => c.Percent ?? 0)
            .ThenBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Holders on the company and the stichtingen above whose share is unknown and who were not
    /// confirmed as UBO; these need confirmation. Stichting beneficiary entries the same way, and
    /// voting rights of an unknown amount as well.
    /// </summary>
    public static List<UboCandidate> ShareUnknown(Guid companyId, IReadOnlyDictionary<Guid, UboCompany> companies, IReadOnlyCollection<UboCandidate> found)
    {
        if (!companies.TryGetValue(companyId, out var company) || NotApplicable(company.LegalForm))
        {
            return [];
        }
        // Pseudo-UBOs and unknown-share entries do not count as confirmed, so their holdings can
        // still be listed here.
        var confirmed = found.Where(u => !u.IsPseudo && !u.ShareUnknown).Select(u => u.PersonId).ToHashSet();
        return new UboCompany[] { company }.Concat(FoundationsAbove(companyId, companies))
            .SelectMany(c => c.Roles.Where(r => r.SharePercent is null && !r.IsUbo && !confirmed.Contains(r.PersonId)
                && (r.Role is CompanyRole.Member or CompanyRole.Shareholder or CompanyRole.CertificateHolder or CompanyRole.VotingRights
                    || (r.Role == CompanyRole.Beneficiary && IsStichting(c)))))
            .DistinctBy(r => r.PersonId)
            .Select(r => new UboCandidate(r.PersonId, r.Name, null, ShareUnknownReason, false,
                r.Role == CompanyRole.VotingRights ? UboBasis.VotingRights : UboBasis.Ownership, true))
            .OrderBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Chain findings that are not clearly certain: a person holding more than 50 % of the shares of a
    /// company whose certificates are held in the chain.
    /// </summary>
    public static List<UboSignal> Signals(Guid companyId, IReadOnlyDictionary<Guid, UboCompany> companies, ComplianceRegime regime = ComplianceRegime.Wwft)
    {
        if (!companies.TryGetValue(companyId, out var company) || NotApplicable(company.LegalForm))
        {
            return [];
        }
        var signals = new List<UboSignal>();
        // The interest map is discarded; the walk runs only to fill signals. Uplift is off under
        // Amlr, which changes which paths are reached as Shares.
        Interests(companyId, companies, 0, signals, controlUplift: regime == ComplianceRegime.Wwft);
        if (regime == ComplianceRegime.Amlr) signals.AddRange(AmlrUbos.Signals(company, companies));
        return signals
            .DistinctBy(s => (s.PersonId, s.ViaCompany))
            .OrderBy(s => s.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }
    /// <summary>
    /// An Unknown or plain Foundation form counts as a STAK when certificate holders are recorded
    /// or its name matches.
    /// </summary>
    public static bool IsStak(UboCompany c) => c.LegalForm == LegalForm.StichtingAdministratiekantoor
        || ((c.LegalForm is LegalForm.Unknown or LegalForm.Foundation)
            && (c.Roles.Any(r => r.Role == CompanyRole.CertificateHolder)
                || c.CompanyHolders?.Any(h => h.Role == CompanyRole.CertificateHolder) == true
                || CompanyStructure.IsStakName(c.Name)));

    public static List<UboCompany> CompanyDirectors(UboCompany company, IReadOnlyDictionary<Guid, UboCompany> companies) =>
        (company.CompanyHolders ?? []).Where(h => h.Role == CompanyRole.Director)
            .Select(h => companies.GetValueOrDefault(h.CompanyId))
            .OfType<UboCompany>()
            .ToList();

    /// <summary>
    /// The parent comes first, then companies holding shares; other company-holder roles are not
    /// followed upward.
    /// </summary>
    public static IEnumerable<Guid> Owners(UboCompany company) => (company.ParentId is { } p ? new[] { p } : []).Concat((company.CompanyHolders ?? []).Where(h => h.Role == CompanyRole.Shareholder).Select(h => h.CompanyId));

    public static bool IsStichting(UboCompany c) => c.LegalForm is LegalForm.Foundation or LegalForm.StichtingAdministratiekantoor || IsStak(c);

    public static List<UboCompany> FoundationsAbove(Guid companyId, IReadOnlyDictionary<Guid, UboCompany> companies)
    {
        var stichtingen = new List<UboCompany>();
        // The start company is marked visited so a chain looping back to it stops there.
        var visited = new HashSet<Guid> { companyId };
        var queue = new Queue<Guid>(companies.TryGetValue(companyId, out var start) ? Owners(start) : []);
        while (queue.TryDequeue(out var id))
        {
            // Visited check runs at dequeue, so an id queued twice is processed once; ids not in
            // the map are skipped but do not end the search.
            if (!visited.Add(id) || !companies.TryGetValue(id, out var company))
            {
                continue;
            }
            // Non-stichting companies are not returned but are still walked through, so
            // stichtingen above a holding are found.
            if (IsStichting(company))
            {
                stichtingen.Add(company);
            }
            foreach (var owner in Owners(company))
            {
                queue.Enqueue(owner);
            }
        }
        return stichtingen;
    }

    public const decimal Threshold = 25;
    public const decimal Control = 50;

    internal enum Kind { Shares, Certificates, Beneficiary, Partnership }

    internal static Dictionary<Guid, (string Name, decimal Percent, Kind Kind)> Interests(Guid companyId, IReadOnlyDictionary<Guid, UboCompany> companies, int depth = 0, List<UboSignal>? signals = null, bool controlUplift = true)
    {
        var result = new Dictionary<Guid, (string Name, decimal Percent, Kind Kind)>();

        // Depth stops cycles in the ownership chain, which has no visited set: a loop of companies
        // recurses until depth passes MaxDepth and then yields nothing. Shares around a cycle can
        // therefore be counted more than once before the cap of 100.
        if (depth > MaxDepth || !companies.TryGetValue(companyId, out var company))
        {
            return result;
        }

        var isStichting = IsStichting(company);

        // The instelling's own stake holders.
        foreach (var r in company.Roles.Where(r => r.SharePercent is > 0))
        {
            Kind? kind = r.Role switch
            {
                CompanyRole.Shareholder => Kind.Shares,
                CompanyRole.CertificateHolder => Kind.Certificates,
                CompanyRole.Beneficiary when isStichting => Kind.Beneficiary,
                _ => null,
            };
            if (kind is { } k)
            {
                Add(r.PersonId, r.Name, r.SharePercent!.Value, k);
            }
        }

        // The parent that holds the instelling.
        if (company.ParentId is { } parentId && company.ParentSharePercent is { } parentShare && parentShare > 0)
        {
            foreach (var (id, (name, percent, kind)) in Interests(parentId, companies, depth + 1, signals, controlUplift))
            {
                // A holder of more than 50 % of the parent's shares controls the parent and gets its
                // full share.
                Add(name: name, id: id, percent: controlUplift && percent > Control && kind == Kind.Shares ? parentShare : Math.Round(percent * parentShare / 100, 2), kind: kind);
            }
        }

        // The shareholders and certificate holders of each legal-person holder (STAK, BV, association),
        // weighted by the instelling's percentage in that holder.
        foreach (var holder in company.CompanyHolders ?? [])
        {
            // Company holders without a positive percent are skipped; their owners contribute
            // nothing.
            if (holder.Percent is not { } weight || weight <= 0)
            {
                continue;
            }

            switch (holder.Role)
            {
                case CompanyRole.CertificateHolder:
                    foreach (var (id, (name, percent, kind)) in Interests(holder.CompanyId, companies, depth + 1, signals, controlUplift))
                    {
                        Add(id, name, Math.Round(percent * weight / 100, 2), Kind.Certificates);
                        // The signal uses the holder's own percent in the STAK's chain, before
                        // weighting, so 60 % of the shares of the certificate-issuing company is
                        // flagged even if the weighted stake is small.
                        if (percent > Control && kind == Kind.Shares && companies.TryGetValue(holder.CompanyId, out var stakHolder))
                        {
                            signals?.Add(new UboSignal(id, name, stakHolder.Name, null));
                        }
                    }
                    break;
                case CompanyRole.Shareholder:
                    foreach (var (id, (name, percent, kind)) in Interests(holder.CompanyId, companies, depth + 1, signals, controlUplift))
                    {
                        // Same control uplift as for the parent: more than 50 % of a shareholding
                        // company passes on the full weight; otherwise 30 % of a holder at 40 %
                        // weight gives 12.00.
                        Add(id, name, controlUplift && percent > Control && kind == Kind.Shares ? weight : Math.Round(percent * weight / 100, 2), kind);
                    }
                    break;
                case CompanyRole.Owner:
                case CompanyRole.Partner:
                case CompanyRole.Member:
                case CompanyRole.LimitedPartner:
                    foreach (var (id, (name, percent, _)) in Interests(holder.CompanyId, companies, depth + 1, signals, controlUplift))
                    {
                        Add(id, name, Math.Round(percent * weight / 100, 2), Kind.Partnership);
                    }
                    break;
                case CompanyRole.Beneficiary when isStichting:
                    foreach (var (id, (name, percent, _)) in Interests(holder.CompanyId, companies, depth + 1, signals, controlUplift))
                    {
                        Add(id, name, Math.Round(percent * weight / 100, 2), Kind.Beneficiary);
                    }
                    break;
            }
        }

        void Add(Guid id, string name, decimal percent, Kind kind)
        {
            // Stakes reached by several paths are summed and capped at 100, so 20 + 15 through two
            // holdings gives 35 and can cross the threshold together. A Shares entry takes on the
            // kind of a later path; any other kind is kept.
            result[id] = result.TryGetValue(id, out var existing)
                ? (name, Math.Min(100, existing.Percent + percent), existing.Kind == Kind.Shares ? kind : existing.Kind)
                : (name, Math.Min(100, percent), kind);
        }

        return result;
    }

    static decimal? Max(decimal? a, decimal? b) => a is null ? b : b is null ? a : Math.Max(a.Value, b.Value);
}
