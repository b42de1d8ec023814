using CustomerPortal.Services.DocumentRequests;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.Documents;

/// <summary>
/// The company's documents counted by number on the client account, with the kind filter the page carries
/// in ?utype=. Hides when nothing has been numbered or when the viewer cannot see the company.
/// </summary>
public class DocumentsByNumberViewComponent : ViewComponent
{
    private readonly DocumentRequestService _requests;
    private readonly DocumentNumbering _numbering;

    public DocumentsByNumberViewComponent(DocumentRequestService requests, DocumentNumbering numbering)
    {
        _requests = requests;
        _numbering = numbering;
    }

    public async Task<IViewComponentResult> InvokeAsync(Guid customerId)
    {
        var user = await _requests.ViewerAsync(UserClaimsPrincipal);
        // Checking visibility before counting keeps a hidden company from showing even whether it
        // has numbered documents.
        if (!await _requests.VisibleCustomers(user).AnyAsync(c => c.Id == customerId)) return Content("");
        var counts = await _numbering.CountsAsync(customerId);
        // An empty string renders nothing, so the section disappears instead of showing an empty
        // table.
        if (counts.Count == 0) return Content("");
        // Only the first ?utype= value is passed on; it is null when the parameter is absent.
        return View(new Model(customerId, counts, Request.Query["utype"].FirstOrDefault()));
    }

    public record Model(Guid CustomerId, IReadOnlyList<NumberCount> Counts, string? FilterType);
}
