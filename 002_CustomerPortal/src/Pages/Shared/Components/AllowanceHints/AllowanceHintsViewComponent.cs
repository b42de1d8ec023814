using CustomerPortal.Services.Tax;
using Microsoft.AspNetCore.Mvc;

namespace CustomerPortal.Pages.Shared.Components.AllowanceHints;

/// <summary>
/// The allowance hints of this year for the given persons (Families/Details): each person's tax overview,
/// through their own client or their fiscal partner's, and the allowances it says they may be entitled to.
/// </summary>
public class AllowanceHintsViewComponent(TaxOverviewService overviews, TimeProvider clock) : ViewComponent
{
    public async Task<IViewComponentResult> InvokeAsync(List<Guid> personIds)
    {
        var year = clock.GetLocalNow().Year;
        var hints = new List<(Guid CustomerId, AllowanceResult Hint)>();
        foreach (var personId in personIds)
            if (await overviews.BuildForPersonAsync(personId, year, HttpContext.RequestAborted) is { } found)
                hints.AddRange(found.Model.Allowances!.Hints.Select(h => (found.CustomerId, h)));
        return View(hints.DistinctBy(h => (h.CustomerId, h.Hint.Kind, h.Hint.PersonId)).ToList());
    }
}
