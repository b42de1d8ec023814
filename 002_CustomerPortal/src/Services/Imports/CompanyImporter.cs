/*
 * Turns the rows of an uploaded worksheet into new or changed companies, with a preview and a
 * write that share one planning pass. PlanCoreAsync loads customers, advisors, persons and SBI
 * activities once into a Context, then PlanRow checks and matches each row in sheet order and
 * appends a Work to Context.Planned, so later rows can name an earlier new company as parent and
 * can be caught as duplicates. Restricted mode and the seat limit are then judged on the rows that
 * would make a company active. ImportAsync plans again with tracked entities, writes every Create
 * and Update through Apply in one transaction, and makes folders and runs follow-up work only
 * after the commit. Apply also serves the preview, where it only lists changes.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using CustomerPortal.Data;
using CustomerPortal.Services.Companies;
using CustomerPortal.Services.Licensing;
using CustomerPortal.Services.Localization;
using CustomerPortal.Services.M365;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Services.Imports;

/// <summary>
/// Loads a spreadsheet of companies into the portal.
/// </summary>
/// <remarks>
/// The import is built in two halves that never disagree.
/// <list type="bullet">
///   <item><see cref="PlanAsync"/> reads the file, checks every value the way the
///   customer form checks it, works out whether a row becomes a new company or
///   changes an existing one, and judges a new parent against the legal structures.
///   It writes nothing.</item>
///   <item><see cref="ImportAsync"/> runs the same plan and writes it, one
///   transaction, one audit row per company, and a customer folder for every
///   active company the import just made.</item>
/// </list>
/// A new parent must be in a row above the companies that belong to it, and a
/// company that belongs underneath itself is caught before anything is saved.
/// </remarks>
public partial class CompanyImporter(
    AppDbContext db,
    CompanyProfiles profiles,
    CompanyGroups groups,
    LicenseService licenses,
    SharePointFolders folders,
    AuditLog audit,
    TranslationTable translations,
    IStringLocalizer<SharedResource> L,
    TimeProvider clock,
    CompanyDataService companyData,
    RestrictedMode restricted)
{
    /// <summary>
    /// Gives one display name per column, for the column picker, so the result always has exactly
    /// sheet.Columns entries.
    /// </summary>
    public List<string> Headers(ImportSheet sheet, bool hasHeader)
    {
        // The first sheet row is only read as header text when hasHeader is set; on an empty sheet
        // it is null and every column falls back to a generic name.
        var first = sheet.Rows.FirstOrDefault();
        // A header cell is used only when it exists and is non-empty; a short or blank header row
        // gives the localized "Column {0}" text built from TabularReader.ColumnName for that index
        // instead.
        return Enumerable.Range(0, sheet.Columns).Select(i =>
            hasHeader && first is not null && i < first.Cells.Length && first.Cells[i].Length > 0
                ? first.Cells[i]
                : L["Column {0}", TabularReader.ColumnName(i)].Value).ToList();
    }

    /// <summary>The column a portal field is most likely to be, by its name.</summary>
    public Dictionary<string, int> Guess(IReadOnlyList<string> headers) =>
        ImportFields.Guess(headers, f => new[] { L[f.Label].Value, translations.For("nl").GetValueOrDefault(f.Label) ?? f.Label });

    /// <summary>A downloadable template: the column names, semicolon separated.</summary>
    public string TemplateCsv() =>
        string.Join(';', ImportFields.All.Select(f => Quote(L[f.Label].Value))) + "\r\n";

    /// <summary>
    /// Wraps a value in double quotes only when it holds a separator, a quote or a line break,
    /// doubling any inner quote: "a;b" becomes "\"a;b\"" and say "hi" becomes "\"say \"\"hi\"\"\"",
    /// while a plain "Name" is returned as is.
    /// </summary>
    public static string Quote(string value) =>
        value.IndexOfAny([';', ',', '"', '\n', '\r']) < 0 ? value : "\"" + value.Replace("\"", "\"\"") + "\"";

    /// <summary>
    /// The preview plans with untracked entities and drops the Context, so nothing it loads can be
    /// saved by a later SaveChanges on the same db.
    /// </summary>
    public async Task<ImportPlan> PlanAsync(ImportFile file, ImportMapping mapping, CancellationToken ct = default) =>
        (await PlanCoreAsync(file, mapping, false, ct)).Plan;

    /// <summary>
    /// Returns the plan and, when rows were planned, the Context that ImportAsync writes from; a
    /// null Context means the plan stopped at a file-level problem before any row was read.
    /// </summary>
    private async Task<(ImportPlan Plan, Context? Context)> PlanCoreAsync(
        ImportFile file, ImportMapping mapping, bool track, CancellationToken ct)
    {
        // Each early return below sets Problem and leaves Rows empty, so a caller sees either one
        // file-level problem or per-row outcomes, never both.
        var plan = new ImportPlan();

        // Mapping.Sheet is an index into file.Sheets; a negative or too large index stops the plan
        // instead of throwing.
        if (mapping.Sheet < 0 || mapping.Sheet >= file.Sheets.Count)
        {
            plan.Problem = L["Choose a worksheet."];
            return (plan, null);
        }
        var sheet = file.Sheets[mapping.Sheet];

        // With a header the first row is left out, so the 5000-row limit counts data rows only: a
        // sheet of 5001 rows plus a header is accepted, 5002 are not.
        var dataRows = mapping.HasHeader ? sheet.Rows.Skip(1).ToList() : sheet.Rows;
        // TooManyRows is checked as well as the count, so a sheet flagged by the reader is refused
        // even when the rows it kept number 5000 or fewer.
        if (sheet.TooManyRows || dataRows.Count > 5000)
        {
            plan.Problem = L["The file has more than {0} rows. Split it into smaller files.", 5000];
            return (plan, null);
        }
        if (dataRows.Count == 0)
        {
            plan.Problem = L["The file has no rows to import."];
            return (plan, null);
        }
        // A row can only be matched or named through one of these four fields, so a mapping
        // without any of them could never produce a company and is refused up front.
        if (!mapping.Columns.ContainsKey("name") && !mapping.Columns.ContainsKey("legalName")
            && !mapping.Columns.ContainsKey("kvk") && !mapping.Columns.ContainsKey("reference"))
        {
            plan.Problem = L["Choose at least the column with the company name."];
            return (plan, null);
        }

        // Profiles are loaded with the customers because matching by KvK number, the parent lookup
        // and Apply all read Customer.Profile.
        var customerQuery = db.Customers.Include(c => c.Profile).AsQueryable();
        // Only persons with an email address or a contact role are loaded, since PlanContact looks
        // people up only by email or among a company's contacts; their roles are included for that
        // second lookup.
        var personQuery = db.Persons.AsQueryable()
            .Include(p => p.CompanyRoles)
            .Where(p => p.Email != null || p.CompanyRoles.Any(r => r.Role == CompanyRole.Contact));
        // When ImportAsync plans, entities stay tracked so the changes Apply makes to these same
        // objects are saved; the preview switches tracking off.
        if (!track)
        {
            customerQuery = customerQuery.AsNoTracking();
            personQuery = personQuery.AsNoTracking();
        }
        // Every customer is loaded into memory once; all matching, duplicate checks and parent
        // lookups below run against this list rather than the database.
        var customers = await customerQuery.ToListAsync(ct);
        var sbiActivities = db.CompanySbiActivities.AsQueryable();
        if (!track) sbiActivities = sbiActivities.AsNoTracking();
        // SBI activities are grouped per customer, main activity first and then by position, so
        // Apply can compare a row's SBI list with what the company already has in a stable order.
        var sbiByCustomer = (await sbiActivities.ToListAsync(ct)).GroupBy(a => a.CustomerId)
            .ToDictionary(g => g.Key, g => g.OrderByDescending(a => a.IsMain).ThenBy(a => a.Position).ToList());

        // The Context is built once and shared by every row; Parents starts as each customer's
        // current parent and grows as new companies are planned, so the cycle check sees the whole
        // future tree.
        var ctx = new Context
        {
            Mapping = mapping,
            Customers = customers,
            Managers = await db.AccountManagers.AsNoTracking().ToListAsync(ct),
            Parents = customers.ToDictionary(c => c.Id, c => c.ParentCustomerId),
            Persons = await personQuery.ToListAsync(ct),
            CustomerKeys = customers.Select(c => c.CustomerKey).ToHashSet(),
            LegalFormNames = Enum.GetValues<LegalForm>().SelectMany(f => new[]
                   { (f, LegalForms.Name(f)), (f, translations.For("nl").GetValueOrDefault(LegalForms.Name(f)) ?? "") }).ToList(),
            Sbi = sbiByCustomer,
            CountryNames = Countries.All.SelectMany(c => new[]
                   { (c.Code, c.Name), (c.Code, translations.For("nl").GetValueOrDefault(c.Name) ?? c.Name) }).ToList(),
        };
        // Rows are planned strictly in sheet order; PlanParent relies on this because it only
        // finds new parents among rows already in Planned.
        foreach (var row in dataRows)
        {
            // PlanRow reads ctx.Planned and ctx.SeenKeys, so each Work must be added before the
            // next row is planned.
            var work = PlanRow(row, ctx);
            ctx.Planned.Add(work);
            plan.Rows.Add(work.Outcome);
        }

        // Restricted mode refuses a new client, whether it would be active or archived,
        // and an archived company that is activated again.
        var adds = ctx.Planned.Any(w => w.Outcome.Action == ImportAction.Create
            || w.Outcome.Action == ImportAction.Update && w.Activates);
        // Restricted mode is checked first, and a refusal returns at once, so the seat-limit check
        // below is never reached and only one licence problem is reported.
        if (adds)
        {
            var problem = await restricted.CheckAsync(RestrictedAction.NewClient, ct);
            if (problem is not null)
            {
                plan.LicenseProblem = problem;
                return (plan, ctx);
            }
        }

        // Counts every row that would end with an active company: a new company with status Active
        // or no status, or an existing one being activated with Overwrite.
        var toActive = ctx.Planned.Count(w => w.Outcome.Action is ImportAction.Create or ImportAction.Update
            && w.Activates);
        if (toActive > 0)
        {
            var state = await licenses.GetAsync(ct);
            // Worked example: with MaxCustomers 50, ActiveCustomers 48 and toActive 3, 48 + 3 = 51
            // exceeds 50, so the message says 3 would be added with room for 2; Math.Max keeps the
            // room at 0 when the portal is already over its limit. A null MaxCustomers means no
            // limit.
            if (state.MaxCustomers is { } max && state.ActiveCustomers + toActive > max)
            {
                plan.LicenseProblem = L["This import would add {0} active companies, but there is room for {1} more.",
                    toActive, Math.Max(0, max - state.ActiveCustomers)] + " "
                    + licenses.LimitMessage(state) + " "
                    + L["You can also import the companies with the status Archived, or import fewer rows."];
            }
        }
        // The Context is returned even when a licence problem is set, so the caller gets complete
        // row outcomes alongside the problem.
        return (plan, ctx);
    }

    // Rules

    private Work PlanRow(ImportRow row, Context ctx)
    {
        // Each row goes through cleaning, field checks, matching, advisor, profile, parent and
        // contact checks, collecting all errors before deciding the action, so a user sees every
        // problem of a row at once.
        var outcome = new ImportRowOutcome { Row = row.Number };
        var work = new Work { Outcome = outcome, Row = row };
        var mapping = ctx.Mapping;
        // Values holds only cleaned, non-empty cells, so a null from Get means the cell was blank
        // or unmapped, never an empty string.
        string? Get(string key) => work.Values.GetValueOrDefault(key);

        foreach (var (key, index) in mapping.Columns)
        {
            // A mapping entry for an unknown field key or a column this row does not reach is
            // ignored rather than treated as an error, so short rows simply leave those fields
            // blank.
            if (!ImportFields.ByKey.TryGetValue(key, out var field) || index < 0 || index >= row.Cells.Length) continue;
            var value = Clean(row.Cells[index]);
            if (value is null) continue;
            // An over-long value is reported and not stored, so no later check sees a truncated
            // value.
            if (value.Length > field.MaxLength)
            {
                outcome.Errors.Add(L["{0}: at most {1} characters.", L[field.Label], field.MaxLength]);
                continue;
            }
            work.Values[key] = value;
        }

        // "Street 12" into two fields, when there is a street and no house-number column.
        if (!mapping.Columns.ContainsKey("houseNumber")
            && work.Values.TryGetValue("street", out var street) && street is not null
            && StreetAndNumber().Match(street) is { Success: true } m)
        {
            // Worked example: "Keizersgracht 123-2" splits into street "Keizersgracht" and house
            // number "123-2"; a street ending in a letter, such as "Dorpsstraat", does not match
            // and is kept whole.
            work.Values["street"] = m.Groups[1].Value.Trim();
            work.Values["houseNumber"] = m.Groups[2].Value.Trim();
        }

        // A row where every mapped cell is blank is skipped with a warning, not counted as an
        // error; a row whose only values were too long still has errors and goes on to be
        // reported.
        if (work.Values.Count == 0 && outcome.Errors.Count == 0)
        {
            outcome.Action = ImportAction.Skip;
            outcome.Warnings.Add(L["Nothing to import in this row."]);
            return work;
        }

        // A field not in the form is not ignored: a mistyped email is an error.
        foreach (var key in new[] { "email", "invoiceEmail", "contactEmail" })
        {
            var email = Get(key);
            // Email values are checked with the DataAnnotations EmailAddressAttribute, the same
            // attribute model validation uses.
            if (email is not null && !new System.ComponentModel.DataAnnotations.EmailAddressAttribute().IsValid(email))
                outcome.Errors.Add(L["{0}: this is not a valid email address.", L[ImportFields.ByKey[key].Label]]);
        }
        foreach (var key in new[] { "phone", "phone2", "contactPhone" })
        {
            var phone = Get(key);
            // The phone pattern allows an empty string, but Get never returns one, so only text
            // with a character outside digits, space and + ( ) - . / fails.
            if (phone is not null && !PhonePattern().IsMatch(phone))
                outcome.Errors.Add(L["{0}: use digits, spaces and + ( ) - . / only.", L[ImportFields.ByKey[key].Label]]);
        }

        if (Get("status") is { } statusText)
        {
            work.Status = ImportFields.ParseStatus(statusText);
            // A status that does not parse leaves work.Status null, so later code treats the row
            // as giving no status, but the error keeps the row from being written.
            if (work.Status is null) outcome.Errors.Add(L["Status: \"{0}\" is not Active, Suspended or Archived.", statusText]);
        }
        if (Get("language") is { } langText)
        {
            work.Language = ImportFields.ParseLanguage(langText);
            if (work.Language is null) outcome.Errors.Add(L["Preferred language: \"{0}\" is not Dutch or English.", langText]);
        }
        // The three yes/no fields share one loop; each Set lambda writes the matching Work
        // property, and a value that does not parse is stored as null and reported.
        foreach (var (key, set) in new (string Key, Action<bool?> Set)[]
                 { ("employer", v => work.Employer = v), ("landlord", v => work.Landlord = v), ("zzp", v => work.Zzp = v) })
        {
            if (Get(key) is not { } text) continue;
            var parsed = ImportFields.ParseYesNo(text);
            set(parsed);
            if (parsed is null) outcome.Errors.Add(L["{0}: \"{1}\" is not yes or no.", L[ImportFields.ByKey[key].Label], text]);
        }
        if (Get("legalForm") is { } formText)
        {
            work.LegalForm = ImportFields.ParseLegalForm(formText, ctx.LegalFormNames);
            // An unrecognised legal form is only a warning: the field stays empty and the row can
            // still be imported, unlike country or status.
            if (work.LegalForm is null) outcome.Warnings.Add(L["Legal form \"{0}\" is not recognised; it is left empty.", formText]);
        }
        // SBI is planned before the matching below, so SBI errors are part of the error count even
        // when the row turns out to be an existing company.
        PlanSbi(work);
        if (Get("country") is { } countryText)
        {
            work.Country = ImportFields.ParseCountry(countryText, ctx.CountryNames);
            if (work.Country is null) outcome.Errors.Add(L["Country: \"{0}\" is not a country the portal knows.", countryText]);
        }
        if (Get("invoiceCountry") is { } invCountryText)
        {
            work.InvoiceCountry = ImportFields.ParseCountry(invCountryText, ctx.CountryNames);
            if (work.InvoiceCountry is null) outcome.Errors.Add(L["Invoice country: \"{0}\" is not a country the portal knows.", invCountryText]);
        }

        // Who this company is.
        var kvk = DutchNumbers.NormalizeKvk(Get("kvk"));
        var reference = Get("reference");
        string? name = Get("name") ?? Get("legalName");
        string? key2 = null;
        var matches = new List<Customer>();
        // The KvK case only applies when the row has a KvK number; otherwise matches stays empty
        // and the reference fallback below may run.
        switch (mapping.MatchBy)
        {
            case ImportMatchBy.Kvk or ImportMatchBy.KvkThenReference when kvk is not null:
                key2 = "kvk:" + kvk;
                // Customers without a profile never match by KvK number, since their number reads
                // as null and kvk is not null here.
                matches = ctx.Customers.Where(c => c.Profile?.KvkNumber == kvk).ToList();
                break;
        }
        // The reference is tried when KvK gave no match; the duplicate key stays the KvK key if
        // one was set, so two rows with the same KvK number but different references are still
        // caught.
        if (matches.Count == 0 && mapping.MatchBy is ImportMatchBy.KvkThenReference or ImportMatchBy.Reference && reference is not null)
        {
            key2 ??= "ref:" + reference.ToLowerInvariant();
            matches = ctx.Customers.Where(c => string.Equals(c.Reference, reference, StringComparison.OrdinalIgnoreCase)).ToList();
        }
        // Name matching ignores KvK and reference entirely and compares the trimmed display name
        // case-insensitively; the row's name is the name column or, when that is blank, the
        // registered name.
        if (mapping.MatchBy == ImportMatchBy.Name && name is not null)
        {
            key2 = "name:" + name.ToLowerInvariant();
            matches = ctx.Customers.Where(c => string.Equals(c.DisplayName.Trim(), name, StringComparison.OrdinalIgnoreCase)).ToList();
        }
        // Worked example: if rows 7 and 12 carry the same KvK number, row 7 records "kvk:…" with 7
        // and row 12 gets "Row 7 is about the same company"; the first row keeps its key even if
        // it has other errors.
        if (key2 is not null)
        {
            if (ctx.SeenKeys.TryGetValue(key2, out var first))
                outcome.Errors.Add(L["Row {0} is about the same company.", first]);
            else
                ctx.SeenKeys[key2] = row.Number;
        }
        // Several matches are an error rather than a pick, so no row ever updates a company chosen
        // at random.
        if (matches.Count > 1)
            outcome.Errors.Add(L["{0} companies match this row; choose another way to match them.", matches.Count]);

        work.Existing = matches.Count == 1 ? matches[0] : null;
        var existing = work.Existing;
        outcome.CustomerId = existing?.Id;
        // The shown name is the row's name for a new company, or for an existing one when
        // overwriting with a name column; otherwise it is the existing name, so the preview
        // matches what Apply will do.
        outcome.Name = existing is null || mapping.Existing == ImportExistingMode.Overwrite && Get("name") is not null
            ? name ?? existing?.DisplayName ?? "" : existing.DisplayName;

        // In Skip mode a row for an existing company is skipped and its errors are cleared, so
        // invalid cells in such a row never block the import.
        if (existing is not null && mapping.Existing == ImportExistingMode.Skip)
        {
            outcome.Action = ImportAction.Skip;
            outcome.Warnings.Add(L["This company already exists."]);
            outcome.Errors.Clear();
            return work;
        }
        // Without a match the row makes a new company, which needs a name from the name or
        // registered-name column.
        if (existing is null && name is null)
            outcome.Errors.Add(L["Enter the company name: there is no company with this KvK number or reference yet."]);

        // Advisor.
        var managerText = Get("accountManager");
        if (managerText is not null)
        {
            // The advisor is found by email first and by trimmed display name only when no email
            // matched, so an email always wins over a name that happens to look the same.
            var choices = ctx.Managers.Where(a => string.Equals(a.Email, managerText, StringComparison.OrdinalIgnoreCase)).ToList();
            if (choices.Count == 0) choices = ctx.Managers.Where(a => string.Equals(a.DisplayName.Trim(), managerText, StringComparison.OrdinalIgnoreCase)).ToList();
            // An inactive advisor is accepted only when it is already this company's advisor, so
            // re-importing an existing company does not fail on its current advisor.
            if (choices.Count != 1)
                outcome.Errors.Add(choices.Count == 0
                    ? L["Advisor \"{0}\" is not known. Use the email address or the name of an advisor.", managerText]
                    : L["More than one advisor is called \"{0}\". Use the email address.", managerText]);
            else if (!choices[0].IsActive && choices[0].Id != existing?.AccountManagerId)
                outcome.Errors.Add(L["Advisor {0} is inactive.", choices[0].DisplayName]);
            else
                work.Manager = choices[0];
        }
        else if (existing is null)
        {
            // A new company without an advisor column takes the default advisor from the mapping,
            // which must exist and be active; an existing company keeps its own advisor.
            work.Manager = ctx.Managers.SingleOrDefault(a => a.Id == mapping.DefaultAccountManagerId && a.IsActive);
            if (work.Manager is null)
                outcome.Errors.Add(L["No advisor: choose a default advisor, or add a column with one."]);
        }

        // CurrentSbi is empty for a new company, so Apply treats any SBI list on the row as a
        // change.
        work.CurrentSbi = existing is null ? new() : ctx.Sbi.GetValueOrDefault(existing.Id) ?? new();
        // These three steps run even when errors are already present, so one pass reports every
        // problem of the row.
        CheckDetails(work, existing);
        PlanParent(work, ctx, existing, name);
        PlanContact(work, ctx, existing);

        // The original cells are kept on an error outcome so the user can see and correct the row
        // as it was read.
        if (outcome.Errors.Count > 0) { outcome.Action = ImportAction.Error; outcome.Cells = row.Cells; return work; }

        if (existing is null)
        {
            outcome.Action = ImportAction.Create;
            // The new id is made here, during planning, so later rows can name this company as
            // parent by id before anything is saved.
            work.NewId = Guid.NewGuid();
            work.NewName = name!;
            work.NewKvk = kvk;
            // A new company with no status becomes Active, so it counts towards the seat check.
            work.Activates = (work.Status ?? CustomerStatus.Active) == CustomerStatus.Active;
            // Registering the new company's parent lets the cycle check of later rows walk through
            // it.
            ctx.Parents[work.NewId] = work.ParentId;
            outcome.Changes.AddRange(DescribeNew(work));
        }
        else
        {
            // The dry run of Apply decides the action: an existing company with no listed change
            // is Unchanged and is not written.
            outcome.Changes.AddRange(Apply(work, existing, ctx.Mapping.Existing, dryRun: true));
            outcome.Action = outcome.Changes.Count > 0 ? ImportAction.Update : ImportAction.Unchanged;
            // Activating an archived company uses a seat, so it is checked as a create.
            work.Activates = mapping.Existing == ImportExistingMode.Overwrite
                             && work.Status == CustomerStatus.Active
                             && existing.Status != CustomerStatus.Active;
            // Several rows may belong to the same company; the second must not mean the
            // first never happened.
            if (outcome.Action == ImportAction.Update && work.ParentId is not null)
                ctx.Parents[existing.Id] = work.ParentId;
        }
        // Every planned row, including skipped and error rows, is returned and appended to
        // ctx.Planned by the caller.
        return work;
    }

    // Legal form, SBI, address and banking: each field the portal stores, checked with
    // the same rules the customer form uses. None is required: an empty cell leaves the
    // field alone, exactly as it would when the company is edited later.
    private void PlanSbi(Work work)
    {
        // Both SBI cells are optional; with neither, work.Sbi stays null and Apply leaves the
        // company's activities alone.
        var sbiText = work.Values.GetValueOrDefault("sbi");
        var mainText = work.Values.GetValueOrDefault("sbiMain");
        if (sbiText is null && mainText is null) return;
        // Each code that does not parse is reported on its own, while the codes that do parse are
        // kept.
        var (entries, invalid) = SbiCodes.ParseList(sbiText);
        foreach (var code in invalid)
            work.Outcome.Errors.Add(L["SBI codes: \"{0}\" is not an SBI code. A code has 2 to 6 digits, like 6920.", code]);
        string? mainCode = null;
        if (mainText is not null)
        {
            var (parsedMain, invalidMain) = SbiCodes.ParseList(mainText);
            // The main-activity cell must hold exactly one valid code; "6920, 7022" there is an
            // error even if both codes are valid.
            if (parsedMain.Count != 1 || invalidMain.Count > 0)
                work.Outcome.Errors.Add(L["Main activity (SBI): \"{0}\" is not one SBI code. A code has 2 to 6 digits, like 6920.", mainText]);
            else
            {
                mainCode = parsedMain[0].Code;
                var index = entries.FindIndex(e => e.Code == mainCode);
                // Worked example: with codes "6920, 7022" and main "6201", 6201 is inserted in
                // front; with main "7022" the existing entry is kept and only gains the
                // description given in the main cell when it had none.
                if (index < 0)
                    entries.Insert(0, parsedMain[0]);
                else if (entries[index].Description is null && parsedMain[0].Description is not null)
                    entries[index] = entries[index] with { Description = parsedMain[0].Description };
            }
        }
        // WithMain receives the list together with the main code, which is null when no valid main
        // cell was given.
        work.Sbi = SbiCodes.WithMain(entries, mainCode);
    }

    /// <summary>
    /// Builds a CompanyProfileInput from the row, falling back to the stored profile where a value
    /// decides how others are judged, and hands it to the same profile validation the form uses.
    /// </summary>
    private void CheckDetails(Work work, Customer? existing)
    {
        var row = work.Outcome;
        string? Get(string key) => work.Values.GetValueOrDefault(key);
        // Postcodes and other country-dependent values are judged against the row's country, else
        // the stored one, else NL.
        var country = work.Country ?? existing?.Profile?.Country ?? "NL";
        // The invoice address counts as separate when any of its four address columns holds a
        // value in this row.
        var separateAddress = new[] { "invoiceStreet", "invoiceHouseNumber", "invoicePostcode", "invoiceCity" }.Any(work.Values.ContainsKey);

        // An IBAN without an account holder gets the company's name as holder, with a warning.
        if (Get("iban") is not null && Get("ibanHolder") is null
            && (Get("legalName") ?? Get("name") ?? existing?.Profile?.LegalName ?? existing?.DisplayName) is { } holderDefault
            && existing?.Profile?.IbanHolder is null)
        {
            // Writing the default into Values makes Apply store it as the account holder like any
            // imported value.
            work.Values["ibanHolder"] = holderDefault;
            row.Warnings.Add(L["No account holder given; {0} is used.", holderDefault]);
        }

        CompanyProfileInput input = new()
        {
            Country = country,
            KvkNumber = Get("kvk"),
            VatNumber = Get("vat"),
            Iban = Get("iban"),
            IbanHolder = Get("ibanHolder") ?? existing?.Profile?.IbanHolder,
            Postcode = Get("postcode"),
            SeparateInvoiceAddress = separateAddress,
            InvoicePostcode = Get("invoicePostcode"),
            InvoiceCountry = work.InvoiceCountry,
            Website = Get("website"),
        };
        if (Get("foundedOn") is { } foundedText)
        {
            // Dates are accepted in two forms; a date that does not parse is an error and is not
            // passed on to validation.
            if (ImportFields.ParseDate(foundedText) is not { } date)
                row.Errors.Add(L["Founded on: \"{0}\" is not a date. Use 31-12-1970 or 1970-12-31.", foundedText]);
            else
            {
                input.FoundedOn = date;
                work.FoundedOn = date;
            }
        }

        // Maps the property names returned by profiles.Validate to localizable labels; a name not
        // in the map is shown as it is.
        var labels = new Dictionary<string, string>
        {
            ["Country"] = "Country", ["InvoiceCountry"] = "Invoice country", ["KvkNumber"] = "KvK number",
            ["VatNumber"] = "VAT number", ["Iban"] = "IBAN", ["IbanHolder"] = "Account holder",
            ["Postcode"] = "Postcode", ["InvoicePostcode"] = "Invoice postcode", ["Website"] = "Website",
            ["FoundedOn"] = "Founded on",
        };
        foreach (var (field, problem) in profiles.Validate(input))
            row.Errors.Add($"{L[labels.GetValueOrDefault(field, field)]}: {problem}");

        // "30 %"
        if (Get("parentShare") is { } shareText)
        {
            if (!CompanyGroups.TryParseShare(shareText, out var share))
                row.Errors.Add(L["Parent's share: \"{0}\" is not a percentage from 0 to 100.", shareText]);
            else
                work.ParentShare = share;
        }
    }

    /// <summary>
    /// Resolves the parent cell to an existing or newly planned company, refuses cycles and legal
    /// structures the rules forbid, and only then stores ParentId and ParentName on the work.
    /// </summary>
    private void PlanParent(Work work, Context ctx, Customer? existing, string? name)
    {
        var parentText = work.Values.GetValueOrDefault("parent");
        if (parentText is null)
        {
            // A share without a parent cell is dropped with a warning unless the existing company
            // already has a parent the share can belong to.
            if (work.ParentShare is not null && existing?.ParentCustomerId is null)
            {
                work.Outcome.Warnings.Add(L["A share without a parent company is left out."]);
                work.ParentShare = null;
            }
            return;
        }

        // A parent cell that normalises to a KvK number is looked up by KvK only; otherwise it is
        // looked up by name only, never both.
        var parentKvk = DutchNumbers.NormalizeKvk(parentText);
        Guid? parentId = null;
        string? parentName = null;

        var byKvk = parentKvk is null
            ? []
            : ctx.Customers.Where(c => c.Profile?.KvkNumber == parentKvk).ToList();
        var byName = parentKvk is not null
            ? []
            : ctx.Customers.Where(c => string.Equals(c.DisplayName.Trim(), parentText, StringComparison.OrdinalIgnoreCase)).ToList();
        // Only earlier rows planned as Create are candidates, so a new parent must be above its
        // children and must itself be free of errors.
        var planned = ctx.Planned.Where(w => w.Outcome.Action == ImportAction.Create
            && (parentKvk is not null ? w.NewKvk == parentKvk : string.Equals(w.NewName, parentText, StringComparison.OrdinalIgnoreCase))).ToList();

        // A match among existing companies and one among planned rows together count as two, which
        // is an error rather than a choice.
        if (byKvk.Count + byName.Count + planned.Count > 1)
        {
            work.Outcome.Errors.Add(L["Parent company: more than one company matches \"{0}\".", parentText]);
            return;
        }
        if (byKvk.Count == 1) { parentId = byKvk[0].Id; parentName = byKvk[0].DisplayName; }
        else if (byName.Count == 1) { parentId = byName[0].Id; parentName = byName[0].DisplayName; }
        else if (planned.Count == 1) { parentId = planned[0].NewId; parentName = planned[0].NewName; }
        else
        {
            work.Outcome.Errors.Add(L["Parent company \"{0}\" is not known. Use its exact name or KvK number; a new parent must be in a row above.", parentText]);
            return;
        }

        // A new company has no id yet, so a fresh id stands in for it in the cycle check; it is
        // not in Parents, so the check starts from an unknown node.
        var customerId = existing?.Id ?? Guid.NewGuid();
        // CheckParent receives the shared Parents map, which includes parents planned by earlier
        // rows, so a loop built across several rows is caught before saving.
        var problem = groups.CheckParent(ctx.Parents, customerId, parentId.Value,
            existing?.DisplayName ?? name ?? "", parentName);
        if (problem is not null)
        {
            work.Outcome.Errors.Add(problem);
            return;
        }

        // Holding another company is a legal structure, and the portal refuses one the
        // law does not allow. A parent that does not exist yet is judged by the legal
        // form it will be created with.
        var parentForm = byKvk.Concat(byName).FirstOrDefault()?.Profile?.LegalForm ?? planned.FirstOrDefault()?.LegalForm ?? LegalForm.Unknown;
        // The child's form is the row's legal form, else the stored one, else Unknown.
        var formToTest = work.LegalForm ?? existing?.Profile?.LegalForm ?? LegalForm.Unknown;
        var rule = LegalStructureRules.Check(
            new RuleHolder(false, parentForm, parentName),
            new RuleTarget(formToTest, existing?.DisplayName ?? name ?? "", StructureKind.Auto), CompanyRole.Shareholder);
        if (!rule.Allowed)
        {
            work.Outcome.Errors.Add($"{L["Parent company"]}: {LegalStructureRules.Say(L, rule)}");
            return;
        }
        // ParentId is only set after every check passed, so Apply never writes a refused parent.
        work.ParentId = parentId;
        work.ParentName = parentName;
    }

    // The contact person: an existing person is found by email address, or by name
    // among the company's contacts.
    private void PlanContact(Work work, Context ctx, Customer? existing)
    {
        // Contact handling only starts when at least one contact column has a value in this row;
        // every key in Values came from ImportFields.ByKey.
        if (!work.Values.Keys.Any(k => ImportFields.ByKey[k].Group == ImportFieldGroup.Contact)) return;

        string? First = work.Values.GetValueOrDefault("contactFirstName"),
                Prefix = work.Values.GetValueOrDefault("contactPrefix"),
                Last = work.Values.GetValueOrDefault("contactLastName");
        // A full-name cell is only split when neither first nor last name was given separately; an
        // empty first name from the split is turned into null.
        if (First is null && Last is null && work.Values.GetValueOrDefault("contactName") is { } full)
        {
            (First, Prefix, Last) = ImportFields.SplitName(full);
            First = First.Length == 0 ? null : First;
        }
        if (First is null && Last is null)
        {
            work.Outcome.Errors.Add(L["Contact person: enter a first name or last name."]);
            return;
        }
        DateOnly? dateOfBirth = null;
        if (work.Values.GetValueOrDefault("contactDateOfBirth") is { } dobText)
        {
            if (ImportFields.ParseDate(dobText) is not { } date)
            {
                // An unreadable date of birth stops the contact here, so no ContactWork is stored
                // for this row.
                work.Outcome.Errors.Add(L["Contact date of birth: \"{0}\" is not a date. Use 31-12-1970 or 1970-12-31.", dobText]);
                return;
            }
            dateOfBirth = date;
        }
        // The email is lower-cased before lookup and storage, matching how Apply stores company
        // email addresses.
        var email = work.Values.GetValueOrDefault("contactEmail")?.ToLowerInvariant();
        var displayName = ImportFields.PersonDisplayName(First ?? "", Prefix, Last ?? "");
        // An existing person is looked up by email among all loaded persons first, then by display
        // name among this company's contacts only.
        Person? existingPerson = email is null
            ? null : ctx.Persons.FirstOrDefault(p => string.Equals(p.Email, email, StringComparison.OrdinalIgnoreCase));
        existingPerson ??= existing is null ? null
            : ctx.Persons.FirstOrDefault(p => p.CompanyRoles.Any(r => r.CustomerId == existing.Id && r.Role == CompanyRole.Contact)
                && string.Equals(p.DisplayName, displayName, StringComparison.OrdinalIgnoreCase));
        // Missing first or last names become empty strings, since at least one of them is known
        // here.
        work.Contact = new ContactWork(First ?? "", Prefix, Last ?? "", email, work.Values.GetValueOrDefault("contactPhone"),
            work.Values.GetValueOrDefault("contactRole"), dateOfBirth, existingPerson);
    }

    /// <summary>
    /// Lists what a new company gets, for the preview; existing companies get their list from Apply
    /// instead.
    /// </summary>
    private List<string> DescribeNew(Work work)
    {
        var changes = new List<string> { L["New company {0}", work.NewName!] };
        if (work.Manager is not null) changes.Add($"{L["Advisor"]}: {work.Manager.DisplayName}");
        if (work.ParentName is not null) changes.Add($"{L["Parent company"]}: {work.ParentName}");
        if (work.Sbi is { Count: > 0 }) changes.Add($"{L["SBI activities"]}: {SbiCodes.Describe(work.Sbi)}");
        if (work.Contact is { } c) changes.Add(L["Contact person: {0}", ImportFields.PersonDisplayName(c.First, c.Prefix, c.Last)]);
        return changes;
    }

    // Writing

    /// <summary>
    /// Writes the planned rows to the database and creates a customer folder for
    /// every active company the import made.
    /// </summary>
    /// <remarks>
    /// The rows are saved first; a folder that cannot be made is reported on its row
    /// rather than undoing the import.
    /// </remarks>
    public async Task<(ImportPlan Plan, ImportResult? Result)> ImportAsync(
        ImportFile file, ImportMapping mapping, string fileName,
        Guid userId, string? userName, CancellationToken ct = default)
    {
        // Planning again with tracking makes the entities Apply changes the same objects the
        // context saves, and the plan reflects the database at the moment of writing.
        var (plan, ctx) = await PlanCoreAsync(file, mapping, track: true, ct);
        // Nothing is written when the plan cannot be imported; the caller still gets the plan to
        // show why.
        if (!plan.CanImport || ctx is null) return (plan, null);

        var now = clock.GetUtcNow();
        var created = new List<Customer>();
        var renamed = new List<(Customer Customer, string Before)>();
        var edits = new List<CompanyEdit>();
        // All creates, updates and audit rows are saved by one SaveChanges inside this
        // transaction, so either every company is written or none is.
        var transaction = await db.Database.BeginTransactionAsync(ct);
        try
        {
            // New customers are collected by id so a child created in a later row can point its
            // ParentCustomer at the new parent entity within the same save.
            var createdById = new Dictionary<Guid, Customer>();
            // Planned rows are walked in sheet order, so a new parent is added to the context
            // before any child that refers to it.
            foreach (var work in ctx.Planned)
            {
                if (work.Outcome.Action == ImportAction.Create)
                {
                    // A new customer gets the id chosen during planning, so parent ids stored in
                    // other rows already point to it.
                    var customer = new Customer
                    {
                        Id = work.NewId,
                        CustomerKey = NewCustomerKey(ctx.CustomerKeys),
                        DisplayName = work.NewName!,
                        AccountManagerId = work.Manager!.Id,
                        Status = work.Status ?? CustomerStatus.Active,
                        CreatedAt = now,
                        UpdatedAt = now,
                    };
                    createdById[customer.Id] = customer;
                    db.Customers.Add(customer);
                    // Apply with Overwrite fills in every given field of the new customer, and
                    // createdById lets it link to a new parent.
                    Apply(work, customer, ImportExistingMode.Overwrite, dryRun: false, newCustomers: createdById, userId: userId, userName: userName);
                    created.Add(customer);

                    audit.Add("import.company_created", customerId: customer.Id, targetType: "Customer", targetId: customer.Id.ToString(),
                        data: new { File = fileName, work.Outcome.Row, customer.DisplayName, customer.Reference,
                                    AccountManager = work.Manager.DisplayName, Status = customer.Status.ToString(),
                                    ParentCustomer = work.ParentName, Profile = Snapshot(customer.Profile), Contact = work.Contact is not null ? ImportFields.PersonDisplayName(work.Contact.First, work.Contact.Prefix, work.Contact.Last) : null });
                    continue;
                }
                // Skip, Unchanged and Error rows are not written at all.
                if (work.Outcome.Action != ImportAction.Update) continue;
                var existing = work.Existing!;
                var before = existing.DisplayName;
                // Updates are written in the mode the user chose, and each gets a CompanyEdit in
                // edits for the follow-up work after the commit.
                var changes = Apply(work, existing, mapping.Existing, dryRun: false, newCustomers: createdById, userId: userId, userName: userName, edits: edits);
                existing.UpdatedAt = now;
                audit.Add("import.company_updated", customerId: existing.Id, targetType: "Customer", targetId: existing.Id.ToString(),
                    data: new { File = fileName, work.Outcome.Row, Mode = mapping.Existing.ToString(), Changes = changes });
                // Only a renamed company that already has a folder is queued for a folder rename.
                if (before != existing.DisplayName && existing.SharePointFolderItemId is not null)
                    renamed.Add((existing, before));
            }
            // A single summary audit row records the counts per action and the chosen matching and
            // overwrite modes.
            audit.Add("import.completed", targetType: "ImportSession", data: new
            {
                File = fileName,
                Rows = plan.Rows.Count, Created = plan.Count(ImportAction.Create), Updated = plan.Count(ImportAction.Update),
                Unchanged = plan.Count(ImportAction.Unchanged), Skipped = plan.Count(ImportAction.Skip), Errors = plan.Count(ImportAction.Error),
                MatchBy = mapping.MatchBy.ToString(), Existing = mapping.Existing.ToString(),
            });
            await db.SaveChangesAsync(ct);
            await transaction.CommitAsync(ct);
        }
        finally
        {
            if (transaction is not null) await transaction.DisposeAsync();
        }

        // Built before new ids are assigned, so it maps only rows of existing companies, which are
        // the only ones that can be renamed; DistinctBy keeps the first row for a company.
        var byId = plan.Rows.Where(r => r.CustomerId is not null).DistinctBy(r => r.CustomerId).ToDictionary(r => r.CustomerId!.Value);
        // Create outcomes have no CustomerId until now; setting it links each row to its saved
        // company and lets the folder loop find its row.
        foreach (var row in plan.Rows.Where(r => r.Action == ImportAction.Create))
            row.CustomerId = ctx.Planned.Single(w => w.Outcome == row).NewId;

        // Folders are only made for new companies saved as Active; a failure is recorded on the
        // company's row and the saved data stays.
        foreach (var customer in created.Where(c => c.Status == CustomerStatus.Active))
        {
            var result = await folders.EnsureAsync(customer.Id, null, ct);
            if (!result.Ok)
                plan.Rows.Single(r => r.CustomerId == customer.Id).FolderProblem = result.Message;
        }

        // The follow-up work for each edit runs only after the commit, so it sees saved data.
        // Folders are renamed below, once, so the edit leaves them alone.
        foreach (var edit in edits)
            await companyData.AfterSaveAsync(edit, ct, renameFolder: false);

        // Renamed folders are handled here with the name from before the import, once per company.
        foreach (var (customer, before) in renamed)
        {
            var result = await folders.EnsureAsync(customer.Id, before, ct);
            if (!result.Ok && byId.TryGetValue(customer.Id, out var row))
                row.FolderProblem = result.Message;
        }

        // The result reuses the plan's row outcomes, now carrying customer ids and any folder
        // problems.
        var result2 = new ImportResult { FileName = fileName, ImportedAt = now, Rows = plan.Rows };
        return (plan, result2);
    }

    /// <summary>
    /// Copies the import over what is already stored. Blanks never overwrite a value, and
    /// a value the company already has is only replaced when overwriting.
    /// </summary>
    private List<string> Apply(Work work, Customer customer, ImportExistingMode mode,
        bool dryRun, Dictionary<Guid, Customer>? newCustomers = null, Guid userId = default, string? userName = null,
        List<CompanyEdit>? edits = null)
    {
        // The same code produces the preview and the write: with dryRun each rule only adds a line
        // to changes, without it the same rule also sets the value.
        var changes = new List<string>();
        // Without overwrite a field is only filled when it is empty, and booleans only ever go
        // from No to Yes.
        var overwrite = mode == ImportExistingMode.Overwrite;
        // A field is changed the way the company's own pages change one: through the
        // same edit.
        var edit = dryRun ? null : companyData.Begin(customer, new ProfileActor(userId, userName ?? "", false), "import");
        // An edit is only begun when writing, and is handed back through edits so ImportAsync can
        // run its follow-up after the commit.
        if (edit is not null) edits?.Add(edit);

        string? Get(string key) => work.Values.GetValueOrDefault(key);
        void Set(string key, string value)
        {
            if (edit is not null) companyData.Set(edit, key, value, strict: false);
        }
        void Change(string label, string? current, string? value, Action<string> set, bool canOverwrite = true, Func<string, string>? show = null)
        {
            // Worked example: with a stored reference "A-1", a row value "B-2" is ignored when
            // filling but becomes a change when overwriting; a stored empty or null value is
            // replaced in either mode, and a blank cell never clears anything.
            if (value is null || value == current || (!string.IsNullOrEmpty(current) && !(overwrite && canOverwrite))) return;
            show ??= v => v;
            changes.Add($"{L[label]}: '{(current is null ? "" : show(current))}' -> '{show(value)}'");
            if (!dryRun) set(value);
        }

        // The company name is only changed for an existing company; a new one was already given
        // the row's name at creation.
        if (work.Existing is not null) Change("Company name", customer.DisplayName, Get("name"), v => Set("DisplayName", v));
        Change("Reference", customer.Reference, Get("reference"), v => Set("Reference", v));
        Change("Internal notes", customer.Notes, Get("notes"), v => Set("Notes", v));
        foreach (var (label, current, value, set) in new (string Label, bool Current, bool? Value, Action<bool> Set)[]
                 {
                     ("Employer", customer.IsEmployer, work.Employer, v => Set("IsEmployer", CompanyFields.Bool(v))),
                     ("Landlord", customer.IsLandlord, work.Landlord, v => Set("IsLandlord", CompanyFields.Bool(v))),
                     ("ZZP", customer.IsZzp, work.Zzp, v => Set("IsZzp", CompanyFields.Bool(v))),
                 })
        {
            // A blank yes/no cell does nothing; a No only replaces a stored Yes when overwriting,
            // while a Yes is always set.
            if (value is not { } wanted || wanted == current || !(wanted || overwrite)) continue;
            changes.Add($"{L[label]}: '{L[current ? "Yes" : "No"]}' -> '{L[wanted ? "Yes" : "No"]}'");
            if (!dryRun) set(wanted);
        }
        Change("Preferred language", customer.PreferredLanguage, work.Language, v => Set("PreferredLanguage", v), show: Languages.Name);
        // Status and advisor only change on existing companies and only when overwriting; new
        // companies got them at creation.
        if (work.Existing is not null && overwrite && work.Status is not null && work.Status != customer.Status)
        {
            changes.Add($"{L["Status"]}: '{L[customer.Status.ToString()]}' -> '{L[work.Status.ToString()!]}'");
            if (!dryRun) Set("Status", work.Status.ToString()!);
        }
        if (work.Existing is not null && overwrite && work.Manager is not null && work.Manager.Id != customer.AccountManagerId)
        {
            changes.Add($"{L["Advisor"]}: -> '{work.Manager.DisplayName}'");
            if (!dryRun) Set("AccountManagerId", work.Manager.Id.ToString());
        }
        // A parent is set when the company has none, or replaces the current parent only when
        // overwriting.
        if (work.ParentId is { } parentId && parentId != customer.ParentCustomerId
            && (customer.ParentCustomerId is null || overwrite))
        {
            changes.Add($"{L["Parent company"]}: '{work.ParentName}'");
            if (!dryRun)
            {
                customer.ParentCustomerId = parentId;
                var parent = newCustomers?.GetValueOrDefault(parentId);
                // The navigation is set as well when the parent is new in this import, so the
                // context knows the parent entity while saving.
                if (parent is not null) customer.ParentCustomer = parent;
            }
        }
        // A share is only written when the company has or is getting a parent.
        if (work.ParentShare is { } share && share != customer.ParentSharePercent
            && (customer.ParentSharePercent is null || overwrite)
            && (work.ParentId is not null || customer.ParentCustomerId is not null))
        {
            changes.Add($"{L["Parent's share (%)"]}: '{CompanyGroups.FormatShare(share)}'");
            if (!dryRun) customer.ParentSharePercent = share;
        }

        // A company without a profile gets a new one in memory; it is only attached to the company
        // when a profile field actually changes.
        var profile = customer.Profile ?? new CompanyProfile { CustomerId = customer.Id, Country = "NL" };
        // Changes counted from here on, up to the SBI activities, decide whether the profile is
        // attached and stamped below.
        var changed = changes.Count;
        // A profile with no street, postcode or city counts as blank, so its country may be
        // replaced even when not overwriting.
        var blank = profile.Street is null && profile.Postcode is null && profile.City is null;
        if (work.Country is not null && work.Country != profile.Country && (blank || overwrite))
        {
            changes.Add($"{L["Country"]}: '{L[Countries.Name(profile.Country)]}' -> '{L[Countries.Name(work.Country)]}'");
            if (!dryRun) Set("Country", work.Country);
        }
        // Postcodes are normalised for the country the company will have after this import.
        var country = work.Country is not null && (blank || overwrite) ? work.Country : profile.Country;
        if (work.LegalForm is { } legalForm && legalForm != profile.LegalForm && (profile.LegalForm == LegalForm.Unknown || overwrite))
        {
            changes.Add($"{L["Legal form"]}: '{L[LegalForms.Name(profile.LegalForm)]}' -> '{L[LegalForms.Name(legalForm)]}'");
            if (!dryRun) Set("LegalForm", legalForm.ToString());
        }

        // The registered name is only stored when it differs from the company's name, so a row
        // with both set to the same text adds nothing.
        Change("Registered name", profile.LegalName, Get("legalName") is { } l && l != (Get("name") ?? customer.DisplayName)
            ? l : null, v => Set("LegalName", v));
        Change("KvK number", profile.KvkNumber, DutchNumbers.NormalizeKvk(Get("kvk")), v => Set("KvkNumber", v));
        Change("VAT number", profile.VatNumber, DutchNumbers.NormalizeVat(Get("vat")), v => Set("VatNumber", v));
        Change("Founded on", profile.FoundedOn?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            work.FoundedOn?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), v => Set("FoundedOn", v));

        Change("Street", profile.Street, Get("street"), v => Set("Street", v));
        Change("House number", profile.HouseNumber, Get("houseNumber"), v => Set("HouseNumber", v));
        Change("Postcode", profile.Postcode, DutchNumbers.NormalizePostcode(Get("postcode"), country), v => Set("Postcode", v));
        Change("City", profile.City, Get("city"), v => Set("City", v));

        // The invoice country falls back to the stored invoice country and then to the company's
        // country.
        var invoiceCountry = work.InvoiceCountry ?? profile.InvoiceCountry ?? country;
        var changedHere = changes.Count;
        Change("Invoice street", profile.InvoiceStreet, Get("invoiceStreet"), v => Set("InvoiceStreet", v));
        Change("Invoice house number", profile.InvoiceHouseNumber, Get("invoiceHouseNumber"), v => Set("InvoiceHouseNumber", v));
        Change("Invoice postcode", profile.InvoicePostcode, DutchNumbers.NormalizePostcode(Get("invoicePostcode"), invoiceCountry), v => Set("InvoicePostcode", v));
        Change("Invoice city", profile.InvoiceCity, Get("invoiceCity"), v => Set("InvoiceCity", v));
        // The invoice country is only written alongside a changed invoice address field or an
        // explicit invoice country cell, so the fallback is never stored by itself.
        if (changes.Count > changedHere || work.InvoiceCountry is not null)
            Change("Invoice country", profile.InvoiceCountry, invoiceCountry, v => Set("InvoiceCountry", v), show: c => L[Countries.Name(c)].Value);

        Change("Main phone", profile.Phone, Get("phone"), v => Set("Phone", v));
        Change("Second phone", profile.Phone2, Get("phone2"), v => Set("Phone2", v));
        Change("General email address", profile.Email, Get("email")?.ToLowerInvariant(), v => Set("Email", v));
        Change("Invoice email address", profile.InvoiceEmail, Get("invoiceEmail")?.ToLowerInvariant(), v => Set("InvoiceEmail", v));
        Change("Website", profile.Website, Get("website") is { } site ? WithScheme(site) : null, v => Set("Website", v));
        // Only the masked IBAN appears in the change list and audit data.
        Change("IBAN", profile.Iban, DutchNumbers.NormalizeIban(Get("iban")), v => Set("Iban", v), show: DutchNumbers.MaskIban);
        Change("Account holder", profile.IbanHolder, Get("ibanHolder"), v => Set("IbanHolder", v));

        // SBI activities are replaced as a whole, only when the row has codes and the company has
        // none or the mode overwrites; equal descriptions mean no change.
        if (work.Sbi is { Count: > 0 } sbi && (work.CurrentSbi.Count == 0 || overwrite))
        {
            var current = SbiCodes.Describe(work.CurrentSbi.Select(a => new SbiEntry(a.Code, a.Description, a.IsMain)));
            var wanted = SbiCodes.Describe(sbi);
            if (current != wanted)
            {
                changes.Add($"{L["SBI activities"]}: '{current}' -> '{wanted}'");
                if (!dryRun) SbiActivities.Sync(db, customer.Id, work.CurrentSbi, sbi);
            }
        }

        // The profile is attached and stamped only when writing and only when a profile field or
        // the SBI list changed.
        if (!dryRun && changes.Count > changed)
        {
            if (customer.Profile is null)
            {
                customer.Profile = profile;
                db.CompanyProfiles.Add(profile);
            }
            customer.Profile.UpdatedAt = clock.GetUtcNow();
            customer.Profile.UpdatedByUserId = userId;
            customer.Profile.UpdatedByName = userName;
        }

        if (work.Contact is { } contact)
        {
            var person = contact.Existing;
            // A contact is added when the person is new, the company is new, or the person is not
            // yet a contact of this company; otherwise nothing is listed.
            if (person is null || work.Existing is null || !person.CompanyRoles.Any(r => r.CustomerId == customer.Id && r.Role == CompanyRole.Contact))
            {
                var person2 = person?.DisplayName ?? ImportFields.PersonDisplayName(contact.First, contact.Prefix, contact.Last);
                changes.Add(L["Contact person: {0}", person2]);
                if (!dryRun)
                {
                    var now = clock.GetUtcNow();
                    // A person added by an earlier row of this import is reused by email address.
                    person ??= contact.Email is null ? null
                        : db.Persons.Local.FirstOrDefault(p => string.Equals(p.Email, contact.Email, StringComparison.OrdinalIgnoreCase));
                    if (person is null)
                    {
                        person = new Person
                        {
                            Id = Guid.NewGuid(), FirstName = contact.First, NamePrefix = contact.Prefix, LastName = contact.Last,
                            DisplayName = person2, Email = contact.Email, Phone = contact.Phone, DateOfBirth = contact.DateOfBirth,
                            CreatedAt = now, UpdatedAt = now, UpdatedByName = userName,
                        };
                        db.Persons.Add(person);
                    }
                    var role = new PersonCompanyRole
                    {
                        Id = Guid.NewGuid(), PersonId = person.Id, CustomerId = customer.Id,
                        Role = CompanyRole.Contact, Title = contact.Role, CreatedAt = now,
                    };
                    db.PersonCompanyRoles.Add(role);
                    // The role is also added to the person's collection so a later row sees this
                    // person as a contact of the company.
                    person.CompanyRoles.Add(role);
                }
            }
        }
        return changes;
    }

    /// <summary>
    /// A compact copy of the profile for the audit row: the address parts that have text joined
    /// with spaces, and the IBAN masked.
    /// </summary>
    private static Dictionary<string, string?>? Snapshot(CompanyProfile? p) => p is null ? null : new Dictionary<string, string?>
    {
        ["Legal form"] = p.LegalForm.ToString(),
        ["KvK number"] = p.KvkNumber,
        ["VAT number"] = p.VatNumber,
        ["Address"] = string.Join(" ", new[] { p.Street, p.HouseNumber, p.Postcode, p.City, p.Country }.Where(x => !string.IsNullOrWhiteSpace(x))),
        ["Email"] = p.Email,
        ["IBAN"] = p.Iban is null ? null : DutchNumbers.MaskIban(p.Iban),
    };

    /// <summary>
    /// Draws "C" followed by 6 characters from a 32-character alphabet, about 1.07 billion keys,
    /// and retries until the key is not in taken; adding to taken also reserves it for later rows
    /// of the same import.
    /// </summary>
    private static string NewCustomerKey(HashSet<string> taken)
    {
        string key;
        do { key = "C" + RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 6); }
        while (!taken.Add(key));
        return key;
    }

    /// <summary>
    /// Returns null for an empty or whitespace-only cell, so blanks never reach Values.
    /// </summary>
    private static string? Clean(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        // A tab or a stray control character in a cell is not part of the value.
        var clean = new string(value.Trim().Where(c => !char.IsControl(c)).ToArray());
        return clean.Length == 0 ? null : clean;
    }

    private static string WithScheme(string site) => site.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                                                || site.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
        ? site : "https://" + site;

    /// <summary>
    /// The first group must end with a non-digit and the number part may carry up to 10 more
    /// characters, such as "12a" or "123-2".
    /// </summary>
    [GeneratedRegex(@"^(.*\D)\s+(\d+.{0,10})$")]
    private static partial Regex StreetAndNumber();

    /// <summary>
    /// Allows digits, spaces and + ( ) - . / only.
    /// </summary>
    [GeneratedRegex(@"^[0-9+()\-. /]*$")]
    private static partial Regex PhonePattern();

    /// <summary>What a new row knows about the company it would be.</summary>
    private sealed class Work
    {
        /// <summary>
        /// The outcome shown to the user; the planning steps add errors, warnings and changes to
        /// it.
        /// </summary>
        public required ImportRowOutcome Outcome { get; init; }
        public required ImportRow Row { get; init; }
        /// <summary>The portal's own value, keyed as in <see cref="ImportFields.ByKey"/>.</summary>
        public Dictionary<string, string> Values { get; } = new();
        /// <summary>
        /// Set only when exactly one company matched the row.
        /// </summary>
        public Customer? Existing { get; set; }
        /// <summary>
        /// NewId, NewName and NewKvk are only set for rows planned as Create; NewKvk lets later
        /// rows find this company as parent.
        /// </summary>
        public Guid NewId { get; set; }
        public string? NewName { get; set; }
        public string? NewKvk { get; set; }
        /// <summary>
        /// Null when the row gives no value or one that failed to parse.
        /// </summary>
        public CustomerStatus? Status { get; set; }
        public string? Language { get; set; }
        public AccountManager? Manager { get; set; }
        /// <summary>
        /// Set only after the parent passed the cycle and legal-structure checks.
        /// </summary>
        public Guid? ParentId { get; set; }
        public string? ParentName { get; set; }
        public decimal? ParentShare { get; set; }
        public bool? Employer { get; set; }
        public bool? Landlord { get; set; }
        public bool? Zzp { get; set; }
        public LegalForm? LegalForm { get; set; }
        public string? Country { get; set; }
        public string? InvoiceCountry { get; set; }
        public DateOnly? FoundedOn { get; set; }
        /// <summary>
        /// Null when the row has no SBI cells; otherwise the parsed list with its main activity.
        /// </summary>
        public List<SbiEntry>? Sbi { get; set; }
        /// <summary>
        /// The company's stored SBI activities, empty for a new company.
        /// </summary>
        public List<CompanySbiActivity> CurrentSbi { get; set; } = new();
        public ContactWork? Contact { get; set; }
        /// <summary>Active companies use a seat; an archived one does not until it is activated.</summary>
        public bool Activates { get; set; }
    }

    /// <summary>
    /// A contact person planned for the row; Existing is the matched person, or null when a new
    /// person would be made.
    /// </summary>
    private sealed record ContactWork(string First, string? Prefix, string Last, string? Email,
        string? Phone, string? Role, DateOnly? DateOfBirth, Person? Existing);

    /// <summary>What is known before any row is planned.</summary>
    private sealed class Context
    {
        public required ImportMapping Mapping { get; init; }
        public required List<Customer> Customers { get; init; }
        public required List<AccountManager> Managers { get; init; }
        /// <summary>
        /// Each known company's parent id, extended with every new company planned so far.
        /// </summary>
        public required Dictionary<Guid, Guid?> Parents { get; init; }
        /// <summary>
        /// Only persons with an email or a contact role, which are the two ways a contact is
        /// matched.
        /// </summary>
        public required List<Person> Persons { get; init; }
        /// <summary>
        /// Keys already in use, which also receives each new key so two new companies never share
        /// one.
        /// </summary>
        public required HashSet<string> CustomerKeys { get; init; }
        /// <summary>(enum, name) for every legal form, in English and in Dutch.</summary>
        public required List<(LegalForm Form, string Name)> LegalFormNames { get; init; }
        /// <summary>(ISO code, name) for every country the portal knows.</summary>
        public required List<(string Code, string Name)> CountryNames { get; init; }
        /// <summary>Existing SBI activities, by customer id, for telling an SBI change from one already there.</summary>
        public required Dictionary<Guid, List<CompanySbiActivity>> Sbi { get; init; }
        /// <summary>
        /// Matching key to the number of the first row that used it, for catching two rows about
        /// one company.
        /// </summary>
        public Dictionary<string, int> SeenKeys { get; } = new();
        /// <summary>
        /// Every row planned so far, in sheet order, including skipped and error rows.
        /// </summary>
        public List<Work> Planned { get; } = new();
    }
}
