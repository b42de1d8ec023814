namespace CustomerPortal.Services.Wwft;

/// <summary>
/// Afgedrukte identiteitsgegevens van een document.
/// </summary>
/// <param name="Kind">“Passport” of “IdCard”.</param>
/// <param name="Format">“Td1”, “Td2” of “Td3”.</param>
/// <param name="DocumentCode">"P" (paspoort), "ID" of "I" .</param>
/// <param name="IssuingCountry">De statecode van de uitgevende instantie.</param>
/// <param name="DocumentNumber">Het documentnummer uit de MRZ.</param>
/// <param name="Nationality">De statecode in het MRZ – dat kan afwijken van de werkelijke nationaliteit.</param>
/// <param name="Surname">Achternaam, uit de MRZ.</param>
/// <param name="GivenNames">Voornamen, uit de MRZ.</param>
/// <param name="BirthDate">Geboortedatum; null als het ook niet te reconstrueren is.</param>
/// <param name="Sex">“M”, “F” of “X”.</param>
/// <param name="ExpiryDate">Vervaldatum; null als het ook niet te reconstrueren is.</param>
/// <param name="ChecksValid">Of alle aanwezige controlecijfers kloppen.</param>
/// <param name="FailedChecks">Welke controlecijfers niet klopten.</param>
public sealed record MrzData(
    string Kind,
    string Format,
    string DocumentCode,
    string IssuingCountry,
    string DocumentNumber,
    string Nationality,
    string Surname,
    string GivenNames,
    DateOnly? BirthDate,
    string Sex,
    DateOnly? ExpiryDate,
    bool ChecksValid,
    IReadOnlyList<string> FailedChecks
)
{
    /// <summary>
    /// Het documentnummer, gemaskeerd.
    /// </summary>
    public string MaskedNumber => MrzReader.Mask(DocumentNumber);

    /// <summary>
    /// Of het document al vervallen op de opgegeven datum.
    /// </summary>
    public bool IsExpired(DateOnly today) => ExpiryDate is { } e && e < today;
}
