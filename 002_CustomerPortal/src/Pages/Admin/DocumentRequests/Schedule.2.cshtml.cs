/*
 * Lets staff create or edit a customer's automatic document request schedule, and shows a preview
 * of the first period each template would send. The GET handler loads the customer and,
 * optionally, one of that customer's schedules into the bound input. The POST handler reloads
 * both, validates the input, and copies the template's fields onto the schedule. Inside a
 * form-message handler it then saves and either records a refusal to bill, warns that there is no
 * requester, or creates (and optionally emails) the first request. LoadTemplates must run before
 * any page render, because it fills both Templates and FirstPeriods.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using CustomerPortal.Data;
using CustomerPortal.Services;
using CustomerPortal.Services.DocumentRequests;
using CustomerPortal.Services.Documents;
using CustomerPortal.Services.Licensing;
using CustomerPortal.Services.Lists;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Pages.Admin.DocumentRequests;

/// <summary>
/// Page model whose POST writes schedules, so access is limited by the staff policy, the
/// bookkeeping team and the new-document-request restriction named here.
/// </summary>
[Authorize(Policy = PortalRoles.StaffOnly), Staff(Team.Bookkeeping), RestrictedAction(RestrictedAction.NewDocumentRequest)]
public class ScheduleModel(
    PortalDbContext db, IDataFormMessages formMessages, DocumentRequestService requestService, DocumentRequestSettings settings,
    DocumentRequestEmails requestEmails, DocumentNumbering docNumbers, UserService customerService, AuditService audit)
    : CompanyPageModel(db, formMessages)
{
    public DocumentRequestEmails RequestEmails { get; } = requestEmails;
    public DocumentNumbering DocNumbers { get; } = docNumbers;

    /// <summary>
    /// Returns the date as text in the company's configured date format, as produced by the
    /// numbering service.
    /// </summary>
    public string? FormatDate(DateOnly date)
        => DocNumbers.FormatDate(date, CompanySettings.Current.Value.DateFormat());

    /// <summary>
    /// Converts the company's stored work-day values to WorkDay on every read; nothing is cached.
    /// </summary>
    public WorkDay[] WorkDays => CompanySettings.Current.Value.WorkDays.Select(d => (WorkDay)d).ToArray();

    public Customer Customer { get; private set; } = null!;
    public DocumentRequestSchedule? Existing { get; private set; }
    public List<DocumentRequestTemplate> Templates { get; private set; } = new();

    /// <summary>
    /// One entry per template, in the same order as Templates: template name, period label and the
    /// send date of the first run shown to the user.
    /// </summary>
    public List<(string Name, string Label, DateOnly SendOn)> FirstPeriods { get; private set; } = new();

    /// <summary>
    /// Built once per page instance from the current company settings.
    /// </summary>
    public Dictionary<string, string> DayNames { get; } = DocumentRequestText.ScheduleSendDayNames(CompanySettings.Current.Value);

    /// <summary>
    /// Posted form values; the defaults below are only what a new schedule starts with on GET.
    /// </summary>
    public class ScheduleInput
    {
        public Guid? TemplateId { get; set; }
        public ScheduleFrequency Frequency { get; set; } = ScheduleFrequency.Monthly;
        public ScheduleSendRule SendRule { get; set; } = ScheduleSendRule.BusinessDay;
        public int SendDay { get; set; } = 1;
        public int MonthOffset { get; set; } = 1;
        public int DueDays { get; set; } = 5;
        /// <summary>The period the run sends first, a named period; empty is the current one.</summary>
        public string? FirstPeriod { get; set; }
        /// <summary>Read by checkbox - a missing one reads false, and nobody is mailed.</summary>
        public bool SendEmail { get; set; }
    }

    /// <summary>
    /// Bound on POST only; GET fills it from the existing schedule.
    /// </summary>
    [BindProperty] public ScheduleInput Input { get; set; } = new();

    /// <summary>
    /// Decides whether the POST edits an existing schedule (set) or creates one (null).
    /// </summary>
    [BindProperty] public Guid? Id { get; set; }

    [BindProperty] public Guid? CustomerId { get; set; }

    public async Task<IActionResult> OnGetAsync(Guid id, Guid? scheduleId, CancellationToken ct)
    {
        // The customer id comes from the route; an unknown customer throws rather than returning
        // 404.
        Customer = await Db.Customers.AsNoTracking().SingleOrDefaultAsync(c => c.Id == id, ct)
                    ?? throw new KeyNotFoundException(Text["Unknown customer."]);
        CustomerId = id;
        if (scheduleId is { } scheduleGuid)
        {
            // The schedule must belong to this customer, so a schedule id taken from another
            // customer's URL is not found.
            Existing = await Db.DocumentRequestSchedules.AsNoTracking().Include(s => s.Template)
                           .SingleOrDefaultAsync(s => s.Id == scheduleGuid && s.CustomerId == id, ct)
                       ?? throw new KeyNotFoundException(Text["Unknown schedule."]);
            Id = Existing.Id;
            Input = new ScheduleInput { TemplateId = Existing.TemplateId, Frequency = Existing.Frequency, SendRule = Existing.SendRule,
                SendDay = Existing.SendDay, MonthOffset = Existing.MonthOffset, DueDays = Existing.DueDays };
        }
        await LoadTemplates(ct);
        return Page();
    }

    public async Task<IActionResult> OnPostAsync(Guid id, CancellationToken ct)
    {
        // Discards model-binding errors, so only the checks below decide whether the form is
        // redisplayed.
        ModelState.Clear();
        var customer = await Db.Customers.AsNoTracking().SingleOrDefaultAsync(c => c.Id == id, ct);
        if (customer is null) return NotFound();
        Customer = customer;
        DocumentRequestSchedule? existing = null;
        if (Id is { } old)
        {
            existing = await Db.DocumentRequestSchedules.Include(s => s.Template)
                .SingleOrDefaultAsync(s => s.Id == old && s.CustomerId == id, ct);
            if (existing is null) return NotFound();
            Existing = existing;
            // On edit, the stored frequency overrides whatever was posted, so frequency cannot
            // change after creation. This also feeds the month-offset check below.
            Input.Frequency = existing.Frequency;
        }
        // Uses the posted template, or else the schedule's current one; deleted templates count as
        // unknown.
        var template = (Input.TemplateId ?? existing?.TemplateId) is { } templateId
            ? await Db.DocumentRequestTemplates.SingleOrDefaultAsync(t => t.Id == templateId && !t.Deleted, ct)
            : null;
        if (template is null)
            ModelState.AddModelError("Input.TemplateId", Text["Unknown request."]);
        // The portal user is matched by the customer's email address among users that are not
        // deleted.
        var user = Db.Users.SingleOrDefault(u => u.Email == Customer.EmailAddress && u.DeletedUtc == null);
        if (user is null)
            ModelState.AddModelError("", Text["{0} has no portal access to make a request for.", Customer.DisplayName]);
        // The duplicate check runs only when the schedule being saved has no person yet. It
        // rejects a second active schedule for the same customer and person.
        if (user is { PersonId: not null } && existing?.PersonId is null
            && Db.DocumentRequestSchedules.Any(s => s.CustomerId == id && s.PersonId == user.PersonId && s.Active))
            ModelState.AddModelError("", Text["{0} has a request made automatically already.", Customer.DisplayName]);
        // For monthly schedules, an offset of 0 is refused.
        if (Input is { Frequency: ScheduleFrequency.Monthly, MonthOffset: 0 })
            ModelState.AddModelError("Input.MonthOffset", Text["Choose which month."]);
        // Probes the send rule, day and due days on a throwaway schedule that is never added to
        // the context. An ArgumentException from NextSendDate marks the send day as invalid.
        try { new DocumentRequestSchedule { TemplateId = Guid.Empty, SendRule = Input.SendRule, SendDay = Input.SendDay, DueDays = Input.DueDays }.NextSendDate(DateOnly.FromDateTime(DateTime.UtcNow)); }
        catch (ArgumentException) { ModelState.AddModelError("Input.SendDay", Text["Choose a day near the start of the month."]); }
        // Called before IsValid is read, so whatever it records takes part in the decision.
        ValidateRestrictedAction(RestrictedAction.NewDocumentRequest);
        if (!ModelState.IsValid)
        {
            // Templates must be reloaded before redisplaying, or the page would render with no
            // template list and no preview.
            await LoadTemplates(ct);
            return Page();
        }
        // Reaching here means user and template were both found, since either being null added a
        // model error above. A new schedule takes its person from the matched user.
        var schedule = existing ?? new DocumentRequestSchedule { CustomerId = id, PersonId = user!.PersonId };
        if (existing is null) Db.DocumentRequestSchedules.Add(schedule);
        schedule.TemplateId = template!.Id;
        schedule.Frequency = Input.Frequency;
        schedule.SendRule = Input.SendRule;
        schedule.SendDay = Input.SendDay;
        schedule.MonthOffset = Input.MonthOffset;
        schedule.DueDays = Input.DueDays;
        // Every save resets the quarter lag to skipping the first quarter, whatever was stored
        // before.
        schedule.QuarterLags = QuarterLag.DoNotSendForFirstQuarter;
        schedule.Section = template.Section;
        schedule.Priority = template.Priority;
        schedule.RequiredFor = template.RequiredFor;
        schedule.Items = DocumentRequestService.StageSubject("", null, DocumentRequestService.TemplateSubject(template));
        schedule.Message = DocumentRequestService.TemplateMessage(template);
        var materials = DocumentRequestService.TemplateMaterials(template);
        DateOnly today = DateOnly.FromDateTime(DateTime.UtcNow);
        // LastRun is set to the day before the first period after today, based on the chosen first
        // period (empty parses as the current one). The next scheduled run therefore treats that
        // period as not yet sent.
        schedule.LastRun = DocumentRequestService.DayBefore(DocumentRequestService.FirstPeriodAfter(today,
            DocumentRequestService.ParsePeriod(Input.FirstPeriod ?? "", schedule), schedule));
        // A non-null result means the handler failed; the page is then shown again instead of
        // redirecting.
        string? failure = await FormMessages.HandleAsync(ct, async _ =>
        {
            DateTime at = DateTime.UtcNow;
            if (existing is not null)
            {
                double plan = DocumentRequestService.EstimatePlanAmount(materials);
                int lead = DocumentRequestService.LeadDaysFor(today, schedule.SendDate(today));
                // Reminders are re-armed only when enabled in settings, not already active and not
                // yet acknowledged. Arming resets the count and the last reminder time.
                bool arming = settings.RemindersEnabled && !schedule.RemindersActive && schedule.Acknowledged is null;
                if (arming)
                {
                    schedule.RemindersActive = true;
                    schedule.ReminderCount = 0;
                    schedule.LastReminderUtc = null;
                }
                // Must run before DeclinedToBill, which compares the posted choice with the
                // schedule's SendEmail as this call leaves it.
                schedule.ApplySubmittedSettings(Input.SendEmail, plan, lead, settings.PlanAllowanceMinAmount, settings.RemindersEnabled);
                // Overwritten on every edit: ask the next day if reminders were just armed,
                // otherwise do not ask.
                schedule.PlanWarningPending = arming ? AccruingReminders.AskNextDay : AccruingReminders.DoNotAsk;
                if (DocumentRequestSchedule.DeclinedToBill(Input.SendEmail, schedule.SendEmail))
                    schedule.ApplyDeclined(at, plan, settings.PlanAllowanceMinAmount);
            }
            await audit.RecordAsync(AuditAction.CustomerUpdated, Customer.DisplayName,
                $"{Text["Automatic request"]}: {template.Name}", customerId: id);
            // Saves the schedule before any request is created, so the branches below work on a
            // stored row.
            await FormMessages.SaveChangesAsync();
            FormMessages.SetSuccessMessage(Text["Your {0} has been saved.", Text["Automatic request"]]);
            // Evaluated again after the save; at most one of the three branches runs.
            if (DocumentRequestSchedule.DeclinedToBill(Input.SendEmail, schedule.SendEmail))
            {
                schedule.LockMailToBilledPosting();
                // The result of this nested handler is not checked. The info message below is
                // added either way.
                await FormMessages.HandleAsync(ct, async c =>
                {
                    DocumentRequestService.PlanBuilt built = SkipThroughPlan.GivenOutOfSchedule(
                        requestService, await customerService.DetailsAsync(user!.Id, c), schedule, today, starting: false);
                    // Both outcomes save; a skipped plan only adds a warning naming the user.
                    if (built.Skipped is null) await FormMessages.SaveChangesAsync();
                    else
                    {
                        FormMessages.SendWarningMessage(Text["{0} did not spoken for the request that day.", DisplayUser.Name(user)]);
                        await FormMessages.SaveChangesAsync();
                    }
                });
                FormMessages.SendInfoMessage(Text["Not asked - the plan does not allow automatic requests."]);
            }
            else if (Input.SendEmail && schedule.PersonId is null)
            {
                FormMessages.SendWarningMessage(Text["Nobody in the portal is set as the requester, and the request was not emailed."]);
            }
            else
            {
                // When emailing, PersonId is known to be set, because the previous branch caught
                // the null case. SingleAsync then loads that person to gather manager recipients.
                // Without email, the request is only created, with an error text for the user.
                DocumentRequest asked = Input.SendEmail
                    ? await requestService.CreateAndSendAsync(user!.Id, schedule.PersonId, schedule.EmploymentId, schedule.Stages(),
                        schedule.Message, [.. DocumentRequestService.ManagerRecipients(await Db.People.AsNoTracking().SingleAsync(p => p.Id == schedule.PersonId, ct))], schedule.Section, schedule.Priority, schedule.RequiredFor, materials, ct)
                    : await requestService.CreateAsync(user!.Id, schedule.PersonId, schedule.EmploymentId, schedule.Stages(),
                        errorMessage: Text["{0} has not got the request - sent from the portal without saying so.", DisplayUser.Name(user)],
                        message: schedule.Message, section: schedule.Section, priority: schedule.Priority, requiredFor: schedule.RequiredFor, materialsJson: materials, ct: ct);
                // Marks the schedule handled for the last omitted period and links the new request
                // by id.
                schedule.Handled(DocumentRequestService.LastPeriodOmitted(schedule.LastRun, today, schedule), asked.Id);
                DocumentRequestSchedule? current = await Db.DocumentRequestSchedules.FirstOrDefaultAsync(s => s.Id == schedule.Id, ct);
                // Saves when the schedule row is no longer found, or when ShouldSave agrees given
                // the email choice and the two row versions.
                if (current is null || AccruingReminders.ShouldSave(Input.SendEmail, current.RowVersion, schedule.RowVersion))
                    await FormMessages.SaveChangesAsync();
                await audit.RecordAsync(AuditAction.FormSent, Customer.DisplayName,
                    $"{Text["Automatic request"]}: {DocumentRequestText.ListForEmail(asked.Items)}", ApprovalReview.Review(Customer.EmailAddress, schedule.Message), customerId: id);
            }
        });
        if (failure is not null)
        {
            await LoadTemplates(ct);
            return Page();
        }
        // On success, returns to the customer's details page.
        return RedirectToPage("Details", new { id });
    }

    private async Task LoadTemplates(CancellationToken ct)
    {
        Templates = await Db.DocumentRequestTemplates.AsNoTracking()
            .Where(t => !t.Deleted)
            .ToListAsync(ct);
        // Without company-language sorting, the comparer treats every pair of templates as equal.
        var sortTemplates = CompanyLanguage.CompanyWins ? CustomerPortal.Services.Lists.DocumentRequestSort.TemplatesForCompanyLanguage(this) : (IComparer<DocumentRequestTemplate>)Comparer<DocumentRequestTemplate>.Create((x, y) => 0);
        Templates.Sort(sortTemplates);
        // Uses the server's local date for the preview.
        var today = DateOnly.FromDateTime(DateTime.Today);
        // With no existing schedule, runs are expected from tomorrow on.
        DateOnly expectingBefore = Existing?.ExpectingBeforeTomorrow(today) ?? today.AddDays(1);
        FirstPeriods = Templates.Select(template =>
        {
            // Picks the schedule the preview is based on. It is the loaded one, another of this
            // customer's schedules reloaded by Id, or a fresh unsaved schedule for the customer's
            // primary person.
            var schedule = Id is { } id
                ? (id == Existing!.Id ? Existing
                    : Db.DocumentRequestSchedules.FirstOrDefault(s => s.Id == id && s.CustomerId == Customer.Id) ?? Existing!)
                : (Existing ?? new DocumentRequestSchedule { CustomerId = Customer.Id, PersonId = Customer.PrimaryPersonId });
            // Starts from the next period only when the day before it comes after expectingBefore;
            // otherwise starts from today.
            DateOnly from = DocumentRequestService.FirstPeriodAfter(today, DocumentRequestService.ParsePeriod("", schedule), schedule) is { } later
                && expectingBefore < DocumentRequestService.DayBefore(later) ? later : today;
            // The preview uses the standard send rule, day and due days, not the posted input.
            var plain = new DocumentRequestSchedule { TemplateId = template.Id, PersonId = schedule.PersonId,
                SendRule = DocumentRequestSchedule.StandardSendRule, SendDay = DocumentRequestSchedule.StandardSendDay, DueDays = DocumentRequestSchedule.StandardDueDays };
            var show = new List<DocumentRequestService.RunDate>();
            // Looks at most 400 days ahead from the start date.
            var all = DocumentRequestService.RunsFrom(plain, from, from.AddDays(400));
            foreach (var run in all)
            {
                DateOnly send = run.SendDate;
                if (send >= expectingBefore) show.Add(run);
                // At most four runs are collected, but only the first is used below.
                if (show.Count == 4) break;
            }
            var first = show.FirstOrDefault();
            return (template.Name, DocumentRequestText.PeriodLabel(first.Period), first.SendDate);
        }).ToList();
    }

    /// <summary>
    /// Formats with group separators and two decimals in the current culture, e.g. 1234.5 gives
    /// "1,234.50" under en-US.
    /// </summary>
    public string Amount(decimal amount) => amount.ToString("#,0.00", CultureInfo.CurrentCulture);
}
