/*
 * Carries the company profile form between the stored records and the save path, with
 * DataAnnotations attributes checking each field on binding. From(Customer, CompanyProfile?) fills
 * it from storage: the profile fields come first, then the customer's own fields are laid over
 * them. Values turns the requested properties into a name-to-string dictionary through reflection,
 * and the profile service feeds that dictionary to its validation and saving. Posted recovers
 * which field names a submitted form actually carried.
 */
using CustomerPortal.Data;
using CustomerPortal.Services.Localization;
using System.ComponentModel.DataAnnotations;
namespace CustomerPortal.Services.Companies;

/// <summary>everything the "Profile" page used to edit, minus the user's own name and phone</summary>
public class CompanyProfileInput
{
    /// <summary>
    /// Non-nullable enum, so an input built with no stored profile holds the enum's default value.
    /// </summary>
    [Display(Name = "Legal form")] public LegalForm LegalForm { get; set; }
    [StringLength(200), Display(Name = "Registered name (if different)")] public string? LegalName { get; set; }
    [StringLength(100), Display(Name = "Statutory seat")] public string? StatutorySeat { get; set; }
    [StringLength(20), Display(Name = "Chamber of Commerce (KvK) number")] public string? KvkNumber { get; set; }
    [StringLength(30), Display(Name = "VAT number")] public string? VatNumber { get; set; }
    [StringLength(20), Display(Name = "RSIN")] public string? Rsin { get; set; }
    [StringLength(1000), Display(Name = "Trade names (one per line)")] public string? TradeNames { get; set; }
    [DataType(DataType.Date), Display(Name = "Founded on")] public DateOnly? FoundedOn { get; set; }
    [StringLength(200), Display(Name = "Street")] public string? Street { get; set; }
    [StringLength(20), Display(Name = "House number")] public string? HouseNumber { get; set; }
    [StringLength(20), Display(Name = "Postcode")] public string? Postcode { get; set; }
    [StringLength(100), Display(Name = "City")] public string? City { get; set; }
    /// <summary>
    /// A new input starts at "NL". From(CompanyProfile) then overwrites it with whatever country is
    /// stored.
    /// </summary>
    [Required, Display(Name = "Country")] public string Country { get; set; } = "NL";
    /// <summary>
    /// When false, Values blanks every invoice address key, so stale invoice data is cleared on
    /// save.
    /// </summary>
    [Display(Name = "Invoices go to a different address")] public bool SeparateInvoiceAddress { get; set; }
    [StringLength(200), Display(Name = "Street")] public string? InvoiceStreet { get; set; }
    [StringLength(20), Display(Name = "House number")] public string? InvoiceHouseNumber { get; set; }
    [StringLength(20), Display(Name = "Postcode")] public string? InvoicePostcode { get; set; }
    [StringLength(100), Display(Name = "City")] public string? InvoiceCity { get; set; }
    [Display(Name = "Country")] public string? InvoiceCountry { get; set; }
    /// <summary>
    /// The pattern ends in *, so an empty phone matches. Only the listed characters and digits
    /// pass, for example "+31 (0)20-123 45 67".
    /// </summary>
    [StringLength(40), RegularExpression(@"^[0-9+()\-. /]*$", ErrorMessage = "Use digits, spaces and + ( ) - . / only."),
     Display(Name = "Main phone")]
    public string? Phone { get; set; }
    [StringLength(40), RegularExpression(@"^[0-9+()\-. /]*$", ErrorMessage = "Use digits, spaces and + ( ) - . / only."),
     Display(Name = "Second phone")]
    public string? Phone2 { get; set; }
    [EmailAddress, StringLength(320), Display(Name = "General email address")] public string? Email { get; set; }
    [EmailAddress, StringLength(320), Display(Name = "Invoice email address")] public string? InvoiceEmail { get; set; }
    [StringLength(200), Display(Name = "Website")] public string? Website { get; set; }
    /// <summary>
    /// The stored value is passed through DutchNumbers.FormatIban before it is shown, so this limit
    /// applies to that shown form.
    /// </summary>
    [StringLength(42), Display(Name = "IBAN")] public string? Iban { get; set; }
    [StringLength(200), Display(Name = "Account holder")] public string? IbanHolder { get; set; }
    [StringLength(200), Display(Name = "Customer name")] public string? DisplayName { get; set; }
    [StringLength(100), Display(Name = "Your reference (optional)")] public string? Reference { get; set; }

    /// <summary>
    /// Nullable so the form can leave it unset. From copies it from the customer, not the profile.
    /// </summary>
    [Display(Name = "Status")] public CustomerStatus? Status { get; set; }
    [Display(Name = "Advisor")] public Guid? AccountManagerId { get; set; }
    [Display(Name = "Preferred language")] public string? PreferredLanguage { get; set; }
    [Display(Name = "Employer (has staff)")] public bool IsEmployer { get; set; }
    [Display(Name = "Landlord")] public bool IsLandlord { get; set; }
    [Display(Name = "ZZP (self-employed without staff)")] public bool IsZzp { get; set; }
    [StringLength(100), Display(Name = "Bookkeeping software")] public string? BookkeepingSoftware { get; set; }
    [DataType(DataType.Date), Display(Name = "Client since")] public DateOnly? ClientSince { get; set; }
    [StringLength(4000), Display(Name = "Internal notes (not visible to the customer)")] public string? Notes { get; set; }
    /// <summary>
    /// The regex demands exactly 20 characters. DataAnnotations treats null or empty as valid, so a
    /// blank LEI still passes.
    /// </summary>
    [StringLength(20), RegularExpression(@"^[A-Za-z0-9]{20}$", ErrorMessage = "An LEI has 20 letters and digits."),
     Display(Name = "Legal Entity Identifier (LEI)")]
    public string? Lei { get; set; }
    [StringLength(300), Display(Name = "Principal place of business (if different)")] public string? PrincipalPlaceOfBusiness { get; set; }
    /// <summary>
    /// Three states. In Values a null box falls through to the last switch arm and becomes null,
    /// while true or false go through CompanyFields.Bool.
    /// </summary>
    [Display(Name = "Nominee shareholders or directors")] public bool? Nominees { get; set; }
    [StringLength(1000), Display(Name = "Names and status of the nominees")] public string? NomineeNote { get; set; }
    [StringLength(2000), Display(Name = "Source of funds and wealth")] public string? SourceOfFunds { get; set; }

    /// <summary>fills the form from what is stored</summary>
    public static CompanyProfileInput From(Customer c, CompanyProfile? p)
    {
        // With no stored profile the defaults stay, for example Country "NL". The customer-level
        // fields below are set in either case.
        var input = p is null ? new CompanyProfileInput() : From(p);
        input.DisplayName = c.DisplayName;
        input.Reference = c.Reference;
        input.Status = c.Status;
        input.AccountManagerId = c.AccountManagerId;
        // The customer's stored language goes through Languages.Normalize before the form shows
        // it.
        input.PreferredLanguage = Languages.Normalize(c.PreferredLanguage);
        input.IsEmployer = c.IsEmployer;
        input.IsLandlord = c.IsLandlord;
        input.IsZzp = c.IsZzp;
        input.BookkeepingSoftware = c.BookkeepingSoftware;
        input.ClientSince = c.ClientSince;
        input.Notes = c.Notes;
        return input;
    }

    /// <summary>the form as values keyed by name</summary>
    public Dictionary<string, string?> Values(IEnumerable<string> keys)
    {
        // A key listed twice collapses in the hash set, so each property is read once.
        var values = new Dictionary<string, string?>();
        var wanted = keys.ToHashSet();
        // Keys that CompanyFields.Find does not recognise are skipped silently. GetProperty
        // matches the name case-sensitively.
        foreach (var key in wanted.Where(k => CompanyFields.Find(k) is not null))
        {
            // Null nullable properties box to null and land in the last arm, so an empty FoundedOn
            // yields null. Enums yield their member name, not their number.
            values[key] = typeof(CompanyProfileInput).GetProperty(key)!.GetValue(this) switch
            {
                bool b => CompanyFields.Bool(b),
                DateOnly d => CompanyFields.Date(d),
                Enum e => e.ToString(),
                Guid g => g.ToString(),
                var other => other?.ToString()
            };
        }
        // Checked against wanted directly, not through Find. Each key in
        // CompanyFields.InvoiceAddress is set to null, even one the caller did not request.
        if (wanted.Contains("SeparateInvoiceAddress") && !SeparateInvoiceAddress)
        {
            // no separate invoice address, drop what was entered
            foreach (var key in CompanyFields.InvoiceAddress) values[key] = null;
        }
        // Holds only recognised keys plus any invoice keys blanked above. Values are strings or
        // null.
        return values;
    }

    /// <summary>which HTML form fields were posted, minus the anti forgery token</summary>
    public static List<string> Posted(Microsoft.AspNetCore.Http.IFormCollection form, string prefix = "Input.") =>
        form.Keys
            .Where(k => k.StartsWith(prefix, StringComparison.Ordinal))
            .Select(k => k[prefix.Length..])
            .Where(k => CompanyFields.Find(k) is not null || k == nameof(SeparateInvoiceAddress))
            .Distinct()
            .ToList();

    /// <summary>
    /// SeparateInvoiceAddress is derived rather than stored. It is true when an invoice street,
    /// city or postcode exists, so a profile with only InvoiceCountry "BE" reads as false. Its
    /// invoice fields would then be blanked by Values on the next save.
    /// </summary>
    public static CompanyProfileInput From(CompanyProfile p) => new()
    {
        LegalForm = p.LegalForm,
        LegalName = p.LegalName,
        StatutorySeat = p.StatutorySeat,
        KvkNumber = p.KvkNumber,
        VatNumber = p.VatNumber,
        Rsin = p.Rsin,
        TradeNames = p.TradeNames,
        FoundedOn = p.FoundedOn,
        Street = p.Street,
        HouseNumber = p.HouseNumber,
        Postcode = p.Postcode,
        City = p.City,
        Country = p.Country,
        SeparateInvoiceAddress = p.InvoiceStreet is not null || p.InvoiceCity is not null || p.InvoicePostcode is not null,
        InvoiceStreet = p.InvoiceStreet,
        InvoiceHouseNumber = p.InvoiceHouseNumber,
        InvoicePostcode = p.InvoicePostcode,
        InvoiceCity = p.InvoiceCity,
        InvoiceCountry = p.InvoiceCountry,
        Phone = p.Phone,
        Phone2 = p.Phone2,
        Email = p.Email,
        InvoiceEmail = p.InvoiceEmail,
        Website = p.Website,
        Iban = p.Iban is null ? null : DutchNumbers.FormatIban(p.Iban),
        IbanHolder = p.IbanHolder
    };
}
