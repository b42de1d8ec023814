using CustomerPortal.Data;
namespace CustomerPortal.Services.Kvk;
/// <summary>
/// De rechtsvormwaarden van het KVK-veld "rechtsvorm" vertaald naar ons <see cref="LegalForm"/>.
/// Het veld <c>uitgebreideRechtsvorm</c> wordt alleen gebruikt wanneer <c>rechtsvorm</c> geen bekende
/// waarde oplevert. Waarden die in geen van beide worden herkend geven <c>null</c>.
/// </summary>
public static class KvkLegalForms
{
    /// <summary>
    /// Ordinal ignore-case comparison does not fold diacritics, so "Coöperatie" and "Cooperatie"
    /// each need their own key. Keys must stay unique under this comparer; a duplicate throws when
    /// the type is first used.
    /// </summary>
    private static readonly Dictionary<string, LegalForm> Forms =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["Eenmanszaak"]                                = LegalForm.SoleProprietorship,
            ["Eenmanszaak met Meerdere Eigenaren"]         = LegalForm.SoleProprietorship,
            ["Rederij"]                                    = LegalForm.Rederij,
            ["Maatschap"]                                  = LegalForm.ProfessionalPartnership,
            ["Vennootschap Onder Firma"]                   = LegalForm.GeneralPartnership,
            ["Rechtspersoon in oprichting"]                = LegalForm.Other,
            ["Commanditaire Vennootschap"]                 = LegalForm.LimitedPartnership,
            ["Besloten Vennootschap"]                      = LegalForm.PrivateLimitedCompany,
            ["Naamloze Vennootschap"]                      = LegalForm.PublicLimitedCompany,
            ["Coöperatie"]                                 = LegalForm.Cooperative,
            ["Cooperatie"]                                 = LegalForm.Cooperative,
            ["Onderlinge Waarborg Maatschappij"]           = LegalForm.MutualInsurance,
            ["Vereniging"]                                 = LegalForm.Association,
            ["Vereniging van Eigenaars"]                   = LegalForm.HomeownersAssociation,
            ["Kerkgenootschap"]                            = LegalForm.Kerkgenootschap,
            ["Stichting"]                                  = LegalForm.Foundation,
            ["Overige Privaatrechtelijke Rechtspersoon"]   = LegalForm.Other,
            ["Europese naamloze vennootschap (SE)"]        = LegalForm.EuropeanCompany,
            ["Europese naamloze vennootschap"]             = LegalForm.EuropeanCompany,
            ["Europees economisch samenwerkingsverband"]   = LegalForm.EESV,
            ["Europese coöperatieve vennootschap (SCE)"]   = LegalForm.EuropeanCooperative,
            ["Europese coöperatieve vennootschap"]         = LegalForm.EuropeanCooperative,
            ["Kapitaalvennootschap binnen EER"]            = LegalForm.ForeignEntity,
            ["Kapitaalvennootschap buiten EER"]            = LegalForm.ForeignEntity,
            ["Overige buitenlandse rechtspersoon of vennootschap"] = LegalForm.ForeignEntity,
            ["Publiekrechtelijke Rechtspersoon"]           = LegalForm.PublicLawEntity,
        };
    /// <summary>
    /// De vorm van de rechtspersoon. Eerst wordt het rechtsvormveld exact opgezocht; levert dat niets op,
    /// dan wordt <c>uitgebreideRechtsvorm</c> vergeleken met het begin van de bekende vormen.
    /// </summary>
    public static LegalForm? Map(string? rechtsvorm, string? uitgebreideRechtsvorm = null)
    {
        // Only surrounding whitespace is trimmed; inner spacing and diacritics must match a key
        // exactly, apart from letter case.
        if (!string.IsNullOrWhiteSpace(rechtsvorm) && Forms.TryGetValue(rechtsvorm.Trim(), out var form))
            return form;
        // This is reached only when rechtsvorm is empty or unknown. Trailing text after a known
        // form is allowed, so "Besloten Vennootschap met gewone structuur" gives
        // PrivateLimitedCompany.
        if (!string.IsNullOrWhiteSpace(uitgebreideRechtsvorm))
        {
            // Langste vorm eerst, zodat "Vereniging van Eigenaars" niet al bij "Vereniging" blijft hangen.
            var match = Forms.Where(f => uitgebreideRechtsvorm.Trim()
                                    .StartsWith(f.Key, StringComparison.OrdinalIgnoreCase))
                             .OrderByDescending(f => f.Key.Length)
                             .FirstOrDefault();
            // FirstOrDefault on a KeyValuePair gives a default pair with a null Key, and its Value
            // would be the enum's zero value. That is why the Key is tested, not the Value. Two
            // matching keys of equal length would have to be the same text, so the ordering never
            // has to break a tie.
            if (match.Key is not null) return match.Value;
        }
        // Both inputs null or whitespace also end here, so callers must handle null.
        return null;
    }
}
/// <summary>
/// Eén te vergelijken rij: de standplaats bij KVK met de portaalvestiging ernaast.
/// </summary>
public sealed record KvkLocationRow(KvkBranch Branch, CompanyLocation? Current, bool Same, bool Suggested);
/// <summary>
/// De per standplaats vergeleken gegevens van een KVK-nummer, met de vestigingen die niet bij KVK voorkomen.
/// </summary>
public sealed record KvkLocationPreview(string KvkNumber, KvkEnvironment Environment, int Total,
    List<KvkLocationRow> Rows, List<CompanyLocation> NotAtKvk, string Sealed);
/// <summary>Wat een import van de standplaatsen wijzigde en welke problemen optraden.</summary>
public sealed record KvkLocationImportResult(List<string> Changes, List<string> Problems);
