using CustomerPortal.Data;
using CustomerPortal.Services.DocumentRequests;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.Documents;

/// <summary>
/// The company's own files on a client account, grouped by kind. Shown only to a viewer who may manage the
/// account's manager; hidden when the account has no manager.
/// </summary>
public class CompanyDocumentsViewComponent : ViewComponent
{
    private readonly AppDbContext _db;
    private readonly DocumentRequestService _requests;
    private readonly CompanyDocuments _documents;

    public CompanyDocumentsViewComponent(AppDbContext db, DocumentRequestService requests, CompanyDocuments documents)
    {
        _db = db;
        _requests = requests;
        _documents = documents;
    }

    public async Task<IViewComponentResult> InvokeAsync(Guid customerId)
    {
        // Unknown customer and a customer without a manager both give null here, and both hide the
        // section.
        var ownerId = await _db.Customers.AsNoTracking().Where(c => c.Id == customerId)
            .Select(c => (Guid?)c.AccountManagerId).SingleOrDefaultAsync();
        // Rights follow the account manager: the viewer must be allowed to manage that manager,
        // not just see the customer.
        if (ownerId is not Guid owner || !(await _requests.ViewerAsync(UserClaimsPrincipal)).MayManage(owner))
            return Content("");
        var groups = await _documents.GroupedAsync(customerId);
        // Path plus query string, so a following action can return to this same filtered page.
        var returnUrl = HttpContext.Request.Path + HttpContext.Request.QueryString;
        return View(new Model(customerId, groups, returnUrl));
    }

    public record Model(Guid CustomerId, IReadOnlyList<CompanyDocumentGroup> Groups, string ReturnUrl);
}
