/*
 * Lets administrators manage the birthday mailing: its two-language text, pictures, a preview,
 * test mails, which companies are left out, and switching it on or off. Every handler first calls
 * OpenAsync, which loads the viewer, refuses anyone who does not see all mailings, records whether
 * they are an owner and fetches the mailing. Form text is turned into an unsaved variant by
 * Transient; preview and test use it directly, while SaveTextAsync checks it and copies it into
 * the stored "general" variant. Handlers that show the page again call LoadAsync first, because
 * the company lists, counts and sender problems are never posted back.
 */
using System.ComponentModel.DataAnnotations;
using CustomerPortal.Data;
using CustomerPortal.Services;
using CustomerPortal.Services.Branding;
using CustomerPortal.Services.Lists;
using CustomerPortal.Services.M365;
using CustomerPortal.Services.Mailings;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Pages.Admin.Mailings;

/// <summary>Het verjaardagsmailing</summary>
///
/// <remarks>
/// Beheren (teksten, foto's) mag iedere beheerder. Alleen de eigenaar zet hem aan of uit.
/// Een tekstwijziging door een beheerder zet hem uit totdat de eigenaar hem weer goedkeurt.
/// </remarks>
public sealed class BirthdayModel(
    AppDbContext db,
    MailingAccess access,
    BirthdayMail birthday,
    MailingRunner runner,
    MailingFiles files,
    BrandingCache branding,
    AuditLog audit,
    AdvisorMail advisorMail,
    PortalLinks links,
    TimeProvider clock,
    IStringLocalizer<SharedResource> L) : PageModel
{
    /// <summary>De sleutel waaronder het formulier de beide talen meestuurt</summary>
    public const string TextsKey = "Texts";

    [BindProperty]
    public InputModel Input { get; set; } = new();

    /// <summary>
    /// Set by OpenAsync; until then it is null, so IsOn and General must not run before OpenAsync.
    /// </summary>
    public Mailing Mailing { get; private set; } = null!;
    public bool IsOwner { get; private set; }
    /// <summary>
    /// The mailing counts as on only while its status is Scheduled.
    /// </summary>
    public bool IsOn => Mailing.Status == MailingStatus.Scheduled;

    /// <summary>Bedrijven die de mail niet krijgen (id, naam)</summary>
    public List<(Guid Id, string Name)> SwitchedOff { get; private set; } = [];

    /// <summary>Bedrijven die de mail wél krijgen, om af te zetten</summary>
    public List<SelectListItem> Customers { get; private set; } = [];

    /// <summary>Hoeveel mails de komende dertig dagen zouden uitgaan</summary>
    public int Upcoming { get; private set; }

    /// <summary>Hoeveel vandaag zouden uitgaan</summary>
    public int Today { get; private set; }

    /// <summary>
    /// Filled only by the preview handler, so they stay null on every other request.
    /// </summary>
    public string? PreviewHtml { get; private set; }
    public MailingRunner.ComposedEmail? PreviewEmail { get; private set; }

    /// <summary>Omdat de échte mail deze dag geen jarige heeft, is dit een voorbeeld</summary>
    public bool PreviewIsExample { get; private set; }

    /// <summary>Afzenders die de mail niet kunnen sturen</summary>
    ///
    /// <remarks>
    /// Vóór de eerste mail behoedt dit de eigenaren ervoor dat de machine aan staat
    /// terwijl er niets uit kan gaan, en dat dat pas bij een begeleider opvalt.
    /// </remarks>
    public List<BirthdayMail.SenderProblem> SenderProblems { get; private set; } = [];

    /// <summary>De opdracht die de afzenders aan de beheerder moet geven, of niets als alles in orde is</summary>
    public string? AllowCommand { get; private set; }

    /// <inheritdoc />
    public override void OnPageHandlerExecuting(PageHandlerExecutingContext context)
        => MailingEditorPage.AllowInlineStyles(Response);

    /// <summary>
    /// Fills the form from the stored "general" variant; if there is none yet, General returns an
    /// empty one and all four fields start as null.
    /// </summary>
    public async Task<IActionResult> OnGetAsync(CancellationToken ct)
    {
        var denied = await OpenAsync(ct);
        if (denied is not null) return denied;

        var text = General();
        Input = new InputModel
        {
            SubjectNl = text.SubjectNl,
            BodyNl = text.BodyNl,
            SubjectEn = text.SubjectEn,
            BodyEn = text.BodyEn
        };
        await LoadAsync(ct);
        return Page();
    }

    public async Task<IActionResult> OnPostSaveAsync(CancellationToken ct)
    {
        var denied = await OpenAsync(ct);
        if (denied is not null) return denied;

        // On failure ModelState holds the errors and Input keeps what was posted, so the page is
        // shown again with the user's text.
        if (!await SaveTextAsync(ct))
        {
            await LoadAsync(ct);
            return Page();
        }

        // Persists what SaveTextAsync changed on the tracked mailing and variant; the redirect
        // keeps the TempData message it set.
        await db.SaveChangesAsync(ct);
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostApproveAsync(CancellationToken ct)
    {
        var denied = await OpenAsync(ct);
        if (denied is not null) return denied;

        // Checked before SaveTextAsync, so a non-owner pressing approve saves nothing at all.
        if (!IsOwner) return Forbid();

        if (!await SaveTextAsync(ct))
        {
            await LoadAsync(ct);
            return Page();
        }

        // Aanzetten kan alleen met een tekst in minstens één taal
        if (!MailingTexts.HasAnyText(General()))
        {
            // General now reads the variant that SaveTextAsync has just updated in memory, so this
            // checks the submitted text, not the old one.
            ModelState.AddModelError(TextsKey, L["Write the subject and text in at least one language."]);
            await LoadAsync(ct);
            return Page();
        }

        // Runs only after the text is saved and is known to have at least one language.
        await birthday.ApproveAsync(Mailing, User.Identity?.Name, ct);
        // NextRunAt is shown in the schedule's own time zone, the same one LocalToday uses.
        TempData["Message"] = L["The birthday mail is on. The first emails go out at {0}.",
            MailingSchedule.Format(Mailing.NextRunAt, MailingSchedule.Zone)].Value;
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostSwitchOffAsync(CancellationToken ct)
    {
        var denied = await OpenAsync(ct);
        if (denied is not null) return denied;

        if (!IsOwner) return Forbid();

        // The reason "owner" tells this switch-off apart from the "text_changed" one that
        // SaveTextAsync uses.
        birthday.SwitchOff(Mailing, User.Identity?.Name, "owner");
        await db.SaveChangesAsync(ct);
        TempData["Message"] = L["The birthday mail is off."].Value;
        return RedirectToPage();
    }

    /// <summary>De mail tonen zoals hij er straks uitziet</summary>
    public async Task<IActionResult> OnPostPreviewAsync(CancellationToken ct)
    {
        var denied = await OpenAsync(ct);
        if (denied is not null) return denied;

        // The preview uses the form as it is now, unsaved, so edits can be seen before they are
        // stored.
        var text = Transient();
        if (MailingTexts.HasAnyText(text))
        {
            // Today's real recipients, so the preview can use an actual birthday contact when
            // there is one.
            var audience = await birthday.FindAsync(LocalToday(), ct);
            // The viewer's display name; if no user row matches, an empty string is passed on
            // instead.
            var you = await db.Users.AsNoTracking().Where(u => u.Id == Viewer.UserId)
                .Select(u => u.DisplayName).SingleOrDefaultAsync(ct);

            var result = await runner.PreviewAsync(
                Mailing, [text], audience, null, you ?? "", links.Build(Request), ct);
            PreviewEmail = result.Email;
            // With no real recipient today, the runner's result has no Recipient, and the page
            // marks the mail as an example.
            PreviewIsExample = result.Recipient is null;

            if (result.Email?.Html is { } html)
            {
                var brand = await branding.GetAsync(ct);
                // A browser cannot resolve the mail's "cid:" image reference, so the logo is
                // pointed at the site's logo address; the version query makes a changed logo load
                // fresh.
                PreviewHtml = BrandedEmail.FormattedHtml(brand, html)
                    .Replace("cid:brand-logo", Url.Content("~/branding/logo" + "?v=" + brand.Version), StringComparison.Ordinal);
            }
        }
        else
        {
            // Without text in either language nothing is built, and only the error and the lists
            // are shown.
            ModelState.AddModelError(TextsKey, L["There is no text yet."]);
        }

        await LoadAsync(ct);
        return Page();
    }

    /// <summary>Testmails met de tekst in het formulier, ook de huisstijl, zonder iets op te slaan</summary>
    public async Task<IActionResult> OnPostTestAsync(CancellationToken ct)
    {
        var denied = await OpenAsync(ct);
        if (denied is not null) return denied;

        // SingleAsync throws when the viewer's user row is missing, unlike the
        // SingleOrDefaultAsync used in the preview.
        var me = await db.Users.AsNoTracking().SingleAsync(u => u.Id == Viewer.UserId, ct);
        // Het voorbeeld komt uit de echte ontvangers: wie vandaag jarig is, krijgt die mail
        var audience = await birthday.FindAsync(LocalToday(), ct);
        var text = Transient();
        // With no text, SendTestAsync is not called and queued stays 0, which picks the "nothing
        // to test" message.
        var queued = MailingTexts.HasAnyText(text)
            ? await runner.SendTestAsync(Mailing, [text], me, links.Build(Request), null, ct,
                found: audience)
            : 0;

        TempData["Message"] = queued == 0
            ? L["Nothing to test: the mailing has no text yet."].Value
            : L["{0} test email(s) queued to {1}. They go out within a minute.", queued, me.Email ?? ""].Value;
        // The page is shown again instead of redirecting, so the unsaved text in the form is kept.
        await LoadAsync(ct);
        return Page();
    }

    /// <summary>Zet een bedrijf af, zodat z'n contactpersonen geen verjaardagsmail meer krijgen</summary>
    public async Task<IActionResult> OnPostCustomerOffAsync(Guid customerId, CancellationToken ct)
    {
        var denied = await OpenAsync(ct);
        if (denied is not null) return denied;

        // Looking the name up first rejects an unknown id and gives the name for the message.
        var customer = await db.Customers.AsNoTracking().Where(c => c.Id == customerId)
            .Select(c => c.DisplayName).SingleOrDefaultAsync(ct);
        if (customer is null)
        {
            TempData["Error"] = L["Choose a company from the list."].Value;
            return RedirectToPage();
        }

        await birthday.SetCustomerAsync(customerId, false, User.Identity?.Name, ct);
        TempData["Message"] = L["{0} gets no birthday mail any more.", customer].Value;
        return RedirectToPage();
    }

    /// <summary>Een bedrijf weer voor de verjaardagsmail aanmerking laten komen</summary>
    public async Task<IActionResult> OnPostCustomerOnAsync(Guid customerId, CancellationToken ct)
    {
        var denied = await OpenAsync(ct);
        if (denied is not null) return denied;

        // Unlike switching off, this neither checks that the company exists nor sets a message.
        await birthday.SetCustomerAsync(customerId, true, User.Identity?.Name, ct);
        return RedirectToPage();
    }

    /// <summary>Een foto toevoegen</summary>
    public async Task<IActionResult> OnPostUploadImageAsync(IFormFile? file, CancellationToken ct)
    {
        var denied = await OpenAsync(ct);
        if (denied is not null) return denied;

        // Rejects a missing or empty file, or one above 10 × 1024 × 1024 = 10,485,760 bytes;
        // saving a text still limits its pictures to 2 MiB together.
        if (file is null || file.Length == 0 || file.Length > 10 * 1024 * 1024)
            return new JsonResult(new { error = L["Choose a file."].Value });

        // The whole upload is read into memory, because AddAsync takes a byte array.
        await using var buffer = new MemoryStream();
        await file.CopyToAsync(buffer, ct);
        var added = await files.AddAsync(
            MailingFileKind.Image, file.FileName, buffer.ToArray(),
            Mailing.Id, Viewer.UserId, User.Identity?.Name, null, ct);

        // The editor gets back JSON: the file id, its site-relative image URL and its name, or the
        // error AddAsync reported.
        return added.File is { } saved
            ? new JsonResult(new { id = saved.Id, url = Url.Content("~" + MailingHtml.ImageUrl(saved.Id)), name = saved.FileName })
            : new JsonResult(new { error = added.Error });
    }

    /// <summary>
    /// Set by OpenAsync and read later for the viewer's user id.
    /// </summary>
    private MailingViewer Viewer { get; set; }

    /// <summary>
    /// Returns a result only when access is refused; null means the handler may go on.
    /// </summary>
    private async Task<IActionResult?> OpenAsync(CancellationToken ct)
    {
        Viewer = await access.ForAsync(User, ct);
        if (!Viewer.SeesAll) return Forbid();

        // Owner rights come from the "Owner" role, separately from what the mailing access service
        // allows.
        IsOwner = User.IsInRole("Owner");
        Mailing = await birthday.EnsureAsync(ct);
        return null;
    }

    /// <summary>De tekst van de enige variant, nooit <c>null</c></summary>
    private MailingVariant General()
        => Mailing.Variants.FirstOrDefault(v => v.Key == "general")
            ?? new MailingVariant { Key = "general", IsHtml = true };

    /// <summary>Het formulier als tekst, alleen om te sturen: wordt nooit opgeslagen</summary>
    private MailingVariant Transient()
        => new()
        {
            Id = Guid.NewGuid(),
            Key = "general",
            IsHtml = true,
            SubjectNl = Empty(MailingTemplates.Clean(Input.SubjectNl)),
            BodyNl = Empty(EditModel.Body(Input.BodyNl, true)),
            SubjectEn = Empty(MailingTemplates.Clean(Input.SubjectEn)),
            BodyEn = Empty(EditModel.Body(Input.BodyEn, true))
        };

    /// <summary>
    /// The current UTC time is converted to the schedule's zone before the date is taken, so around
    /// midnight "today" follows that zone and not the server's clock.
    /// </summary>
    private DateOnly LocalToday()
        => DateOnly.FromDateTime(MailingSchedule.ToLocal(clock.GetUtcNow(), MailingSchedule.Zone));

    /// <summary>De tekst in het formulier opslaan en opschonen; houdt de foto's bij die nog in de tekst staan</summary>
    /// <returns><c>true</c> als alles goed is</returns>
    private async Task<bool> SaveTextAsync(CancellationToken ct)
    {
        var text = Transient();
        // Input gets the cleaned bodies back, so a page shown again shows exactly what would be
        // stored.
        Input.BodyNl = text.BodyNl;   // wat je ziet is wat telt
        Input.BodyEn = text.BodyEn;

        // Per taal: onderwerp en tekst horen bij elkaar
        foreach (var (language, subject, body) in new[]
        {
            ("Nl", text.SubjectNl, text.BodyNl),
            ("En", text.SubjectEn, text.BodyEn)
        })
        {
            // A subject without a body, or a body without a subject, in the same language is an
            // error; both null means that language is simply not used.
            if (subject is not null && body is null)
                ModelState.AddModelError($"Input.Body{language}", L["Write the text that goes with this subject."]);
            else if (body is not null && subject is null)
                ModelState.AddModelError($"Input.Subject{language}", L["Write the subject that goes with this text."]);

            // Placeholders that are not recognised in the subject or body are gathered per
            // language and shown once each, on the body field.
            var unknownTexts = MailingTemplates.Unknown(subject).Concat(MailingTemplates.Unknown(body)).Distinct().ToList();
            if (unknownTexts.Count > 0)
                ModelState.AddModelError($"Input.Body{language}",
                    L["Unknown placeholder: {0}. Use the buttons above the text.", string.Join(", ", unknownTexts)]);
        }

        // The HashSet counts a picture used in both languages only once.
        var images = MailingHtml.ImageIds(text.BodyNl).Concat(MailingHtml.ImageIds(text.BodyEn)).ToHashSet();
        var total = (await files.SizesAsync(images, [], ct)).Images;
        // The limit is 2 × 1024 × 1024 = 2,097,152 bytes for all pictures in the text together.
        if (total > 2 * 1024 * 1024)
            ModelState.AddModelError(TextsKey,
                L["The pictures in a text may be at most {0} MB together. Remove a picture or use a smaller one.", 2]);

        // The StringLength rules on InputModel also feed ModelState, so too-long fields stop the
        // save here as well.
        if (!ModelState.IsValid) return false;

        var variant = Mailing.Variants.FirstOrDefault(v => v.Key == "general");
        if (variant is null)
        {
            // A new variant is added both to the mailing's collection, so General sees it at once,
            // and to the context, so it is inserted.
            variant = new MailingVariant { Id = Guid.NewGuid(), MailingId = Mailing.Id, Key = "general" };
            Mailing.Variants.Add(variant);
            db.MailingVariants.Add(variant);
        }

        // Compared before the fields are overwritten; cleaned empty values are already null, so an
        // emptied field and a missing one count as the same.
        var changed = variant.SubjectNl != text.SubjectNl || variant.BodyNl != text.BodyNl
            || variant.SubjectEn != text.SubjectEn || variant.BodyEn != text.BodyEn;

        variant.SubjectNl = text.SubjectNl;
        variant.BodyNl = text.BodyNl;
        variant.SubjectEn = text.SubjectEn;
        variant.BodyEn = text.BodyEn;
        variant.IsHtml = true;
        // Runs even when nothing changed, so the pictures linked to the mailing follow the text in
        // every save.
        await files.AttachAsync(Mailing, images, [], Viewer.UserId, ct);

        // An unchanged text leaves the timestamps, the audit entry and the status alone, and sets
        // no message.
        if (!changed) return true;

        Mailing.UpdatedAt = clock.GetUtcNow();
        Mailing.UpdatedByName = User.Identity?.Name;
        Mailing.BaseUrl = links.Build(Request);
        // The audit lists only fields that are filled after the change, for example only
        // "SubjectNl" and "BodyNl" for a Dutch-only text.
        audit.Add("mailing.birthday_text_changed", targetType: "Mailing", targetId: Mailing.Id.ToString(),
            details: new { owner = IsOwner, fields = new[] { variant.SubjectNl is null ? null : "SubjectNl", variant.BodyNl is null ? null : "BodyNl", variant.SubjectEn is null ? null : "SubjectEn", variant.BodyEn is null ? null : "BodyEn" }.OfType<string>() });

        // Een beheerder wijzigt de tekst van een lopende mail: die gaat uit totdat de eigenaar meekijkt
        if (!IsOwner && IsOn)
        {
            // Only a non-owner's change to a mailing that is on switches it off; an owner's edit
            // keeps it running.
            birthday.SwitchOff(Mailing, User.Identity?.Name, "text_changed");
            TempData["Message"] = L["Text saved. The birthday mail is off until an owner approves the new text."].Value;
        }
        else TempData["Message"] = L["Text saved."].Value;

        return true;
    }

    private async Task LoadAsync(CancellationToken ct)
    {
        // Ids of companies that are switched off; they are used twice below, once to include and
        // once to exclude.
        var disabled = await db.BirthdayMailOptOuts.AsNoTracking().Select(o => o.CustomerId).ToListAsync(ct);

        var switchedOff = await db.Customers.AsNoTracking()
            .Where(c => disabled.Contains(c.Id))
            .Select(c => new { c.Id, c.DisplayName })
            .ToListAsync(ct);
        SwitchedOff = DisplayOrder.Alphabetical(switchedOff, c => c.DisplayName)
            .Select(c => (c.Id, c.DisplayName))
            .ToList();

        // Only companies with status 0 that are not switched off can be chosen; companies with
        // another status appear in neither list unless they are switched off.
        var rest = await db.Customers.AsNoTracking()
            .Where(c => c.Status == 0 && !disabled.Contains(c.Id))
            .Select(c => new { c.Id, c.DisplayName })
            .ToListAsync(ct);
        Customers = DisplayOrder.Alphabetical(rest.Select(c => new SelectListItem(c.DisplayName, c.Id.ToString())), []);

        var today = LocalToday();
        // Both counts use the same local date, so they agree with what the schedule sees today.
        Upcoming = await birthday.UpcomingAsync(today, ct: ct);
        Today = (await birthday.FindAsync(today, ct)).Recipients.Count;

        SenderProblems = await birthday.SenderProblemsAsync(ct);

        // Only mailboxes refused with reason "denied" go into the command; other problems are
        // listed without one.
        var mailboxes = SenderProblems.Where(p => p.Reason == "denied").Select(p => p.Mailbox).ToList();
        AllowCommand = mailboxes.Count == 0 ? null
            : BirthdayMail.AllowCommand(await advisorMail.GroupNameAsync(ct), mailboxes);
    }

    /// <summary>
    /// Turns an empty string into null, so "" and a missing value are treated the same everywhere.
    /// </summary>
    private static string? Empty(string? value) => string.IsNullOrEmpty(value) ? null : value;

    /// <summary>De tekst in beide talen</summary>
    public class InputModel
    {
        /// <summary>
        /// The limits are 200 characters for a subject and 100,000 for a body; going over makes
        /// ModelState invalid.
        /// </summary>
        [StringLength(200)] public string? SubjectNl { get; set; }
        [StringLength(100_000)] public string? BodyNl { get; set; }
        [StringLength(200)] public string? SubjectEn { get; set; }
        [StringLength(100_000)] public string? BodyEn { get; set; }
    }
}
