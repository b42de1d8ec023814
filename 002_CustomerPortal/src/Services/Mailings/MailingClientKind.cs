/*
 * Maps legal forms onto the audience groups a mailing can target. All lists the kinds, ByForm
 * inverts it into a form-to-key lookup, and Of, Chosen and NameOf resolve customers, form
 * selections and stored keys against those two tables.
 */
using CustomerPortal.Data;
using CustomerPortal.Services.Companies;

namespace CustomerPortal.Services.Mailings;

public sealed record MailingClientKind(string Key, string Name, string Icon, IReadOnlyList<LegalForm> Forms);

public static class MailingKinds
{
    /// <summary>
    /// General has no entry in All, so Find returns null for it and only NameOf gives it a display
    /// name.
    /// </summary>
    public const string General = "general";
    public const string Capital = "capital";
    public const string Partnership = "partnership";
    public const string Sole = "sole";
    public const string Private = "private";
    public const string NonProfit = "nonprofit";
    public const string Other = "other";

    /// <summary>
    /// Chosen returns kinds in this order, and every entry uses its key as its icon.
    /// </summary>
    public static readonly IReadOnlyList<MailingClientKind> All =
    [
        new(Capital, "BV / NV", Capital, [
            LegalForm.PrivateLimitedCompany,
            LegalForm.PublicLimitedCompany,
            LegalForm.EuropeanCompany]),
        new(Partnership, "VOF / maatschap / CV", Partnership, [
            LegalForm.GeneralPartnership,
            LegalForm.ProfessionalPartnership,
            LegalForm.LimitedPartnership,
            LegalForm.Rederij,
            LegalForm.EESV]),
        new(Sole, "Sole proprietorship / zzp", Sole, [LegalForm.SoleProprietorship]),
        new(Private, "Private individual", Private, [LegalForm.PrivateIndividual]),
        new(NonProfit, "Foundation / association", NonProfit, [
            LegalForm.Foundation,
            LegalForm.StichtingAdministratiekantoor,
            LegalForm.Association,
            LegalForm.Cooperative,
            LegalForm.EuropeanCooperative,
            LegalForm.MutualInsurance,
            LegalForm.HomeownersAssociation,
            LegalForm.Kerkgenootschap]),
        new(Other, "Others", Other, [
            LegalForm.ForeignEntity,
            LegalForm.TrustOrFund,
            LegalForm.PublicLawEntity,
            LegalForm.Other,
            LegalForm.Unknown]),
    ];

    /// <summary>
    /// ToDictionary throws on a repeated key, so a form listed under two kinds makes the class fail
    /// to initialise; each form must belong to exactly one kind.
    /// </summary>
    private static readonly Dictionary<LegalForm, string> ByForm =
        All.SelectMany(k => k.Forms.Select(f => (f, k.Key)))
           .ToDictionary(x => x.f, x => x.Key);

    /// <summary>
    /// Linear scan of All; unknown keys give null.
    /// </summary>
    public static MailingClientKind? Find(string key) => All.FirstOrDefault(k => k.Key == key);

    /// <summary>
    /// Which client kind a customer falls into. The zzp flag wins over the form.
    /// </summary>
    public static string Of(LegalForm form, bool zzp) =>
        ClientKinds.Of(form, zzp) == ClientKind.Zzp
            ? Sole
            : ByForm.GetValueOrDefault(form, Other);

    /// <summary>The kinds that hold any of the selected forms. Empty selection = all kinds.</summary>
    public static IReadOnlyList<MailingClientKind> Chosen(IReadOnlyCollection<LegalForm> forms) =>
        forms.Count == 0 ? All : All.Where(k => k.Forms.Any(forms.Contains)).ToList();

    /// <summary>
    /// Unknown keys fall back to the key itself, so "legacy" shows as "legacy" while "capital"
    /// shows as "BV / NV".
    /// </summary>
    public static string NameOf(string key) =>
        key is General or null ? "General" : Find(key)?.Name ?? key;
}
