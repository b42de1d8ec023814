namespace CustomerPortal.Services.Companies;

using CustomerPortal.Data;

/// <summary>
/// Which company fields are asked of a client, depending on its legal form.
/// </summary>
public static class ClientFields
{
    public static bool IsPrivate(LegalForm form) => form == LegalForm.PrivateIndividual;

    /// <summary>Eenmanszaak and ZZP - always have <em>one</em> person, who is owner. No aandeelhouders, no statuten, no register B.</summary>
    public static bool IsSole(LegalForm form, bool zzp)
    {
        // Going through ClientKinds.Of means Unknown with zzp set is also treated as sole, not
        // only SoleProprietorship.
        var kind = ClientKinds.Of(form, zzp);

        return kind is ClientKind.Sole or ClientKind.Zzp;
    }

    /// <summary>
    /// Whether the UBOs are asked: only for a client that is not a natural person.
    /// </summary>
    public static bool AsksUbos(LegalForm form, bool zzp) => !ClientKinds.IsNaturalPerson(ClientKinds.Of(form, zzp));

    /// <summary>
    /// Fields that would not be asked, based on the legal form, because they are not required for the legal form. 
    /// </summary>
    public static IReadOnlySet<string> NotAsked(LegalForm form, bool zzp)
    {
        // Order matters. Private is checked first, then sole, and only then the partnership forms.
        // Every other form leaves all fields asked (an empty set).
        if (IsPrivate(form))
        {
            return NotForPrivate;
        }

        if (IsSole(form, zzp))
        {
            return NotForSole;
        }

        // The form itself is compared here, not LegalForms.RuleForm. Member partnerships that
        // ClientKinds counts as partnerships therefore still get the statutory seat asked.
        return form is LegalForm.GeneralPartnership or LegalForm.ProfessionalPartnership or LegalForm.LimitedPartnership
            ? NotForPartnership
            : [];
    }

    /// <summary>
    /// A private individual is a person with his own earnings tax — no statutory seat, no legal name, no KVK/LEI.
    /// </summary>
    private static readonly HashSet<string> NotForPrivate = ["LegalName", "StatutorySeat", "KvkNumber", "VatNumber", "Rsin",
        "TradeNames", "FoundedOn", "BookkeepingSoftware", "Lei", "PrincipalPlaceOfBusiness", "Nominees", "NomineeNote"];

    /// <summary>
    /// An eenmanszaak is not a legal person - no own name, no own seat, no own RSIN.
    /// </summary>
    private static readonly HashSet<string> NotForSole = ["LegalName", "StatutorySeat", "Rsin", "Lei"];

    /// <summary>
    /// A partnership is not a legal person - no statutory seat.
    /// </summary>
    private static readonly HashSet<string> NotForPartnership = ["StatutorySeat"];
}
