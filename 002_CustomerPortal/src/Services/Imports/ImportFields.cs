/*
 * Describes the customer fields an upload can fill, matches a file's column headers to them, and
 * turns raw cell text into typed values. Every comparison goes through Normalize, so header names
 * and cell values match whatever their case, accents, spacing or punctuation. Guess builds a
 * lookup from each field's translated labels, its own label and its synonyms, then scans the
 * headers once from left to right. The Parse methods follow one pattern: blank input gives null,
 * then text is tried against lookup tables that Words builds once when the type initializes. A
 * cell that means nothing known gives null rather than an error.
 */
using System.Globalization;
using System.Text;
using CustomerPortal.Data;
using CustomerPortal.Services.Companies;
using CustomerPortal.Services.Localization;

namespace CustomerPortal.Services.Imports;

/// <summary>The fields a customer can be built from, what they are called, and guessing which ones an uploaded file has.</summary>
/// <remarks>Header names are matched on their normalized form (lower case, accents, spacing and punctuation dropped), so
/// "BTW ID", "btw-id" and "Btw_id" all find the same field.</remarks>
public static class ImportFields
{
    /// <summary>
    /// These key strings are what Guess returns and what ByKey is indexed by, so every key in All
    /// must be unique.
    /// </summary>
    public const string Name = "name";
    public const string Reference = "reference";
    public const string Notes = "notes";
    public const string Status = "status";
    public const string Language = "language";
    public const string AccountManager = "accountManager";
    public const string Parent = "parent";
    public const string ParentShare = "parentShare";
    public const string Employer = "employer";
    public const string Landlord = "landlord";
    public const string Zzp = "zzp";

    public const string LegalForm = "legalForm";
    public const string LegalName = "legalName";
    public const string Kvk = "kvk";
    public const string Vat = "vat";
    public const string FoundedOn = "foundedOn";

    public const string Street = "street";
    public const string HouseNumber = "houseNumber";
    public const string Postcode = "postcode";
    public const string City = "city";
    public const string Country = "country";

    public const string InvoiceStreet = "invoiceStreet";
    public const string InvoiceHouseNumber = "invoiceHouseNumber";
    public const string InvoicePostcode = "invoicePostcode";
    public const string InvoiceCity = "invoiceCity";
    public const string InvoiceCountry = "invoiceCountry";

    public const string Phone = "phone";
    public const string Phone2 = "phone2";
    public const string Email = "email";
    public const string InvoiceEmail = "invoiceEmail";
    public const string Website = "website";

    public const string Sbi = "sbi";
    public const string SbiMain = "sbiMain";

    public const string Iban = "iban";
    public const string IbanHolder = "ibanHolder";

    public const string ContactFullName = "contactName";
    public const string ContactFirstName = "contactFirstName";
    public const string ContactPrefix = "contactPrefix";
    public const string ContactLastName = "contactLastName";
    public const string ContactEmail = "contactEmail";
    public const string ContactPhone = "contactPhone";
    public const string ContactRole = "contactRole";
    public const string ContactDateOfBirth = "contactDateOfBirth";

    /// <summary>
    /// The order of this list matters. Guess walks it from top to bottom and keeps the first field
    /// that claims a normalized name, so a field placed higher wins any label or synonym it shares
    /// with a field placed lower.
    /// </summary>
    public static readonly IReadOnlyList<ImportField> All =
    [
        new(Name, "Company name", ImportFieldGroup.Company, 200, [
            "Bedrijfsnaam", "Naam", "Company", "Name", "Bedrijf", "Klantnaam", "Customer name", "Customer", "Klant",
            "Relatienaam", "Relatie", "Organisatie", "Organisation", "Organization", "Naam bedrijf", "Handelsnaam",
            "Trade name", "Debiteurnaam", "Company name"]),
        new(Reference, "Reference", ImportFieldGroup.Company, 100, [
            "Referentie", "Ref", "Klantnummer", "Customer number", "Customer no", "Debiteurnummer", "Debtor number",
            "Relatienummer", "Klantcode", "Customer code", "Code"]),
        new(Notes, "Internal notes", ImportFieldGroup.Company, 4000, [
            "Notities", "Notes", "Opmerkingen", "Opmerking", "Remarks", "Comments", "Memo", "Interne notities", "Notitie"]),
        new(Status, "Status", ImportFieldGroup.Company, 20, ["Status"]),
        new(Language, "Preferred language", ImportFieldGroup.Company, 20, [
            "Voorkeurstaal", "Taal", "Language", "Correspondentietaal"]),
        new(AccountManager, "Advisor", ImportFieldGroup.Company, 320, [
            "Adviseur", "Advisor", "Adviser", "Accountmanager", "Account manager", "Relatiebeheerder", "Behandelaar",
            "Manager", "Verantwoordelijke"]),
        new(Parent, "Parent company (holding)", ImportFieldGroup.Company, 200, [
            "Moederbedrijf", "Parent company", "Holding", "Moedermaatschappij", "Parent", "Holdingmaatschappij", "Moeder"]),
        new(ParentShare, "Parent's share (%)", ImportFieldGroup.Company, 20, [
            "Aandeel moederbedrijf", "Aandeel", "Share", "Belang", "Deelnemingspercentage", "Parent share", "Percentage"]),
        new(Employer, "Employer (has staff)", ImportFieldGroup.Company, 20, [
            "Werkgever", "Employer", "Heeft personeel", "Personeel", "Has staff", "Has employees", "Loonadministratie"]),
        new(Landlord, "Landlord", ImportFieldGroup.Company, 20, [
            "Verhuurder", "Verhuur", "Landlord", "Lets property", "Rental"]),
        new(Zzp, "ZZP (self-employed without staff)", ImportFieldGroup.Company, 20, [
            "ZZP", "ZZP'er", "Zelfstandige zonder personeel", "Zelfstandige", "Self-employed", "Freelancer"]),

        new(LegalForm, "Legal form", ImportFieldGroup.Details, 100, [
            "Rechtsvorm", "Bedrijfsvorm", "Ondernemingsvorm", "Legal entity", "Entity type", "Legal form"]),
        new(LegalName, "Registered name", ImportFieldGroup.Details, 200, [
            "Statutaire naam", "Registered name", "Legal name", "Officiele naam", "Official name", "Naam KvK",
            "Statutairenaam"]),
        new(Kvk, "KvK number", ImportFieldGroup.Details, 20, [
            "KvK", "KvK-nummer", "KvK nr", "KvKnr", "Kamer van Koophandel", "Kamer van Koophandel nummer",
            "Chamber of Commerce", "Chamber of Commerce number", "CoC", "CoC number", "Registration number",
            "Inschrijvingsnummer", "Handelsregisternummer"]),
        new(Vat, "VAT number", ImportFieldGroup.Details, 30, [
            "BTW", "BTW-nummer", "BTW nr", "BTWnr", "BTW-id", "BTW id", "Btw-identificatienummer", "VAT", "VAT number",
            "VAT ID", "VAT no", "Omzetbelastingnummer", "OB-nummer"]),
        new(FoundedOn, "Founded on", ImportFieldGroup.Details, 20, [
            "Oprichtingsdatum", "Datum oprichting", "Datum van oprichting", "Opgericht", "Oprichting", "Founded",
            "Founding date", "Date founded", "Incorporation date", "Date of incorporation", "Established",
            "Date established"], IsDate: true),

        new(Street, "Street", ImportFieldGroup.Details, 200, [
            "Straat", "Straatnaam", "Adres", "Address", "Bezoekadres", "Visiting address", "Street name",
            "Address line 1", "Vestigingsadres"]),
        new(HouseNumber, "House number", ImportFieldGroup.Details, 20, [
            "Huisnummer", "Huisnr", "Nr", "Number", "House no", "Huisnummer en toevoeging"]),
        new(Postcode, "Postcode", ImportFieldGroup.Details, 20, [
            "Zip", "Zip code", "Zipcode", "Postal code", "Post code", "Postcode bezoekadres"]),
        new(City, "City", ImportFieldGroup.Details, 100, [
            "Plaats", "Woonplaats", "Vestigingsplaats", "Stad", "Town", "Plaatsnaam", "Place"]),
        new(Country, "Country", ImportFieldGroup.Details, 60, [
            "Land", "Landcode", "Country code"]),

        new(InvoiceStreet, "Invoice street", ImportFieldGroup.Details, 200, [
            "Factuur straat", "Factuurstraat", "Factuuradres", "Postadres", "Postal address", "Billing address",
            "Billing street", "Straat factuuradres", "Straat postadres"]),
        new(InvoiceHouseNumber, "Invoice house number", ImportFieldGroup.Details, 20, [
            "Factuur huisnummer", "Huisnummer factuuradres", "Huisnummer postadres", "Billing house number"]),
        new(InvoicePostcode, "Invoice postcode", ImportFieldGroup.Details, 20, [
            "Factuur postcode", "Postcode factuuradres", "Postcode postadres", "Billing zip", "Billing postcode",
            "Billing postal code"]),
        new(InvoiceCity, "Invoice city", ImportFieldGroup.Details, 100, [
            "Factuur plaats", "Plaats factuuradres", "Plaats postadres", "Billing city", "Postplaats"]),
        new(InvoiceCountry, "Invoice country", ImportFieldGroup.Details, 60, [
            "Factuur land", "Land factuuradres", "Land postadres", "Billing country"]),

        new(Phone, "Main phone", ImportFieldGroup.Details, 40, [
            "Telefoon", "Telefoonnummer", "Tel", "Phone", "Phone number", "Telephone", "Tel nr", "Telefoonnr",
            "Telefoon algemeen"]),
        new(Phone2, "Second phone", ImportFieldGroup.Details, 40, [
            "Mobiel", "Mobile", "Mobiel nummer", "Mobiele telefoon", "Telefoon 2", "Phone 2", "GSM",
            "Tweede telefoonnummer", "Mobile phone"]),
        new(Email, "General email address", ImportFieldGroup.Details, 320, [
            "E-mail", "Email", "E-mailadres", "Emailadres", "Mail", "Email address", "E-mail algemeen",
            "Algemeen e-mailadres"]),
        new(InvoiceEmail, "Invoice email address", ImportFieldGroup.Details, 320, [
            "Factuur e-mail", "Factuuremail", "E-mail facturen", "Billing email", "Invoice email",
            "E-mailadres facturen", "E-mailadres voor facturen", "E-mail factuur"]),
        new(Website, "Website", ImportFieldGroup.Details, 200, [
            "Web", "Site", "Homepage", "URL", "Internet", "Webadres", "Internetadres"]),

        new(Sbi, "SBI codes", ImportFieldGroup.Details, 2000, [
            "SBI", "SBI-code", "SBI-codes", "SBI code", "SBI-nummer", "SBI activiteiten", "SBI-activiteiten",
            "Activiteiten", "Bedrijfsactiviteiten", "Activities", "Business activities", "Activity codes", "Branchecode",
            "SBI activities"]),
        new(SbiMain, "Main activity (SBI)", ImportFieldGroup.Details, 400, [
            "Hoofdactiviteit", "Hoofd-SBI", "SBI hoofdactiviteit", "Hoofdactiviteit SBI", "Hoofd SBI-code", "Main activity",
            "Main SBI", "Main SBI code", "Primary activity"]),

        new(Iban, "IBAN", ImportFieldGroup.Details, 42, [
            "Rekeningnummer", "Bankrekening", "Bankrekeningnummer", "Bank account", "IBAN-nummer", "IBAN nummer",
            "Bank account number"]),
        new(IbanHolder, "Account holder", ImportFieldGroup.Details, 200, [
            "Rekeninghouder", "Naam rekeninghouder", "Tenaamstelling", "Ten name van", "Account name",
            "Bank account holder", "Account holder name"]),

        new(ContactFullName, "Contact person (full name)", ImportFieldGroup.Contact, 250, [
            "Contactpersoon", "Contact", "Contact person", "Contact name", "Naam contactpersoon", "Contactpersoon naam"]),
        new(ContactFirstName, "Contact first name", ImportFieldGroup.Contact, 100, [
            "Voornaam", "First name", "Voornaam contactpersoon", "Contactpersoon voornaam", "Given name", "Roepnaam"]),
        new(ContactPrefix, "Contact name prefix", ImportFieldGroup.Contact, 20, [
            "Tussenvoegsel", "Tussenvoegsels", "Prefix", "Voorvoegsel", "Tussenvoegsel contactpersoon", "Name prefix"]),
        new(ContactLastName, "Contact last name", ImportFieldGroup.Contact, 100, [
            "Achternaam", "Last name", "Surname", "Family name", "Achternaam contactpersoon", "Contactpersoon achternaam"]),
        new(ContactEmail, "Contact email address", ImportFieldGroup.Contact, 320, [
            "E-mail contactpersoon", "Contactpersoon e-mail", "Contact e-mail", "Contact email", "E-mailadres contactpersoon"]),
        new(ContactPhone, "Contact phone", ImportFieldGroup.Contact, 40, [
            "Telefoon contactpersoon", "Contactpersoon telefoon", "Contact telephone", "Contact phone number",
            "Mobiel contactpersoon"]),
        new(ContactRole, "Contact role", ImportFieldGroup.Contact, 100, [
            "Functie", "Rol", "Role", "Function", "Job title", "Functie contactpersoon"]),
        new(ContactDateOfBirth, "Contact date of birth", ImportFieldGroup.Contact, 20, [
            "Geboortedatum", "Date of birth", "Birth date", "Birthdate", "DOB"], IsDate: true),
    ];

    /// <summary>
    /// ToDictionary throws on a repeated key, so a duplicate key in All makes the whole type fail
    /// to initialize. This field has to stay below All, because static initializers run in text
    /// order and All would still be null here.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, ImportField> ByKey = All.ToDictionary(f => f.Key);

    /// <summary>Match each known field to the first header that means it, comparing normalized names: the field's
    /// translated labels, its own label and its synonyms. When two fields share a name, the one listed first keeps it.</summary>
    public static Dictionary<string, int> Guess(IReadOnlyList<string> headers,
        Func<ImportField, IEnumerable<string>> translatedLabels)
    {
        // Maps a normalized name to a field key. It is rebuilt on every call because the
        // translated labels depend on the caller. TryAdd keeps the first claim, and the outer loop
        // runs over fields, so an earlier field's synonym beats a later field's label.
        var exact = new Dictionary<string, string>();
        foreach (var field in All)
            foreach (var name in translatedLabels(field).Prepend(field.Label).Concat(field.Synonyms))
                exact.TryAdd(Normalize(name), field.Key);

        // Maps a field key to a header index. The scan runs left to right and skips keys already
        // taken, so with headers ["Naam", "Company"] both mean Name and the result is {"name": 0};
        // column 1 stays unassigned. Headers that match nothing are simply absent from the result.
        var assigned = new Dictionary<string, int>();
        for (var i = 0; i < headers.Count; i++)
            if (exact.TryGetValue(Normalize(headers[i]), out var key) && !assigned.ContainsKey(key)) assigned[key] = i;

        return assigned;
    }

    /// <summary>Lower case, accent folded, only letters and digits - the form header names are compared in.</summary>
    public static string Normalize(string? text)
    {
        // Null and empty both give "", which callers such as ParseYesNo rely on to fall through to
        // null.
        if (string.IsNullOrEmpty(text)) return "";
        var sb = new StringBuilder();
        // FormD splits "é" into "e" plus a combining mark. The mark is dropped and the remaining
        // letters are lowercased invariantly, so "Privé" gives "prive" and "BTW-id" gives "btwid".
        // Each UTF-16 char is tested on its own, so characters outside the Basic Multilingual
        // Plane are dropped.
        foreach (var c in text.Normalize(NormalizationForm.FormD))
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark && char.IsLetterOrDigit(c))
                sb.Append(char.ToLowerInvariant(c));

        return sb.ToString();
    }

    /// <summary>
    /// Inverts a value-to-words table into a normalized-word-to-value lookup. Spellings that
    /// normalize alike, such as "B.V." and "BV", collapse into one key. If two values claim the
    /// same normalized word, g.First() keeps the first one yielded.
    /// </summary>
    private static Dictionary<string, T> Words<T>(Dictionary<T, string[]> words) => words
        .SelectMany(kv => kv.Value.Select(w => (word: Normalize(w), value: kv.Key)))
        .GroupBy(x => x.word)
        .ToDictionary(g => g.Key, g => g.First().value);

    /// <summary>The legal form a cell means, in Dutch or English ("BV", "Besloten vennootschap",
    /// "Private limited company", "Ltd"). <paramref name="names"/> are the translated entity names - pass them when the
    /// chosen language's values differ from the English ones. A value that merely contains a name ("BV Bakkerij") is as
    /// good as a bare one; <c>null</c> only when the cell names nothing the app knows.</summary>
    public static LegalForm? ParseLegalForm(string? text, IEnumerable<(LegalForm Form, string Name)> names)
    {
        // Blank text gives null before any lookup is built.
        if (string.IsNullOrWhiteSpace(text)) return null;

        // Copies the shared table so the caller's names never leak into it between calls. TryAdd
        // means a built-in word wins when a translated name normalizes to the same text.
        var words = new Dictionary<string, LegalForm>(LegalFormWords);
        foreach (var (form, name) in names)
            words.TryAdd(Normalize(name), form);

        // Step one is an exact match on the whole cell, so "B.V." becomes "bv" and is found
        // directly.
        if (words.TryGetValue(Normalize(text), out var direct)) return direct;

        var normal = Normalize(text);
        // Step two looks for a known name inside the cell. Only names of five or more normalized
        // characters count, and the longest one found wins. "Stichting Administratiekantoor
        // Jansen" contains "stichting", "administratiekantoor" and
        // "stichtingadministratiekantoor", and the longest picks StichtingAdministratiekantoor.
        var inside = words
            .Where(w => w.Key.Length >= 5 && normal.Contains(w.Key))      // long enough not to be a stray letter
            .OrderByDescending(w => w.Key.Length)
            .FirstOrDefault();
        // FirstOrDefault on an empty sequence gives a default pair whose Key is null, which is how
        // "nothing found" is detected here.
        if (inside.Key is not null) return inside.Value;

        // Step three catches short forms the containment step ignores. Dots are removed first, the
        // cell is split on separators, and the first token that matches wins. "Bakkerij de Vries
        // B.V." gives the tokens Bakkerij, de, Vries and BV, and BV gives PrivateLimitedCompany.
        foreach (var part in text.Replace(".", "")
                     .Split([' ', '(', ')', ',', '/', ';', '-', '&'], StringSplitOptions.RemoveEmptyEntries))
            if (words.TryGetValue(Normalize(part), out var form)) return form;

        return null;
    }

    /// <summary>
    /// Names of fewer than five normalized characters, such as "bv", "ua" or "se", can only match
    /// through ParseLegalForm's whole-cell or single-token steps, never by containment.
    /// </summary>
    private static readonly Dictionary<string, LegalForm> LegalFormWords = Words(new Dictionary<LegalForm, string[]>
    {
        [CustomerPortal.Data.LegalForm.PrivateLimitedCompany] = ["BV", "B.V.", "Besloten vennootschap",
            "Besloten vennootschap met beperkte aansprakelijkheid", "Private limited company", "Ltd", "Limited",
            "BVBA", "BV io", "BV i.o.", "GmbH"],
        [CustomerPortal.Data.LegalForm.SoleProprietorship] = ["Eenmanszaak", "Eenmanszaak met meer dan een eigenaar", "EZ",
            "Sole proprietorship", "Sole proprietor", "Sole trader", "ZZP", "ZZP'er", "ZZPer"],
        [CustomerPortal.Data.LegalForm.GeneralPartnership] = ["VOF", "V.O.F.", "Vennootschap onder firma", "General partnership",
            "Partnership"],
        [CustomerPortal.Data.LegalForm.LimitedPartnership] = ["CV", "C.V.", "Commanditaire vennootschap", "Limited partnership", "LP"],
        [CustomerPortal.Data.LegalForm.PublicLimitedCompany] = ["NV", "N.V.", "Naamloze vennootschap", "Public limited company", "PLC"],
        [CustomerPortal.Data.LegalForm.Foundation] = ["Stichting", "Foundation"],
        [CustomerPortal.Data.LegalForm.StichtingAdministratiekantoor] = ["STAK", "Stichting administratiekantoor", "Administratiekantoor",
            "Trust office foundation", "Trust office"],
        [CustomerPortal.Data.LegalForm.Association] = ["Vereniging", "Association", "Vereniging met volledige rechtsbevoegdheid",
            "Vereniging met beperkte rechtsbevoegdheid"],
        [CustomerPortal.Data.LegalForm.Kerkgenootschap] = ["Kerkgenootschap", "Church", "Religious community"],
        [CustomerPortal.Data.LegalForm.EuropeanCompany] = ["SE", "S.E.", "Europese vennootschap", "Europese naamloze vennootschap",
            "European company", "Societas Europaea"],
        [CustomerPortal.Data.LegalForm.EuropeanCooperative] = ["SCE", "S.C.E.", "Europese cooperatieve vennootschap",
            "Europese coöperatieve vennootschap", "European cooperative society", "Societas Cooperativa Europaea"],
        [CustomerPortal.Data.LegalForm.EESV] = ["EESV", "E.E.S.V.", "Europees economisch samenwerkingsverband", "EEIG",
            "European economic interest grouping"],
        [CustomerPortal.Data.LegalForm.Rederij] = ["Rederij", "Shipping partnership"],
        [CustomerPortal.Data.LegalForm.PublicLawEntity] = ["Publiekrechtelijke rechtspersoon", "Public-law entity", "Public law entity",
            "Public body"],
        [CustomerPortal.Data.LegalForm.HomeownersAssociation] = ["VvE", "V.v.E.", "Vereniging van eigenaars", "Vereniging van eigenaren",
            "Owners' association", "Homeowners association", "HOA"],
        [CustomerPortal.Data.LegalForm.Cooperative] = ["Cooperatie", "Coöperatie", "Cooperatieve vereniging", "Cooperative", "Coop",
            "Cooperatie UA", "Coöperatie U.A.", "UA", "U.A.", "WA", "BA"],
        [CustomerPortal.Data.LegalForm.ProfessionalPartnership] = ["Maatschap", "Professional partnership"],
        [CustomerPortal.Data.LegalForm.PrivateIndividual] = ["Particulier", "Prive", "Privé", "Privepersoon", "Private individual",
            "Individual", "Natuurlijk persoon", "Natural person", "Private"],
        [CustomerPortal.Data.LegalForm.Other] = ["Other", "Overig", "Overige", "Anders"],
    });

    /// <summary>
    /// Both sets are looked up with Normalize's output, so every entry must already be lowercase
    /// letters and digits. An entry written with punctuation or capitals would never match.
    /// </summary>
    private static readonly HashSet<string> YesWords =
        ["ja", "j", "yes", "y", "1", "true", "waar", "x", "v"];
    private static readonly HashSet<string> NoWords = ["nee", "n", "no", "0", "false", "onwaar", "geen"];

    public static CustomerStatus? ParseStatus(string? text)
    {
        // Blank text gives null here, and so does unknown text below; neither throws.
        if (string.IsNullOrWhiteSpace(text)) return null;
        // Spellings that normalize alike, such as "Beeindigd" and "Beëindigd", share one key in
        // StatusWords.
        return StatusWords.TryGetValue(Normalize(text), out var status) ? status : null;
    }

    private static readonly Dictionary<string, CustomerStatus> StatusWords = Words(new Dictionary<CustomerStatus, string[]>
    {
        [CustomerStatus.Active] = ["Active", "Actief"],
        [CustomerStatus.Suspended] = ["Suspended", "Opgeschort", "Geschorst", "Inactive", "Inactief", "Blocked", "Geblokkeerd",
            "Paused", "Gepauzeerd"],
        [CustomerStatus.Archived] = ["Archived", "Gearchiveerd", "Archief", "Archive", "Beeindigd", "Beëindigd", "Ended", "Former"],
    });

    public static bool? ParseYesNo(string? text)
    {
        // Null normalizes to "", which is in neither set, so the result is null. "Yes!" normalizes
        // to "yes" and gives true.
        var normal = Normalize(text);
        return YesWords.Contains(normal) ? true : NoWords.Contains(normal) ? false : null;
    }

    public static string? ParseLanguage(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // The arms are checked from top to bottom, so "dutch", which has five letters, is caught
        // by the first arm before the length arm. Any other text of four or five normalized
        // characters goes to Languages.Normalize. For "nl-BE", which normalizes to "nlbe", the
        // trimmed original text is passed on, not the normalized form.
        return Normalize(text) switch
        {
            "nederlands" or "dutch" or "nl" or "nld" or "ned" or "vlaams" or "flemish" => "nl",
            "en" or "eng" or "engels" or "english" => "en",
            { Length: 4 or 5 } => Languages.Normalize(text.Trim()),     // a culture code like nl-BE
            _ => null,
        };
    }

    /// <summary>A country as this app knows it: the ISO-3166 code it stores ("NL", "DE"), whether the cell holds the
    /// code already or its name in English or Dutch - or, when the names the chosen UI language uses are passed in,
    /// in that language.</summary>
    public static string? ParseCountry(string? text, IEnumerable<(string Code, string Name)> names)
    {
        // Blank text gives null before any lookup.
        if (string.IsNullOrWhiteSpace(text)) return null;
        var value = text.Trim();
        // A two-letter value that Countries.IsKnown accepts is returned uppercased, so "nl" gives
        // "NL".
        if (value.Length == 2 && Countries.IsKnown(value)) return value.ToUpperInvariant();

        // Any other value, including a two-letter one that Countries.IsKnown rejects, falls
        // through to the name lookups. That is how "UK" or "VS" can still reach GB or US through
        // CountryWords.
        var normal = Normalize(value);
        // Names passed in by the caller are tried before the built-in table, so they take
        // precedence. This is the reverse of ParseLegalForm, where built-in words win.
        foreach (var (code, name) in names)
            if (Normalize(name) == normal) return code;

        return CountryWords.TryGetValue(normal, out var code2) ? code2 : null;
    }

    /// <summary>
    /// The keys are the codes that ParseCountry returns. Only these names, plus the caller's names,
    /// are recognized beyond a known two-letter code.
    /// </summary>
    private static readonly Dictionary<string, string> CountryWords = Words(new Dictionary<string, string[]>
    {
        ["NL"] = ["Nederland", "Holland", "The Netherlands", "NLD"],
        ["BE"] = ["België", "Belgie", "Belgique", "BEL"],
        ["DE"] = ["Duitsland", "Deutschland", "DEU"],
        ["GB"] = ["UK", "Great Britain", "Groot-Brittannië", "Verenigd Koninkrijk", "England", "Engeland", "GBR"],
        ["US"] = ["USA", "VS", "Verenigde Staten", "United States of America"],
        ["FR"] = ["Frankrijk"],
        ["LU"] = ["Luxemburg"],
    });

    /// <summary>A date cell: the app's own ISO format, the Dutch/continental d-M-yyyy, or an Excel serial.</summary>
    public static DateOnly? ParseDate(string? text)
    {
        // Blank text gives null.
        if (string.IsNullOrWhiteSpace(text)) return null;
        var value = text.Trim();
        // Day comes before month in every non-ISO format, so "3-4-yyyy" is the 3rd of April. The
        // "yyyyMMdd" form is tried here, before the serial check, so an eight-digit value that
        // forms a valid date is read as that date.
        // A bare four-digit year is read as the 1st of January of that year, not as a serial.
        string[] formats = ["yyyy-MM-dd", "d-M-yyyy", "d/M/yyyy", "d.M.yyyy", "dd-MM-yyyy", "yyyy/MM/dd", "d-M-yy", "yyyyMMdd", "yyyy"];
        // A value is accepted if any listed format fits it, and the year must be four digits in
        // every form but "d-M-yy". "03-04-2021" fits "d-M-yyyy" and gives 3 April 2021, and
        // "20210403" gives the same date. Because "d/M/yyyy" is listed, slash dates are always
        // read day first.
        if (DateOnly.TryParseExact(value, formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var exact)) return exact;

        // NumberStyles.Float accepts a fraction, so "45000.5" reaches the serial conversion.
        // Numbers outside the accepted range go on to the last fallback.
        if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var serial) && serial is > 1000 and < 2958466)
            return TabularReader.SerialToDate(serial, false);

        // Invariant-culture parsing catches whatever the exact formats missed, such as "2021-04-03
        // 10:00". FromDateTime then keeps only the date and drops the time.
        return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
            ? DateOnly.FromDateTime(date)
            : null;
    }

    /// <summary>"Jan van den Berg" → ("Jan", "van den", "Berg"). A single word is taken as the last name, and the
    /// "Last, First" order some CRMs export is handled as well.</summary>
    public static (string First, string? Prefix, string Last) SplitName(string fullName)
    {
        // The name is split on spaces only, so "Jan  van" with a double space still gives two
        // parts.
        var parts = fullName.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // A single word is taken as the last name: "Jansen" gives ("", null, "Jansen").
        if (parts.Length == 1) return ("", null, parts[0]);

        // A comma at position 0 does not count, so only a comma after some text switches to "Last,
        // First" handling.
        var comma = fullName.IndexOf(',');
        if (comma > 0)
        {
            // The appended " x" gives the recursive call a throwaway last word. This ensures a
            // lone first name is not taken as a last name, and lets trailing particles count as a
            // prefix. "Berg, Jan van den" recurses on "Jan van den x", which gives ("Jan", "van
            // den", "x"); the "x" is discarded and "Berg" becomes the last name.
            var (first, prefix, _) = SplitName(fullName[(comma + 1)..].Trim() + " x");
            return (first, prefix, fullName[..comma].Trim());
        }

        // Prefixes: the particles ("van", "de", "der", …) right after the first name are folded into one lowercase
        // prefix; the words after them make up the family name.
        var i = 1;
        // The loop stops one word short of the end, so the last word is always left for the family
        // name. "Jan van" gives ("Jan", null, "van").
        var prefix2 = new List<string>();
        // Only particles directly after the first word are collected. "Jan van den Berg" collects
        // "van" and "den" and stops at "Berg". "Jan Peter de Vries" stops at once on "Peter" and
        // gives ("Jan", null, "Peter de Vries").
        while (i < parts.Length - 1 && NamePrefixes.Contains(parts[i]))
            prefix2.Add(parts[i++]);

        // The collected prefix is joined and lowercased, so "Van Den" becomes "van den". With no
        // particles the prefix is null, not "".
        return (parts[0], prefix2.Count == 0 ? null : string.Join(' ', prefix2).ToLowerInvariant(), string.Join(' ', parts[i..]));
    }

    /// <summary>Name a person the way the system names them everywhere else: "First prefix Last".</summary>
    public static string PersonDisplayName(string? first, string? prefix, string? last) =>
        string.Join(' ', new[] { first, prefix, last }.Where(p => !string.IsNullOrWhiteSpace(p)));

    /// <summary>
    /// The set is compared against raw words from SplitName, not normalized ones. Case is ignored,
    /// but punctuation must match as written, so "v.d." and "d'" are listed with their dots and
    /// apostrophe.
    /// </summary>
    private static readonly HashSet<string> NamePrefixes = new(
        ["van", "de", "der", "den", "het", "ten", "ter", "te", "'t", "in", "op", "d'", "la", "le", "du", "von",
            "vd", "v.d.", "uit", "aan", "bij", "onder", "over", "voor"],
        StringComparer.OrdinalIgnoreCase);
}
