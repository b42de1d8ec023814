/*
 * Creates a company customer from an uploaded KvK extract. The file is read and parsed, then the
 * method stops without writing if no name is found, if the normalized KvK number already belongs
 * to a company profile, if the licence check reports a problem, or if the chosen advisor is
 * missing or inactive. Only after these checks does it fill and create the company profile,
 * optionally store the extract in the new SharePoint folder, and return a preview of the rest of
 * the extract.
 */
using CustomerPortal.Data;
using CustomerPortal.Services.Companies;
using CustomerPortal.Services.M365;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Services.Persons;

/// <summary>
/// Opens a company from its KvK extract.
///
/// Given the extract, the portal makes the company record and shows what else the extract says.
/// It still asks <see cref="CompanyAdmissionService"/> for the licence before anything is written.
/// </summary>
public partial class KvkExtractImport(
    CustomerRepository customers,
    DataChangeService changes,
    NumberRanges numbering,
    CompanyAdmissionService admission,
    DataChangeUndoService undo,
    ICustomerContext customer,
    AuditService audit,
    CompanyDataService companies,
    NaturalPersonService people,
    ImportService import,
    CustomerSharePointService sharePoint,
    CustomerPortalContext context,
    CustomerPortal.Services.M365.M365ProfileValues values,
    DutchNumbers numbers,
    IStringLocalizer<KvkExtractImport> L)
{
    /// <summary>Reads an uploaded extract and opens the company from it.</summary>
    public async Task<CreateResult> CreateFromUploadAsync(
        Guid accountManagerId, IFormFile? file, bool saveToSharePoint, CancellationToken ct = default)
    {
        // A non-null failure from reading the file ends the call before any parsing.
        var (failure, name, bytes) = await FileAsync(file, ct);
        if (failure is not null) return new CreateResult(failure);

        var (parseFailure, extract) = await ParseAsync(name, bytes, ct);
        if (parseFailure is not null) return new CreateResult(parseFailure);

        // The first trade name, when there is one; otherwise the company name.
        var displayName = extract!.Company.TradeNames.FirstOrDefault() ?? extract.CompanyName;
        if (string.IsNullOrWhiteSpace(displayName))
            return new CreateResult(L["No company name was found in the extract. Add the company with its KvK number instead."]);

        // When normalization gives null, the duplicate lookup below is skipped.
        var kvk = DutchNumbers.NormalizeKvk(extract.KvkNumber);

        if (kvk is not null)
        {
            var existing = await context.CompanyProfiles.AsNoTracking()
                .Where(p => p.KvkNumber == kvk).Select(p => (Guid?)p.CustomerId).FirstOrDefaultAsync(ct);
            // Returning the existing id lets the caller point to that company; nothing has been
            // written at this point.
            if (existing is { } companyId)
                return new CreateResult(
                    L["A company with KvK number {0} is already in the portal. Read the extract on that company.", kvk],
                    ExistingCompanyId: companyId);
        }

        // The licence is checked before anything is written.
        if (await admission.CheckLicenseAsync(ct) is { } licenceProblem)
            return new CreateResult(licenceProblem);

        var manager = await context.AccountManagers.AsNoTracking()
            .SingleOrDefaultAsync(m => m.Id == accountManagerId && m.IsActive, ct);
        // The advisor must both exist and be active; an inactive one is refused like an unknown
        // one.
        if (manager is null) return new CreateResult(L["Choose an advisor."]);

        // When no legal form can be derived from the extract, the enum's default value is used.
        var form = KvkExtractDetails.FormOf(extract) ?? default;

        var edit = await companies.NewAsync(new ProfileActor(Guid.Empty, string.Empty, false), "kvk-extract", ct);
        // The display name is cut to 200 characters, so a 250-character trade name keeps only its
        // first 200.
        companies.SetAll(edit, new() {
            ["DisplayName"] = displayName.Length <= 200 ? displayName : displayName[..200],
            ["AccountManagerId"] = manager.Id.ToString(),
            ["PreferredLanguage"] = "nl",
            ["LegalForm"] = form.ToString(),
            ["KvkNumber"] = kvk!,
            ["LegalName"] = StatutoryNames.FromExtract(extract),
        }, false);
        var customer = edit.Customer;

        // A null folder means the company was not created, and the error messages are joined with
        // spaces into the failure.
        var (errors, folder) = await companies.CreateAsync(edit, new()
        {
            ["Name"] = customer.DisplayName, ["KvK number"] = kvk!, ["Legal form"] = form.ToString(),
            ["Advisor"] = manager.DisplayName, ["Source"] = "KVK extract",
        }, ct);
        if (folder is null)
            return new CreateResult(string.Join(" ", errors.Values));

        var result = new List<string>
        {
            L["Company {0} created.", customer.DisplayName],
        };
        // The extract is saved to SharePoint only when the folder exists and the caller asked for
        // it. A failed save adds its message to the note but does not fail the call.
        if (!folder.Ok)
            result.Add(L["The SharePoint folder was not created yet: {0}", folder.Message]);
        else if (saveToSharePoint && await SaveToSharePointAsync(customer.Id, extract, name, bytes, ct) is { } fileFailure)
            result.Add(fileFailure);

        result.Add(L["Check what else the extract says below, and take over what fits."]);
        var preview = await PreviewAsync(customer.Id, extract, Seal(customer.Id, extract), ct);
        // A null Failure marks success, and the note joins all collected messages with spaces.
        return new CreateResult(null, customer.Id, preview, string.Join(" ", result));
    }

    /// <summary>Outcome of creating a company from an extract.</summary>
    public record CreateResult(
        string? Failure, Guid? CompanyId = null, ExtractPreview? Preview = null, string? Note = null,
        Guid? ExistingCompanyId = null);
}
