/*
 * A page model that creates or edits one mailing. Every handler starts with OpenAsync, which sets
 * Viewer and either loads a visible mailing with its variants or builds an unsaved draft. Handlers
 * that show the page again end with LoadAsync, which fills the attachment list and the advisor and
 * group pick lists from Input. Preview, test and translate copy the form onto the mailing with
 * Apply and build transient texts, but never call SaveChangesAsync. Only SaveAsync does: it
 * validates, then writes the mailing, its variants, file links and an audit entry in one save.
 */
using System.ComponentModel.DataAnnotations;
using CustomerPortal.Data;
using CustomerPortal.Services;
using CustomerPortal.Services.Branding;
using CustomerPortal.Services.Mailings;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Pages.Admin.Mailings;

/// <summary>
/// Writes one mailing: its name, kind, recipients, schedule, text in Dutch and English and its
/// attachments. The text can be previewed, sent as a test, translated from Dutch with DeepL, and
/// the mailing scheduled; the runner sends it when due.
/// </summary>
public class EditModel(
    AppDbContext db,
    MailingAccess access,
    MailingAudience audience,
    MailingRunner runner,
    MailingFiles files,
    DeepLTranslator translator,
    BrandingCache branding,
    AuditLog audit,
    PortalLinks links,
    TimeProvider clock,
    IStringLocalizer<SharedResource> L) : PageModel
{
    /// <summary>
    /// Null for a new mailing; OpenAsync then builds a draft instead of looking one up.
    /// </summary>
    [FromRoute] public Guid? Id { get; set; }

    [BindProperty] public InputModel Input { get; set; } = new();

    /// <summary>
    /// Set by OpenAsync, which every handler awaits first, so later code can rely on it.
    /// </summary>
    public Mailing Mailing { get; private set; } = null!;
    /// <summary>
    /// Filled by LoadAsync from the ids in Input.Attachments, including files added on this page
    /// but not yet linked by a save.
    /// </summary>
    public List<MailingFile> Attachments { get; private set; } = [];
    public string? PreviewHtml { get; private set; }
    public MailingRunner.ComposedEmail? PreviewEmail { get; private set; }
    public int? PreviewRecipients { get; private set; }
    public MailingAddressee? PreviewRecipient { get; private set; }
    public IReadOnlyList<MailingRunner.MissingValue> PreviewMissing { get; private set; } = [];
    public List<SelectListItem> Advisors { get; private set; } = [];
    public List<SelectListItem> Groups { get; private set; } = [];
    /// <summary>
    /// Set by OpenAsync; supplies the user id for previews, tests, uploads, scope and saves.
    /// </summary>
    private MailingViewer Viewer { get; set; } = null!;

    /// <summary>The text as it is stored: cleaned HTML, or cleaned plain text.</summary>
    public static string Body(string? text, bool html)
    {
        // Plain text is only cleaned. HTML is sanitized and then becomes empty when
        // MailingHtml.HasContent finds nothing in it, so markup with no content counts as no text.
        if (!html) return MailingTemplates.Clean(text);
        var clean = MailingHtml.Sanitize(text);
        return MailingHtml.HasContent(clean) ? clean : "";
    }

    /// <summary>
    /// Runs before every handler, so each response from this page gets MailingEditorPage's
    /// allowance for inline styles.
    /// </summary>
    public override void OnPageHandlerExecuting(PageHandlerExecutingContext context)
        => MailingEditorPage.AllowInlineStyles(Response);

    public async Task<IActionResult> OnGetAsync(CancellationToken ct)
    {
        // A non-null result is NotFound or Forbid from OpenAsync; null means Mailing is set.
        if (await OpenAsync(ct) is { } denied) return denied;
        // The general variant fills the main text fields; when there is none, they start empty.
        var text = MailingTexts.For(Mailing.Variants, "general") ?? new MailingVariant();
        // SendAt is shown in MailingSchedule.Zone's local time, and Apply turns it back into UTC.
        // Kinds gets every non-general variant, and Attachments gets only attachment files not
        // marked removed.
        Input = new InputModel
        {
            Name = Mailing.Name, Kind = Mailing.Kind, ToContacts = Mailing.ToContacts, ToCompanyEmail = Mailing.ToCompanyEmail,
            SendFromAdvisor = Mailing.SendFromAdvisor, Repeat = Mailing.Repeat,
            SendAt = Mailing.SendAt is { } at ? MailingSchedule.ToLocal(at, MailingSchedule.Zone) : null,
            TimeOfDay = Mailing.TimeOfDay, Weekday = Mailing.Weekday, DayOfMonth = Mailing.DayOfMonth,
            MonthOfYear = Mailing.MonthOfYear, MonthOfPeriod = Mailing.MonthOfPeriod, EndDate = Mailing.EndDate,
            SubjectNl = text.SubjectNl, BodyNl = text.BodyNl, SubjectEn = text.SubjectEn, BodyEn = text.BodyEn,
            Conditions = MailingConditions.Parse(Mailing.ConditionsJson),
            Kinds = Mailing.Variants.Where(v => v.Key != MailingKinds.General).ToDictionary(v => v.Key,
                v => new TextInput { SubjectNl = v.SubjectNl, BodyNl = v.BodyNl, SubjectEn = v.SubjectEn, BodyEn = v.BodyEn }),
            Attachments = await db.MailingFiles.AsNoTracking()
                .Where(f => f.MailingId == Mailing.Id && f.Kind == MailingFileKind.Attachment && !f.Removed)
                .Select(f => f.Id).ToListAsync(ct),
        };
        await LoadAsync(ct);
        return Page();
    }

    /// <summary>Saves the mailing; a scheduled one keeps its schedule, worked out again from the new dates.</summary>
    public async Task<IActionResult> OnPostSaveAsync(CancellationToken ct)
    {
        if (await OpenAsync(ct) is { } denied) return denied;
        // A failed save shows the page again with the typed form and its errors; a successful one
        // redirects, so a refresh does not post again.
        if (!await SaveAsync(schedule: false, ct)) { await LoadAsync(ct); return Page(); }
        TempData["Message"] = L["Mailing {0} saved.", Mailing.Name].Value;
        // The id goes into the route, so a mailing created here opens as an existing one
        // afterwards.
        return RedirectToPage(new { id = Mailing.Id });
    }

    /// <summary>Saves the mailing and schedules it: the runner sends it at its next date.</summary>
    public async Task<IActionResult> OnPostScheduleAsync(CancellationToken ct)
    {
        if (await OpenAsync(ct) is { } denied) return denied;
        if (!await SaveAsync(schedule: true, ct)) { await LoadAsync(ct); return Page(); }
        // NextRunAt was set by SaveAsync and is formatted in the schedule's zone.
        TempData["Message"] = L["Mailing {0} scheduled. Next run: {1}.", Mailing.Name,
            MailingSchedule.Format(Mailing.NextRunAt, MailingSchedule.Zone)].Value;
        return RedirectToPage("Index");
    }

    /// <summary>The text in the form rendered for the first recipient; nothing is saved.</summary>
    public async Task<IActionResult> OnPostPreviewAsync(CancellationToken ct)
    {
        if (await OpenAsync(ct) is { } denied) return denied;
        // Apply changes the mailing only in memory, so the form's recipients and conditions reach
        // the audience search without being stored.
        Apply(Mailing);
        var texts = Texts();
        // Without any text there is nothing to render, so the audience is not searched and only an
        // error is shown.
        if (texts.Any(MailingTexts.HasAnyText))
        {
            var found = await audience.FindAsync(Mailing, ct);
            // The viewer's display name for the runner; empty when the user has none.
            var you = await db.Users.AsNoTracking().Where(u => u.Id == Viewer.UserId).Select(u => u.DisplayName).SingleOrDefaultAsync(ct);
            var result = await runner.PreviewAsync(Mailing, texts, found, Input.PreviewTo, you ?? "", links.Build(Request), ct);
            PreviewEmail = result.Email;
            PreviewRecipients = result.Plan.Audience.Recipients.Count;
            PreviewRecipient = result.Recipient;
            PreviewMissing = result.Missing;
            // Only an HTML email gets the branded wrapper for display; otherwise PreviewHtml stays
            // null.
            if (result.Email?.Html is { } html)
            {
                var brand = await branding.GetAsync(ct);
                PreviewHtml = BrandedEmail.FormattedHtml(brand, html);
            }
        }
        else ModelState.AddModelError(string.Empty, L["There is no text yet."]);
        await LoadAsync(ct);
        return Page();
    }

    /// <summary>Test copies of the text in the form to the signed-in user, one per language.</summary>
    public async Task<IActionResult> OnPostTestAsync(CancellationToken ct)
    {
        if (await OpenAsync(ct) is { } denied) return denied;
        Apply(Mailing);
        var me = await db.Users.AsNoTracking().SingleAsync(u => u.Id == Viewer.UserId, ct);
        var texts = Texts();
        // With no text at all, nothing is sent and queued stays 0, which picks the "nothing to
        // test" message.
        var queued = texts.Any(MailingTexts.HasAnyText)
            ? await runner.SendTestAsync(Mailing, texts, me, links.Build(Request), null, ct, attachmentIds: Input.Attachments)
            : 0;
        TempData["Message"] = queued == 0
            ? L["Nothing to test: the mailing has no text yet."].Value
            : L["{0} test email(s) queued to {1}. They go out within a minute.", queued, me.Email ?? ""].Value;
        // The page is shown again instead of redirecting, because nothing was saved and a redirect
        // would drop the typed form.
        await LoadAsync(ct);
        return Page();
    }

    /// <summary>Puts DeepL's English translation of the Dutch text into the English fields, unsaved.</summary>
    public async Task<IActionResult> OnPostTranslateAsync(CancellationToken ct)
    {
        if (await OpenAsync(ct) is { } denied) return denied;
        // The Dutch body is sanitized as HTML before it goes to DeepL; a missing subject is sent
        // as an empty string.
        var result = await translator.TranslateHtmlAsync(Input.SubjectNl ?? "", Body(Input.BodyNl, true), ct);
        if (result.Problem == DeepLProblem.None)
        {
            Input.SubjectEn = result.Subject;
            Input.BodyEn = result.Body;
            // Posted values in ModelState take precedence over the model when the form is
            // rendered, so they are removed to let the translation show.
            ModelState.Remove("Input.SubjectEn");
            ModelState.Remove("Input.BodyEn");
            TempData["Message"] = L["Translated into English. Check the text, then save."].Value;
        }
        else ModelState.AddModelError(string.Empty, L[DeepLTranslator.Message(result.Problem)]);
        await LoadAsync(ct);
        return Page();
    }

    /// <summary>A picture for the text, from the editor; answers with its address.</summary>
    public async Task<IActionResult> OnPostUploadImageAsync(IFormFile? file, CancellationToken ct)
    {
        if (await OpenAsync(ct) is { } denied) return denied;
        // Anything that is missing, empty, or larger than 10 * 1024 * 1024 = 10,485,760 bytes gets
        // the same error. Every answer is JSON, holding either the file's id, address and name or
        // an error.
        if (file is null || file.Length == 0 || file.Length > 10 * 1024 * 1024)
            return new JsonResult(new { error = L["Choose a file."].Value });
        await using var buffer = new MemoryStream();
        await file.CopyToAsync(buffer, ct);
        // The image is tied to the route id, which is null for a mailing that has not been saved
        // yet.
        var added = await files.AddAsync(MailingFileKind.Image, file.FileName, buffer.ToArray(),
            Id, Viewer.UserId, User.Identity?.Name, null, ct);
        return added.File is { } saved
            ? new JsonResult(new { id = saved.Id, url = Url.Content("~" + MailingHtml.ImageUrl(saved.Id)), name = saved.FileName })
            : new JsonResult(new { error = added.Error });
    }

    /// <summary>Adds an attachment; it goes with the mailing once the mailing is saved.</summary>
    public async Task<IActionResult> OnPostAttachAsync(IFormFile? attachment, CancellationToken ct)
    {
        if (await OpenAsync(ct) is { } denied) return denied;
        if (attachment is null || attachment.Length == 0)
            ModelState.AddModelError(string.Empty, L["Choose a file."]);
        else
        {
            await using var buffer = new MemoryStream();
            await attachment.CopyToAsync(buffer, ct);
            // Unlike an image, an attachment is stored with no mailing id. Until the mailing is
            // saved, it exists for this form only through its id in Input.Attachments.
            var added = await files.AddAsync(MailingFileKind.Attachment, attachment.FileName, buffer.ToArray(),
                null, Viewer.UserId, User.Identity?.Name, attachment.ContentType, ct);
            // Adding the id lets LoadAsync list the file and a later save pass it to AttachAsync.
            if (added.File is { } saved) Input.Attachments.Add(saved.Id);
            else ModelState.AddModelError(string.Empty, added.Error!);
        }
        await LoadAsync(ct);
        return Page();
    }

    /// <summary>The mailing within the viewer's reach, or a new one; a refusal when there is none.</summary>
    private async Task<IActionResult?> OpenAsync(CancellationToken ct)
    {
        Viewer = await access.ForAsync(User, ct);
        if (Id is { } id)
        {
            // Only mailings visible to the viewer are searched, and those with a SystemKey are
            // left out, so either case gives NotFound.
            var found = await access.Visible(Viewer).Include(m => m.Variants)
                .SingleOrDefaultAsync(m => m.Id == id && m.SystemKey == null, ct);
            if (found is null) return NotFound();
            Mailing = found;
            return null;
        }
        // A new mailing keeps an empty Id, which SaveAsync uses to recognise it and add it to the
        // context.
        if (!Viewer.CanCreate) return Forbid();
        var now = clock.GetUtcNow();
        // A viewer who sees all mailings creates an unscoped one; any other viewer scopes it to
        // their own account manager.
        Mailing = new Mailing
        {
            Kind = MailingKind.Newsletter, Status = MailingStatus.Draft, Repeat = MailingRepeat.Once,
            ScopeAccountManagerId = Viewer.SeesAll ? null : Viewer.AccountManagerId,
            CreatedByUserId = Viewer.UserId, CreatedByName = User.Identity?.Name, CreatedAt = now, UpdatedAt = now,
        };
        return null;
    }

    /// <summary>The form's settings onto the mailing, without saving.</summary>
    private void Apply(Mailing mailing)
    {
        mailing.Name = (Input.Name ?? "").Trim();
        mailing.Kind = Input.Kind;
        mailing.ToContacts = Input.ToContacts;
        mailing.ToCompanyEmail = Input.ToCompanyEmail;
        mailing.SendFromAdvisor = Input.SendFromAdvisor;
        mailing.Repeat = Input.Repeat;
        // A send date counts only for a one-off mailing; the typed local time is converted to UTC
        // in the schedule's zone.
        mailing.SendAt = Input.Repeat == MailingRepeat.Once && Input.SendAt is { } local ? MailingSchedule.ToUtc(local, MailingSchedule.Zone) : null;
        // Fields that do not belong to the chosen repeat are set to null. A Weekly repeat, for
        // example, keeps Weekday and TimeOfDay but clears DayOfMonth, MonthOfYear and
        // MonthOfPeriod.
        var repeating = MailingSchedule.IsRepeating(Input.Repeat);
        mailing.TimeOfDay = repeating ? Input.TimeOfDay : null;
        mailing.Weekday = Input.Repeat == MailingRepeat.Weekly ? Input.Weekday : null;
        mailing.DayOfMonth = Input.Repeat is MailingRepeat.Monthly or MailingRepeat.Yearly or MailingRepeat.Quarterly or MailingRepeat.HalfYearly ? Input.DayOfMonth : null;
        mailing.MonthOfYear = Input.Repeat == MailingRepeat.Yearly ? Input.MonthOfYear : null;
        mailing.MonthOfPeriod = Input.Repeat is MailingRepeat.Quarterly or MailingRepeat.HalfYearly ? Input.MonthOfPeriod : null;
        mailing.EndDate = repeating ? Input.EndDate : null;
        mailing.ConditionsJson = Input.Conditions.ToJson();
    }

    /// <summary>The text in the form, only to send: never stored.</summary>
    private MailingVariant Transient() => Transient(MailingKinds.General, Input);

    /// <summary>
    /// Each value is cleaned and then made null by Empty when nothing is left, so a blank field
    /// counts as missing in SaveAsync. The variant gets a fresh id and is always HTML.
    /// </summary>
    private static MailingVariant Transient(string key, TextInput text) => new()
    {
        Id = Guid.NewGuid(), Key = key, IsHtml = true,
        SubjectNl = Empty(MailingTemplates.Clean(text.SubjectNl)), BodyNl = Empty(Body(text.BodyNl, true)),
        SubjectEn = Empty(MailingTemplates.Clean(text.SubjectEn)), BodyEn = Empty(Body(text.BodyEn, true)),
    };

    /// <summary>The general text and the text of each client kind that has one in the form.</summary>
    private List<MailingVariant> Texts() =>
        [Transient(), .. MailingKinds.All.Where(k => Input.Kinds.ContainsKey(k.Key)).Select(k => Transient(k.Key, Input.Kinds[k.Key]))];

    /// <summary>
    /// Collects every validation error before anything is written, so the user sees all of them at
    /// once. It returns false with nothing saved when any check fails.
    /// </summary>
    private async Task<bool> SaveAsync(bool schedule, CancellationToken ct)
    {
        var texts = Texts();
        if (string.IsNullOrWhiteSpace(Input.Name))
            ModelState.AddModelError("Input.Name", L["Give the mailing a name."]);
        if (!Input.ToContacts && !Input.ToCompanyEmail)
            ModelState.AddModelError(string.Empty, L["Choose who receives the mailing."]);
        // For each text and each language, a subject without a body, or a body without a subject,
        // is an error. A language with both left empty passes.
        foreach (var text in texts)
        foreach (var (language, subject, body) in new[] { ("Nl", text.SubjectNl, text.BodyNl), ("En", text.SubjectEn, text.BodyEn) })
        {
            // The error key matches the field on the form: "Input.BodyNl" for the general text, or
            // "Input.Kinds[key].BodyNl" for a client kind's text.
            var field = text.Key == MailingKinds.General ? "Input." : $"Input.Kinds[{text.Key}].";
            if (subject is not null && body is null)
                ModelState.AddModelError($"{field}Body{language}", L["Write the text that goes with this subject."]);
            else if (body is not null && subject is null)
                ModelState.AddModelError($"{field}Subject{language}", L["Write the subject that goes with this text."]);
            // Unknown placeholders from the subject and the body are reported once each, on the
            // body field.
            var unknown = MailingTemplates.Unknown(subject).Concat(MailingTemplates.Unknown(body)).Distinct().ToList();
            if (unknown.Count > 0)
                ModelState.AddModelError($"{field}Body{language}", L["Unknown placeholder: {0}. Use the buttons above the text.", string.Join(", ", unknown)]);
        }
        // Image ids referenced in any text in either language, without duplicates, are counted
        // once toward the size limits.
        var images = texts.SelectMany(t => MailingHtml.ImageIds(t.BodyNl).Concat(MailingHtml.ImageIds(t.BodyEn))).ToHashSet();
        var sizes = await files.SizesAsync(images, Input.Attachments, ct);
        // The limit is shown in whole MB by integer division of the byte limit.
        if (sizes.Images > MailingHtmlLimits.MaxImagesBytes)
            ModelState.AddModelError(string.Empty, L["The pictures in a text may be at most {0} MB together. Remove a picture or use a smaller one.", MailingHtmlLimits.MaxImagesBytes / (1024 * 1024)]);
        if (sizes.Images + sizes.Attachments > MailingHtmlLimits.MaxTotalBytes)
            ModelState.AddModelError(string.Empty, L["Pictures and attachments may be at most {0} MB together.", MailingHtmlLimits.MaxTotalBytes / (1024 * 1024)]);

        var now = clock.GetUtcNow();
        // Apply must run before FirstRun, because the run is worked out from the mailing's fields,
        // not from the form.
        Apply(Mailing);
        DateTimeOffset? next = null;
        // An already scheduled mailing is checked as if it were being scheduled again, so a plain
        // save cannot leave it without text or without a future run.
        if (schedule || Mailing.Status == MailingStatus.Scheduled)
        {
            if (!texts.Any(MailingTexts.HasAnyText))
                ModelState.AddModelError(string.Empty, L["Write the subject and text in at least one language."]);
            // FirstRun gives null when no run date that has not passed can be found, and that
            // blocks the save.
            next = MailingSchedule.FirstRun(Mailing, now, MailingSchedule.Zone);
            if (next is null)
                ModelState.AddModelError(string.Empty, L["Choose when the mailing goes out: a date and time that have not passed yet."]);
        }
        if (!ModelState.IsValid) return false;

        // Only a draft built by OpenAsync still has an empty Id; it gets a real one and is added
        // to the context.
        var isNew = Mailing.Id == Guid.Empty;
        if (isNew)
        {
            Mailing.Id = Guid.NewGuid();
            db.Mailings.Add(Mailing);
        }
        foreach (var text in texts)
        {
            var variant = Mailing.Variants.FirstOrDefault(v => v.Key == text.Key);
            if (variant is null)
            {
                // A text that is empty in all four fields creates no new variant, but an existing
                // variant is still overwritten, so clearing a kind's text leaves its row with
                // nulls.
                if ((text.SubjectNl ?? text.BodyNl ?? text.SubjectEn ?? text.BodyEn) is null) continue;
                variant = new MailingVariant { Id = Guid.NewGuid(), MailingId = Mailing.Id, Key = text.Key };
                Mailing.Variants.Add(variant);
                // For an existing mailing, the new variant is added to the context explicitly
                // rather than left to be found through the collection.
                if (!isNew) db.MailingVariants.Add(variant);
            }
            variant.SubjectNl = text.SubjectNl;
            variant.BodyNl = text.BodyNl;
            variant.SubjectEn = text.SubjectEn;
            variant.BodyEn = text.BodyEn;
            variant.IsHtml = true;
        }
        await files.AttachAsync(Mailing, images, Input.Attachments, Viewer.UserId, ct);

        Mailing.UpdatedAt = now;
        Mailing.UpdatedByName = User.Identity?.Name;
        Mailing.BaseUrl = links.Build(Request);
        // Scheduling records who approved it and when.
        if (schedule)
        {
            Mailing.Status = MailingStatus.Scheduled;
            Mailing.ApprovedAt = now;
            Mailing.ApprovedByName = User.Identity?.Name;
        }
        // NextRunAt changes only for a scheduled mailing; a draft keeps the value it already had.
        if (Mailing.Status == MailingStatus.Scheduled) Mailing.NextRunAt = next;
        // A new mailing is audited as "mailing.created" even when it is scheduled at once;
        // otherwise the action is "mailing.scheduled" or "mailing.changed".
        audit.Add(isNew ? "mailing.created" : schedule ? "mailing.scheduled" : "mailing.changed", null, "Mailing", Mailing.Id.ToString(),
            new { Mailing.Name, Kind = Mailing.Kind.ToString(), Status = Mailing.Status.ToString(), Mailing.NextRunAt });
        await db.SaveChangesAsync(ct);
        return true;
    }

    /// <summary>
    /// Builds the page's surroundings from Input, so it must run after Input has its final values.
    /// </summary>
    private async Task LoadAsync(CancellationToken ct)
    {
        var ids = Input.Attachments;
        // Lists the form's attachment files in upload order.
        Attachments = await db.MailingFiles.AsNoTracking()
            .Where(f => ids.Contains(f.Id) && f.Kind == MailingFileKind.Attachment)
            .OrderBy(f => f.CreatedAt).ToListAsync(ct);
        // Advisors already chosen in the conditions come back selected.
        Advisors = await db.AccountManagers.AsNoTracking().OrderBy(m => m.DisplayName)
            .Select(m => new SelectListItem(m.DisplayName, m.Id.ToString(), Input.Conditions.AccountManagerIds.Contains(m.Id))).ToListAsync(ct);
        // Groups are customers that are the parent of at least one other customer; the one in the
        // conditions comes back selected.
        Groups = await db.Customers.AsNoTracking().Where(c => db.Customers.Any(s => s.ParentCustomerId == c.Id)).OrderBy(c => c.DisplayName)
            .Select(c => new SelectListItem(c.DisplayName, c.Id.ToString(), c.Id == Input.Conditions.GroupCustomerId)).ToListAsync(ct);
    }

    private static string? Empty(string? value) => string.IsNullOrEmpty(value) ? null : value;

    /// <summary>
    /// The subject may be up to 200 characters and the body up to 100,000 in each language, for the
    /// general text and for each client kind's text.
    /// </summary>
    public class TextInput
    {
        [StringLength(200)] public string? SubjectNl { get; set; }
        [StringLength(100_000)] public string? BodyNl { get; set; }
        [StringLength(200)] public string? SubjectEn { get; set; }
        [StringLength(100_000)] public string? BodyEn { get; set; }
    }

    /// <summary>
    /// The defaults describe a fresh mailing: a newsletter to contacts, sent once.
    /// </summary>
    public class InputModel : TextInput
    {
        [StringLength(200)] public string? Name { get; set; }
        public MailingKind Kind { get; set; } = MailingKind.Newsletter;
        public bool ToContacts { get; set; } = true;
        public bool ToCompanyEmail { get; set; }
        public bool SendFromAdvisor { get; set; }
        public MailingRepeat Repeat { get; set; } = MailingRepeat.Once;
        /// <summary>
        /// Local time in MailingSchedule.Zone, not UTC.
        /// </summary>
        public DateTime? SendAt { get; set; }
        public TimeOnly? TimeOfDay { get; set; }
        public DayOfWeek? Weekday { get; set; }
        public int? DayOfMonth { get; set; }
        public int? MonthOfYear { get; set; }
        public int? MonthOfPeriod { get; set; }
        public DateOnly? EndDate { get; set; }
        /// <summary>
        /// Ids of attachment files posted with the form; OnPostAttachAsync adds each new upload
        /// here until a save links it.
        /// </summary>
        public List<Guid> Attachments { get; set; } = [];
        public MailingConditions Conditions { get; set; } = new();
        /// <summary>The texts for one client kind (MailingKinds), used instead of the general text for its clients.</summary>
        public Dictionary<string, TextInput> Kinds { get; set; } = [];
        /// <summary>The recipient the preview is rendered for; empty takes the first.</summary>
        public string? PreviewTo { get; set; }
    }
}
