using System.ComponentModel.DataAnnotations;
using System.Security.Claims;
using CustomerPortal.Data;
using CustomerPortal.Services;
using CustomerPortal.Services.Companies;
using CustomerPortal.Services.DocumentRequests;
using CustomerPortal.Services.Localization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Pages.Admin.DocumentRequests;

public class NewModel(AppDbContext db, DocumentRequestService requests, DocumentRequestEmails emails, AuditLog audit,
    LanguageSettings languages, PortalLinks links, IStringLocalizer<SharedResource> L) : PageModel
{
    [BindProperty(SupportsGet = true)]
    public Guid CustomerId { get; set; }

    [BindProperty(SupportsGet = true)]
    public Guid? TemplateId { get; set; }

    // The period to write into the new request, as a RequestPeriod key.  Only read with a
    // template, and only one the template can use.
    [BindProperty(SupportsGet = true)]
    public string? Period { get; set; }

    // The year of the allowance letters to ask for when no template is chosen, and the
    // recovery flag passed on to that list.
    [BindProperty(SupportsGet = true)]
    public int? Allowances { get; set; }

    [BindProperty(SupportsGet = true)]
    public bool Recovery { get; set; }

    // Templates ticked alongside the primary one.
    [BindProperty(SupportsGet = true)]
    public List<Guid> Also { get; set; } = [];

    public List<DocumentRequestTemplate> Combined { get; private set; } = [];
    public Customer? Customer { get; private set; }
    public List<RequestRecipient> Recipients { get; private set; } = [];

    // The templates on offer, split into those suggested for this customer's type and the rest.
    // Kind is the customer's type, which the filtering below measures templates against.
    public List<DocumentRequestTemplate> Suggested { get; private set; } = [];
    public List<DocumentRequestTemplate> Other { get; private set; } = [];
    public DocumentRequestTemplate? Template { get; private set; }
    public ClientKind Kind { get; private set; }
    public List<(string Key, string Label)> Periods { get; private set; } = [];

    // Whether an earlier request already asked for this template and period.
    public bool AlreadyRequested { get; private set; }

    [BindProperty]
    public NewInput Input { get; set; } = new();

    public class NewInput
    {
        [StringLength(200)]
        [Display(Name = "Request name (optional)")]
        public string? Title { get; set; }

        [Required, StringLength(20000)]
        [Display(Name = "Documents")]
        public string Items { get; set; } = "";   // one per line

        [Display(Name = "Due date")]
        public DateOnly? DueDate { get; set; }

        [Display(Name = "Email the customer's contacts")]
        public bool SendEmail { get; set; } = true;

        // Ask again for a period already requested, instead of being refused.
        [Display(Name = "Ask again anyway")]
        public bool AllowDuplicate { get; set; }
    }

    public async Task<IActionResult> OnGetAsync()
    {
        // Loading runs on GET and POST alike, so the lists, Template and AlreadyRequested are
        // rebuilt from the database on every request.
        if (!await LoadAsync()) return NotFound();

        // A template's list, filled in for the chosen period when the template works in periods.
        if (Template is { } t)
        {
            var language = await languages.ForAsync(HttpContext.RequestAborted, Customer!.PreferredLanguage);
            var period = SelectedPeriod();
            var today = requests.Today();
            // The title is built from the same period that fills the item lines, so the two always
            // match.
            Input.Title = RequestTemplates.RequestTitle(t, period, language, today);

            // The list is this template's, plus every template ticked alongside it, in that order.
            var items = RequestTemplates.Combine(
                [RequestTemplates.Items(t), .. Combined.Select(RequestTemplates.Items)]);

            // Only the lines that fit this kind of customer are kept.
            Input.Items = RequestTemplates.ToText(
                RequestTemplates.Fill(items.Where(i => ClientKinds.Fits(Kind, i.Key)).ToList(), period, language, today)
                    .Select(i => new RequestTemplateItem(i.Section, i.Title, i.Description, i.Key, false)));
            // A template without DefaultDueDays leaves the due date empty. Ten days from a given
            // today is that day plus 10.
            Input.DueDate = t.DefaultDueDays is { } days ? today.AddDays(days) : null;
        }
        else if (Allowances is { } year && year is >= 2000 and <= 2100)
        {
            // A year's letters from Dienst Toeslagen, in the customer's language.
            var language = await languages.ForAsync(HttpContext.RequestAborted, Customer!.PreferredLanguage);
            // Only the language code "en" gets English text; every other language gets Dutch.
            var english = language == "en";
            Input.Title = english ? $"Allowance letters {year}" : $"Brieven van Dienst Toeslagen {year}";
            Input.Items = RequestTemplates.ToText(
                AllowanceItems.For(year, english, Recovery)
                    .Select(i => new RequestTemplateItem(i.Section, i.Title, i.Description, i.Key, false)));
            // The due date is two weeks out: today plus 14 days.
            Input.DueDate = requests.Today().AddDays(14);
        }
        return Page();
    }

    public async Task<IActionResult> OnPostAsync()
    {
        if (!await LoadAsync()) return NotFound();

        var items = RequestTemplates.Distinct(DocumentRequestService.ParseLines(Input.Items));
        // Only checked while the model is valid, so an empty field gets the Required message alone
        // and not both.
        if (ModelState.IsValid && items.Count == 0)
            ModelState.AddModelError("Input.Items", L["Enter at least one document."]);
        // Counted after Distinct, so repeated lines do not count toward the limit of 30.
        if (items.Count > 30)
            ModelState.AddModelError("Input.Items", L["Ask for at most {0} documents at once.", 30]);
        if (Input.DueDate is { } due && due < requests.Today())
            ModelState.AddModelError("Input.DueDate", L["The due date can't be in the past."]);
        if (Customer!.Status != CustomerStatus.Active)
            ModelState.AddModelError(string.Empty, L["This customer is not active."]);

        // Emailing needs at least one address; a refusal is written to the audit log.
        if (Input.SendEmail && Recipients.Count == 0 && Customer.Status == CustomerStatus.Active)
        {
            ModelState.AddModelError(string.Empty,
                L["There is no email address for this company or a contact. Add an email address first."]);
            audit.Add("docrequest.mail_refused", Customer.Id, "Customer", Customer.Id.ToString(),
                new { no_address = string.IsNullOrWhiteSpace(Input.Title) ? null : Input.Title.Trim() },
                Guid.Parse(User.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier)!), User.Identity?.Name);
            // Saved at once because the page returns below before the later SaveChangesAsync, and
            // the audit entry would otherwise be lost.
            await db.SaveChangesAsync();
        }

        // AlreadyRequested is only set for templates that work in periods, so other requests are
        // never refused as repeats.
        if (AlreadyRequested && !Input.AllowDuplicate)
            ModelState.AddModelError(string.Empty,
                L["{0} already has this request for this period. Tick \"Ask again anyway\" to send it again.", Customer!.DisplayName]);

        // Nothing is created or emailed while any error stands.
        if (!ModelState.IsValid) return Page();

        await requests.CreateAsync(Customer, items, Input.DueDate, Input.SendEmail, links.Build(Request),
            Guid.Parse(User.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier)!), User.Identity?.Name,
            HttpContext.RequestAborted, new DocumentRequestOrigin(
                string.IsNullOrWhiteSpace(Input.Title) ? null : Input.Title.Trim(),
                Template?.Id, SelectedPeriod()));
        // Stores what CreateAsync added, before the redirect ends the request.
        await db.SaveChangesAsync();
        // Back to the customer's document requests.
        return Redirect(Url.Page("/Admin/Customers/Details", new { id = Customer.Id }) + "#document-requests");
    }

    // The period given on the form when it fits the template, else the last ended one.  Null
    // when there is no template or it does not work in periods.
    private RequestPeriod? SelectedPeriod()
    {
        // No period when there is no template or its PeriodKind is None; a Period given on the
        // form is then ignored.
        if (Template is not { PeriodKind: not RequestPeriodKind.None } t) return null;
        return RequestPeriod.TryParse(Period, out var given) && given.Kind == t.PeriodKind
            ? given
            : RequestPeriod.LastEnded(t.PeriodKind, requests.Today());
    }

    // The customer must be one the signed-in user may manage.
    private async Task<bool> LoadAsync()
    {
        // The customer is only read here and never saved through this context.
        var customer = await db.Customers.AsNoTracking().Include(c => c.Profile)
            .SingleOrDefaultAsync(c => c.Id == CustomerId);
        // A missing customer and one the user may not manage both end in NotFound.
        if (customer == null || !(await requests.ViewerAsync(User)).MayManage(customer.AccountManagerId)) return false;
        Customer = customer;
        // Who an email about the request would go to.
        (Recipients, _) = await emails.RecipientsAsync(customer.Id);

        // The customer's type decides which templates the form suggests.  Sorted after loading:
        // the query provider will not translate StringComparer.CurrentCultureIgnoreCase.
        var form = customer.Profile?.LegalForm ?? LegalForm.Unknown;
        // An inactive template still loads when it is the one asked for by TemplateId, so a link
        // to an archived template keeps working. Templates ticked in Also must be active.
        var templates = (await db.DocumentRequestTemplates.AsNoTracking()
                .Where(t => t.IsActive || t.Id == TemplateId).ToListAsync())
            .OrderBy(t => t.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        Kind = ClientKinds.Of(form, customer.IsZzp);
        var defaults = ClientKinds.DefaultTemplates(Kind);

        // Suggested holds the type's own set first, in their order (not the alphabet), and then
        // every other template whose client types match this customer.
        Suggested = templates
            .Where(t => (t.BuiltInKey is { } key && defaults.Contains(key)) ||
                        RequestTemplates.ClientTypes(t) is { IsEmpty: false } ct &&
                        ct.Matches(form, customer.IsEmployer, customer.IsLandlord, customer.IsZzp))
            .OrderBy(t => t.BuiltInKey is { } key && defaults.Contains(key) ? defaults.ToList().IndexOf(key) : defaults.Count)
            .ToList();
        // Suggested holds the same instances as templates, so Except removes exactly those.
        Other = templates.Except(Suggested).ToList();
        Template = templates.SingleOrDefault(t => t.Id == TemplateId);
        // The templates ticked alongside the primary one, in the order they were asked for.
        // Anything that is gone or archived is left out.
        Combined = Template == null ? [] : Also
            .Distinct()
            .Where(id => id != Template.Id)
            .Select(id => templates.SingleOrDefault(t => t.Id == id && t.IsActive))
            .OfType<DocumentRequestTemplate>()
            .ToList();

        // A template that works in periods offers the ones it can use, newest first, starting
        // with the current one.
        if (Template is { PeriodKind: not RequestPeriodKind.None } chosen)
        {
            var today = requests.Today();
            var language = await languages.ForAsync(HttpContext.RequestAborted, customer.PreferredLanguage);
            // The current period plus the ones before it: a month template offers 13 months, a
            // quarter template 6 quarters, and any other kind 4 periods.
            var count = chosen.PeriodKind switch { RequestPeriodKind.Month => 13, RequestPeriodKind.Quarter => 6, _ => 4 };
            var first = RequestPeriod.Containing(chosen.PeriodKind, today);
            // first serves as the cursor, stepping back one period per turn, so the list runs
            // newest first.
            for (var i = 0; i < count; i++)
            {
                Periods.Add((first.Key, first.Label(language)));
                first = first.Previous();
            }
            // Period is overwritten with the period actually used, so the form, the duplicate
            // check and the saved request agree. A key that does not parse or is of another kind
            // becomes the last ended period.
            Period = SelectedPeriod()?.Key;
            AlreadyRequested = Period != null &&
                await requests.ExistsAsync(customer.Id, chosen.Id, Period);
        }
        return true;
    }
}
