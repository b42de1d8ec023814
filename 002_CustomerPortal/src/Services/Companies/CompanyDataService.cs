/*
 * Loads, edits, checks and saves a customer's company details through a CompanyEdit, which carries
 * the customer, its profile, the acting person and a snapshot of readable values taken when the
 * edit began. Set and SetAll normalize each value and write it onto the customer or profile row,
 * CheckAsync validates the result, Record turns the difference from the snapshot into change lines
 * and audit rows, and CommitAsync notifies advisors, saves and runs the after-save steps. A
 * customer's own IBAN input is not applied directly: it is staged as a pending account that only
 * staff can confirm or reject. Normalize and Validate check values without touching any entity.
 * Separate methods confirm mail addresses, query the EU VAT register and store or remove a logo,
 * each saving on its own.
 */
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using CustomerPortal.Data;
using CustomerPortal.Services.Localization;
using CustomerPortal.Services.M365;
using CustomerPortal.Services.VirusScan;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;
using CompanyFieldKeys = CustomerPortal.Services.Companies.CompanyFields;

namespace CustomerPortal.Services.Companies;

/// <summary>Reads and changes company details, from the staff desk and from the customer's own account.</summary>
public partial class CompanyDataService
{
    /// <summary>The largest logo the customer portal accepts.</summary>
    public const int MaxLogoBytes = 1024 * 1024;

    /// <summary>Free-text fields in which a citizen service number must never be typed.</summary>
    private static readonly HashSet<string> NoBsn =
    [
        CompanyFieldKeys.LegalName, CompanyFieldKeys.StatutorySeat, CompanyFieldKeys.TradeNames,
        CompanyFieldKeys.BookkeepingSoftware, CompanyFieldKeys.PrincipalPlaceOfBusiness,
        CompanyFieldKeys.NomineeNote, CompanyFieldKeys.SourceOfFunds,
    ];

    /// <summary>
    /// The EF Core context every method works through; entities loaded, added or changed through it
    /// are written by the SaveChangesAsync calls in CommitAsync and the single-purpose methods
    /// further down.
    /// </summary>
    private readonly AppDbContext db;
    private readonly AuditLog audit;
    private readonly Notifier notifier;
    /// <summary>
    /// Supplies new customer keys, the license limit check and the actual creation of a new company
    /// in CreateAsync.
    /// </summary>
    private readonly CompanyCreation creation;
    private readonly SharePointFolders folders;
    private readonly IVatRegistry vatRegistry;
    /// <summary>
    /// Each handler is called in AfterSaveAsync when the legal form changed; one that throws is
    /// logged and the others still run.
    /// </summary>
    private readonly IEnumerable<ILegalFormChangeHandler> legalFormHandlers;
    private readonly IStringLocalizer<SharedResource> L;
    /// <summary>
    /// Every timestamp in this class comes from this TimeProvider, including "today" for date
    /// checks.
    /// </summary>
    private readonly TimeProvider clock;
    private readonly ILogger<CompanyDataService> logger;
    /// <summary>
    /// Logo bytes pass this scan before any row is written.
    /// </summary>
    private readonly UploadScan scan;

    public CompanyDataService(
        AppDbContext db,
        AuditLog audit,
        Notifier notifier,
        CompanyCreation creation,
        SharePointFolders folders,
        IVatRegistry vatRegistry,
        IEnumerable<ILegalFormChangeHandler> legalFormHandlers,
        IStringLocalizer<SharedResource> L,
        TimeProvider clock,
        ILogger<CompanyDataService> logger,
        UploadScan scan)
    {
        this.db = db;
        this.audit = audit;
        this.notifier = notifier;
        this.creation = creation;
        this.folders = folders;
        this.vatRegistry = vatRegistry;
        this.legalFormHandlers = legalFormHandlers;
        this.L = L;
        this.clock = clock;
        this.logger = logger;
        this.scan = scan;
    }

    /// <summary>Loads a customer's details for editing. Null when there is no such customer.</summary>
    public async Task<CompanyEdit?> BeginAsync(Guid customerId, ProfileActor actor, string source, CancellationToken ct = default)
    {
        // The account manager is included so Before can read the advisor's name from the loaded
        // navigation instead of querying for it.
        var customer = await db.Customers.Include(c => c.Profile).Include(c => c.AccountManager)
            .SingleOrDefaultAsync(c => c.Id == customerId, ct);
        // The snapshot taken here is what Record later compares against, so it must be taken
        // before any Set on this edit.
        return customer is null ? null : new CompanyEdit(customer, actor, source, false, Before(customer));
    }

    /// <summary>Wraps a customer already loaded for the desk; one not saved yet counts as new.</summary>
    public CompanyEdit Begin(Customer customer, ProfileActor actor, string source) =>
        new(customer, actor, source, db.Entry(customer).State == EntityState.Added, Before(customer));

    /// <summary>
    /// When the AccountManager navigation is not loaded, ManagerName looks the name up in tracked
    /// entities or the database.
    /// </summary>
    private Dictionary<string, string> Before(Customer c) => Snapshot(c, c.Profile, c.AccountManager?.DisplayName ?? ManagerName(c.AccountManagerId));

    /// <summary>A new company: reference number, empty profile, nothing else yet.</summary>
    public async Task<CompanyEdit> NewAsync(ProfileActor actor, string source, CancellationToken ct = default)
    {
        // One timestamp is used for the customer's CreatedAt and UpdatedAt and the profile's
        // UpdatedAt.
        var now = clock.GetUtcNow();
        var customer = new Customer { Id = Guid.NewGuid(), CustomerKey = await creation.NewCustomerKeyAsync(ct), CreatedAt = now, UpdatedAt = now };
        // The profile exists from the start, so Set never has to create one for a new company; an
        // empty user id or name is stored as null.
        customer.Profile = new CompanyProfile
        {
            CustomerId = customer.Id,
            UpdatedAt = now,
            UpdatedByUserId = actor.UserId == Guid.Empty ? null : actor.UserId,
            UpdatedByName = actor.Name.Length == 0 ? null : actor.Name,
        };
        // The customer is only tracked as Added here; no save happens in this method, so Discard
        // can still detach it.
        db.Customers.Add(customer);
        // The new flag is true, so Record returns change lines but writes no audit rows for this
        // edit.
        return new CompanyEdit(customer, actor, source, true, Snapshot(customer, customer.Profile, null));
    }

    /// <summary>Changes one field. Returns a message when the value is not allowed, without changing anything.</summary>
    public string? Set(CompanyEdit edit, string key, string? raw, bool strict = true)
    {
        // An unknown key is a programming error and throws, unlike a bad value, which comes back
        // as a message.
        var field = CompanyFields.Find(key) ?? throw new ArgumentOutOfRangeException(nameof(key), key, "Not a company field.");
        var p = edit.Profile;
        // The profile's current country is read at this moment, so in SetAll a country set earlier
        // in the loop already affects the postcode check; the order of CompanyFields.All decides
        // that.
        var (value, problem) = Normalize(key, raw, p?.Country ?? ProfileCountries.Netherlands, p?.InvoiceCountry, edit.Actor.IsCustomer);
        // Outside strict mode a free-text value that fails its check is cleaned and cut to length instead;
        // the name and the lookup numbers (KvK, RSIN, VAT, LEI) are always checked.
        if (problem != null && !strict
            && field.Kind is CompanyFieldKind.Text or CompanyFieldKind.MultiLine
            && key is not (CompanyFieldKeys.DisplayName or CompanyFieldKeys.KvkNumber or CompanyFieldKeys.Rsin or CompanyFieldKeys.VatNumber or CompanyFieldKeys.Lei))
        {
            // Something that looks like a BSN is still refused in the fields that never take one.
            if (!NoBsn.Contains(key) || !LooksLikeBsn().IsMatch(raw ?? ""))
            {
                // Clean drops every control character, so a multi-line value loses its line breaks
                // on this path. Example with MaxLength 10: "  Acme<tab>Holding BV " becomes
                // "AcmeHolding BV" and is cut to "AcmeHoldin".
                value = Limit(Clean(raw), field.MaxLength);
                problem = null;   // accept, clean, and store
            }
        }
        // On a refused value nothing is written and the key is not added to edit.Keys.
        if (problem != null)
        {
            return problem;
        }
        // A profile field on a customer without a profile creates one; it is added to the context
        // so the save inserts it and Discard can detach it.
        if (field.OnProfile && p is null)
        {
            p = new CompanyProfile { CustomerId = edit.Customer.Id, UpdatedAt = clock.GetUtcNow() };
            db.CompanyProfiles.Add(p);
            edit.Customer.Profile = p;
        }
        // The key is recorded even when the value does not change; CheckAsync uses these keys to
        // decide which checks to run.
        edit.Keys.Add(key);
        // The stored value is read before Put so the cases below can tell whether the value really
        // changes.
        var before = CompanyFields.Get(key, edit.Customer, p);
        switch (key)
        {
            // Setting the same normalized number again keeps the earlier register result.
            case CompanyFieldKeys.VatNumber when value != before:
                // A new number no longer matches the last check against the EU register.
                p!.VatCheckedAt = null;
                p.VatCheckValid = null;
                p.VatCheckName = null;
                break;
            // This case comes before the staff IBAN case, so a customer never reaches
            // ClearPending; it returns before Put, so the live account stays as it is until
            // ApplyClientBank stages the input in CheckAsync.
            case CompanyFieldKeys.Iban or CompanyFieldKeys.IbanHolder when edit.Actor.IsCustomer:
                // Moving money is different: a customer's own save stages the account for the advisor.
                edit.BankGiven = true;
                if (key == CompanyFieldKeys.Iban) { edit.WantedIban = value; edit.IbanGiven = true; }
                else { edit.WantedHolder = value; edit.HolderGiven = true; }
                return null;
            // Only staff reach this case; an unchanged account falls through to Put and leaves a
            // pending one in place.
            case CompanyFieldKeys.Iban or CompanyFieldKeys.IbanHolder when value != before:
                // The team's own change replaces any account still waiting for confirmation.
                ClearPending(p!);
                break;
            // Normalize turns a YesNoUnknown value into "true", "false" or null, so only an
            // explicit no clears the note.
            case CompanyFieldKeys.Nominees when value == "false":
                p!.NomineeNote = null;   // a note about people who do not exist anymore
                break;
            // The current profile value is read, so a note is dropped only while nominees are
            // already set to no, including a no set earlier in the same SetAll loop.
            case CompanyFieldKeys.NomineeNote when p?.Nominees == false:
                value = null;
                break;
        }
        // Put decides from the key whether the value lands on the customer row or on the profile.
        CompanyFields.Put(key, edit.Customer, p, value);
        return null;
    }

    /// <summary>Changes all the fields of a form at once, and reports each field whose value is not allowed.</summary>
    public Dictionary<string, string> SetAll(CompanyEdit edit, IReadOnlyDictionary<string, string> values, bool strict = true)
    {
        // Every field in the form is tried even after one fails, so the valid ones are already
        // written; callers Discard the edit when errors come back, as SaveAsync does.
        var errors = new Dictionary<string, string>();
        // Fields are applied in the order of CompanyFields.All, not the order of the form; form
        // keys that are not company fields are ignored.
        foreach (var field in CompanyFields.All.Where(f => values.ContainsKey(f.Key)))
        {
            var problem = Set(edit, field.Key, values[field.Key], strict);
            if (problem != null) errors[field.Key] = problem;
        }
        return errors;
    }

    /// <summary>Eight or nine digits in a row, which may be a citizen service number.</summary>
    [GeneratedRegex("\\d{8,9}")]
    private static partial Regex LooksLikeBsn();

    /// <summary>What a phone number may contain besides its digits.</summary>
    [GeneratedRegex(@"^[0-9+()\-. /]*$")]
    private static partial Regex PhoneShape();

    /// <summary>What an LEI looks like.</summary>
    [GeneratedRegex("^[A-Za-z0-9]{20}$")]
    private static partial Regex LeiShape();

    /// <summary>Turns the account a customer typed into a change waiting for the team.</summary>
    private void ApplyClientBank(CompanyEdit edit)
    {
        var p = edit.Profile;
        // BankGiven is reset at once, so a second CheckAsync on the same edit does not stage the
        // input again.
        if (!edit.BankGiven || p is null) return;
        edit.BankGiven = false;
        // A half-given change is completed with the stored half: with a stored IBAN X and holder
        // "A", typing only holder "B" stages X with holder "B".
        var iban = edit.IbanGiven ? edit.WantedIban : p.Iban;
        var holder = edit.HolderGiven ? edit.WantedHolder : p.IbanHolder;
        // BankChangePending stays false in this case, so nothing is staged or reported.
        if (iban == p.Iban && holder == p.IbanHolder) return;   // they typed what is already there
        // Removing the account is applied directly to the live fields and drops any pending
        // change.
        if (iban is null)
        {
            // No account at all: nothing new to pay to, so no one has to confirm.
            p.Iban = null;
            p.IbanHolder = holder;
            ClearPending(p);
            return;
        }
        // The live Iban and IbanHolder stay untouched; BankChangePending is what Record and
        // CommitAsync read to report and audit the staged account.
        p.PendingIban = iban;
        p.PendingIbanHolder = holder;
        p.PendingIbanRequestedAt = clock.GetUtcNow();
        p.PendingIbanRequestedByUserId = edit.Actor.UserId;
        edit.BankChangePending = true;
    }

    /// <summary>Normalizes one value without changing anything.</summary>
    public (string? Value, string? Error) Normalize(string key, string? raw, string country = ProfileCountries.Netherlands, string? invoiceCountry = null, bool byCustomer = false)
    {
        // An unknown key throws, as in Set.
        var field = CompanyFields.Find(key) ?? throw new ArgumentOutOfRangeException(nameof(key), key, "Not a company field.");
        // A note keeps its line breaks and its internal spacing; the rest is one line.
        var value = field.Kind == CompanyFieldKind.MultiLine ? raw?.Trim() : Clean(raw);
        // A value that is empty after trimming and cleaning gets the field's empty result below
        // and skips every other check.
        if (string.IsNullOrEmpty(value))
        {
            // An empty value clears the field, except where the field must have one.
            return key switch
            {
                CompanyFieldKeys.DisplayName => (null, L["Fill in a name."]),
                CompanyFieldKeys.Status => (null, L["Choose a status."]),
                CompanyFieldKeys.AccountManagerId => (null, L["Choose an advisor."]),
                CompanyFieldKeys.Country => (ProfileCountries.Netherlands, null),   // empty means Netherlands
                CompanyFieldKeys.IsEmployer or CompanyFieldKeys.IsLandlord or CompanyFieldKeys.IsZzp => ("false", null),
                _ => (null, null),
            };
        }
        // This length check runs before the key switch, so a multi-line field with its own case
        // below is still limited.
        if (field.Kind == CompanyFieldKind.MultiLine && value.Length > field.MaxLength)
        {
            return (null, L["This is too long."]);
        }
        // The pattern has no anchors, so eight or nine digits anywhere in the text are refused,
        // and so is any longer digit run, because it contains eight digits.
        if (NoBsn.Contains(key) && LooksLikeBsn().IsMatch(value))
        {
            return (null, L["Please don't enter a citizen service number (BSN) here; we never ask for it in this form."]);
        }
        // Dates up to one day after today's UTC date are accepted in the checks below.
        var now = clock.GetUtcNow();
        var today = DateOnly.FromDateTime(now.UtcDateTime);
        switch (key)
        {
            // Accepts either the enum's number or its name, and stores the name; a number or name
            // not defined in LegalForm is refused, and Unknown is stored as null without an error.
            case CompanyFieldKeys.LegalForm:
                LegalForm form;
                var legalFormCode = int.TryParse(value, out var legalFormId) ? (System.Enum.IsDefined(typeof(LegalForm), (LegalForm)legalFormId) ? ((LegalForm)legalFormId).ToString() : null)
                    : System.Enum.TryParse(value, out form) && System.Enum.IsDefined(typeof(LegalForm), form) ? form.ToString() : null;
                return legalFormCode is null ? (null, L["Choose a legal form."]) : (legalFormCode == nameof(LegalForm.Unknown) ? null : legalFormCode, null);
            // Same number-or-name handling as the legal form, but every defined status, Unknown
            // included, is stored by its name.
            case CompanyFieldKeys.Status:
                CustomerStatus status;
                var statusCode = int.TryParse(value, out var statusId) ? (System.Enum.IsDefined(typeof(CustomerStatus), (CustomerStatus)statusId) ? ((CustomerStatus)statusId).ToString() : null)
                    : System.Enum.TryParse(value, out status) && System.Enum.IsDefined(typeof(CustomerStatus), status) ? status.ToString() : null;
                return statusCode is null ? (null, L["Choose a status."]) : (statusCode, null);
            // Only the shape of the id is checked here; whether the advisor exists and is active
            // is checked in CheckAsync.
            case CompanyFieldKeys.AccountManagerId:
                return Guid.TryParse(value, out var managerId) && managerId != Guid.Empty
                    ? (managerId.ToString(), null)
                    : (null, L["Choose an advisor."]);
            // No error is possible for the language here; whatever Languages.Normalize returns is
            // stored.
            case CompanyFieldKeys.PreferredLanguage:
                var language = Languages.Normalize(value);
                return (language, null);
            // The DutchNumbers helpers return null for a value they reject, which becomes the
            // message.
            case CompanyFieldKeys.KvkNumber:
                var kvk = DutchNumbers.NormalizeKvk(value);
                return kvk is null ? (null, L["A Chamber of Commerce number has 8 digits."]) : (kvk, null);
            case CompanyFieldKeys.Rsin:
                var rsin = DutchNumbers.NormalizeRsin(value);
                return rsin is null ? (null, L["An RSIN has 9 digits."]) : (rsin, null);
            case CompanyFieldKeys.VatNumber:
                var vat = DutchNumbers.NormalizeVat(value);
                return vat is null ? (null, L["This is not a valid VAT number. A Dutch one looks like NL123456782B01."]) : (vat, null);
            case CompanyFieldKeys.TradeNames:
                // Trade names go through JoinLines instead of the default length check.
                return (CompanyProfiles.JoinLines(value), null);   // lines stay, spacing does not
            // Founding dates are accepted from the year 1600 up to tomorrow; anything unparsable
            // gets the same message.
            case CompanyFieldKeys.FoundedOn:
                var founded = ParseDate(value);
                return founded is { } foundedOn && foundedOn <= today.AddDays(1) && foundedOn.Year >= 1600
                    ? (CompanyFields.Date(foundedOn), null)
                    : (null, L["Enter the date the company was founded; it cannot be in the future."]);
            // Client-since dates start at the year 1900, with the same upper limit as the founding
            // date.
            case CompanyFieldKeys.ClientSince:
                var since = ParseDate(value);
                return since is { } clientSince && clientSince <= today.AddDays(1) && clientSince.Year >= 1900
                    ? (CompanyFields.Date(clientSince), null)
                    : (null, L["Fill in a valid date."]);
            // Countries.IsKnown decides; the stored code is upper-case.
            case CompanyFieldKeys.Country or CompanyFieldKeys.InvoiceCountry:
                return Countries.IsKnown(value) ? (value.ToUpperInvariant(), null) : (null, L["Choose a country."]);
            case CompanyFieldKeys.Postcode:
                // The postcode rules depend on the country passed in, which Set takes from the
                // profile and Validate from the form.
                var postcode = DutchNumbers.NormalizePostcode(value, country);
                return postcode is null
                    ? (null, L["A Dutch postcode is four digits and two letters, like 1234 AB."])
                    : (postcode, null);
            case CompanyFieldKeys.InvoicePostcode:
                // The invoice postcode follows the invoice country, falling back to the main
                // country when none is given.
                var invoicePostcode = DutchNumbers.NormalizePostcode(value, invoiceCountry ?? country);
                return invoicePostcode is null
                    ? (null, L["A Dutch postcode is four digits and two letters, like 1234 AB."])
                    : (invoicePostcode, null);
            case CompanyFieldKeys.Iban:
                var iban = DutchNumbers.NormalizeIban(value);
                return iban is null
                    ? (null, L["This is not a valid IBAN. Check the digits; a Dutch IBAN has 18 characters."])
                    : (iban, null);
            case CompanyFieldKeys.Lei:
                // An LEI is exactly 20 ASCII letters or digits, stored upper-case.
                return LeiShape().IsMatch(value) ? (value.ToUpperInvariant(), null) : (null, L["An LEI has 20 letters and digits."]);
            case CompanyFieldKeys.Website:
                var site = WithScheme(value);
                return Uri.TryCreate(site, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp) && uri.Host.Contains('.') && site.Length <= field.MaxLength
                    ? (site, null)
                    : (null, L["Enter the website like www.example.com or https://www.example.com."]);
            default:
                // Bool turns anything other than "true", "True" or "on" into "false" without an
                // error; YesNoUnknown turns any other text into null (unknown); email addresses
                // are stored lower-case.
                return field.Kind switch
                {
                    CompanyFieldKind.Bool => (value is "true" or "True" or "on" ? "true" : "false", null),
                    CompanyFieldKind.YesNoUnknown => (value is "true" or "True" ? "true" : value is "false" or "False" ? "false" : null, null),
                    CompanyFieldKind.Email => new EmailAddressAttribute().IsValid(value) && value.Length <= field.MaxLength ? (value.ToLowerInvariant(), null) : (null, L["Fill in a valid email address."]),
                    CompanyFieldKind.Phone => PhoneShape().IsMatch(value) && value.Length <= field.MaxLength ? (value, null) : (null, L["Use digits, spaces and + ( ) - . / only."]),
                    _ => value.Length <= field.MaxLength ? (value, null) : (null, L["This is too long."]),
                };
        }
    }

    /// <summary>Checks a whole form at once, for the desk and the stepper.</summary>
    public Dictionary<string, string> Validate(IReadOnlyDictionary<string, string> values, string? currentCountry = null, bool byCustomer = false)
    {
        // Nothing is changed; each value is only normalized and its message collected.
        var errors = new Dictionary<string, string>();
        // The country comes from the same form when it is known, so the postcode check does not
        // depend on field order; an unknown country falls back to currentCountry, and the country
        // field gets its own error.
        var given = values.TryGetValue(CompanyFieldKeys.Country, out var raw) && Countries.IsKnown(raw)
            ? raw.Trim().ToUpperInvariant() : (currentCountry ?? ProfileCountries.Netherlands);
        var invoiceGiven = values.TryGetValue(CompanyFieldKeys.InvoiceCountry, out var invoiceRaw) && Countries.IsKnown(invoiceRaw)
            ? invoiceRaw.Trim().ToUpperInvariant() : null;
        foreach (var field in CompanyFields.All.Where(f => values.ContainsKey(f.Key)))
        {
            var (_, problem) = Normalize(field.Key, values[field.Key], given, invoiceGiven, byCustomer);
            if (problem != null) errors[field.Key] = problem;
        }
        // The holder is required only when the form contains both fields and the IBAN is filled
        // in; TryAdd keeps any holder error Normalize already gave.
        if (values.TryGetValue(CompanyFieldKeys.Iban, out var ibanValue) && !string.IsNullOrWhiteSpace(ibanValue)
            && values.ContainsKey(CompanyFieldKeys.IbanHolder) && string.IsNullOrWhiteSpace(values[CompanyFieldKeys.IbanHolder]))
        {
            errors.TryAdd(CompanyFieldKeys.IbanHolder, L["Enter the name the bank account is in."]);
        }
        return errors;
    }

    /// <summary>What saving these details would get wrong, so nothing changes when it does.</summary>
    public async Task<Dictionary<string, string>> CheckAsync(CompanyEdit edit, CancellationToken ct = default)
    {
        // A customer's typed account becomes a waiting change before anything is checked.
        ApplyClientBank(edit);
        var errors = new Dictionary<string, string>();
        var c = edit.Customer;
        // The advisor is checked only when the edit touched it or the company is new; an inactive
        // advisor who was already assigned may stay, but none can be newly chosen.
        if (edit.Keys.Contains(CompanyFieldKeys.AccountManagerId) || edit.IsNew)
        {
            var manager = await db.AccountManagers.AsNoTracking().SingleOrDefaultAsync(m => m.Id == c.AccountManagerId, ct);
            if (manager is null) errors[CompanyFieldKeys.AccountManagerId] = L["Choose an advisor."];
            else if (!manager.IsActive && (edit.IsNew || manager.Id != edit.PreviousManagerId)) errors[CompanyFieldKeys.AccountManagerId] = L["This advisor is inactive."];
        }
        // The license limit is checked only when an existing company becomes Active; the message
        // from the creation service becomes the status error.
        if (!edit.IsNew && c.Status == CustomerStatus.Active && edit.PreviousStatus != CustomerStatus.Active
            && await creation.CheckLicenseAsync(ct) is { } limit)
        {
            errors[CompanyFieldKeys.Status] = limit;
        }
        // Only an edit that touched the IBAN or holder fails on a missing holder, so older data
        // does not block saving other fields.
        if (edit.Profile is { Iban: not null, IbanHolder: null } && edit.Keys.Overlaps([CompanyFieldKeys.Iban, CompanyFieldKeys.IbanHolder]))
        {
            errors[CompanyFieldKeys.IbanHolder] = L["Enter the name the bank account is in."];
        }
        // The pending account staged by ApplyClientBank at the top needs a holder as well;
        // ApplyClientBank has already run even when errors come back, so callers Discard the edit.
        if (edit.Profile is { PendingIban: not null, PendingIbanHolder: null } && edit.BankChangePending)
        {
            // A waiting account needs its holder too.
            errors[CompanyFieldKeys.IbanHolder] = L["Enter the name the bank account is in."];
        }
        // An empty dictionary means the edit may be recorded and saved.
        return errors;
    }

    /// <summary>Loads, sets, saves.</summary>
    public async Task<CompanySaved?> SaveAsync(Guid customerId, IReadOnlyDictionary<string, string> values, ProfileActor actor, string source,
        CompanyCommit? commit = null, CancellationToken ct = default)
    {
        // Unlike BeginAsync, a missing customer throws here.
        var edit = await BeginAsync(customerId, actor, source, ct) ?? throw new InvalidOperationException("No such company.");
        // The form is applied in strict mode, so every refused value comes back as an error.
        var errors = SetAll(edit, values);
        if (errors.Count > 0)
        {
            // The values already written by SetAll are undone on the tracked entities before the
            // errors are returned.
            Discard(edit);
            return new CompanySaved([], errors, false, null, null);
        }
        return await CommitAsync(edit, commit, ct);
    }

    /// <summary>Records changes that were already checked, together with the bank change they stage, and tells the advisors.</summary>
    public async Task<CompanySaved> CommitAsync(CompanyEdit edit, CompanyCommit? commit = null, CancellationToken ct = default)
    {
        // Checks run again here, so an edit built without SaveAsync is still validated, and a
        // customer's bank input is staged.
        var errors = await CheckAsync(edit, ct);
        if (errors.Count > 0)
        {
            Discard(edit);
            return new CompanySaved([], errors, false, null, null);
        }
        // Record changes timestamps and adds audit rows only when there are change lines.
        var changes = Record(edit, commit);
        // With no change lines nothing is saved, notified or renamed.
        if (changes.Count == 0)
        {
            return new CompanySaved(changes, new(), edit.BankChangePending, null, null);
        }
        // A failing SaveChangesAsync throws before AfterSaveAsync, so no folder is renamed and no
        // legal form handler runs for an unsaved change.
        await NotifyAsync(edit, changes, commit, ct);
        await db.SaveChangesAsync(ct);
        var (change, folderMessage) = await AfterSaveAsync(edit, ct);
        return new CompanySaved(changes, new(), edit.BankChangePending, change, folderMessage);
    }

    /// <summary>Applies the changes to the customer row and the profile row, and writes one audit row per part.</summary>
    public List<string> Record(CompanyEdit edit, CompanyCommit? commit = null)
    {
        var c = edit.Customer;
        // The after-snapshot is built the same way as the one in edit.Before, so the two compare
        // label by label.
        var after = Snapshot(c, c.Profile, ManagerName(c.AccountManagerId));
        // An address the team types in itself counts as confirmed.
        ConfirmMailAddresses(edit, after);
        // Diff yields one line per changed label, for example "Name: 'Acme' -> 'Acme BV'"; notes
        // only yield "Internal notes changed".
        var customerChanges = Diff(edit.Before, after, CustomerLabels);
        var profileChanges = Diff(edit.Before, after, ProfileLabels);
        // Only the masked pending IBAN appears in the change lines.
        var bankChange = edit.BankChangePending ? c.Profile?.PendingIban : null;
        if (bankChange is not null) profileChanges.Add($"New bank account waiting for your confirmation: {DutchNumbers.MaskIban(bankChange)}");
        var changes = customerChanges.Concat(profileChanges).ToList();
        // For a new company the change lines are returned without updating timestamps or writing
        // audit rows.
        if (changes.Count == 0 || edit.IsNew)
        {
            // A new company gets no change rows here.
            return changes;
        }
        var now = clock.GetUtcNow();
        // The customer row's UpdatedAt moves only when a customer label changed, and the profile's
        // fields below only when a profile label changed.
        if (customerChanges.Count > 0) c.UpdatedAt = now;
        if (profileChanges.Count > 0 && c.Profile is { } p)
        {
            p.UpdatedAt = now;
            p.UpdatedByUserId = edit.Actor.UserId == Guid.Empty ? null : edit.Actor.UserId;
            p.UpdatedByName = edit.Actor.Name.Length == 0 ? null : edit.Actor.Name;
        }
        // "customer" or "staff" goes into the default audit rows; a caller's own event gets the
        // actor's name instead.
        var who = edit.Actor.IsCustomer ? "customer" : "staff";
        // With a caller-named event the customer and profile changes share one row holding the
        // change lines and the caller's details.
        if (commit?.AuditEvent is { } auditEvent)
        {
            // The caller names the event and adds its own details: one row, not two.
            audit.Add(auditEvent, c.Id, nameof(CompanyProfile), c.Id.ToString(), new { Details = commit.AuditDetails, Changes = changes, Actor = edit.Actor.Name, edit.Source });
        }
        else
        {
        // Each row holds the before and after values of every label in its part, not only the
        // changed ones.
        if (customerChanges.Count > 0) audit.Add("customer.updated", c.Id, nameof(Customer), c.Id.ToString(), new { Before = Part(edit.Before, CustomerLabels), After = Part(after, CustomerLabels), Actor = who, edit.Source });
        if (profileChanges.Count > 0) audit.Add("customer.profile_changed", c.Id, nameof(CompanyProfile), c.Id.ToString(), new { Before = Part(edit.Before, ProfileLabels), After = Part(after, ProfileLabels), Actor = who, edit.Source });
        }
        // The staged account gets its own row in both branches, with the IBAN masked.
        if (edit.BankChangePending && c.Profile?.PendingIban is { } pending)
        {
            audit.Add("customer.bank_change_requested", c.Id, nameof(CompanyProfile), c.Id.ToString(), new { After = DutchNumbers.MaskIban(pending), c.Profile.PendingIbanHolder });
        }
        return changes;
    }

    /// <summary>When the team changes an address, it is confirmed as it is; one that did not change is left alone.</summary>
    private static void ConfirmMailAddresses(CompanyEdit edit, Dictionary<string, string> after)
    {
        // A customer's own save never confirms an address, and a profile-less edit has nothing to
        // confirm.
        if (edit.Actor.IsCustomer || edit.Profile is not { } p) return;
        // For a new company every address counts as confirmed; otherwise only a changed one, and
        // an address cleared to empty gives a null key, which confirms nothing.
        if (edit.IsNew || edit.Before.GetValueOrDefault("Email") != after.GetValueOrDefault("Email"))
            p.MailConfirmedEmail = MailKey(p.Email);
        if (edit.IsNew || edit.Before.GetValueOrDefault("Invoice email") != after.GetValueOrDefault("Invoice email"))
            p.MailConfirmedInvoiceEmail = MailKey(p.InvoiceEmail);
    }

    /// <summary>The lowercase form an address is compared by; empty is no address at all.</summary>
    public static string? MailKey(string? address) => string.IsNullOrWhiteSpace(address) ? null : address.Trim().ToLowerInvariant();

    /// <summary>Whether the main address has been eyeballed by someone who can see its inbox.</summary>
    public static bool EmailConfirmed(CompanyProfile profile)
    {
        var key = MailKey(profile.Email);
        return key is not null && key == profile.MailConfirmedEmail;
    }

    /// <summary>Whether the invoice address has been eyeballed by someone who can see its inbox.</summary>
    public static bool InvoiceEmailConfirmed(CompanyProfile profile)
    {
        var key = MailKey(profile.InvoiceEmail);
        return key is not null && key == profile.MailConfirmedInvoiceEmail;
    }

    /// <summary>Records that somebody from the team has confirmed the main or the invoice address.</summary>
    public async Task<bool> ConfirmMailAddressAsync(Guid customerId, bool invoice, ProfileActor actor,
        CancellationToken ct = default)
    {
        // Returns false, with no audit row and no save, when there is no profile, no address, or
        // the address is already confirmed.
        var profile = await db.CompanyProfiles.SingleOrDefaultAsync(p => p.CustomerId == customerId, ct);
        var key = MailKey(invoice ? profile?.InvoiceEmail : profile?.Email);
        if (profile is null || key is null || (invoice ? profile.MailConfirmedInvoiceEmail : profile.MailConfirmedEmail) == key) return false;
        if (invoice) profile.MailConfirmedInvoiceEmail = key;
        else profile.MailConfirmedEmail = key;
        // An empty actor id is stored as null in the audit row.
        audit.Add("company.mail_address_confirmed", customerId, nameof(CompanyProfile), customerId.ToString(),
            new { Block = invoice ? "Invoice email" : "Email", Confirmed = key, actor.Name },
            actorUserId: actor.UserId == Guid.Empty ? null : actor.UserId, actorName: actor.Name);
        await db.SaveChangesAsync(ct);
        return true;
    }

    private async Task NotifyAsync(CompanyEdit edit, List<string> changes, CompanyCommit? commit, CancellationToken ct)
    {
        // Without a commit object the advisors are always told.
        if (commit is not null && !commit.Notify) return;   // the caller asked for no notice
        var c = edit.Customer;
        // changesProfile is true only when every change line begins with a customer label and a
        // colon, or is the notes line; it then picks the "customer details changed" subject.
        var changesProfile = changes.All(line => CustomerLabels.Any(l => line.StartsWith($"{l}:", StringComparison.Ordinal) || line == "Internal notes changed"));
        // A subject given by the caller wins over the chosen one.
        var subject = commit?.NotifySubject
            ?? (edit.Actor.IsCustomer ? "company details changed by the customer" : changesProfile ? "customer details changed" : "company details changed");
        await notifier.QueueAsync(c, c.AccountManagerId, subject, changes, ct);
        // The previous advisor is told too when the advisor changed; Guid.Empty as previous
        // advisor is skipped.
        if (edit.PreviousManagerId != c.AccountManagerId && edit.PreviousManagerId != Guid.Empty)
        {
            await notifier.QueueAsync(c, edit.PreviousManagerId, "customer moved to another advisor", changes, ct);
        }
    }

    /// <summary>Renames the SharePoint folder when the name changed, and tells the legal form handlers when the legal form changed.</summary>
    public async Task<(LegalFormChange? change, string? folderMessage)> AfterSaveAsync(CompanyEdit edit, CancellationToken ct = default, bool renameFolder = true)
    {
        // The flag makes the folder rename and the handlers run at most once per edit, however
        // often this is called.
        if (edit.AfterSaveDone) return (null, null);
        edit.AfterSaveDone = true;
        var c = edit.Customer;
        string? folderMessage = null;
        // Only an existing company that already has a folder and whose name changed gets a rename;
        // the previous name is passed along.
        if (renameFolder && !edit.IsNew && edit.PreviousName != c.DisplayName && c.SharePointFolderItemId is not null)
        {
            var folder = await folders.EnsureAsync(c.Id, edit.PreviousName, ct);
            // A rename that succeeded without a change gives no message; a failure gives a
            // localized message with the folder's own message in it.
            folderMessage = folder.Ok
                ? (folder.Unchanged ? null : folder.Message)
                : L["The SharePoint folder was not renamed: {0}", folder.Message];
        }
        LegalFormChange? change = null;
        // A company without a profile counts as Unknown, so it compares like a profile with no
        // legal form.
        var form = c.Profile?.LegalForm ?? LegalForm.Unknown;
        if (!edit.IsNew && form != edit.PreviousForm)
        {
            change = new LegalFormChange(c.Id, edit.PreviousForm, form, edit.Actor.Name, edit.Source);
            foreach (var handler in legalFormHandlers)
            {
                // A cancellation passes through and stops the remaining handlers; any other
                // exception is logged and the loop goes on.
                try { await handler.OnLegalFormChangedAsync(change, ct); }
                catch (Exception e) when (e is not OperationCanceledException) { logger.LogError(e, "A legal form change handler failed for customer {CustomerId}.", c.Id); }
            }
        }
        return (change, folderMessage);
    }

    /// <summary>Puts changes already applied to the form's objects aside, when the save was called off.</summary>
    public void Discard(CompanyEdit edit)
    {
        // A missing profile is filtered out by OfType. Added rows are detached and modified rows
        // get their original values back; the state kept on the edit itself, such as BankGiven or
        // Keys, is not reset.
        foreach (var o in new object?[] { edit.Customer.Profile, edit.Customer }.OfType<object>())
        {
            var entry = db.Entry(o);
            if (entry.State == EntityState.Added) entry.State = EntityState.Detached;
            else if (entry.State == EntityState.Modified) { entry.CurrentValues.SetValues(entry.OriginalValues); entry.State = EntityState.Unchanged; }
        }
    }

    /// <summary>Saves a new company through the creation service, which also sets up its SharePoint folder.</summary>
    public async Task<(Dictionary<string, string> Errors, FolderResult? Folder)> CreateAsync(CompanyEdit edit, object details, CancellationToken ct = default)
    {
        var errors = await CheckAsync(edit, ct);
        // A new company whose form never contained a name would pass CheckAsync, so the name is
        // checked here as well.
        if (string.IsNullOrWhiteSpace(edit.Customer.DisplayName))
        {
            errors[CompanyFieldKeys.DisplayName] = L["Fill in a name."];
        }
        if (errors.Count > 0)
        {
            Discard(edit);
            return (errors, null);
        }
        // Saving is left to the creation service; Record is not called here, so this class writes
        // no audit rows for a new company.
        var folder = await creation.CreateAsync(edit.Customer, details, ct);
        return (errors, folder);
    }

    /// <summary>Someone from the team looks at the change and moves it to where payments really go.</summary>
    public async Task<bool> ConfirmBankAccountAsync(Guid customerId, ProfileActor actor, CancellationToken ct = default)
    {
        // The profile is included because the notice below needs the customer and its advisor.
        var c = await db.Customers.Include(x => x.Profile).SingleOrDefaultAsync(x => x.Id == customerId, ct);
        // Customers can never confirm; false also when the customer, the profile or a pending
        // account is missing.
        if (actor.IsCustomer || c?.Profile is not { PendingIban: { } pending } p) return false;
        var old = p.Iban;
        // The holder moves with the account, so a pending change replaces both live fields.
        p.Iban = pending;
        p.IbanHolder = p.PendingIbanHolder;
        ClearPending(p);
        p.UpdatedAt = clock.GetUtcNow();
        p.UpdatedByUserId = actor.UserId;
        p.UpdatedByName = actor.Name;
        // The audit row holds only masked accounts; a first account has a null Before.
        audit.Add("customer.bank_confirmed", customerId, nameof(CompanyProfile), customerId.ToString(), new { Before = old is null ? null : DutchNumbers.MaskIban(old), After = DutchNumbers.MaskIban(pending), Holder = p.IbanHolder });
        // The current advisor receives the masked change as its only line.
        await notifier.QueueAsync(c, c.AccountManagerId, "new bank account confirmed", [$"IBAN: '{(old is null ? "" : DutchNumbers.MaskIban(old))}' -> '{DutchNumbers.MaskIban(pending)}'"], ct);
        await db.SaveChangesAsync(ct);
        return true;
    }

    /// <summary>The account given should not be the one invoices are paid to.</summary>
    public async Task<bool> RejectBankAccountAsync(Guid customerId, ProfileActor actor, CancellationToken ct = default)
    {
        // Only the profile is loaded; a rejection leaves the live account untouched.
        var p = await db.CompanyProfiles.SingleOrDefaultAsync(x => x.CustomerId == customerId, ct);
        // Same refusals as confirmation: a customer actor or nothing pending returns false.
        if (actor.IsCustomer || p?.PendingIban is not { } pending) return false;
        ClearPending(p);
        audit.Add("customer.bank_rejected", customerId, nameof(CompanyProfile), customerId.ToString(), new { After = DutchNumbers.MaskIban(pending) });
        await db.SaveChangesAsync(ct);
        return true;
    }

    private static void ClearPending(CompanyProfile profile)
    {
        // Both pending fields are set to null in one chained assignment.
        profile.PendingIban = profile.PendingIbanHolder = null;
        profile.PendingIbanRequestedAt = null;
        profile.PendingIbanRequestedByUserId = null;
    }

    /* ----------------------------- VAT registry ----------------------------- */

    public async Task<(bool Ok, string Message)> CheckVatAsync(Guid customerId, CancellationToken ct = default)
    {
        // The stored number is checked, not one from an unsaved form.
        var profile = await db.CompanyProfiles.SingleOrDefaultAsync(p => p.CustomerId == customerId, ct);
        // Without a saved number the register is not asked.
        if (profile?.VatNumber is not { } vat) return (false, L["Save a VAT number first."]);
        var check = await vatRegistry.CheckAsync(vat, ct);
        // When the register gives no answer nothing is stored; the problem text is used as the key
        // of the localized message.
        if (!check.Answered) return (false, L[check.Problem!]);
        // The register's own check time is stored together with the result and name.
        profile!.VatCheckedAt = check.CheckedAt;
        profile.VatCheckValid = check.Valid;
        profile.VatCheckName = check.Name;
        audit.Add("customer.vat_checked", customerId, nameof(CompanyProfile), customerId.ToString(), new { profile.VatNumber, check.Valid, check.Name });
        await db.SaveChangesAsync(ct);
        // A valid number gets a message with the registered name when the register returned one.
        return (true, check.Valid
            ? (check.Name is null ? L["{0} is registered in the EU VAT register.", vat] : L["{0} is registered in the EU VAT register to {1}.", vat, check.Name])
            : L["{0} is not in the EU VAT register. Check the number with the company.", vat]);
    }

    /* ----------------------------- logo ----------------------------- */

    public async Task<string?> SetLogoAsync(Guid customerId, IFormFile file, ProfileActor actor, CancellationToken ct = default)
    {
        // An absent or empty upload is refused before anything is read.
        if (file is null || file.Length == 0)
        {
            return L["Choose an image first."];
        }
        if (file.Length > MaxLogoBytes)
        {
            // The limit is shown in whole megabytes: 1048576 / 1024 / 1024 gives 1.
            return L["The image must be smaller than {0} MB.", MaxLogoBytes / 1024 / 1024];
        }
        // The whole file is copied into memory, which the size check above bounds to MaxLogoBytes.
        using var buffer = new MemoryStream();
        await file.CopyToAsync(buffer, ct);
        return await SetLogoAsync(customerId, buffer.ToArray(), actor, ct);
    }

    public async Task<string?> SetLogoAsync(Guid customerId, byte[] content, ProfileActor actor, CancellationToken ct = default)
    {
        // The byte overload repeats the size check, so callers that pass bytes directly are
        // limited too; empty content gets the same size message.
        if (content.Length == 0 || content.Length > MaxLogoBytes)
        {
            return L["The image must be smaller than {0} MB.", MaxLogoBytes / 1024 / 1024];
        }
        // The type is detected from the bytes, not taken from the upload's name or content type.
        var type = CustomerPortal.Services.Branding.BrandingStore.DetectImage(content);
        if (type is null)
        {
            return L["Use a PNG, JPEG, GIF or WebP image."];
        }
        // The name passed to the scan ends in ".png" for PNG and ".jpg" for every other detected
        // type.
        var scan = await this.scan.CheckBytesAsync(content, new("logo", "logo" + (type == "image/png" ? ".png" : ".jpg"), customerId, actor.UserId, actor.Name), ct);
        // A refused scan returns its own message and stores nothing.
        if (!scan.Allowed)
        {
            return scan.Message;
        }
        // Each customer has at most one logo row; a new upload overwrites it.
        var row = await db.CompanyLogos.SingleOrDefaultAsync(l => l.CustomerId == customerId, ct);
        if (row is null)
        {
            row = new CompanyLogo { CustomerId = customerId };
            db.CompanyLogos.Add(row);
        }
        row.Content = content;
        row.ContentType = type;
        row.UpdatedAt = clock.GetUtcNow();
        // Version gets 16 lowercase hex characters from 8 random bytes, so it changes on every
        // upload, even of the same image.
        row.Version = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(8));
        audit.Add("customer.logo_changed", customerId, nameof(CompanyLogo), customerId.ToString(), new { Bytes = content.Length, Type = type, actor.Name });
        await db.SaveChangesAsync(ct);
        return null;
    }

    public async Task<bool> RemoveLogoAsync(Guid customerId, ProfileActor actor, CancellationToken ct = default)
    {
        // Returns false when there is no logo, without an audit row.
        var row = await db.CompanyLogos.SingleOrDefaultAsync(l => l.CustomerId == customerId, ct);
        if (row is null)
        {
            return false;
        }
        db.CompanyLogos.Remove(row);
        audit.Add("customer.logo_removed", customerId, nameof(CompanyLogo), customerId.ToString(), new { actor.Name });
        await db.SaveChangesAsync(ct);
        return true;
    }

    /// <summary>
    /// Tracked advisors are searched first, then the database with a synchronous query; the result
    /// is null when neither has the id.
    /// </summary>
    private string? ManagerName(Guid id) => db.AccountManagers.Local.FirstOrDefault(m => m.Id == id)?.DisplayName
        ?? db.AccountManagers.AsNoTracking().Where(m => m.Id == id).Select(m => m.DisplayName).SingleOrDefault();

    /* ----------------------------- helpers ----------------------------- */

    internal static Dictionary<string, string> Snapshot(Customer c, CompanyProfile? p, string? managerName)
    {
        // Values are the display strings the change lines show, and null where there is nothing;
        // the IBAN is masked, trade name lines are joined with "; ", and a Netherlands or empty
        // country is left out of the address.
        var read = new Dictionary<string, string>
        {
            ["Name"] = c.DisplayName,
            ["Reference"] = c.Reference,
            ["Advisor"] = managerName,
            ["Status"] = c.Status.ToString(),
            ["Language"] = c.PreferredLanguage is { } lang ? Languages.Name(lang) : null,
            ["Notes"] = c.Notes,
            ["Employer"] = c.IsEmployer ? "Yes" : "No",
            ["Landlord"] = c.IsLandlord ? "Yes" : "No",
            ["ZZP"] = c.IsZzp ? "Yes" : "No",
            ["Bookkeeping software"] = c.BookkeepingSoftware,
            ["Client since"] = CompanyFields.Date(c.ClientSince),
            ["Legal form"] = (p?.LegalForm ?? LegalForm.Unknown).ToString(),
            ["Registered name"] = p?.LegalName,
            ["Statutory seat"] = p?.StatutorySeat,
            ["KvK number"] = p?.KvkNumber,
            ["RSIN"] = p?.Rsin,
            ["Trade names"] = p?.TradeNames?.Replace("\n", "; ", StringComparison.Ordinal),
            ["VAT number"] = p?.VatNumber,
            ["Founded on"] = CompanyFields.Date(p?.FoundedOn),
            ["Address"] = Join(p?.Street, p?.HouseNumber, p?.Postcode, p?.City, p?.Country is null or ProfileCountries.Netherlands ? null : p.Country),
            ["Invoice address"] = Join(p?.InvoiceStreet, p?.InvoiceHouseNumber, p?.InvoicePostcode, p?.InvoiceCity, p?.InvoiceCountry is null or ProfileCountries.Netherlands ? null : p.InvoiceCountry),
            ["Phone"] = Join(p?.Phone, p?.Phone2),
            ["Email"] = p?.Email,
            ["Invoice email"] = p?.InvoiceEmail,
            ["Website"] = p?.Website,
            ["IBAN"] = p?.Iban is null ? null : DutchNumbers.MaskIban(p.Iban),
            ["Account holder"] = p?.IbanHolder,
            ["LEI"] = p?.Lei,
            ["Principal place of business"] = p?.PrincipalPlaceOfBusiness,
            ["Nominees"] = p?.Nominees is { } n ? (n ? "Yes" : "No") : null,
            ["Names of the nominees"] = p?.NomineeNote,
            ["Source of funds"] = p?.SourceOfFunds,
        };
        // Keys here must match CustomerLabels and ProfileLabels, since Diff and Part look values
        // up by those labels.
        return read;
    }

    /// <summary>
    /// A label missing from either dictionary compares as null, so it only counts as changed when
    /// the other side has a value.
    /// </summary>
    private static List<string> Diff(Dictionary<string, string> before, Dictionary<string, string> after, string[] labels) =>
        labels.Where(l => before.GetValueOrDefault(l) != after.GetValueOrDefault(l))
            .Select(l => l == "Notes" ? $"Internal notes changed" : $"{l}: '{before.GetValueOrDefault(l)}' -> '{after.GetValueOrDefault(l)}'")
            .ToList();

    /// <summary>
    /// Every label of the part is included, changed or not.
    /// </summary>
    private static Dictionary<string, string> Part(Dictionary<string, string> all, string[] labels) =>
        labels.ToDictionary(l => l, l => all.GetValueOrDefault(l));

    /// <summary>
    /// Blank parts are skipped: "Main St", "12", null, "Utrecht" gives "Main St 12 Utrecht"; when
    /// every part is blank the result is null.
    /// </summary>
    private static string? Join(params string?[] parts) => string.Join(" ", parts.Where(p => !string.IsNullOrWhiteSpace(p))) is { Length: > 0 } s ? s : null;

    /// <summary>
    /// These labels come from the customer row; Diff, Part and NotifyAsync use them to tell
    /// customer changes from profile changes.
    /// </summary>
    private static readonly string[] CustomerLabels = ["Name", "Reference", "Advisor", "Status", "Language", "Notes", "Employer", "Landlord", "ZZP", "Bookkeeping software", "Client since"];

    /// <summary>
    /// These labels come from the profile row, in the order the change lines list them.
    /// </summary>
    private static readonly string[] ProfileLabels = ["Legal form", "Registered name", "Statutory seat", "KvK number", "RSIN", "Trade names", "VAT number", "Founded on", "Address", "Invoice address", "Phone", "Email", "Invoice email", "Website", "IBAN", "Account holder", "LEI", "Principal place of business", "Nominees", "Names of the nominees", "Source of funds"];

    private static DateOnly? ParseDate(string v)
    {
        // The ISO form is tried first; the fallback uses the invariant culture, which reads a
        // slashed date month first.
        if (DateOnly.TryParseExact(v, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            || DateOnly.TryParse(v, CultureInfo.InvariantCulture, out d))
        {
            return d;
        }
        return null;
    }

    /// <summary>
    /// Whitespace-only input becomes null; otherwise the value is trimmed and every control
    /// character is removed, tabs and line breaks included.
    /// </summary>
    private static string? Clean(string? value) => string.IsNullOrWhiteSpace(value) ? null : new string(value.Trim().Where(c => !char.IsControl(c)).ToArray());

    /// <summary>
    /// Cutting happens before TrimEnd, so a cut that ends in spaces can return fewer than max
    /// characters.
    /// </summary>
    private static string? Limit(string? value, int max) => value is null ? null : (value.Length > max ? value[..max].TrimEnd() : value);

    /// <summary>A bare website name gets its scheme.</summary>
    public static string WithScheme(string site) =>
        site.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || site.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ? site : "https://" + site;
}
