/*
 * Keeps one table of company fields and moves each field's value between the Customer and
 * CompanyProfile rows and text. All holds one CompanyField per key constant, and ByKey and
 * ProfileForm are built from it when the type initialises. Get reads a field as text, Put writes
 * text back and Show turns that text into what people read. The three methods share one text
 * format: "true"/"false" for booleans, yyyy-MM-dd for dates, enum member names, and null for
 * empty. A value from Get can therefore go straight into Put or Show. Put needs the profile row
 * for every field marked OnProfile.
 */
using System.Globalization;
using CustomerPortal.Data;
using CustomerPortal.Services.Localization;
using CustomerPortal.Services.Persons;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Services.Companies;

/// <summary>The data every company has, in order. Each key names one field and this one
/// place tells everything about it: its label, the section it sits in, what kind of value
/// it holds, what the client may do about it on the portal, whether it lives on the
/// company profile, and how long it may be.</summary>
public static class CompanyFields
{
    /// <summary>
    /// Each key is its own name through nameof, so the stored key for DisplayName is "DisplayName",
    /// and its proposal name becomes "Company.DisplayName". Renaming a constant changes the key it
    /// stands for.
    /// </summary>
    public const string DisplayName = nameof(DisplayName);
    public const string LegalForm = nameof(LegalForm);
    public const string LegalName = nameof(LegalName);
    public const string StatutorySeat = nameof(StatutorySeat);
    public const string KvkNumber = nameof(KvkNumber);
    public const string VatNumber = nameof(VatNumber);
    public const string Rsin = nameof(Rsin);
    public const string TradeNames = nameof(TradeNames);
    public const string FoundedOn = nameof(FoundedOn);
    public const string Reference = nameof(Reference);
    public const string Status = nameof(Status);
    public const string AccountManagerId = nameof(AccountManagerId);
    public const string PreferredLanguage = nameof(PreferredLanguage);
    public const string IsEmployer = nameof(IsEmployer);
    public const string IsLandlord = nameof(IsLandlord);
    public const string IsZzp = nameof(IsZzp);
    public const string BookkeepingSoftware = nameof(BookkeepingSoftware);
    public const string ClientSince = nameof(ClientSince);
    public const string Notes = nameof(Notes);
    public const string Country = nameof(Country);
    public const string Postcode = nameof(Postcode);
    public const string HouseNumber = nameof(HouseNumber);
    public const string Street = nameof(Street);
    public const string City = nameof(City);
    public const string InvoiceCountry = nameof(InvoiceCountry);
    public const string InvoicePostcode = nameof(InvoicePostcode);
    public const string InvoiceHouseNumber = nameof(InvoiceHouseNumber);
    public const string InvoiceStreet = nameof(InvoiceStreet);
    public const string InvoiceCity = nameof(InvoiceCity);
    public const string Phone = nameof(Phone);
    public const string Phone2 = nameof(Phone2);
    public const string Email = nameof(Email);
    public const string InvoiceEmail = nameof(InvoiceEmail);
    public const string Website = nameof(Website);
    public const string Iban = nameof(Iban);
    public const string IbanHolder = nameof(IbanHolder);
    public const string Lei = nameof(Lei);
    public const string PrincipalPlaceOfBusiness = nameof(PrincipalPlaceOfBusiness);
    public const string Nominees = nameof(Nominees);
    public const string NomineeNote = nameof(NomineeNote);
    public const string SourceOfFunds = nameof(SourceOfFunds);

    /// <summary>All company fields, in order: general first, office next, then the address,
    /// the bank and the anti-money-laundering questions.</summary>
    public static readonly IReadOnlyList<CompanyField> All =
    [
        new(DisplayName, "Name", "general", CompanyFieldKind.Text, ClientAccess.None, false, 200),
        new(LegalForm, "Legal form", "general", CompanyFieldKind.LegalForm, ClientAccess.Proposal, true, 200),
        new(LegalName, "Registered name", "general", CompanyFieldKind.Text, ClientAccess.Proposal, true, 200),
        new(StatutorySeat, "Statutory seat", "general", CompanyFieldKind.Text, ClientAccess.Proposal, true, 100),
        new(KvkNumber, "KvK number", "general", CompanyFieldKind.Text, ClientAccess.Proposal, true, 20),
        new(VatNumber, "VAT number", "general", CompanyFieldKind.Text, ClientAccess.Proposal, true, 30),
        new(Rsin, "RSIN", "general", CompanyFieldKind.Text, ClientAccess.Proposal, true, 20),
        new(TradeNames, "Trade names", "general", CompanyFieldKind.MultiLine, ClientAccess.Proposal, true, 1000),
        new(FoundedOn, "Founded on", "general", CompanyFieldKind.Date, ClientAccess.Proposal, true, 200),

        new(Reference, "Reference", "office", CompanyFieldKind.Text, ClientAccess.None, false, 100),
        new(Status, "Status", "office", CompanyFieldKind.Status, ClientAccess.None, false, 200),
        new(AccountManagerId, "Advisor", "office", CompanyFieldKind.Advisor, ClientAccess.None, false, 200),
        new(PreferredLanguage, "Preferred language", "office", CompanyFieldKind.Language, ClientAccess.None, false, 200),
        new(IsEmployer, "Employer", "office", CompanyFieldKind.Bool, ClientAccess.None, false, 200),
        new(IsLandlord, "Landlord", "office", CompanyFieldKind.Bool, ClientAccess.None, false, 200),
        new(IsZzp, "ZZP", "office", CompanyFieldKind.Bool, ClientAccess.None, false, 200),
        new(BookkeepingSoftware, "Bookkeeping software", "office", CompanyFieldKind.Text, ClientAccess.Proposal, false, 100),
        new(ClientSince, "Client since", "office", CompanyFieldKind.Date, ClientAccess.None, false, 200),
        new(Notes, "Internal notes", "office", CompanyFieldKind.MultiLine, ClientAccess.None, false, 4000),

        new(Country, "Country", "address", CompanyFieldKind.Country, ClientAccess.Direct, true, 2),
        new(Postcode, "Postcode", "address", CompanyFieldKind.Text, ClientAccess.Direct, true, 20),
        new(HouseNumber, "House number", "address", CompanyFieldKind.Text, ClientAccess.Direct, true, 20),
        new(Street, "Street", "address", CompanyFieldKind.Text, ClientAccess.Direct, true, 200),
        new(City, "City", "address", CompanyFieldKind.Text, ClientAccess.Direct, true, 100),
        new(InvoiceCountry, "Invoice country", "address", CompanyFieldKind.Country, ClientAccess.Direct, true, 2),
        new(InvoicePostcode, "Invoice postcode", "address", CompanyFieldKind.Text, ClientAccess.Direct, true, 20),
        new(InvoiceHouseNumber, "Invoice house number", "address", CompanyFieldKind.Text, ClientAccess.Direct, true, 20),
        new(InvoiceStreet, "Invoice street", "address", CompanyFieldKind.Text, ClientAccess.Direct, true, 200),
        new(InvoiceCity, "Invoice city", "address", CompanyFieldKind.Text, ClientAccess.Direct, true, 100),
        new(Phone, "Main phone", "address", CompanyFieldKind.Phone, ClientAccess.Direct, true, 40),
        new(Phone2, "Second phone", "address", CompanyFieldKind.Phone, ClientAccess.Direct, true, 40),
        new(Email, "General email address", "address", CompanyFieldKind.Email, ClientAccess.Direct, true, 320),
        new(InvoiceEmail, "Invoice email address", "address", CompanyFieldKind.Email, ClientAccess.Direct, true, 320),
        new(Website, "Website", "address", CompanyFieldKind.Text, ClientAccess.Direct, true, 200),
        new(Iban, "IBAN", "bank", CompanyFieldKind.Iban, ClientAccess.Confirm, true, 42),
        new(IbanHolder, "Account holder", "bank", CompanyFieldKind.Text, ClientAccess.Confirm, true, 200),

        new(Lei, "Legal Entity Identifier (LEI)", "wwft", CompanyFieldKind.Text, ClientAccess.Proposal, true, 20),
        new(PrincipalPlaceOfBusiness, "Principal place of business (if different)", "wwft", CompanyFieldKind.Text, ClientAccess.Proposal, true, 300),
        new(Nominees, "Nominee shareholders or directors", "wwft", CompanyFieldKind.YesNoUnknown, ClientAccess.Proposal, true, 200),
        new(NomineeNote, "Names and status of the nominees", "wwft", CompanyFieldKind.Text, ClientAccess.Proposal, true, 1000),
        new(SourceOfFunds, "Source of funds and wealth", "wwft", CompanyFieldKind.MultiLine, ClientAccess.Proposal, true, 2000),
    ];

    /// <summary>
    /// Static fields are initialised in the order they appear, so this line must stay below All, or
    /// All would still be null here. ToDictionary throws on a repeated key, which would make the
    /// whole type fail to initialise. The ordinal comparer makes lookups case-sensitive:
    /// "kvknumber" finds nothing.
    /// </summary>
    private static readonly Dictionary<string, CompanyField> ByKey = All.ToDictionary(f => f.Key, StringComparer.Ordinal);

    /// <summary>The invoice address group the staff page offers a copy of.</summary>
    public static readonly IReadOnlyList<string> InvoiceAddress =
    [
        InvoiceCountry, InvoicePostcode, InvoiceHouseNumber, InvoiceStreet, InvoiceCity,
    ];

    /// <summary>The fields the staff page keeps on its own "edit profile" form (every field
    /// on a profile row except the wwft ones).</summary>
    public static readonly IReadOnlyList<string> ProfileForm =
        All.Where(f => f.OnProfile && f.Section != "wwft").Select(f => f.Key).ToList();

    /// <summary>The field with a key, or null when the key names none.</summary>
    public static CompanyField? Find(string key) => ByKey.GetValueOrDefault(key);

    /// <summary>All fields of a portal section, in order.</summary>
    public static IEnumerable<CompanyField> In(string section) => All.Where(f => f.Section == section);

    /// <summary>The field a "Company.Key" proposal names, or null.</summary>
    public static CompanyField? FromProposal(string proposalField) =>
        proposalField.StartsWith("Company.", StringComparison.Ordinal)
            ? Find(proposalField["Company.".Length..])
            : null;

    /// <summary>The current value of a field as text; null when empty.</summary>
    public static string? Get(string key, Customer c, CompanyProfile? p) => key switch
    {
        DisplayName => c.DisplayName,
        Reference => c.Reference,
        Status => c.Status.ToString(),
        AccountManagerId => c.AccountManagerId == Guid.Empty ? null : c.AccountManagerId.ToString(),
        PreferredLanguage => c.PreferredLanguage,
        IsEmployer => Bool(c.IsEmployer),
        IsLandlord => Bool(c.IsLandlord),
        IsZzp => Bool(c.IsZzp),
        BookkeepingSoftware => c.BookkeepingSoftware,
        ClientSince => Date(c.ClientSince),
        Notes => c.Notes,

        LegalForm => p is null || p.LegalForm == Data.LegalForm.Unknown ? null : p.LegalForm.ToString(),
        LegalName => p?.LegalName,
        StatutorySeat => p?.StatutorySeat,
        KvkNumber => p?.KvkNumber,
        VatNumber => p?.VatNumber,
        Rsin => p?.Rsin,
        TradeNames => p?.TradeNames,
        FoundedOn => Date(p?.FoundedOn),
        Country => p?.Country,
        Postcode => p?.Postcode,
        HouseNumber => p?.HouseNumber,
        Street => p?.Street,
        City => p?.City,
        InvoiceCountry => p?.InvoiceCountry,
        InvoicePostcode => p?.InvoicePostcode,
        InvoiceHouseNumber => p?.InvoiceHouseNumber,
        InvoiceStreet => p?.InvoiceStreet,
        InvoiceCity => p?.InvoiceCity,
        Phone => p?.Phone,
        Phone2 => p?.Phone2,
        Email => p?.Email,
        InvoiceEmail => p?.InvoiceEmail,
        Website => p?.Website,
        Iban => p?.Iban,
        IbanHolder => p?.IbanHolder,
        Lei => p?.Lei,
        PrincipalPlaceOfBusiness => p?.PrincipalPlaceOfBusiness,
        Nominees => p?.Nominees is null ? null : Bool(p.Nominees.Value),
        NomineeNote => p?.NomineeNote,
        SourceOfFunds => p?.SourceOfFunds,
        _ => throw new ArgumentOutOfRangeException(nameof(key), key, "Not a company field."),
    };

    /// <summary>Writes a field's value (null clears). The field decides which row carries it;
    /// a profile field without a profile is a bug in the caller.</summary>
    internal static void Put(string key, Customer c, CompanyProfile? p, string? v)
    {
        // An unknown key fails here with the same exception type Get throws for it. This happens
        // before anything is written.
        var field = Find(key) ?? throw new ArgumentOutOfRangeException(nameof(key), key, "Not a company field.");
        // Every case below that writes through p! belongs to a field whose OnProfile flag is true,
        // and every Customer case belongs to a field whose flag is false. This check is what keeps
        // those p! dereferences from hitting null, so a field's flag and its case here must change
        // together.
        if (field.OnProfile && p is null)
            throw new InvalidOperationException($"The company profile is needed for {key}");

        // There is no default arm. A key that is in All but has no case here passes the checks
        // above and quietly writes nothing. Each of the 41 fields in All has a case at present.
        switch (key)
        {
            // A null value keeps the current name, so the display name can be changed but never
            // cleared.
            case DisplayName: c.DisplayName = v ?? c.DisplayName; break;
            case Reference: c.Reference = v; break;
            // A null value makes Enum.Parse throw, so a status cannot be cleared. Text that names
            // no member also throws. The expected text is what Get produces with ToString.
            case Status: c.Status = Enum.Parse<CustomerStatus>(v!); break;
            // Get reports Guid.Empty as null, but Put cannot take that null back, because
            // Guid.Parse throws on it. Writing the empty Guid's text stores Guid.Empty, which Get
            // then reads as null again.
            case AccountManagerId: c.AccountManagerId = Guid.Parse(v!); break;
            case PreferredLanguage: c.PreferredLanguage = v; break;
            // Only the exact text "true" stores true. Null, "True" and "yes" all store false,
            // which matches the lowercase text Bool writes.
            case IsEmployer: c.IsEmployer = v == "true"; break;
            case IsLandlord: c.IsLandlord = v == "true"; break;
            case IsZzp: c.IsZzp = v == "true"; break;
            case BookkeepingSoftware: c.BookkeepingSoftware = v; break;
            // Null clears the date. Any other text must match yyyy-MM-dd exactly; ParseDate
            // explains what fails.
            case ClientSince: c.ClientSince = ParseDate(v); break;
            case Notes: c.Notes = v; break;

            // Null maps back to LegalForm.Unknown, mirroring Get, which reports Unknown as null.
            // The same holds the other way, so a value read and written again is unchanged.
            case LegalForm: p!.LegalForm = v is null ? Data.LegalForm.Unknown : Enum.Parse<LegalForm>(v); break;
            case LegalName: p!.LegalName = v; break;
            case StatutorySeat: p!.StatutorySeat = v; break;
            case KvkNumber: p!.KvkNumber = v; break;
            case VatNumber: p!.VatNumber = v; break;
            case Rsin: p!.Rsin = v; break;
            case TradeNames: p!.TradeNames = v; break;
            case FoundedOn: p!.FoundedOn = ParseDate(v); break;
            // Clearing the country does not leave it empty: a null value resets it to "NL". The
            // invoice country, on the next lines, can be cleared.
            case Country: p!.Country = v ?? "NL"; break;
            case Postcode: p!.Postcode = v; break;
            case HouseNumber: p!.HouseNumber = v; break;
            case Street: p!.Street = v; break;
            case City: p!.City = v; break;
            case InvoiceCountry: p!.InvoiceCountry = v; break;
            case InvoicePostcode: p!.InvoicePostcode = v; break;
            case InvoiceHouseNumber: p!.InvoiceHouseNumber = v; break;
            case InvoiceStreet: p!.InvoiceStreet = v; break;
            case InvoiceCity: p!.InvoiceCity = v; break;
            case Phone: p!.Phone = v; break;
            case Phone2: p!.Phone2 = v; break;
            case Email: p!.Email = v; break;
            case InvoiceEmail: p!.InvoiceEmail = v; break;
            case Website: p!.Website = v; break;
            case Iban: p!.Iban = v; break;
            case IbanHolder: p!.IbanHolder = v; break;
            case Lei: p!.Lei = v; break;
            case PrincipalPlaceOfBusiness: p!.PrincipalPlaceOfBusiness = v; break;
            // This field has three states. Null means unknown, "true" means yes, and any other
            // text means no. Get gives back null, "true" or "false" to match.
            case Nominees: p!.Nominees = v is null ? null : v == "true"; break;
            case NomineeNote: p!.NomineeNote = v; break;
            case SourceOfFunds: p!.SourceOfFunds = v; break;
        }
    }

    /// <summary>A value as people read it: the field names the enumeration and the
    /// advisor a value points at, so no surface carries its own little switch.</summary>
    public static string Show(string? key, string? value, IStringLocalizer L, Func<Guid, string?>? advisorName = null)
    {
        // Null, empty and whitespace-only values all show the dash, whatever the field's kind,
        // before the key is looked up.
        if (string.IsNullOrWhiteSpace(value))
            return "—";

        // A null or unknown key gives a null kind, so no kind arm matches and the raw value is
        // returned. A guarded arm whose parse fails also falls through to the raw value. For
        // example, a Status of "Foo" shows as "Foo". For an advisor whose Guid parses, a missing
        // callback or a null name both show the dash. Trade names have the MultiLine kind, which
        // has no arm of its own, so they reach the key test near the end. Any Bool value other
        // than "true" shows No.
        return (key is null ? null : Find(key))?.Kind switch
        {
            CompanyFieldKind.LegalForm when Enum.TryParse<LegalForm>(value, out var f)
                => L[LegalForms.Name(f)].Value,
            CompanyFieldKind.Status when Enum.TryParse<CustomerStatus>(value, out var s)
                => L[EnumNames.Name(s)].Value,
            CompanyFieldKind.Advisor when Guid.TryParse(value, out var a)
                => advisorName?.Invoke(a) ?? "—",
            CompanyFieldKind.Language => Languages.Name(value),
            CompanyFieldKind.Country => L[Countries.Name(value)].Value,
            CompanyFieldKind.Bool => value == "true" ? L["Yes"].Value : L["No"].Value,
            CompanyFieldKind.YesNoUnknown => value == "true"
                ? L["Yes: someone acts as nominee for another"].Value
                : L["None: shareholders and directors act for themselves"].Value,
            CompanyFieldKind.Date when DateOnly.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                                                  DateTimeStyles.None, out var d)
                => d.ToString("d MMMM yyyy", LocalizerCulture.FormatCulture(L)),
            CompanyFieldKind.Iban => DutchNumbers.FormatIban(value),

            // Trade names are one value, several names: shown side by side.
            _ when key == TradeNames => string.Join(" · ", CompanyProfiles.TradeNameList(value)),
            _ => value,
        };
    }

    /// <summary>
    /// Writes the lowercase text that Put's checks and Show's Bool and YesNoUnknown arms compare
    /// against. A capitalised "True" would be read back as false.
    /// </summary>
    public static string Bool(bool value) => value ? "true" : "false";
    /// <summary>
    /// Null gives null, which Get uses for an empty date. The invariant culture keeps the digits
    /// and separators the same whatever the server's culture, so ParseDate and Show can always read
    /// the text back.
    /// </summary>
    public static string? Date(DateOnly? value) => value?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Null gives null, which clears the date. Anything not exactly yyyy-MM-dd, such as a value
    /// with a time part or day-first order, throws FormatException and stops Put. Show uses
    /// TryParseExact instead, so it shows such text raw rather than throwing.
    /// </summary>
    private static DateOnly? ParseDate(string? v) =>
        v is null ? null : DateOnly.ParseExact(v, "yyyy-MM-dd", CultureInfo.InvariantCulture);
}
