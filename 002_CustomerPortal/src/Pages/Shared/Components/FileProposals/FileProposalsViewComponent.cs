using CustomerPortal.Data;
using CustomerPortal.Services.Companies;
using CustomerPortal.Services.Onboarding;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Pages.Shared.Components.FileProposals;

/// <summary>
/// "Suggestions from the files": what the company's KvK extracts, ZIP intakes and ID documents
/// propose for its people and structure, shown in the new-company wizard (step 2 or 3) and on the
/// company's own pages. Nothing is taken over until staff confirm it.
/// </summary>
public class FileProposalsViewComponent(AppDbContext db, NewCompanyWizard newCompany) : ViewComponent
{
    public sealed record Model(Guid CustomerId, int Step, bool Wizard, string? Back, bool HasStructure,
        LegalForm Form, Services.Onboarding.FileProposals Proposals, List<CorporateDocumentFile> Documents);

    public async Task<IViewComponentResult> InvokeAsync(Guid customerId, int step = 2, bool wizard = false, string? back = null)
    {
        var company = await db.Customers.AsNoTracking().Where(c => c.Id == customerId)
            .Select(c => new { c.IsZzp, Form = c.Profile != null ? c.Profile.LegalForm : LegalForm.Unknown })
            .SingleAsync(HttpContext.RequestAborted);
        var proposals = await newCompany.ProposalsAsync(customerId, HttpContext.RequestAborted);
        // The company's read shareholder registers, UBO extracts and articles, each to be checked and taken over.
        var documents = await db.DocumentRecognitions.AsNoTracking()
            .Where(r => r.CustomerId == customerId && r.Status == RecognitionStatus.Done
                && CorporateDocumentProposals.Types.Contains(r.DocumentType!))
            .OrderByDescending(r => r.FinishedAt)
            .Select(r => new CorporateDocumentFile(r.DocumentType!, r.FileName, r.UploadId, null, null))
            .ToListAsync(HttpContext.RequestAborted);
        return View(new Model(customerId, step, wizard, back, NewCompanyWizard.HasStructure(company.Form, company.IsZzp),
            company.Form, proposals, documents));
    }
}
