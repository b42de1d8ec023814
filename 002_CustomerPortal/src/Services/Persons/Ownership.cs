using CustomerPortal.Data;
using CustomerPortal.Services.Companies;

namespace CustomerPortal.Services.Persons;

/// <summary>
/// Checks the people recorded for a customer against what its legal form requires.
///
/// One rule: recording is a wizard and will not tell a person off, so every check yields a
/// <see cref="Warning" />, never an error. The legal form whose rules apply comes from
/// <see cref="LegalForms.RuleForm" />.
/// </summary>
public static class Ownership
{
    /// <summary>
    /// A missing SharePercent counts as 0 in totals and never reaches the UBO threshold.
    /// </summary>
    public sealed record RoleRow(CompanyRole Role, decimal? SharePercent, bool IsUbo, DateOnly? EndDate);

    /// <summary>A question the recorded people raise, shown without blocking anything.</summary>
    public sealed record Warning(string Text, params object[] Args);

    /// <summary>The share above which an owner, partner or shareholder counts as ultimate beneficial owner (UBO).</summary>
    public const decimal UboThreshold = 25m;

    /// <summary>Whether a role with this end date still holds on <paramref name="today" />: no end date, or one not yet passed.</summary>
    public static bool IsCurrent(DateOnly? endDate, DateOnly today) =>
        endDate is null || endDate.Value >= today;

    /// <summary>
    /// The total share of owners, partners, limited partners and shareholders, plus the share of the parent company.
    /// </summary>
    public static decimal TotalShare(IEnumerable<RoleRow> roles, decimal? parentShare) =>
        roles.Where(r => r.Role is CompanyRole.Owner or CompanyRole.Partner or CompanyRole.LimitedPartner or CompanyRole.Shareholder)
            .Sum(static r => r.SharePercent ?? 0) + (parentShare ?? 0);

    // Roles are the forms of ownership: eenmanszaak owner (eigenaar), VOF or maatschap partner (vennoot/maat), CV managing or limited one.
    /// <summary>
    /// Every question a customer's recorded people raise against the law for its legal form. A question, never
    /// an error: recording is a wizard and does not tell a person off.
    /// </summary>
    public static List<Warning> Check(LegalForm form, IReadOnlyCollection<RoleRow> roles, bool hasParent, decimal? parentShare,
        bool parentIsDirector = false)
    {
        // This counts every row with the role, ended or not; end dates play no part in these
        // checks.
        int Count(CompanyRole role) => roles.Count(r => r.Role == role);
        // The total includes the parent share. The sole-proprietorship message passes null
        // instead, so it shows only the owners' own shares.
        decimal Share() => TotalShare(roles, parentShare);
        var warnings = new List<Warning>();
        var owner = Count(CompanyRole.Owner);
        var partner = Count(CompanyRole.Partner);
        var limited = Count(CompanyRole.LimitedPartner);
        var shareholder = Count(CompanyRole.Shareholder);
        // The parent company counts as one director only when a parent exists and is marked as
        // director. A parent without that flag never fills the board requirement.
        var director = Count(CompanyRole.Director) + (hasParent && parentIsDirector ? 1 : 0);
        var member = Count(CompanyRole.Member);
        // A parent company stands in for one person wherever a partner or shareholder may be a
        // company.
        var parentPerson = hasParent ? 1 : 0;

        // Rules follow the form returned by RuleForm, so several legal forms can share one set of
        // checks. A form that matches no case gets only the share-total check.
        switch (LegalForms.RuleForm(form))
        {
            case LegalForm.SoleProprietorship:
                if (owner == 0)
                    warnings.Add(new("A sole proprietorship (eenmanszaak) has exactly one owner. No owner is recorded."));
                else if (owner > 1)
                    warnings.Add(new("An eenmanszaak has one owner, but {0} are recorded (together {1}). With two or more owners it is a VOF or a maatschap: change the legal form under Company details.",
                        owner, CompanyGroups.FormatShare(TotalShare(roles, null))));
                // Any parent makes this warning, whatever its share or director flag.
                if (hasParent)
                    warnings.Add(new("The owner of a sole proprietorship is a natural person, not a company. Check the parent company."));
                if (shareholder + partner + limited > 0)
                    warnings.Add(new("A sole proprietorship has no shareholders or partners."));
                break;

            case LegalForm.GeneralPartnership:
            case LegalForm.LimitedPartnership:
            case LegalForm.ProfessionalPartnership:
                // Maatschap and VOF share these checks and differ only in the wording of the
                // messages.
                var professional = form == LegalForm.ProfessionalPartnership;
                var name = form == LegalForm.LimitedPartnership ? "CV" : "VOF";
                var total = CompanyGroups.FormatShare(Share());
                // Owners count as partners here because the owner warning above already asks to
                // convert them. The two-partner minimum then judges the result, so one partner and
                // one owner make 2 and raise no minimum warning. A parent company counts as one
                // partner.
                var partners = partner + owner + parentPerson;
                // The share total is added to the text only when some share is recorded. Otherwise
                // the message would show a meaningless 0.
                var hasShares = Share() > 0;
                if (owner > 0)
                {
                    warnings.Add(professional
                        ? hasShares
                            ? new("{0} person(s) recorded as owner (eigenaar). A maatschap has no owner: everyone who owns it is a partner (maat). Make them maat. Partners and owners together: {1} people, {2}.", owner, partners, total)
                            : new("{0} person(s) recorded as owner (eigenaar). A maatschap has no owner: everyone who owns it is a partner (maat). Make them maat.", owner)
                        : hasShares
                            ? new("{0} person(s) recorded as owner (eigenaar). A {1} has no owner: everyone who owns it is a partner (vennoot). Make them partner. Partners and owners together: {2} people, {3}.", owner, name, partners, total)
                            : new("{0} person(s) recorded as owner (eigenaar). A {1} has no owner: everyone who owns it is a partner (vennoot). Make them partner.", owner, name));
                }
                // A CV needs a managing and a limited partner rather than two partners of any
                // kind. Owners count as managing here, but the parent company does not.
                if (form == LegalForm.LimitedPartnership)
                {
                    if (partner + owner == 0)
                        warnings.Add(new("A CV has at least one managing partner (beherend vennoot). Record them with the role Partner."));
                    if (limited == 0)
                        warnings.Add(new("A CV has at least one limited partner (commanditaire vennoot)."));
                }
                else if (partners < 2)
                    warnings.Add(professional
                        ? hasShares
                            ? new("A maatschap has at least two partners (maten); {0} recorded (together {1}).", partners, total)
                            : new("A maatschap has at least two partners (maten); {0} recorded.", partners)
                        : hasShares
                            ? new("A VOF has at least two partners (vennoten); {0} recorded (together {1}).", partners, total)
                            : new("A VOF has at least two partners (vennoten); {0} recorded.", partners));
                if (shareholder > 0)
                    warnings.Add(new("A partnership has partners, not shareholders."));
                break;

            // BV and NV: a shareholder can be a company such as a holding: the parent.
            case LegalForm.PrivateLimitedCompany:
            case LegalForm.PublicLimitedCompany:
                // A holding recorded as parent satisfies the shareholder requirement on its own,
                // with no shareholder row.
                if (shareholder + parentPerson == 0)
                    warnings.Add(new("A BV or NV has at least one shareholder (a person, or a company such as a holding). No shareholder is recorded."));
                if (director == 0)
                    warnings.Add(new("A BV or NV has at least one director (bestuurder). No director is recorded."));
                if (owner + partner + limited > 0)
                    warnings.Add(new("A BV or NV has shareholders, not owners or partners."));
                break;

            // A foundation has no owners, shareholders or members; its board is recorded as directors.
            case LegalForm.Foundation:
                // A parent share of null or zero passes, so only a positive parent share raises
                // this warning.
                if (shareholder + owner + partner + limited + member > 0 || parentShare is > 0)
                    warnings.Add(new("A foundation (stichting) has no owners, shareholders or members. Record its board as directors."));
                if (director == 0)
                    warnings.Add(new("A foundation (stichting) has a board. No director is recorded."));
                break;

            case LegalForm.Association:
            case LegalForm.Cooperative:
            case LegalForm.HomeownersAssociation:
                if (director == 0)
                    warnings.Add(new("An association or cooperative has a board. No director is recorded."));
                if (member == 0)
                    warnings.Add(new("An association or cooperative has members. No member is recorded."));
                if (shareholder + owner > 0)
                    warnings.Add(new("An association or cooperative has members, not owners or shareholders."));
                break;

            // The client is a person, and recorded as a company only to keep the tables straight: its Self rows say who they are.
            case LegalForm.PrivateIndividual when Count(CompanyRole.Self) == 0:
                warnings.Add(new("This private client is not linked to a person."));
                break;
        }

        // This runs after the switch for every legal form, including forms the switch does not
        // handle, and it includes the parent share. For example, 60 + 30 plus a parent share of 20
        // makes 110 and warns. Exactly 100 does not warn.
        var shareTotal = Share();
        if (shareTotal > 100m)
            warnings.Add(new("The shares add up to {0}, more than 100 %.", CompanyGroups.FormatShare(shareTotal)));
        return warnings;
    }

    /// <summary>
    /// Whether the person counts as ultimate beneficial owner: marked so, or an owner, partner, limited partner
    /// or shareholder with a share above <see cref="UboThreshold" />.
    /// </summary>
    public static bool IsUbo(RoleRow role) => role.IsUbo ||
        role.Role is CompanyRole.Owner or CompanyRole.Partner or CompanyRole.LimitedPartner or CompanyRole.Shareholder &&
        role.SharePercent > UboThreshold;
}
