/*
 * Razor page model that sends a document request campaign to chosen customers, either once for one
 * period or as a recurring schedule. Both handlers first call LoadAsync, which resolves the
 * viewer, resets out-of-range schedule values, loads active templates, builds the period choices
 * and defaults, and fills the manager and group lists. A null viewer ends in Forbid. GET can show
 * a preview of candidates through campaigns.FindAsync. POST validates, shows the preview again on
 * errors, and otherwise schedules or sends, then reports counts through TempData and redirects.
 */
using System.ComponentModel.DataAnnotations;
using System.Security.Claims;
using CustomerPortal.Data;
using CustomerPortal.Services.Lists;
using CustomerPortal.Services.DocumentRequests;
using CustomerPortal.Services.Localization;
using CustomerPortal.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Localization;
using Microsoft.EntityFrameworkCore;


namespace CustomerPortal.Pages.Admin.DocumentRequests;

public class CampaignModel(
    AppDbContext db, DocumentRequestService requests, RequestCampaigns campaigns,
    PortalLinks links, IStringLocalizer<SharedResource> L) : PageModel
{
    /// <summary>
    /// SupportsGet lets the preview round trip carry every filter in the query string, while POST
    /// binds the same fields from the form body.
    /// </summary>
    [BindProperty(SupportsGet = true)] public CampaignForm Form { get; set; } = new();

    public List<DocumentRequestTemplate> Templates { get; private set; } = [];
    public DocumentRequestTemplate? Template { get; private set; }

    /// <summary>The periods the manager can pick for the chosen template, newest first.</summary>
    public List<(string Key, string Label)> Periods { get; private set; } = [];
    public List<SelectListItem> Managers { get; private set; } = [];
    public List<SelectListItem> Groups { get; private set; } = [];
    public List<CampaignCandidate>? Candidates { get; private set; }
    public bool SeesAll { get; private set; }
    /// <summary>
    /// Only the exact string "recurring" counts; null or any other value means a one-off send.
    /// </summary>
    public bool Recurring => Form.Mode == "recurring";

    public async Task<IActionResult> OnGetAsync()
    {
        var viewer = await LoadAsync();
        if (viewer is null)
            return Forbid();

        // Candidates stays null unless a preview was asked for and the template is known; a
        // recurring selection is searched with a null period key.
        if (Form.Preview && Template is not null)
            Candidates = await campaigns.FindAsync(viewer, Form.Selection(), Template, Recurring ? null : SelectedPeriod()?.Key);

        return Page();
    }

    public async Task<IActionResult> OnPostAsync(List<Guid> companies, List<Guid> persons)
    {
        var viewer = await LoadAsync();
        if (viewer is null)
            return Forbid();

        // Every check runs before any return, so the manager sees all problems at once.
        if (Template is null)
            ModelState.AddModelError(string.Empty, L["Choose a template."]);
        // Only a one-off send uses DueDate, and an empty due date passes this check; schedules use
        // DueDays instead.
        if (!Recurring && Form.DueDate is { } due && due < requests.Today())
            ModelState.AddModelError("Form.DueDate", L["The due date can't be in the past."]);
        if (companies.Count == 0 && persons.Count == 0)
            ModelState.AddModelError(string.Empty, L["Tick at least one company."]);

        // Testing Template again here is what lets the calls below use Template! safely.
        if (!ModelState.IsValid || Template is null)
        {
            // The candidate list is rebuilt so the page can show the preview again next to the
            // errors.
            Form.Preview = Template is not null;
            Candidates = Template is null
                ? null
                : await campaigns.FindAsync(viewer, Form.Selection(), Template, Recurring ? null : SelectedPeriod()?.Key);
            return Page();
        }

        // Guid.Parse throws if the name identifier claim is missing or is not a Guid.
        var changedBy = Guid.Parse(User.FindFirstValue(ClaimTypes.NameIdentifier)!);

        // The two checkbox columns arrive as two lists; both count.
        var ids = companies.Concat(persons).ToHashSet();

        if (Recurring)
        {
            var settings = new ScheduleSettings(
                Form.Frequency, Form.SendRule, Form.SendDay, Form.MonthOffset, Form.DueDays, Form.SendEmail, null);
            var made = await campaigns.ScheduleAsync(
                viewer, Template!, settings, Form.Selection(), ids, links.Build(Request), changedBy, User.Identity?.Name);

            // made.Created and made.Skipped fill the {0} and {1} placeholders.
            TempData["Message"] = L["Recurring request set up for {0} companies; {1} already had one.", made.Created, made.Skipped].Value;
            return RedirectToPage("Schedules");
        }

        var result = await campaigns.SendAsync(
            viewer, Template!, SelectedPeriod(), Form.DueDate, Form.Selection(), ids,
            Form.SendEmail, links.Build(Request), changedBy, User.Identity?.Name);

        TempData["Message"] = L["Request sent to {0} companies; {1} skipped because they already have it for this period.", result.Created, result.Skipped].Value;
        // Customers without an email address are counted apart and reported as an error alongside
        // the success message.
        if (result.NoAddress > 0)
            TempData["Error"] = L["{0} not sent: no email address. Add an email address first.", result.NoAddress].Value;

        return RedirectToPage("Index");
    }

    /// <summary>The period the form asked for, or the one that has just ended.</summary>
    RequestPeriod? SelectedPeriod()
    {
        // Returns null when no template is chosen or the template has no period. Otherwise it
        // returns Form.Period if that parses to the template's kind. Any other value falls back to
        // the period that ended last, so a month key sent for a quarterly template yields the last
        // ended quarter.
        var t = Template;
        if (t is null || t.PeriodKind == RequestPeriodKind.None)
            return null;

        return RequestPeriod.TryParse(Form.Period, out var p) && p.Kind == t.PeriodKind
            ? p
            : RequestPeriod.LastEnded(t.PeriodKind, requests.Today());
    }

    async Task<DocumentRequestViewer?> LoadAsync()
    {
        var viewer = await requests.ViewerAsync(User);

        // An account manager without a linked account sees no customers, so the form would open
        // empty with nothing to say why.
        if (!viewer.SeesAll && viewer.AccountManagerId is null)
            return null;

        // A doctored query string could otherwise carry an out-of-range frequency or send rule
        // into the schedule arithmetic.
        if (!Enum.IsDefined(Form.Frequency) || !Enum.IsDefined(Form.SendRule))
        {
            // Both values are reset together, even if only one of them was undefined.
            Form.Frequency = ScheduleFrequency.Yearly;
            Form.SendRule = ScheduleSendRule.WorkingDay;
        }

        SeesAll = viewer.SeesAll;

        Templates = (await db.DocumentRequestTemplates.AsNoTracking().Where(t => t.IsActive).ToListAsync())
            .OrderBy(t => t.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        // An unknown or inactive TemplateId gives null, and the page then behaves as if no
        // template was chosen.
        Template = Templates.SingleOrDefault(t => t.Id == Form.TemplateId);

        var today = requests.Today();

        // The latest periods the template can be requested for, newest first, with the one
        // that just ended preselected.
        if (Template is not null && Template.PeriodKind != RequestPeriodKind.None)
        {
            // The list starts at the period containing today. For a monthly template in March it
            // runs back through February to March of last year, 13 entries, so it includes the
            // period still running.
            var count = Template.PeriodKind switch
            {
                RequestPeriodKind.Month => 13,
                RequestPeriodKind.Quarter => 6,
                _ => 4,
            };

            var period = RequestPeriod.Containing(Template.PeriodKind, today);
            for (var i = 0; i < count; i++)
            {
                Periods.Add((period.Key, period.Label(Languages.Current)));
                period = period.Previous();
            }

            // Overwrites whatever key came in, so a mismatched or unparsable key is replaced. The
            // ! holds because the template has a period kind here.
            Form.Period = SelectedPeriod()!.Value.Key;

            // A schedule follows the template's period unless the manager picked a frequency.
            if (!Request.Query.ContainsKey("form.frequency") && !Request.HasFormContentType)
            {
                // Applies only on a GET without a frequency in the query, mapping Month to
                // Monthly, Quarter to Quarterly and any other kind to Yearly.
                Form.Frequency = Template.PeriodKind switch
                {
                    RequestPeriodKind.Month => ScheduleFrequency.Monthly,
                    RequestPeriodKind.Quarter => ScheduleFrequency.Quarterly,
                    _ => ScheduleFrequency.Yearly,
                };
            }
        }

        // The due date counts from the request date, so it can only be filled in once the
        // template is known; a date the manager typed themselves is never touched.
        if (Template is not null && Form.DueDate is null && Template.DefaultDueDays is { } days
            && !Request.HasFormContentType)
            Form.DueDate = today.AddDays(days);
        // DueDays follows the template only when neither the query nor a posted form supplies it;
        // otherwise it keeps the bound value or the default of 28.
        if (Template is not null
            && !Request.Query.ContainsKey("form.duedays")
            && !Request.HasFormContentType
            && Template.DefaultDueDays is { } due)
            Form.DueDays = due;

        // Only a viewer who sees everyone gets the account manager filter; entries in
        // Form.AccountManagerIds come back ticked.
        if (SeesAll)
        {
            var managers = await db.AccountManagers.AsNoTracking().Where(m => m.IsActive)
                .OrderBy(m => m.DisplayName)
                .Select(m => new SelectListItem(m.DisplayName, m.Id.ToString(), Form.AccountManagerIds.Contains(m.Id)))
                .ToListAsync();
            Managers = DisplayOrder.Alphabetical(managers);
        }

        // Lists only visible customers that are the parent of at least one customer, with the
        // current GroupCustomerId preselected.
        var groups = await requests.VisibleCustomers(viewer).AsNoTracking()
            .Where(c => db.Customers.Any(s => s.ParentCustomerId == c.Id))
            .OrderBy(c => c.DisplayName)
            .Select(c => new SelectListItem(c.DisplayName, c.Id.ToString(), c.Id == Form.GroupCustomerId))
            .ToListAsync();
        Groups = DisplayOrder.Alphabetical(groups);

        return viewer;
    }

    /// <summary>
    /// Holds every bound field of the page. Selection turns the filter fields into the
    /// RequestSelection that the campaign calls receive.
    /// </summary>
    public class CampaignForm
    {
        public Guid? TemplateId { get; set; }
        public string? Period { get; set; }

        [Display(Name = "Due date")]
        public DateOnly? DueDate { get; set; }

        /// <summary>"recurring" sets up a schedule; anything else sends once.</summary>
        public string? Mode { get; set; }
        public List<LegalForm> LegalForms { get; set; } = [];
        public bool Employer { get; set; }
        public bool Landlord { get; set; }
        public bool Zzp { get; set; }
        public List<Guid> AccountManagerIds { get; set; } = [];
        public Guid? GroupCustomerId { get; set; }
        /// <summary>
        /// Only the exact value "no" turns the filter off; null or anything else becomes true in
        /// Selection.
        /// </summary>
        public string? OnlyApplicable { get; set; }
        public bool SendEmail { get; set; } = true;

        // The schedule, only read when Mode is "recurring".
        public ScheduleFrequency Frequency { get; set; } = ScheduleFrequency.Yearly;
        public ScheduleSendRule SendRule { get; set; }
        /// <summary>
        /// These ranges take effect through ModelState.IsValid in OnPostAsync; OnGetAsync does not
        /// check them.
        /// </summary>
        [Range(1, 28)] public int SendDay { get; set; } = 5;
        [Range(0, 11)] public int MonthOffset { get; set; }
        [Range(0, 365)] public int DueDays { get; set; } = 28;

        /// <summary>
        /// Set by the form to ask for candidates; OnPostAsync sets it again when it shows errors.
        /// </summary>
        public bool Preview { get; set; }

        /// <summary>Drops undefined legal forms, so a doctored query string can't widen it.</summary>
        public RequestSelection Selection() => new()
        {
            LegalForms = LegalForms.Where(Enum.IsDefined).Distinct().ToList(),
            Employer = Employer,
            Landlord = Landlord,
            Zzp = Zzp,
            GroupCustomerId = GroupCustomerId,
            AccountManagerIds = AccountManagerIds.Distinct().ToList(),
            OnlyApplicable = OnlyApplicable != "no",
        };
    }
}
