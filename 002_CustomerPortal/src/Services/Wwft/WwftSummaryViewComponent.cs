using CustomerPortal.Data;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.Wwft;

/// <summary>Customer AML block. Renders "" for customers the viewer may not see,
/// so every consumer can drop it in unconditionally.</summary>
public class WwftSummaryViewComponent(AppDbContext db, WwftService wwft) : ViewComponent
{
    public async Task<IViewComponentResult> InvokeAsync(Guid customerId, bool alertOnly = false)
    {
        var viewer = await wwft.ViewerAsync(UserClaimsPrincipal);
        // The visibility check runs before any file, hit or questionnaire query, so nothing about
        // a hidden customer is read or rendered.
        if (!await wwft.Visible(viewer).AnyAsync(c => c.Id == customerId))
        {
            return Content("");
        }

        // SingleOrDefault throws if a customer has more than one file; a missing file leaves every
        // file-derived field null.
        var file = await db.WwftFiles.AsNoTracking().SingleOrDefaultAsync(f => f.CustomerId == customerId);
        // Only hits still marked Possible count as open; resolved hits drop out of the figure.
        var hits = await db.WwftSanctionsHits.CountAsync(h => h.CustomerId == customerId && h.Status == WwftHitStatus.Possible);
        var answered = await db.WwftQuestionnaires.AnyAsync(q => q.CustomerId == customerId && q.Status == WwftQuestionnaireStatus.Submitted);
        // A staff override of the risk level wins over the risk computed at completion.
        var model = new Model(customerId, WwftStatuses.Of(file, wwft.Today()), file?.RiskOverride ?? file?.CompletedRisk, file?.NextReviewDate, hits, answered, WwftReviewTriggers.Parse(file?.ReviewNeededJson), file?.ReviewStartedAt);

        // Alert form (top of the detail page): nothing at all while fine — only when overdue or a review is needed.
        return alertOnly
            ? model.Status == WwftStatus.Overdue || model.Reasons?.Count > 0 ? View("Alert", model) : Content("")
            : View(model);
    }

    public record Model(Guid CustomerId, WwftStatus Status, WwftRiskLevel? Risk, DateOnly? NextReview, int OpenHits, bool Answered, IReadOnlyList<WwftReviewReason>? Reasons = null, DateTimeOffset? ReviewStartedAt = null);
}
