using CustomerPortal.Data;
using Microsoft.AspNetCore.Mvc;

namespace CustomerPortal.Pages.Shared.Components.CompanyStructure;

/// <summary>
/// Renders the customer's structure (its relatives and their roles).
/// </summary>
public class CompanyStructureViewComponent(AppDbContext db, TimeProvider clock) : ViewComponent
{
    readonly AppDbContext db = db;
    readonly TimeProvider clock = clock;

    /// <summary>
    /// Renders the customer's structure; <c>today</c> is the current UTC date.
    /// </summary>
    public async Task<IViewComponentResult> InvokeAsync(Guid customerId)
    {
        // The date rolls over at UTC midnight, so near midnight it can differ from the user's
        // local date.
        var today = DateOnly.FromDateTime(clock.GetUtcNow().UtcDateTime);
        // Passing RequestAborted lets the load stop when the client disconnects.
        var view = await Services.Companies.CompanyStructure.LoadAsync(db, customerId, today, HttpContext.RequestAborted);
        return View(view);
    }
}
