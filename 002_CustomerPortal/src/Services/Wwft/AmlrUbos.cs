using CustomerPortal.Data;
using CustomerPortal.Services.Companies;

namespace CustomerPortal.Services.Wwft;

/// <summary>
/// Who has to be identified as ultimate beneficial owner of a company under
/// the AMLR rules: an interest, voting rights or control of 25 per cent or more.
/// </summary>
public static class AmlrUbos
{
    public const string ShareholderReason =
        "Ownership interest of 25 % or more (directly, or multiplied through holdings and added up; AMLR art. 52)";
    public const string CertificateReason =
        "Certificate holder with 25 % or more (directly or through a STAK; AMLR art. 52)";
    public const string PartnerReason = "Partner with 25 % or more (AMLR art. 52)";
    public const string VotingReason = "Voting rights of 25 % or more (AMLR art. 52)";
    public const string MarkedReason = "Marked as beneficial owner (control via other means; AMLR art. 53)";
    public const string ControlsShareholderReason =
        "Controls a holding that owns 25 % or more of this company (AMLR art. 53 and 54)";
    public const string OwnsControllerReason =
        "Ownership interest of 25 % or more in a company that controls this one (AMLR art. 54) — assess";
    public const string FounderReason = "Founder of the stichting (AMLR art. 57)";
    public const string BoardReason = "Board member of the stichting (AMLR art. 57)";
    public const string SupervisoryReason = "Member of the supervisory board of the stichting (AMLR art. 57)";
    public const string BeneficiaryReason = "Beneficiary of the stichting (AMLR art. 57)";
    public const string ControlReason = "Controls the stichting (AMLR art. 57)";
    public const string FoundationAboveReason =
        "Beneficial owner of a stichting that holds 25 % or more of this company or controls it (AMLR art. 55 and 57)";
    public const string SeniorManagingReason =
        "Senior managing official: no beneficial owner could be found (AMLR art. 22 and 63)";
    public const string SmallCertificateSignal =
        "Holds less than 25 % of the certificates of {0}: possibly a beneficiary under AMLR art. 57 — assess";


    // the relations the companies register keeps, under the AMLR rules
    public static List<UboCandidate> Find(UboCompany company,
        IReadOnlyDictionary<Guid, UboCompany> companies)
    {
        var found = new Dictionary<Guid, UboCandidate>();
        var regime = ComplianceRegime.Amlr;
        void Take(Guid id, string name, decimal? percent, string reason, UboBasis basis = UboBasis.Ownership)
        {
            // A person met twice keeps the first reason and basis; only the percent rises to the
            // larger of the two, so the order of the passes below decides which reason is shown.
            if (found.TryGetValue(id, out var existing))
            {
                found[id] = existing with
                {
                    Percent = Max(existing.Percent, percent)
                };
                return;
            }

            found[id] = new UboCandidate(id, name, percent, reason, false, basis);
        }

        switch (LegalForms.RuleForm(company.LegalForm))
        {
            case LegalForm.SoleProprietorship:
                // the natural person: the registered owner takes the 100 per cent
                foreach (var owner in company.Roles.Where(r => r.Role == CompanyRole.Owner))
                    Take(owner.PersonId, owner.Name, 100m, "Owner of the sole proprietorship");

                break;

            case LegalForm.GeneralPartnership or LegalForm.LimitedPartnership or LegalForm.ProfessionalPartnership:
                // the partners; the limited partner holds its share as well
                foreach (var partner in company.Roles.Where(r =>
                             r.Role is CompanyRole.Partner or CompanyRole.LimitedPartner))
                {
                    // A limited partner without a share is left out: the threshold check below
                    // fails on null.
                    if (!partner.SharePercent.HasValue &&
                        partner.Role is CompanyRole.Partner)
                    {
                        // a partner or general partner kept without a share
                        // stays on the list, the human answers for the person
                        Take(partner.PersonId, partner.Name, null, "Partner (share not known)");
                        continue;
                    }

                    if (ComplianceRegimes.MeetsThreshold(partner.SharePercent, regime))
                        Take(partner.PersonId, partner.Name, partner.SharePercent, PartnerReason);
                }

                break;
        }

        // the legal person above, resolved through the shareholder holdings:
        // a 60 % holding of a company that is 60 % in this one owns 36 %
        var interests = UboFinder.Interests(company.Id, companies);
        foreach (var (id, (name, percent, kind)) in interests)
        {
            // Beneficiary interests are left to the stichting rows further down, which carry their
            // own reason.
            if (kind is UboFinder.Kind.Beneficiary) continue;
            // A null percent never meets the threshold here, so holdings of unknown size add
            // nobody.
            if (!ComplianceRegimes.MeetsThreshold(percent, regime)) continue;
            Take(id, name, percent, kind == UboFinder.Kind.Certificates ? CertificateReason : ShareholderReason);
        }

        // voting rights of 25 per cent, kept in their own basis
        foreach (var r in company.Roles.Where(r =>
                     r.Role == CompanyRole.VotingRights && ComplianceRegimes.MeetsThreshold(r.SharePercent, regime)))
            Take(r.PersonId, r.Name, r.SharePercent, VotingReason, UboBasis.VotingRights);

        // control without an interest: the register marked this person as a
        // beneficial owner
        foreach (var r in company.Roles.Where(r =>
                     r.IsUbo && r.Role is not (CompanyRole.Director or CompanyRole.SupervisoryDirector
                         or CompanyRole.Beneficiary or CompanyRole.ActualControl or CompanyRole.Founder)))
            Take(r.PersonId, r.Name, null, MarkedReason,
                r.Role == CompanyRole.VotingRights ? UboBasis.VotingRights : UboBasis.Control);

        // control through the shareholder that holds 25 per cent or more
        if (company.ParentId is { } parentId && companies.TryGetValue(parentId, out var parent) &&
            !UboFinder.IsStichting(parent) &&
            ComplianceRegimes.MeetsThreshold(company.ParentSharePercent, regime))
            foreach (var (id, name) in Controllers(parent, companies, 0))
                Take(id, name, interests.TryGetValue(id, out var i) ? i.Percent : null, ControlsShareholderReason,
                    UboBasis.Control);

        // an owner of 25 per cent or more of a company that controls this one,
        // up the chain of majority holdings
        var chain = company;
        // At most six levels up, which also ends a loop of parents that point back at each other.
        for (var depth = 0; depth < 6 && chain.ParentId is { } higherId; depth++)
        {
            // The negated comparison also stops on a null share, so only a known majority of more
            // than 50 per cent carries control one level up.
            if (!(chain.ParentSharePercent > 50m)) break;
            if (!companies.TryGetValue(higherId, out var higher) || UboFinder.IsStichting(higher)) break;
            // Only owners not yet found are added, so a direct owner keeps its own reason instead
            // of this weaker one.
            foreach (var (id, (name, percent, kind)) in UboFinder.Interests(higher.Id, companies))
                if (kind == UboFinder.Kind.Shares &&
                    ComplianceRegimes.MeetsThreshold(percent, regime) && !found.ContainsKey(id))
                    Take(id, name, interests.TryGetValue(id, out var own) ? own.Percent : null,
                        OwnsControllerReason, UboBasis.Control);

            chain = higher;
        }

        // the stichting itself, AMLR art. 57 and 55: its governance rows
        // answer for it
        if (UboFinder.IsStichting(company) || company.LegalForm == LegalForm.TrustOrFund)
            foreach (var (person, reason, basis) in FoundationOwners(company))
                Take(person.PersonId, person.Name,
                    person.Role == CompanyRole.Beneficiary ? person.SharePercent : null, reason, basis);

        // and the stichtingen above that hold an interest in this company:
        // their governance rows answer for this one
        foreach (var foundationHolding in FoundationsHolding(company, companies))
            foreach (var (person, reason, basis) in FoundationOwners(foundationHolding))
                Take(person.PersonId, person.Name, null, FoundationAboveReason, basis);

        // subsidiarity: only the managing officers stand when no owner could
        // be found above the threshold
        if (found.Count == 0)
            foreach (var director in company.Roles.Where(r => r.Role == CompanyRole.Director)
                         .DistinctBy(r => r.PersonId))
                found[director.PersonId] = new UboCandidate(director.PersonId, director.Name, null,
                    SeniorManagingReason, true, UboBasis.Pseudo);

        // Unknown percentages sort as zero, after every known one; ties go by name, ignoring case.
        return found.Values
            .OrderByDescending(c => c.Percent ?? 0)
            .ThenBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }


    // the structural signals: small certificate holders of a Stak
    public static List<UboSignal> Signals(UboCompany company, IReadOnlyDictionary<Guid, UboCompany> companies)
    {
        // The company itself counts when it is a stak, as do the foundations above it.
        var stakedStaks = new[] { company }
            .Concat(UboFinder.FoundationsAbove(company.Id, companies))
            .Where(UboFinder.IsStak);
        return stakedStaks.SelectMany(stak => stak.Roles
                .Where(r => r.Role == CompanyRole.CertificateHolder &&
                            r.SharePercent is > 0m and < 25m)
                .Select(r => new UboSignal(r.PersonId, r.Name, stak.Name, SmallCertificateSignal)))
            .ToList();
    }


    // the governance individuals of a stichting, as the register marked them,
    // with the reason and basis of each
    private static IEnumerable<(UboRole Role, string Reason, UboBasis Basis)> FoundationOwners(UboCompany foundation)
    {
        foreach (var r in foundation.Roles)
        {
            string reason;
            UboBasis basis;
            switch (r.Role)
            {
                case CompanyRole.Director:
                    reason = BoardReason;
                    basis = UboBasis.Control;
                    break;
                case CompanyRole.SupervisoryDirector:
                    reason = SupervisoryReason;
                    basis = UboBasis.Control;
                    break;
                case CompanyRole.Beneficiary:
                    reason = BeneficiaryReason;
                    basis = UboBasis.Ownership;
                    break;
                case CompanyRole.ActualControl:
                    reason = ControlReason;
                    basis = UboBasis.Control;
                    break;
                // Voting rights under the threshold fall through to the default branch, where only
                // an IsUbo mark keeps them.
                case CompanyRole.VotingRights when ComplianceRegimes.MeetsThreshold(r.SharePercent, ComplianceRegime.Amlr):
                    // voting rights of 25 per cent or more
                    reason = VotingReason;
                    basis = UboBasis.VotingRights;
                    break;
                case CompanyRole.Founder:
                    reason = FounderReason;
                    basis = UboBasis.Control;
                    break;
                default:
                    // a row the register marked as beneficial owner controls
                    if (r.IsUbo)
                    {
                        reason = ControlReason;
                        basis = UboBasis.Control;
                        break;
                    }

                    // Any other unmarked role names nobody for the stichting.
                    continue;
            }

            yield return (r, reason, basis);
        }
    }

    // the stichtingen up the chain of parents whose interest in this company
    // is a majority all the way up, or whose multiplied fraction meets the
    // threshold: a 100 per cent share of a stichting that is 60 per cent in
    // this company is 60 per cent of this company
    private static List<UboCompany> FoundationsHolding(
        UboCompany company, IReadOnlyDictionary<Guid, UboCompany> companies)
    {
        var holdings = new List<UboCompany>();
        var chain = new HashSet<Guid> { company.Id };
        var fraction = 100m;
        var hundred = true;
        var entity = company;
        while (entity.ParentId is { } id)
        {
            // A parent met twice ends the walk, so a loop in the register cannot run forever; an
            // unknown parent ends it as well.
            if (!chain.Add(id) || !companies.TryGetValue(id, out var higher)) break;
            // An unknown share counts as zero, which drops the fraction to zero for every level
            // above.
            var share = entity.ParentSharePercent ?? 0m;
            // The fraction multiplies down the chain: 60 of 100 and then 50 of that gives 30 per
            // cent.
            fraction = fraction * share / 100m;
            // The majority flag is lost for good once one link is 50 per cent or less, even if
            // later links are full holdings.
            hundred &= share > 50m;
            if (UboFinder.IsStichting(higher))
                // a majority all the way up, or a fraction that meets the threshold
                if (hundred || ComplianceRegimes.MeetsThreshold(fraction, ComplianceRegime.Amlr))
                    holdings.Add(higher);

            entity = higher;
        }

        return holdings;
    }

    // the entities that control an entity: a shareholder or voting rights
    // above half, or a person marked, and the controllers above a majority holding
    private static List<(Guid Id, string Name)> Controllers(UboCompany entity,
        IReadOnlyDictionary<Guid, UboCompany> companies, int depth)
    {
        var found = entity.Roles
            .Where(r => r.Role is CompanyRole.Shareholder or CompanyRole.VotingRights &&
                        r.SharePercent > 50m ||
                        r.IsUbo)
            .Select(r => (r.PersonId, r.Name))
            .ToList();

        // the legal person above a holding that holds this entity
        if (depth < 5 && entity.ParentId is { } parentId &&
            entity.ParentSharePercent > 50m && companies.TryGetValue(parentId, out var parent) &&
            !UboFinder.IsStichting(parent))
            found.AddRange(Controllers(parent, companies, depth + 1));

        return found.DistinctBy(r => r.PersonId).ToList();
    }

    /// <summary>
    /// Null means unknown: the known value wins, and two nulls stay null.
    /// </summary>
    private static decimal? Max(decimal? a, decimal? b) => a is null ? b : b is null ? a : Math.Max(a.Value, b.Value);
}
