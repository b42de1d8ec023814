using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using CustomerPortal.Data;
using CustomerPortal.Services.Onboarding;

namespace CustomerPortal.Pages.Shared.Components.WizardSteps;

/// <summary>
/// Top stepper of the new company onboarding wizard.
/// Step 3 is hidden when the company has no structure (e.g. ZZP).
/// </summary>
public class WizardStepsViewComponent : ViewComponent
{
    private readonly AppDbContext _db;

    public WizardStepsViewComponent(AppDbContext db) => _db = db;

    /// <summary>
    /// <c>current</c> is the step being viewed. <c>next</c> enables the "next" action, either as a POST
    /// or as <c>nextForm</c> when that is set. <c>skip</c>/<c>skipUrl</c> enable an optional skip action.
    /// <c>heading</c> toggles the strip's own title.
    /// </summary>
    public async Task<IViewComponentResult> InvokeAsync(Guid? customerId, int current,
        bool heading = true, string? nextForm = null, bool next = true,
        string? skipUrl = null, bool skip = false)
    {
        var reached = 0;
        var hasStructure = true;

        if (customerId is Guid id)
        {
            // The legal form falls back to Unknown when the customer has no profile.
            var profile = await _db.Customers.AsNoTracking()
                .Where(x => x.Id == id)
                .Select(x => new { x.IsZzp, Form = x.Profile != null ? x.Profile.LegalForm : LegalForm.Unknown })
                .SingleOrDefaultAsync();

            // A customer row that is not found keeps step 3 visible rather than hiding it.
            hasStructure = profile is null
                || NewCompanyWizard.HasStructure(profile.Form, profile.IsZzp);

            // Only the newest onboarding that is not stopped counts; with none,
            // this yields 0.
            reached = await _db.Onboardings.AsNoTracking()
                .Where(o => o.CustomerId == id
                    && o.Status != OnboardingStatus.Cancelled)
                .OrderByDescending(o => o.CreatedAt)
                .Select(o => o.AdvisorStep)
                .FirstOrDefaultAsync();
            // A known customer has always reached at least step 1, even with no onboarding or a
            // stored step of 0.
            reached = Math.Max(reached, 1);
        }

        // Without a customer, no previous, next-post or skip-post action is offered; a supplied
        // nextForm or skipUrl still shows.
        return View(new Model(customerId, current, reached, hasStructure, heading)
        {
            Previous = customerId is null ? null : PreviousStep(current, hasStructure),
            NextPost = next && nextForm is null && customerId is not null && current < NewCompanyWizard.InviteStep,
            NextForm = next ? nextForm : null,
            SkipUrl = skipUrl,
            SkipPost = skip && customerId is not null && current < NewCompanyWizard.InviteStep,
        });
    }

    /// <summary>Previous step; step 3 is skipped when the company has no structure.</summary>
    public static int? PreviousStep(int current, bool hasStructure)
    {
        var prev = current - 1;
        // With no structure, going back from step 4 lands on step 2, e.g. current 4 gives 2
        // instead of 3.
        if (prev == NewCompanyWizard.StructureStep && !hasStructure) prev--;
        // Step 1 has no previous step, so current 1 or lower gives null.
        return prev < 1 ? null : prev;
    }

    public sealed record Model(Guid? CustomerId, int Current, int Reached, bool HasStructure, bool Heading)
    {
        public int? Previous { get; init; }
        public bool NextPost { get; init; }
        public string? NextForm { get; init; }
        public string? SkipUrl { get; init; }
        public bool SkipPost { get; init; }

        public bool HasNext => NextPost || NextForm is not null;
        public bool HasSkip => SkipUrl is not null || SkipPost;
    }
}
