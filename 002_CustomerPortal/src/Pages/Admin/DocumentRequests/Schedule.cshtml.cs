using CustomerPortal.Data;
using CustomerPortal.Services;
using CustomerPortal.Services.DocumentRequests;
using CustomerPortal.Services.Licensing;
using CustomerPortal.Services.Localization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Security.Claims;

namespace CustomerPortal.Pages.Admin.DocumentRequests;

/// <summary>Set up, or change, a customer's recurring request.</summary>
/// <remarks>The page is the preview. It opens with the first periods the new settings create
/// and their send dates worked out, so the office can check the settings before the schedule exists.</remarks>
public class ScheduleModel : PageModel
{
    private readonly AppDbContext db;
    private readonly DocumentRequestService requests;
    private readonly RequestScheduler scheduler;
    private readonly LanguageSettings languages;
    private readonly AuditLog audit;
    private readonly PortalLinks links;
    private readonly TimeProvider clock;
    private readonly IStringLocalizer<SharedResource> L;
    private readonly RestrictedMode restricted;

    public ScheduleModel(
        AppDbContext db,
        DocumentRequestService requests,
        RequestScheduler scheduler,
        LanguageSettings languages,
        AuditLog audit,
        PortalLinks links,
        TimeProvider clock,
        IStringLocalizer<SharedResource> L,
        RestrictedMode restricted)
    {
        this.db = db;
        this.requests = requests;
        this.scheduler = scheduler;
        this.languages = languages;
        this.audit = audit;
        this.links = links;
        this.clock = clock;
        this.L = L;
        this.restricted = restricted;
    }

    /// <summary>The schedule being edited; absent when setting one up.</summary>
    [BindProperty(SupportsGet = true)]
    public Guid? Id { get; set; }

    /// <summary>The customer, when the schedule is being set up for one.</summary>
    [BindProperty(SupportsGet = true)]
    public Guid? CustomerId { get; set; }

    [BindProperty]
    public ScheduleInput Input { get; set; } = new();

    public Customer? Customer { get; private set; }
    public DocumentRequestSchedule? Existing { get; private set; }
    public List<DocumentRequestTemplate> Templates { get; private set; } = [];

    /// <summary>The next few periods and their send dates, so the settings can be judged
    /// before they are put in force.</summary>
    public List<(string Key, string Label, DateOnly Send)> FirstPeriods { get; private set; } = [];

    public string Language { get; private set; } = Languages.English;

    public async Task<IActionResult> OnGetAsync(Guid? templateId)
    {
        if (!await LoadAsync())
        {
            return NotFound();
        }

        // When editing, the form is filled from the saved schedule and the template's defaults are
        // not applied, so reopening the page shows exactly what is in force.
        if (Existing is { } existing)
        {
            Input = new ScheduleInput
            {
                TemplateId = existing.TemplateId,
                Frequency = existing.Frequency,
                SendRule = existing.SendRule,
                SendDay = existing.SendDay,
                MonthOffset = existing.SendMonthOffset,
                DueDays = existing.DueDays,
                SendEmail = existing.SendEmail,
            };
        }
        else if (Templates.FirstOrDefault(t => t.Id == templateId) is { } template)
        {
            Input.TemplateId = template.Id;
            // A template's period kind decides the starting frequency; any kind other than month
            // or year falls back to quarterly, the form's own default.
            Input.Frequency = template.PeriodKind switch
            {
                RequestPeriodKind.Month => ScheduleFrequency.Monthly,
                RequestPeriodKind.Year => ScheduleFrequency.Yearly,
                _ => ScheduleFrequency.Quarterly,
            };
            // A template without a default due time keeps the form's 14 days.
            Input.DueDays = template.DefaultDueDays ?? Input.DueDays;
        }

        Periods();
        return Page();
    }

    public async Task<IActionResult> OnPostAsync()
    {
        if (!await LoadAsync())
        {
            return NotFound();
        }

        // The menu is posted, so a tampered value has to be refused before the schedule is
        // put in force.
        if (!Enum.IsDefined(Input.Frequency) || !Enum.IsDefined(Input.SendRule))
        {
            return BadRequest();
        }

        var template = Templates.FirstOrDefault(t => t.Id == Input.TemplateId);
        if (template is null)
        {
            ModelState.AddModelError("Input.TemplateId", L["Choose a template."]);
        }

        // LoadAsync has returned true, so Customer is set here.
        if (Customer!.Status != CustomerStatus.Active)
        {
            ModelState.AddModelError(string.Empty, L["This customer is not active."]);
        }

        // A new recurring request is refused like the one-off requests it makes.
        if (Existing is null && await restricted.CheckAsync(RestrictedAction.NewDocumentRequest) is { } refused)
        {
            ModelState.AddModelError(string.Empty, refused);
        }

        // A refused post still rebuilds the preview, so the page shows the first periods for the
        // settings that were posted.
        if (!ModelState.IsValid)
        {
            Periods();
            return Page();
        }

        // Only the send settings and email choice change on an existing schedule; template,
        // frequency and first period stay as they were, since the periods already made depend on
        // them.
        if (Existing is { } existing)
        {
            // The values are captured before being overwritten so the audit entry records both
            // sides of the change.
            var before = new
            {
                existing.SendRule,
                existing.SendDay,
                existing.SendMonthOffset,
                existing.DueDays,
                existing.SendEmail,
            };

            existing.SendRule = Input.SendRule;
            existing.SendDay = Input.SendDay;
            existing.SendMonthOffset = Input.MonthOffset;
            existing.DueDays = Input.DueDays;
            existing.SendEmail = Input.SendEmail;
            existing.UpdatedAt = clock.GetUtcNow();
            audit.Add("docrequest.schedule_changed", existing.CustomerId, "DocumentRequestSchedule", existing.Id.ToString(),
                new { what = "settings", before, after = new { existing.SendRule, existing.SendDay, existing.SendMonthOffset, existing.DueDays, existing.SendEmail } });
        }
        else
        {
            // The template is not null here, because a missing template adds a model error and the
            // post has already returned.
            RequestScheduler.Add(
                db,
                audit,
                clock,
                Customer.Id,
                template!,
                new ScheduleSettings(
                    Input.Frequency,
                    Input.SendRule,
                    Input.SendDay,
                    Input.MonthOffset,
                    Input.DueDays,
                    Input.SendEmail,
                    Input.FirstPeriod),
                links.Build(Request, string.Empty),
                Guid.Parse(User.FindFirstValue(ClaimTypes.NameIdentifier)!),
                User.Identity?.Name,
                requests.Today());
        }

        // One save writes the changed or new schedule together with its audit entry.
        await db.SaveChangesAsync();

        TempData["Message"] = L["Recurring request saved."].Value;
        return Redirect(Url.Page("/Admin/Customers/Details", new { id = Customer.Id }) + "#document-requests");
    }

    /// <summary>
    /// Fills the preview only for a new schedule; an existing one has its periods already, and
    /// Input.FirstPeriod is not touched.
    /// </summary>
    private void Periods()
    {
        if (Existing is not null)
        {
            return;
        }

        var today = requests.Today();
        var kind = RequestPeriod.KindOf(Input.Frequency);
        // The preview starts at the last period that has ended, because a period's request goes
        // out after it closes.
        var period = RequestPeriod.LastEnded(kind, today);

        // Four periods are shown; for a quarterly schedule that covers a year of send dates.
        for (var i = 0; i < 4; i++)
        {
            FirstPeriods.Add((period.Key, period.Label(Language),
                ScheduleDates.SendDate(Input.SendRule, Input.SendDay, Input.MonthOffset, period)));
            period = period.Next();
        }

        // A first period the office has already chosen is kept; otherwise the first one still to
        // come is offered.
        Input.FirstPeriod ??= ScheduleDates.FirstUpcoming(
            Input.Frequency, Input.SendRule, Input.SendDay, Input.MonthOffset, today).Key;
    }

    private async Task<bool> LoadAsync()
    {
        var viewer = await requests.ViewerAsync(User);

        if (Id is { } id)
        {
            Existing = await scheduler.Visible(viewer)
                .Include(s => s.Template)
                .SingleOrDefaultAsync(s => s.Id == id);

            // A stopped schedule cannot be edited, and is reported as not found just like one the
            // viewer cannot see.
            if (Existing is null || Existing.Status == ScheduleStatus.Stopped)
            {
                return false;
            }

            // When editing, the customer comes from the schedule, not from the query, so a posted
            // CustomerId cannot move a schedule to another customer.
            CustomerId = Existing.CustomerId;
        }

        Customer = await db.Customers.AsNoTracking().SingleOrDefaultAsync(c => c.Id == CustomerId);
        // A viewer who may not manage this customer's account manager gets the same not-found
        // answer as for a missing customer.
        if (Customer is null || !viewer.MayManage(Customer.AccountManagerId))
        {
            return false;
        }

        // The preview's period labels use the customer's language, not the viewer's.
        Language = await languages.ForAsync(HttpContext.RequestAborted, Customer.PreferredLanguage);

        // An inactive template is not offered for a new schedule, but the one in use always is.
        var current = Existing?.TemplateId;
        var all = await db.DocumentRequestTemplates.AsNoTracking()
            .Where(t => t.IsActive || t.Id == current)
            .ToListAsync();

        // Only the templates that have a period can be on a schedule.
        Templates = all
            .Where(t => t.PeriodKind != RequestPeriodKind.None)
            .OrderBy(t => t.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        return true;
    }

    /// <summary>
    /// Shows a date as day, month name and year in the culture the localizer uses.
    /// </summary>
    public string FormatDate(DateOnly date) => date.ToString("d MMMM yyyy", LocalizerCulture.FormatCulture(L));

    /// <summary>A date as a form field's value.</summary>
    public static string Invariant(DateOnly date) => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>What the office has asked for. The send date is worked out here, not typed.</summary>
    public class ScheduleInput
    {
        [Display(Name = "Template")]
        public Guid? TemplateId { get; set; }

        /// <summary>How often the request is made.</summary>
        [Display(Name = "Repeat")]
        public ScheduleFrequency Frequency { get; set; } = ScheduleFrequency.Quarterly;

        /// <summary>The rule that says when each period's request goes out.</summary>
        public ScheduleSendRule SendRule { get; set; }

        /// <summary>The day the send rule works from.</summary>
        [Range(1, 28)]
        public int SendDay { get; set; } = 5;

        /// <summary>How many months after the period ends, for the months-after rule.</summary>
        [Range(0, 11)]
        public int MonthOffset { get; set; }

        /// <summary>How long the customer is given to act.</summary>
        [Range(0, 365)]
        public int DueDays { get; set; } = 14;

        [Display(Name = "First period")]
        public string? FirstPeriod { get; set; }

        [Display(Name = "Email the customer's contacts")]
        public bool SendEmail { get; set; } = true;
    }
}
