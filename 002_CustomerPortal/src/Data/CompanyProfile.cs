/*
 * Holds a customer's registration numbers, trade names, visiting and invoice addresses, contact
 * addresses, bank details and ownership answers, plus who last changed it. The Customer navigation
 * starts as null! and must be loaded before use.
 */
namespace CustomerPortal.Data;

// Administrative record of a corporate client.
public class CompanyProfile
{
    public Guid CustomerId { get; set; }
    public Customer Customer { get; set; } = null!;
    public LegalForm LegalForm { get; set; }
    public string? LegalName { get; set; }
    public string? KvkNumber { get; set; }
    public string? Rsin { get; set; }
    public string? TradeNames { get; set; }
    public string? VatNumber { get; set; }
    public DateOnly? FoundedOn { get; set; }
    public string? StatutorySeat { get; set; }
    // VIES validation state of the VAT number
    public DateTimeOffset? VatCheckedAt { get; set; }
    /// <summary>
    /// A null value means no check result is stored, while true or false is the outcome recorded at
    /// VatCheckedAt. VatCheckName is stored together with that result.
    /// </summary>
    public bool? VatCheckValid { get; set; }
    public string? VatCheckName { get; set; }
    public string? Street { get; set; }
    public string? HouseNumber { get; set; }
    public string? Postcode { get; set; }
    public string? City { get; set; }
    /// <summary>
    /// Defaults to "NL", whereas InvoiceCountry stays null when unset.
    /// </summary>
    public string Country { get; set; } = "NL";
    public string? InvoiceStreet { get; set; }
    public string? InvoiceHouseNumber { get; set; }
    public string? InvoicePostcode { get; set; }
    public string? InvoiceCity { get; set; }
    public string? InvoiceCountry { get; set; }
    public string? Phone { get; set; }
    public string? Phone2 { get; set; }
    public string? Email { get; set; }
    public string? InvoiceEmail { get; set; }
    public string? MailConfirmedEmail { get; set; }
    public string? MailConfirmedInvoiceEmail { get; set; }
    public string? Website { get; set; }
    public string? Iban { get; set; }
    public string? IbanHolder { get; set; }
    /// <summary>
    /// A requested IBAN change is kept in these four Pending fields, apart from Iban and
    /// IbanHolder, together with when and by which user it was requested.
    /// </summary>
    public string? PendingIban { get; set; }
    public string? PendingIbanHolder { get; set; }
    public DateTimeOffset? PendingIbanRequestedAt { get; set; }
    public Guid? PendingIbanRequestedByUserId { get; set; }
    public string? Lei { get; set; }
    public string? PrincipalPlaceOfBusiness { get; set; }
    /// <summary>
    /// Nullable bool: null stays distinct from false, so an unanswered question can be told apart
    /// from a no.
    /// </summary>
    public bool? Nominees { get; set; }
    public string? NomineeNote { get; set; }
    public string? SourceOfFunds { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
    /// <summary>
    /// The editor's name is stored as text beside the user id.
    /// </summary>
    public Guid? UpdatedByUserId { get; set; }
    public string? UpdatedByName { get; set; }
}
