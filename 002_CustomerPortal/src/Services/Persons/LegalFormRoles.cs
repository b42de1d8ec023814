using CustomerPortal.Data;

namespace CustomerPortal.Services.Persons;

/// <summary>
/// Which roles a person can have under a given legal form, per DESIGN.md 5 ("Who sits in a
/// company?" and "Roles in detail"). The form table in 4.4 tells us which roles are legal; this
/// class keeps it as a rule that is not hardcoded in any view, and it also picks a sensible role
/// when the person does not choose one (the plain role / 4.14 flow).
/// </summary>
public static class LegalFormRoles
{
    /// <summary>The three partnership forms, which hold 'partner' instead of 'owner'.</summary>
    public static bool IsPartnership(LegalForm form)
    {
        // RuleForm maps the form to the one the rules use, so a form that falls under a
        // partnership for the rules also counts as one here and in Normalize.
        var f = Companies.LegalForms.RuleForm(form);
        return f is LegalForm.GeneralPartnership or LegalForm.ProfessionalPartnership
                 or LegalForm.LimitedPartnership;
    }

    /// <summary>The allowed roles for a form. The table in 4.4 is the source.</summary>
    public static IReadOnlyList<CompanyRole> Allowed(LegalForm form) =>
        Companies.LegalStructureRules.RolesFor(form);

    /// <summary>
    /// The default role for a new link under this form, when nobody chose one: the first allowed
    /// role. Contact is the fallback for the unnamed forms.
    /// </summary>
    public static CompanyRole Default(LegalForm form)
    {
        // Unknown and Other return Contact before the table is consulted, so they never
        // depend on what RolesFor gives for them.
        if (form == LegalForm.Unknown || form == LegalForm.Other) return CompanyRole.Contact;
        // This takes the first allowed role, so the order of RolesFor decides the default. It
        // throws if the list for this form is empty.
        return Allowed(form)[0];
    }

    /// <summary>
    /// The display name of a role for a form. The partner and director roles carry the name the
    /// form itself uses for them; an owner in a partnership is shown as a record that should be
    /// partner.
    /// </summary>
    public static string Name(CompanyRole role, LegalForm form) => role switch
    {
        CompanyRole.Partner => form switch
        {
            LegalForm.ProfessionalPartnership => "Partner (maat)",
            LegalForm.LimitedPartnership => "Managing partner (beherend vennoot)",
            LegalForm.Rederij or LegalForm.EESV => "Member (lid)",
            _ => EnumNames.Name(role)
        },
        CompanyRole.Director => form switch
        {
            LegalForm.Rederij => "Manager (boekhouder)",
            LegalForm.EESV => "Manager (bedrijfsleider)",
            _ => EnumNames.Name(role)
        },
        // A partnership is owner-less; this is a wrong record, not a role to present.
        CompanyRole.Owner when IsPartnership(form) => "Owner (should be partner)",
        _ => EnumNames.Name(role)
    };

    /// <summary>
    /// The label of the action that turns a person into a partner: "maat" for the professional
    /// partnership, "member" for the member partnerships, otherwise "partner".
    /// </summary>
    public static string MakePartnerText(LegalForm form) =>
        form == LegalForm.ProfessionalPartnership ? "Make maat"
               : Companies.LegalForms.IsMemberPartnership(form) ? "Make member" : "Make partner";

    /// <summary>
    /// The partnership repair of an owner role, shared by the person page and the import review.
    /// An owner in a partnership is a partner: that rule has to be applied wherever a person's
    /// role in a partnership comes to be, or the import review and the add-to-company dialog
    /// would store a role the rule says is wrong while the person page converts it.
    /// </summary>
    public static (CompanyRole Role, bool Converted) Normalize(CompanyRole role, LegalForm form)
        => role == CompanyRole.Owner && IsPartnership(form)
            ? (CompanyRole.Partner, true) : (role, false);

    /// <summary>
    /// The UBO rules of each form, in the words of DESIGN.md 5.4: who counts as UBO, under which
    /// thresholds, and when nobody qualifies, who the pseudo UBO is. Every form that needs its own
    /// attention says something here; what needs nothing returns null.
    /// </summary>
    public static string? Explainer(LegalForm form) => form switch
    {
        LegalForm.StichtingAdministratiekantoor =>
            "STAK (stichting administratiekantoor): a stichting that holds shares and issues " +
            "certificates. The board (bestuurders) runs it; certificate holders (certificaathouders)" +
            " each hold their % of the certificates; they are not in the KvK extract. A certificate " +
            "holder with more than 25 % is UBO of the companies below; only when nobody qualifies are " +
            "the bestuurders pseudo-UBO.",
        LegalForm.EuropeanCompany =>
            "SE (Europese vennootschap): like an NV. Shareholders (aandeelhouders) own it, each with " +
            "a share; directors (bestuurders) run it; supervisory directors (commissarissen) supervise.",
        LegalForm.EuropeanCooperative =>
            "SCE (Europese coöperatieve vennootschap): like a coöperatie. Members (leden) and a " +
            "board (bestuurders).",
        LegalForm.EESV or LegalForm.Rederij =>
            "Rederij or EESV: at least two members (leden), each with their share; a manager " +
            "(boekhouder or bedrijfsleider) runs it. Nobody holds shares in it and it holds no shares itself.",
        LegalForm.Kerkgenootschap or LegalForm.PublicLawEntity =>
            "Kerkgenootschap or publiekrechtelijke rechtspersoon: no owners, shareholders or members; " +
            "record its board (bestuurders) and a contact person. It may hold shares in other companies.",
        LegalForm.SoleProprietorship =>
            "Eenmanszaak: one owner (eigenaar), a natural person, who owns 100 %. With two or more owners it is a VOF or a maatschap.",
        LegalForm.GeneralPartnership =>
            "VOF: everyone who owns it is a partner (vennoot), at least two, each with their share. There is no owner (eigenaar).",
        LegalForm.ProfessionalPartnership =>
            "Maatschap: everyone who owns it is a partner (maat), at least two, each with their share. There is no owner (eigenaar).",
        LegalForm.LimitedPartnership =>
            "CV: at least one managing partner (beherend vennoot), who runs it and is liable, and at " +
            "least one limited partner (commanditaire vennoot), who only puts in money.",
        LegalForm.PrivateLimitedCompany or LegalForm.PublicLimitedCompany =>
            "BV or NV: shareholders (aandeelhouders) own it, each with a share; directors (bestuurders) " +
            "run it; supervisory directors (commissarissen) supervise. Record anyone with more than 25 % " +
            "of the voting rights (stemrecht) without matching shares under Voting rights.",
        LegalForm.Foundation =>
            "Stichting: no owners or members; the board (bestuurders) runs it. Record the chair or " +
            "treasurer as director with that title. A STAK (administratiekantoor) also has certificate " +
            "holders (certificaathouders), each with their % of the certificates; they are not in the " +
            "KvK extract. Record a beneficiary (begunstigde) with their % of the assets (without a % " +
            "they are listed as share unknown), anyone with voting rights (stemrecht) with their %, and " +
            "anyone with other actual control (feitelijke zeggenschap) of the stichting; only when " +
            "nobody qualifies are the bestuurders pseudo-UBO.",
        LegalForm.Association or LegalForm.Cooperative =>
            "Vereniging or coöperatie: members (leden) and a board (bestuurders). Record the chair or " +
            "treasurer as director with that title.",
        LegalForm.HomeownersAssociation =>
            "VvE: the apartment owners are its members (leden); the board (bestuurders) runs it. " +
            "Record the chair as director with that title.",
        LegalForm.MutualInsurance =>
            "Onderlinge waarborgmaatschappij: the insured are its members (leden); the board " +
            "(bestuurders) runs it.",
        LegalForm.TrustOrFund =>
            "Trust or fund: record the settlor (founder), the trustees (as director) and the " +
            "beneficiaries with their %; each of them counts for the UBO.",
        LegalForm.ForeignEntity =>
            "Foreign legal entity: it follows its own law. Record its owners and directors as far " +
            "as they are known.",
        LegalForm.PrivateIndividual =>
            "Private client: the person themselves, without owners or a board.",
        _ => null
    };
}
