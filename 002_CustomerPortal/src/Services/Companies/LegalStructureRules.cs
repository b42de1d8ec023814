using CustomerPortal.Data;
using CustomerPortal.Services.Persons;
using Microsoft.Extensions.Localization;
using static CustomerPortal.Services.Companies.StructureRoles;

namespace CustomerPortal.Services.Companies;

/// <summary>
/// The legal rules of a corporate structure, as written down by a lawyer.
///
/// This class is the single source of truth for those rules. The editor asks it
/// when candidates are filtered and every time an item is dropped; the validation
/// asks it when the file is drawn. Legal form and the kind of the structure are
/// already in the graph - this only decides what may sit where.
///
/// The check is pure and does not know the database: a node can be a legal person
/// that does not exist yet.
///
/// A red message comes with a role that does fit the rule where there is one.
/// </summary>
public static class LegalStructureRules
{
    // ---------- The texts ------------------------------------------------

    public const string SoleUnder = "An eenmanszaak cannot be placed under {0}. The owner is always a person.";
    public const string SoleOneOwner =
        "An eenmanszaak has exactly one owner, and that is {0} already. With more owners it is a VOF or a maatschap.";
    public const string PrivateClientUnder = "{0} is a private client: a person, not a company. Nothing can be placed under it.";
    public const string NaturalHolder = "{0} is an eenmanszaak or a private client: that is the person themselves, not a legal person. Link the owner as a person.";
    public const string PartnershipHolder = "{0} is a VOF, CV or maatschap: not a legal person, so it cannot hold shares or roles in another company. Its partners do that themselves.";
    public const string TrustHolder = "{0} is a trust or fund: not a legal person. The trustee holds the shares or the role; the trust only counts for the UBO.";
    public const string VveHolder = "{0} is a VvE: it manages its building (art. 5:126 BW) and holds no shares or roles in other companies.";

    /// <summary>A rederij or an EESV: a member partnership holds nothing itself.</summary>
    public const string MemberPartnershipHolder = "{0} is a rederij or an EESV: it holds no shares or roles in other companies. Its members do that themselves.";

    public const string PublicBodyUnder = "A {0} has no owners, shareholders or members: {1} cannot be placed under it.";
    public const string PartnershipUnder =
        "A {0} cannot be placed under {1}: it has no shareholders or board, only partners. {1} can be linked as partner (vennoot) instead.";

    public const string PartnersOnly = "A {0} has no shareholders, owner or board: everyone who owns it is a partner (vennoot).";
    public const string LimitedOnlyCv = "Only a CV has limited partners (commanditaire vennoten). In a {0} everyone is a partner.";
    public const string SharesOnly = "A {0} is owned by shareholders, not by owners, partners or members. Link {1} as shareholder instead.";
    public const string FoundationNoOwners =
        "A stichting has no owner, shareholders or members (art. 2:285 BW). {0} can be on its board instead.";
    public const string StakNoShareholders =
        "A STAK has no owner or shareholders (art. 2:285 BW): it issues certificates. {0} can hold certificates instead.";
    public const string MembersOnly = "A {0} has members, not shareholders or owners (art. 2:26 and 2:53 BW). Link {1} as member instead.";
    public const string TrustNoShares = "A trust or fund has no shareholders or partners: record its settlor, trustees and beneficiaries.";
    public const string NaturalPersonsOnly = "Only a natural person can be a supervisory director (commissaris) of a BV or NV (art. 2:140 and 2:250 BW).";
    public const string PersonRoleOnly = "Only a person can have this role. A company is linked as {0}.";
    public const string RoleNotForForm = "This role does not fit a {0}. Choose one of: {1}.";
    public const string SharesOver100 = "The shares in {0} would then add up to {1}: together at most 100 %.";
    public const string CertificatesOver100 = "The certificates of {0} would then add up to {1}: together at most 100 %.";
    public const string SharesOver100Now = "{0}: the shares add up to {1}, more than 100 %.";

    // ---------- The fixes ------------------------------------------------

    public const string FixRemove = "Remove link";
    public const string FixAsPartner = "Link as partner";
    public const string FixAsShareholder = "Make shareholder";
    public const string FixAsMember = "Make member";
    public const string FixAsDirector = "Make director";
    public const string FixAsCertificateHolder = "Make certificate holder";
    public const string FixLegalForm = "Change the legal form";
    public const string FixPercent = "Fill in the percentage";

    /// <summary>How far a sum of percentages may be off 100 % by rounding.</summary>
    public const decimal RoundingMargin = 0.1m;

    /// <summary>The roles every form has besides its own.</summary>
    private static readonly CompanyRole[] Generic =
        [CompanyRole.AuthorisedSignatory, CompanyRole.Contact, CompanyRole.Employee];

    /// <summary>The roles only a person can hold.</summary>
    private static readonly CompanyRole[] PersonOnly =
    [
        CompanyRole.VotingRights, CompanyRole.ActualControl, CompanyRole.Contact,
        CompanyRole.AuthorisedSignatory, CompanyRole.Employee, CompanyRole.Self,
    ];

    // ---------- The display labels --------------------------------------

    /// <summary>
    /// The short name of the legal form, as the descriptions of all the other rules
    /// spell it.
    /// </summary>
    public static string ShortName(LegalForm form) => form switch
    {
        LegalForm.SoleProprietorship        => "eenmanszaak",
        LegalForm.GeneralPartnership        => "VOF",
        LegalForm.ProfessionalPartnership   => "maatschap",
        LegalForm.LimitedPartnership        => "CV",
        LegalForm.PrivateLimitedCompany     => "BV",
        LegalForm.PublicLimitedCompany      => "NV",
        LegalForm.Foundation                => "stichting",
        LegalForm.Association               => "vereniging",
        LegalForm.Cooperative               => "coöperatie",
        LegalForm.HomeownersAssociation     => "VvE",
        LegalForm.MutualInsurance           => "onderlinge waarborgmaatschappij",
        LegalForm.TrustOrFund               => "trust",
        LegalForm.StichtingAdministratiekantoor => "STAK",
        LegalForm.EuropeanCompany           => "SE",
        LegalForm.EuropeanCooperative       => "SCE",
        LegalForm.EESV                      => "EESV",
        LegalForm.Rederij                   => "rederij",
        LegalForm.Kerkgenootschap           => "kerkgenootschap",

        // Any other form goes by its own name.
        _ => LegalForms.Name(form),
    };

    /// <summary>
    /// A form name as an argument in a message. A short form name stays as it is;
    /// a form without one is passed as a <see cref="Term"/>, so the localizer
    /// translates its name.
    /// </summary>
    public static object FormArg(LegalForm form)
    {
        string abbr = ShortName(form);
        // The double negative reads as "the short name equals the full name": a form with no short
        // name of its own is wrapped in a Term so Say translates it, while a real short name such
        // as "BV" goes through untranslated.
        return !(abbr != LegalForms.Name(form)) ? new Term(LegalForms.Name(form)) : (object)abbr;
    }

    // ---------- The forms -----------------------------------------------

    /// <summary>An eenmanszaak or a private client: the person themselves.</summary>
    public static bool IsNaturalPersonForm(LegalForm form)
        => form is LegalForm.SoleProprietorship or LegalForm.PrivateIndividual;

    public static bool IsPartnership(LegalForm form)
        => LegalFormRoles.IsPartnership(form);

    public static bool IsCapitalCompany(LegalForm form)
    {
        LegalForm legal = LegalForms.RuleForm(form);
        return legal is LegalForm.PrivateLimitedCompany or LegalForm.PublicLimitedCompany;
    }

    public static bool IsAssociation(LegalForm form)
    {
        LegalForm legal = LegalForms.RuleForm(form);

        return legal is LegalForm.Association
            or LegalForm.Cooperative
            or LegalForm.HomeownersAssociation
            or LegalForm.MutualInsurance;
    }

    public static bool MayHoldShares(LegalForm form)
    {
        // A country form takes the rules of the form underneath it.
        LegalForm legal = LegalForms.RuleForm(form);
        // Unknown, foreign and other are open here, so an unclear form is never refused.
        return legal is LegalForm.Unknown
            or LegalForm.PrivateLimitedCompany
            or LegalForm.Foundation
            or LegalForm.PublicLimitedCompany
            or LegalForm.Association
            or LegalForm.Cooperative
            or LegalForm.MutualInsurance
            or LegalForm.ForeignEntity
            or LegalForm.Kerkgenootschap
            or LegalForm.PublicLawEntity
            or LegalForm.Other;
    }

    public static bool MayHaveShareholders(LegalForm form)
    {
        // A country form takes the rules of the form underneath it.
        LegalForm legal = LegalForms.RuleForm(form);
        // A stichting and the associations may hold shares in others but cannot be owned by
        // shareholders themselves.
        return legal is LegalForm.Unknown
            or LegalForm.PrivateLimitedCompany
            or LegalForm.PublicLimitedCompany
            or LegalForm.ForeignEntity
            or LegalForm.Other;
    }

    /// <summary>
    /// A STAK is a stichting, with the STAK statute and the STAK structure. What is
    /// true of a stichting is otherwise true of the STAK.
    /// </summary>
    public static StructureKind KindOf(LegalForm form, StructureKind kind)
        => form == LegalForm.StichtingAdministratiekantoor ? StructureKind.Stak : kind;

    // ---------- The roles a form can put on the list ---------------------

    /// <summary>
    /// The roles that apply to a form: what the picker and the status checklist
    /// show of it.
    /// </summary>
    public static IReadOnlyList<CompanyRole> RolesFor(LegalForm form)
        => LegalForms.IsMemberPartnership(form)
            ? [CompanyRole.Partner, CompanyRole.Director, .. Generic]
            : RolesOf(LegalForms.RuleForm(form));

    /// <summary>
    /// The rule form comes in already, so a country form falls into its Dutch case. An unmapped
    /// form falls back to every role except Self.
    /// </summary>
    static IReadOnlyList<CompanyRole> RolesOf(LegalForm form) => form switch
    {
        LegalForm.SoleProprietorship => [CompanyRole.Owner, .. Generic],

        LegalForm.GeneralPartnership or LegalForm.ProfessionalPartnership =>
            [CompanyRole.Partner, .. Generic],
        LegalForm.LimitedPartnership => [CompanyRole.Partner, CompanyRole.LimitedPartner, .. Generic],

        LegalForm.PrivateLimitedCompany or LegalForm.PublicLimitedCompany =>
        [
            CompanyRole.Shareholder, CompanyRole.Director, CompanyRole.SupervisoryDirector,
            CompanyRole.VotingRights, .. Generic,
        ],

        LegalForm.Foundation =>
        [
            CompanyRole.Director, CompanyRole.SupervisoryDirector, CompanyRole.CertificateHolder,
            CompanyRole.Beneficiary, CompanyRole.VotingRights, CompanyRole.ActualControl, CompanyRole.Founder,
            .. Generic,
        ],

        LegalForm.Association or LegalForm.Cooperative or LegalForm.HomeownersAssociation or
        LegalForm.MutualInsurance =>
        [
            CompanyRole.Director, CompanyRole.Member, CompanyRole.SupervisoryDirector,
            .. Generic,
        ],

        LegalForm.TrustOrFund =>
        [
            CompanyRole.Founder, CompanyRole.Director, CompanyRole.Beneficiary, CompanyRole.ActualControl,
            CompanyRole.VotingRights, .. Generic,
        ],

        // A private client is the person: the self-entry and a contact.
        LegalForm.PrivateIndividual => [CompanyRole.Self, CompanyRole.Contact],

        LegalForm.Kerkgenootschap or LegalForm.PublicLawEntity =>
            [CompanyRole.Director, CompanyRole.SupervisoryDirector, .. Generic],

        _ => Enum.GetValues<CompanyRole>().Where(r => r != CompanyRole.Self).ToList(),
    };

    /// <summary>
    /// The roles the status checklist shows of a form: the roles only a person
    /// holds are left out.
    /// </summary>
    public static IReadOnlyList<CompanyRole> ChecklistRoles(LegalForm form, StructureKind kind = StructureKind.Auto)
    {
        // These are the person-only roles; they are kept out of a checklist of what a structure
        // needs.
        List<CompanyRole> roles = RolesFor(form).Where(r => r is not
            (CompanyRole.VotingRights or CompanyRole.ActualControl or CompanyRole.Contact
                or CompanyRole.AuthorisedSignatory or CompanyRole.Employee or CompanyRole.Self)).ToList();

        // A foundation's certificates exist only in a STAK.
        if (LegalForms.RuleForm(form) == LegalForm.Foundation && KindOf(form, kind) != StructureKind.Stak)
            roles.Remove(CompanyRole.CertificateHolder);

        return roles;
    }

    // ---------- What a role wants ----------------------------------------

    /// <summary>Whether a role carries a percentage of its own.</summary>
    public static bool HasPercent(CompanyRole role, LegalForm form)
        => StructureRoles.HasPercent(role) && !(IsPartnership(form) && role is CompanyRole.Owner or CompanyRole.Partner);

    // ---------- The core check: may X sit under Y, with role r? -----------

    /// <summary>May <paramref name="holder"/> hold <paramref name="role"/> in <paramref name="target"/>?</summary>
    public static RuleVerdict Check(RuleHolder holder, RuleTarget target, CompanyRole role)
    {
        // A person's roles are read from the target's own form.
        if (holder.IsPerson) return CheckPerson(holder, target, role);

        // An eenmanszaak or a private client is the person themselves, not a
        // legal person.
        if (IsNaturalPersonForm(holder.Form))
        {
            // Under an eenmanszaak the owner-only message is given; under anything else the holder
            // is told to link the person instead.
            return target.Form != LegalForm.SoleProprietorship
                ? new RuleVerdict(false, NaturalHolder, [holder.Name])
                : new RuleVerdict(false, SoleUnder, [holder.Name]);
        }

        // A rederij or an EESV holds nothing itself: its members do.
        if (LegalForms.IsMemberPartnership(holder.Form))
            return new RuleVerdict(false, MemberPartnershipHolder, [holder.Name]);

        if (IsPartnership(holder.Form)) return new RuleVerdict(false, PartnershipHolder, [holder.Name]);

        // A trust may still be a beneficiary; every other role is refused here, before the
        // target's form is looked at.
        if (holder.Form == LegalForm.TrustOrFund && role != CompanyRole.Beneficiary)
        {
            return new RuleVerdict(false, TrustHolder, [holder.Name]);
        }

        // A vve manages its building (art. 5:126 BW): no shares, no roles in other
        // companies.
        if (holder.Form == LegalForm.HomeownersAssociation && role != CompanyRole.Member)
            return new RuleVerdict(false, VveHolder, [holder.Name]);

        // The person-only roles, and ownership of anything but an unknown, foreign
        // or other form.
        if (PersonOnly.Contains(role) ||
            role == CompanyRole.Owner && !(target.Form is LegalForm.Unknown or LegalForm.ForeignEntity or LegalForm.Other))
        {
            // The suggested role is the one a company takes in this target, for example
            // certificate holder in a STAK or member in a vereniging.
            if (target.Form != LegalForm.SoleProprietorship)
                return new RuleVerdict(false, PersonRoleOnly, [new Term(LegalFormRoles.Name(CompanyRoleFor(target), target.Form))],
                    Instead: CompanyRoleFor(target));

            return new RuleVerdict(false, SoleUnder, [holder.Name]);
        }

        // A country form is judged by the Dutch form it maps to, so it follows the same branch as
        // that form.
        switch (LegalForms.RuleForm(target.Form))
        {
            case LegalForm.SoleProprietorship:
                return new RuleVerdict(false, SoleUnder, [holder.Name]);

            case LegalForm.Kerkgenootschap or LegalForm.PublicLawEntity:
                return new RuleVerdict(false, PublicBodyUnder, [FormArg(target.Form), holder.Name]);

            case LegalForm.PrivateIndividual:
                return new RuleVerdict(false, PrivateClientUnder, [target.Name]);

            case LegalForm.GeneralPartnership or LegalForm.LimitedPartnership or LegalForm.ProfessionalPartnership:
                // Limited partner is accepted only in a CV; a limited partner offered to a VOF or
                // maatschap gets the CV-only text and is steered to partner.
                if (role == CompanyRole.Partner ||
                    role == CompanyRole.LimitedPartner && target.Form == LegalForm.LimitedPartnership)
                    return RuleVerdict.Ok;
                return role != CompanyRole.LimitedPartner
                    ? new RuleVerdict(false, PartnershipUnder, [FormArg(target.Form), holder.Name], Instead: CompanyRole.Partner)
                    : new RuleVerdict(false, LimitedOnlyCv, [FormArg(target.Form)], Instead: CompanyRole.Partner);

            // Supervisory directors are natural persons (2:140 BW).
            case LegalForm.PrivateLimitedCompany or LegalForm.PublicLimitedCompany:
                // A legal person may hold shares or be a director of a BV or NV, but never be a
                // supervisory director, so no other role is suggested.
                return role switch
                {
                    CompanyRole.Shareholder or CompanyRole.Director => RuleVerdict.Ok,
                    CompanyRole.SupervisoryDirector => new RuleVerdict(false, NaturalPersonsOnly, []),
                    _ => new RuleVerdict(false, SharesOnly, [FormArg(target.Form), holder.Name], Instead: CompanyRole.Shareholder),
                };

            case LegalForm.Foundation:
                return role switch
                {
                    CompanyRole.Director or CompanyRole.SupervisoryDirector or CompanyRole.CertificateHolder
                        or CompanyRole.ActualControl or CompanyRole.Founder
                            => RuleVerdict.Ok,

                    // A STAK's authorities are certificate holders and the board.
                    _ when target.IsStak => new RuleVerdict(false, StakNoShareholders, [holder.Name], Instead: CompanyRole.CertificateHolder),
                    _ => new RuleVerdict(false, FoundationNoOwners, [holder.Name], Instead: CompanyRole.Director),
                };

            // Members and the board, never shareholders or owners (2:26, 2:53 BW).
            case LegalForm.Association or LegalForm.Cooperative
            or LegalForm.HomeownersAssociation or LegalForm.MutualInsurance:
                return role is CompanyRole.Director or CompanyRole.SupervisoryDirector or CompanyRole.Member
                    ? RuleVerdict.Ok
                    : new RuleVerdict(false, MembersOnly, [FormArg(target.Form), holder.Name], Instead: CompanyRole.Member);

            // A trust or fund has no shares or partners of its own. The settlor,
            // the (co-)trustees and the beneficiaries carry it.
            case LegalForm.TrustOrFund:
                // Director stands here for trustee, and Founder for settlor.
                return role is CompanyRole.Director or CompanyRole.Beneficiary or CompanyRole.Founder
                    ? RuleVerdict.Ok
                    : new RuleVerdict(false, TrustNoShares, [], Instead: CompanyRole.Beneficiary);

            // Unknown, foreign, other and any form not named above accept every role.
            default:
                return RuleVerdict.Ok;
        }
    }

    /// <summary>
    /// The role a company is linked with in the target: a partner, a certificate
    /// holder in a STAK, a director, a member or a shareholder.
    /// </summary>
    static CompanyRole CompanyRoleFor(RuleTarget target) => LegalForms.RuleForm(target.Form) switch
    {
        LegalForm.GeneralPartnership or LegalForm.LimitedPartnership or LegalForm.ProfessionalPartnership
            => CompanyRole.Partner,
        LegalForm.Foundation when target.IsStak => CompanyRole.CertificateHolder,
        LegalForm.Foundation or LegalForm.TrustOrFund or LegalForm.Kerkgenootschap or LegalForm.PublicLawEntity
            => CompanyRole.Director,
        LegalForm.Association or LegalForm.Cooperative or LegalForm.HomeownersAssociation
            or LegalForm.MutualInsurance => CompanyRole.Member,
        _ => CompanyRole.Shareholder,
    };

    /// <summary>
    /// A person may hold every role the target's form has; otherwise the message
    /// says what fits instead.
    /// </summary>
    static RuleVerdict CheckPerson(RuleHolder holder, RuleTarget target, CompanyRole role)
    {
        // A person is first checked against the full role list of the target's form; the cases
        // below only choose the best message.
        var allowed = RolesFor(target.Form);
        if (allowed.Contains(role)) return RuleVerdict.Ok;

        LegalForm form = target.Form;
        return form switch
        {
            { } f when IsPartnership(f) && role == CompanyRole.LimitedPartner =>
                new RuleVerdict(false, LimitedOnlyCv, [FormArg(f)], Instead: CompanyRole.Partner),

            { } f when IsPartnership(f) && (role == CompanyRole.Owner ||
                role is CompanyRole.Shareholder or CompanyRole.Director or CompanyRole.SupervisoryDirector
                    or CompanyRole.Member) =>
                new RuleVerdict(false, PartnersOnly, [FormArg(f)], Instead: CompanyRole.Partner),

            { } f when IsCapitalCompany(f) && role is CompanyRole.LimitedPartner or CompanyRole.Owner or CompanyRole.Partner
                or CompanyRole.Member or CompanyRole.CertificateHolder =>
                new RuleVerdict(false, SharesOnly, [FormArg(f), holder.Name], Instead: CompanyRole.Shareholder),

            { } f when LegalForms.RuleForm(f) == LegalForm.Foundation &&
                role is CompanyRole.LimitedPartner or CompanyRole.Owner or CompanyRole.Partner or CompanyRole.Shareholder
                    or CompanyRole.Member =>
                target.IsStak
                    ? new RuleVerdict(false, StakNoShareholders, [holder.Name], Instead: CompanyRole.CertificateHolder)
                    : new RuleVerdict(false, FoundationNoOwners, [holder.Name], Instead: CompanyRole.Director),

            { } f when IsAssociation(f) && role is CompanyRole.LimitedPartner or CompanyRole.Owner or
                CompanyRole.Partner or CompanyRole.Shareholder =>
                new RuleVerdict(false, MembersOnly, [FormArg(f), holder.Name], Instead: CompanyRole.Member),

            LegalForm.TrustOrFund => new RuleVerdict(false, TrustNoShares, [], Instead: CompanyRole.Beneficiary),

            { } f => new RuleVerdict(false, RoleNotForForm, [FormArg(f),
                allowed.Select(r => new Term(LegalFormRoles.Name(r, f))).ToList()],
                Instead: allowed.Count > 0 ? allowed[0] : (CompanyRole?)null),
        };
    }

    // ---------- The dropdown: only what fits ------------------------------

    /// <summary>The ownership roles a legal person may take under a target.</summary>
    public static IReadOnlyList<CompanyRole> AllowedStructural(RuleHolder holder, RuleTarget target)
        => StructureRoles.Likely(target.Form, target.Kind, holder.IsPerson).Concat(StructureRoles.All)
            .Distinct().Where(r => Check(holder, target, r).Allowed).ToList();

    // ---------- What each form must at least have -----------------------

    /// <summary>
    /// The roles each form must at least have, said at the moment they can be
    /// fixed.
    /// </summary>
    public static IReadOnlyList<StructureRequirement> Requirements(LegalForm form, StructureKind kind = StructureKind.Auto)
    {
        // A member partnership's members may be persons or legal persons.
        if (LegalForms.IsMemberPartnership(form))
            return
            [
                new("partnership.partners",
                    [CompanyRole.Partner, CompanyRole.Owner, CompanyRole.Member], 2,
                    "{0}: a rederij or EESV needs at least 2 members. Now: {1}.",
                    AddRole: CompanyRole.Partner, AddLabel: "Add member"),
            ];

        // KindOf makes a STAK legal form count as a STAK kind even when the graph says Auto.
        return RequirementsOf(LegalForms.RuleForm(form), KindOf(form, kind));
    }

    /// <summary>
    /// A form not named here has no minimum at all, so it never gets a missing-role issue.
    /// </summary>
    static IReadOnlyList<StructureRequirement> RequirementsOf(LegalForm form, StructureKind kind) => form switch
    {
        LegalForm.SoleProprietorship =>
        [
            new("sole.owner", [CompanyRole.Owner], 1, NoOwnerText,
                AddRole: CompanyRole.Owner, AddLabel: "Add owner", Severity: IssueSeverity.Missing, PersonsOnly: true),
        ],

        LegalForm.GeneralPartnership or LegalForm.ProfessionalPartnership =>
        [
            new("partnership.partners", [CompanyRole.Partner, CompanyRole.Owner], 2,
                "{0}: a VOF or maatschap needs at least 2 partners. Now: {1}.",
                AddRole: CompanyRole.Partner, AddLabel: form == LegalForm.ProfessionalPartnership
                    ? "Add maat" : "Add partner"),
        ],

        LegalForm.LimitedPartnership =>
        [
            new("cv.managing", [CompanyRole.Partner, CompanyRole.Owner], 1,
                "{0}: a CV needs at least one managing partner (beherend vennoot).",
                AddRole: CompanyRole.Partner, AddLabel: "Add managing partner"),
            new("cv.limited", [CompanyRole.LimitedPartner], 1,
                "{0}: a CV needs at least one limited partner (commanditaire vennoot).",
                AddRole: CompanyRole.LimitedPartner, AddLabel: "Add limited partner"),
        ],

        LegalForm.PrivateLimitedCompany or LegalForm.PublicLimitedCompany =>
        [
            new("capital.shareholder", [CompanyRole.Shareholder], 1, "{0}: no shareholder yet.",
                AddRole: CompanyRole.Shareholder, AddLabel: "Add shareholder"),
            new("capital.director", [CompanyRole.Director], 1, NoDirectorText,
                AddRole: CompanyRole.Director, AddLabel: "Add director"),
        ],

        // A STAK issues certificates; a stichting's own authorities are its
        // board. Missing certificate holders are advice only.
        LegalForm.Foundation when kind == StructureKind.Stak =>
        [
            new("foundation.board", [CompanyRole.Director], 1, NoDirectorText,
                AddRole: CompanyRole.Director, AddLabel: "Add director"),
            new("stak.certificates", [CompanyRole.CertificateHolder], 1,
                "{0}: a STAK without certificate holders. Add who holds the certificates.",
                AddRole: CompanyRole.CertificateHolder, AddLabel: "Add certificate holder",
                Severity: IssueSeverity.Advice),
        ],

        LegalForm.Foundation =>
        [
            new("foundation.board", [CompanyRole.Director], 1, NoDirectorText,
                AddRole: CompanyRole.Director, AddLabel: "Add director"),
        ],

        LegalForm.Association or LegalForm.Cooperative or LegalForm.HomeownersAssociation or LegalForm.MutualInsurance =>
        [
            new("association.board", [CompanyRole.Director], 1, NoDirectorText,
                AddRole: CompanyRole.Director, AddLabel: "Add director"),
            new("association.members", [CompanyRole.Member], 1, "{0}: no members or board yet.",
                AddRole: CompanyRole.Member, AddLabel: "Add member",
                Severity: IssueSeverity.Advice),
        ],

        _ => [],
    };

    // ---------- Validation: the whole graph, every edge and every quota --

    /// <summary>
    /// The full rule set over the graph: every illegal edge with what to enter
    /// instead, every missing form quota, and the quotas of shares.
    /// </summary>
    public static List<StructureIssue> Validate(StructureGraph graph, Func<StructureNode, bool>? only = null)
    {
        var result = new List<StructureIssue>();

        // With several entries for the same reference, the first one is taken,
        // so a duplicate key does not break the validation.
        var nodes = graph.Nodes.GroupBy(n => n.Key).ToDictionary(g => g.Key, g => g.First());

        // Persons and drafts are not checked as targets.
        foreach (var node in graph.Nodes.Where(n => !n.IsPerson && !n.IsDraft && (only is null || only(n))))
        {
            void Add(string code, string text, object[] args, IssueSeverity severity, List<StructureFix> fixes,
                string? edge = null, bool withName = true)
                => result.Add(new StructureIssue(node.Key, node.Name, code, text, args, severity, fixes, edge, withName));

            var target = new RuleTarget(node.Form, node.Name, node.Kind);
            // Draft edges are ignored as a whole, so a link still being dragged is neither checked
            // nor counted.
            var edges = graph.Edges.Where(e => e.Source != EdgeSource.Draft)
                .ToLookup(e => e.To)[node.Key].ToList();

            // 1. A legal form may not sit where it may not be.
            var illegal = new HashSet<string>();
            foreach (var e in edges)
            {
                // An edge from a node not in the graph is skipped rather than judged.
                var from = nodes.GetValueOrDefault(e.From);
                if (from is null) continue;

                var rule = from.IsPerson
                    ? Check(RuleHolder.Person(from.Name), target, e.Role)
                    : Check(new RuleHolder(false, from.Form, from.Name), target, e.Role);
                if (rule.Allowed) continue;

                illegal.Add(e.Ref);

                var fixes = new List<StructureFix>();
                // A suggested role is offered only if it passes the same check itself, so the fix
                // never leads to a second red message. Remove link is always offered.
                if (rule.Instead is { } instead &&
                    Check(from.IsPerson ? RuleHolder.Person(from.Name) : new RuleHolder(false, from.Form, from.Name), target, instead).Allowed)
                    fixes.Add(new(StructureFixKind.ChangeRole, FixLabel(instead), e.Ref, instead));

                fixes.Add(new(StructureFixKind.RemoveLink, FixRemove, e.Ref));

                // Under an eenmanszaak, changing its legal form is offered too.
                if (node.Form == LegalForm.SoleProprietorship)
                    fixes.Add(new(StructureFixKind.ChangeLegalForm, FixLegalForm));

                // The code is built from the role name, for example "illegal.shareholder".
                // withName is false because the verdict's own arguments already carry the names.
                Add($"illegal.{e.Role.ToString().ToLowerInvariant()}", rule.Text, rule.Args ?? [],
                    IssueSeverity.Illegal, fixes, edge: e.Ref, withName: false);
            }

            // An eenmanszaak has exactly one owner: every natural person after the
            // first is reported on its own link.
            if (node.Form == LegalForm.SoleProprietorship)
            {
                // Owners are sorted by name, case-insensitive in the current culture, and all but
                // the first are flagged, so the same owner stays accepted however the edges
                // arrive. Example: owners "de Vries" and "Bakker" keep Bakker and flag de Vries.
                foreach (var e in edges.Where(e => e.Role == CompanyRole.Owner &&
                    nodes.GetValueOrDefault(e.From)?.IsPerson == true)
                    .OrderBy(e => nodes.GetValueOrDefault(e.From)?.Name, StringComparer.CurrentCultureIgnoreCase).Skip(1))
                {
                    illegal.Add(e.Ref);
                    Add("sole.owners", "{0}: an eenmanszaak has exactly one owner. With more owners it is a VOF or a maatschap.", [],
                        IssueSeverity.Illegal,
                        fixes: [new(StructureFixKind.RemoveLink, FixRemove, e.Ref), new(StructureFixKind.ChangeLegalForm, FixLegalForm)],
                        edge: e.Ref, withName: true);
                }
            }

            // Links already reported as illegal, including extra owners of an eenmanszaak, are
            // left out of the counts and sums below, so one wrong link does not also satisfy a
            // minimum or inflate a quota.
            var remaining = edges.Where(e => !illegal.Contains(e.Ref)).ToList();

            // 2. Everything the form must at least have.
            foreach (var need in Requirements(node.Form, node.Kind))
            {
                // Holders are counted distinct by source, so one person linked twice with two
                // counted roles, for example partner and owner, still counts once toward the
                // minimum.
                int have = remaining.Where(e => need.Roles.Contains(e.Role)
                        && (!need.PersonsOnly || nodes.GetValueOrDefault(e.From)?.IsPerson == true))
                    .Select(e => e.From).Distinct().Count();
                if (have >= need.Min) continue;

                // Only texts with a minimum above one get the current count as {1}; the node name
                // is prepended later as {0} by Say. Example: a VOF with one partner reads "needs
                // at least 2 partners. Now: 1."
                Add(need.Code, need.Text, need.Min > 1 ? [have.ToString(System.Globalization.CultureInfo.InvariantCulture)] : [],
                    need.Severity, [new(StructureFixKind.AddLink, need.AddLabel, null, need.AddRole)]);
            }

            // 3. The quotas of shares and of certificates. A quota over 100 % is
            //    illegal; a complete quota that does not reach 100 % is advice.
            foreach (var (roles, over, under) in
            new[] { (new[] { CompanyRole.Shareholder }, SharesOver100Now, "{0}: the shares add up to {1}, not 100 %."),
                    (new[] { CompanyRole.CertificateHolder }, SharesOver100Now, "{0}: the certificates add up to {1}, not 100 %.") })
            {
                var own = remaining.Where(e => roles.Contains(e.Role)).ToList();
                decimal sum = own.Where(e => e.Percent is not null).Sum(e => e.Percent!.Value);

                // With a margin of 0.1, a sum of 100.1 still passes and 100.2 is illegal. The
                // under-100 advice needs every line to have a percentage, because an open line
                // could still close the gap; an empty set gives no quota issue at all.
                if (sum > 100 + RoundingMargin)
                    Add("percent.over", over, [CompanyGroups.FormatShare(sum)], IssueSeverity.Illegal,
                        [new(StructureFixKind.SetPercent, FixPercent)]);
                else if (own.Count > 0 && own.All(e => e.Percent is not null)
                         && Math.Abs(sum - 100) > RoundingMargin)
                    Add("percent.under", under, [CompanyGroups.FormatShare(sum)], IssueSeverity.Advice,
                        [new(StructureFixKind.SetPercent, FixPercent)]);
            }

            // 4. An ownership edge without a percentage.
            if (remaining.Any(e => IsOwnership(e.Role) && e.Percent is null && HasPercent(e.Role, node.Form)))
                Add("percent.missing", "{0}: a percentage is missing on a line. Until it is filled in, the UBOs cannot be determined.",
                    [], IssueSeverity.Missing, fixes: [new(StructureFixKind.SetPercent, FixPercent)]);
        }

        return result;
    }

    /// <summary>The fix offered for a role: what the link actually is, not a generic word.</summary>
    public static string FixLabel(CompanyRole role) => role switch
    {
        CompanyRole.Partner => FixAsPartner,
        CompanyRole.Shareholder => FixAsShareholder,
        CompanyRole.Member => FixAsMember,
        CompanyRole.Director => FixAsDirector,
        CompanyRole.CertificateHolder => FixAsCertificateHolder,
        _ => "Change the role",
    };

    public const string NoOwnerText = "{0}: an eenmanszaak has one owner, a natural person. Drag the owner onto it.";
    public const string NoDirectorText = "{0}: no director (bestuurder) yet.";

    /// <summary>
    /// A text in the localizer's language: a <see cref="Term"/> argument is
    /// translated, a list of terms is translated and joined, any other argument
    /// is passed as it is.
    /// </summary>
    public static string Say(IStringLocalizer L, string text, object[] args)
        => L[text, args.Select(a => a is Term t ? L[t.Key].Value
                                  : a is IEnumerable<Term> ser ? string.Join(", ", ser.Select(t => L[t.Key].Value))
                                  : a).ToArray()].Value;

    /// <summary>
    /// An allowed verdict has no text and gives an empty string.
    /// </summary>
    public static string Say(IStringLocalizer L, RuleVerdict verdict)
        => verdict.Allowed ? "" : Say(L, verdict.Text, verdict.Args ?? []);

    /// <summary>
    /// An issue in the localizer's language. An issue filed with its node's name
    /// gets that name as the first argument.
    /// </summary>
    public static string Say(IStringLocalizer L, StructureIssue issue)
        => !issue.WithName ? Say(L, issue.Text, issue.Args)
            : Say(L, issue.Text, [issue.NodeName, .. issue.Args]);
}
