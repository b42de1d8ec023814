using CustomerPortal.Data;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.Wwft;

/// <summary>Portal-side banner, shown while the customer has an open questionnaire. For a
/// periodic review it also carries the file's next review date.</summary>
public class WwftPortalBannerViewComponent(AppDbContext db, CurrentCustomer current) : ViewComponent
{
    public async Task<IViewComponentResult> InvokeAsync()
    {
        var customer = await current.GetAsync();
        // With several open questionnaires, the newest one drives the banner; no current customer
        // means no banner.
        var open = customer is null ? null : await db.WwftQuestionnaires.AsNoTracking()
            .Where(q => q.CustomerId == customer.Id && q.Status == WwftQuestionnaireStatus.Open)
            .OrderByDescending(q => q.CreatedAt).FirstOrDefaultAsync();

        // The review date is looked up only for a periodic review, so an ordinary questionnaire
        // banner never carries a date.
        return open is null ? Content("") : View(new BannerModel(open.ForReview,
            open.ForReview ? await db.WwftFiles.AsNoTracking().Where(f => f.CustomerId == open.CustomerId).Select(f => f.NextReviewDate).FirstOrDefaultAsync() : null));
    }

    public record BannerModel(bool ForReview, DateOnly? Due);
}
