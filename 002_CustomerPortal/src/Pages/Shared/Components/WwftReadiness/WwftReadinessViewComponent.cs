/*
 * Renders one customer's Wwft readiness panel from the items the onboarding wizard reports,
 * passing them to the view with the customer id and a button flag; it renders nothing when there
 * are no items or, if whileOpen is set, when the customer is not Active or already has a completed
 * Wwft file.
 */
using CustomerPortal.Data;
using CustomerPortal.Services.Onboarding;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Pages.Shared.Components.WwftReadiness;

public class WwftReadinessViewComponent(NewCompanyWizard wizard, AppDbContext db) : ViewComponent
{
    public sealed record Model(Guid CustomerId, CustomerPortal.Services.Onboarding.WwftReadiness Readiness, bool Button = true);

    public async Task<IViewComponentResult> InvokeAsync(Guid customerId, bool whileOpen = false, bool button = true)
    {
        // Only shown while the customer is still open and no Wwft file has been completed yet.
        if (whileOpen)
        {
            // Projects only Status; the result is null when no customer has this id.
            var customer = await db.Customers.AsNoTracking()
                .Where(x => x.Id == customerId)
                .Select(x => new { x.Status })
                .SingleOrDefaultAsync(HttpContext.RequestAborted);
            var completed = await db.WwftFiles.AsNoTracking()
                .AnyAsync(f => f.CustomerId == customerId && f.CompletedAt != null, HttpContext.RequestAborted);
            // The property pattern also matches a null customer, so an unknown id hides the panel
            // as well.
            if (customer is not { Status: CustomerStatus.Active } | completed)
            {
                return Content("");
            }
        }

        var status = await wizard.WwftReadinessAsync(customerId, HttpContext.RequestAborted);
        // An empty Items list yields empty content instead of an empty panel.
        return status.Items.Count == 0 ? Content("") : View(new Model(customerId, status, button));
    }
}
