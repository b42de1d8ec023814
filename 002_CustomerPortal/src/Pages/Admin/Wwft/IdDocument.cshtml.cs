using System.ComponentModel.DataAnnotations;
using CustomerPortal.Data;
using CustomerPortal.Services;
using CustomerPortal.Services.Recognition;
using CustomerPortal.Services.Wwft;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Pages.Admin.Wwft;

/// <summary>
/// Checking and confirming the identification that was read off an ID document. A proposed
/// person is shown, but nothing is recorded until the confirmation is posted.
/// </summary>
public partial class IdDocumentModel(AppDbContext db, WwftService wwft, WwftIdDocuments idDocuments,
    IdRedaction redaction, Microsoft.Extensions.Localization.IStringLocalizer<SharedResource> L) : PageModel
{
    public WwftIdDocument Document { get; private set; } = null!;
    public string CustomerName { get; private set; } = "";
    public List<WwftIdCandidate> Candidates { get; private set; } = [];
    public DateOnly Today { get; private set; }

    /// <summary>Past its date: the identification is recorded anyway, with a message saying so.</summary>
    public bool Expired => Document.ExpiryDate is { } expiry && expiry < Today;

    /// <summary>The recognition job of this document's upload, if any.</summary>
    public Guid? RecognitionId { get; private set; }

    public WwftIdCandidate? Offer { get; private set; }

    public Person? DiffPerson { get; private set; }

    /// <summary>The person what was applied automatically went into.</summary>
    public Person? AutoPerson { get; private set; }

    public List<WwftIdDocuments.PersonDiff> Diffs { get; private set; } = [];

    /// <summary>What the reading thought at a given field: yes / no / no reading at all.</summary>
    public bool? CheckOf(string field) =>
        (Document.MrzValid || Document.FailedChecks != null)
            ? !(Document.FailedChecks ?? "").Split(',').Contains(field)
            : null;

    /// <summary>Whether the field was learned from a region of the picture.</summary>
    public bool FromRegion(string field) =>
        (Document.LearnedFields ?? "").Split(',').Contains("region:" + field);

    /// <summary>
    /// Matched exactly, so a field learned from a region is listed as "region:" plus the name and
    /// does not count here.
    /// </summary>
    public bool Learned(string field) =>
        (Document.LearnedFields ?? "").Split(',').Contains(field);

    [BindProperty] public ConfirmInput Input { get; set; } = new();

    public async Task<IActionResult> OnGetAsync(Guid id, Guid? personId)
    {
        if (!await LoadAsync(id)) return NotFound();

        var doc = Document;
        Input = new ConfirmInput
        {
            // Only a person the picker can show; otherwise the proposed one.
            PersonId = personId is { } chosen && Candidates.Any(c => c.PersonId == chosen)
                ? chosen
                : doc.ProposedPersonId,
            ExpiryDate = doc.ExpiryDate,
            DocumentKind = doc.DocumentKind,
            IssuingCountry = doc.IssuingCountry,
            Surname = doc.Surname,
            GivenNames = doc.GivenNames,
            Nationality = doc.Nationality,
            BirthDate = doc.BirthDate,
            Sex = doc.Sex
        };
        // The first diff uses the fields as read; edits on the form only take effect at
        // confirmation.
        await DiffAsync(Input.PersonId, MrzFields.Of(doc));

        // Pre-ticked only where the person has no gender yet.
        Input.TakeGender = Diffs.Any(d => d.Field == "gender" && d.Current is null);

        // Pre-ticked only for fields that are still empty on the person.
        Input.ApplyBirthDate = Diffs.Any(d => d.Field == "birth" && d.Current is null);
        // Like the birth date, nationality and first name are only pre-ticked when the person has
        // no value yet, so an existing value is never overwritten by default.
        Input.ApplyNationality = Diffs.Any(d => d.Field == "nationality" && d.Current is null);
        Input.ApplyFirstName = Diffs.Any(d => d.Field == "first-name" && d.Current is null);

        // The surname is never pre-ticked.
        Input.ApplyLastName = false;
        return Page();
    }

    /// <summary>
    /// The person the differences are shown against, and those differences; none without
    /// a person.
    /// </summary>
    private async Task DiffAsync(Guid? personId, MrzFields fields)
    {
        // Kept on the form so the confirm post can tell whether the ticks were made against the
        // person finally chosen.
        Input.DiffPersonId = personId;
        DiffPerson = personId is { } p
            ? await db.Persons.AsNoTracking().SingleOrDefaultAsync(x => x.Id == p)
            : null;
        Diffs = DiffPerson is null ? [] : WwftIdDocuments.DiffFor(DiffPerson, fields);
    }

    public async Task<IActionResult> OnPostConfirmAsync(Guid id)
    {
        // Loaded tracked so the confirmation's changes to the document are saved by
        // SaveChangesAsync below.
        if (!await LoadAsync(id, track: true)) return NotFound();

        if (Input.PersonId is null)
            ModelState.AddModelError("Input.PersonId", L["Choose a person of this company."]);
        if (!Input.Checked)
            ModelState.AddModelError("Input.Checked", L["Tick that you compared the document with the file."]);
        if (!ModelState.IsValid)
        {
            // The differences are rebuilt from the fields as read, not as typed, against the
            // person they were last shown for, so the ticks on the re-shown form still match what
            // they were ticked against.
            await DiffAsync(Input.DiffPersonId, MrzFields.Of(Document));
            return Page();
        }

        // The fields as checked on the form, not as read.
        var fields = new MrzFields(
            Input.DocumentKind, Input.IssuingCountry, Input.Nationality, null,
            Input.Surname, Input.GivenNames, Input.BirthDate, Input.Sex, Input.ExpiryDate);

        // The ticks only count for the person the differences were shown against.
        var take = Input.DiffPersonId is null || Input.DiffPersonId == Input.PersonId
            ? new WwftIdDocuments.PersonUpdate(
                Input.ApplyBirthDate, Input.ApplyFirstName, Input.ApplyLastName,
                Input.TakeGender, Input.ApplyNationality)
            : new WwftIdDocuments.PersonUpdate(false, false, false, false, false);
        // PersonId is known to be set here, since a null one made the model state invalid above.
        var error = await idDocuments.ConfirmAsync(Document, Input.PersonId!.Value, fields,
            Input.DocumentNumber, User.Identity?.Name, take, HttpContext.RequestAborted);
        // On an error nothing is saved, though the tracked document may already carry changes; the
        // page is shown again instead.
        if (error is not null)
        {
            ModelState.AddModelError(string.Empty, L[error]);
            await DiffAsync(Input.DiffPersonId, MrzFields.Of(Document));
            return Page();
        }

        // Saved only after the service reported no error; the expiry message is chosen afterwards
        // from the document's date and today.
        await db.SaveChangesAsync();
        TempData["Message"] = Expired
            ? L["Recorded. The document has expired: ask for a valid one."].Value
            : L["The identification is recorded in the WWFT file."].Value;
        return Redirect($"/Admin/Wwft/File/{Document.CustomerId}#wwft-id-documents");
    }

    public async Task<IActionResult> OnPostDismissAsync(Guid id)
    {
        if (!await LoadAsync(id, track: true)) return NotFound();

        // Only a document still to be checked is dismissed; for any other status the post is a
        // no-op that still redirects.
        if (Document.Status == WwftIdDocumentStatus.Proposed)
        {
            idDocuments.Dismiss(Document, User.Identity?.Name);
            await db.SaveChangesAsync();
        }
        return Redirect($"/Admin/Wwft/File/{Document.CustomerId}#wwft-id-documents");
    }

    /// <summary>Edits the picture of one of this document's sides, and reads it again.</summary>
    public async Task<IActionResult> OnPostPictureAsync(Guid id, Guid recognitionId,
        int turn, string? angle, string? x, string? y, string? w, string? h, bool reset,
        [FromServices] AuditLog audit, [FromServices] RecognitionQueue queue,
        [FromServices] RecognitionSignal signal, [FromServices] RecognitionWorker worker,
        CancellationToken ct)
    {
        // The posted recognitionId must belong to one of this document's own sides; any other job
        // id is treated as not found, so the picture of another customer's upload cannot be edited
        // through this page.
        if (!await LoadAsync(id) || Sides.All(s => s.RecognitionId != recognitionId))
            return NotFound();

        var job = await db.DocumentRecognitions.SingleAsync(r => r.Id == recognitionId, ct);
        // Files whose picture cannot be edited are refused as not found, before anything is
        // written.
        if (!RecognitionWorker.CanEditPicture(job.FileName))
            return NotFound();

        await Recognition.FileModel.SaveEditAsync(job,
            PictureEdit.Posted(turn, angle, x, y, w, h, reset), redaction, audit, db, ct, "wwft-id-check");
        // ReadNowAsync returns true only when the reading finished in this request; otherwise the
        // message says to refresh later.
        var now = await Recognition.FileModel.ReadNowAsync(job.Id, queue, signal, worker, ct);
        TempData["Message"] = (now == true ? L["Saved. The picture is read again this way; what is shown below is the new reading."]
                                   : L["Saved. The picture is read again this way in the background; refresh this page in a moment."]).Value;
        return Redirect($"/Admin/Wwft/IdDocument/{id}#id-document-picture");
    }

    /// <summary>Takes one field over from this document onto the person.</summary>
    public async Task<IActionResult> OnPostTakeOverAsync(Guid id, string field, string? returnUrl)
        => await AutoActionAsync(id, returnUrl, () =>
            idDocuments.TakeOverAsync(Document, field, User.Identity?.Name, HttpContext.RequestAborted),
            "Taken over.");

    /// <summary>Takes over every field from the ID document in one go.</summary>
    public async Task<IActionResult> OnPostTakeOverFromIdAsync(Guid id, string? returnUrl)
        => await AutoActionAsync(id, returnUrl, () =>
            idDocuments.TakeOverFromIdAsync(Document, User.Identity?.Name, HttpContext.RequestAborted),
            "Taken over from the ID document.");

    /// <summary>Undoes what was applied automatically; the document is back to be checked.</summary>
    public async Task<IActionResult> OnPostUndoAutoAsync(Guid id, string? returnUrl)
        => await AutoActionAsync(id, returnUrl, () =>
            idDocuments.UndoAutoAsync(Document, User.Identity?.Name, HttpContext.RequestAborted),
            "Undone. The ID document is back to be checked.");

    // Marks what was applied automatically as reviewed.
    public async Task<IActionResult> OnPostAutoReviewedAsync(Guid id, string? returnUrl)
        => await AutoActionAsync(id, returnUrl, () =>
        {
            idDocuments.MarkAutoReviewed(Document, User.Identity?.Name);
            return Task.FromResult<string?>(null);
        }, "Saved.");

    /// <summary>The write actions differ only in what the write is.</summary>
    private async Task<IActionResult> AutoActionAsync(Guid id, string? returnUrl,
        Func<Task<string?>> action, string done)
    {
        // Every write action loads the document tracked and checks the viewer may see its
        // customer, so an action never runs on a document outside the viewer's reach.
        if (!await LoadAsync(id, track: true)) return NotFound();

        var error = await action();
        // Nothing is saved when the action returns an error, so a half-done write is not stored.
        if (error is null)
            await db.SaveChangesAsync();
        TempData["Message"] = (error is null ? L[done] : L[error]).Value;
        // Only a local returnUrl is followed; any other, or none, goes back to this page.
        return Url.IsLocalUrl(returnUrl) ? LocalRedirect(returnUrl!) : RedirectToPage(new { id });
    }

    /// <summary>What was applied automatically from this document, and when; null where
    /// nothing was.</summary>
    public IdAutoAppliedView? AutoView(string returnUrl) =>
        Document.AutoAppliedAt is { } at && WwftIdDocuments.AutoAppliedOf(Document) is { } applied
            ? new IdAutoAppliedView(Document.Id, at, applied, returnUrl)
            : null;

    private async Task<bool> LoadAsync(Guid id, bool track = false)
    {
        // Tracked where the confirmation needs it, no-tracking everywhere else: the page
        // only reads.
        var set = track ? db.WwftIdDocuments : db.WwftIdDocuments.AsNoTracking();
        // The document is looked up before the visibility check, but is only exposed once the
        // customer turns out visible to this viewer.
        var doc = await set.SingleOrDefaultAsync(d => d.Id == id);
        if (doc is null)
            return false;

        var viewer = await wwft.ViewerAsync(User);
        var customerName = await wwft.Visible(viewer)
            .Where(c => c.Id == doc.CustomerId)
            .Select(c => c.DisplayName)
            .SingleOrDefaultAsync();
        // A customer the viewer may not see gives the same result as a missing document, so
        // existence is not revealed.
        if (customerName is null)
            return false;

        Document = doc;
        CustomerName = customerName;
        Today = wwft.Today();
        AutoPerson = WwftIdDocuments.AutoAppliedOf(doc) is { } auto
            ? await db.Persons.AsNoTracking().SingleOrDefaultAsync(p => p.Id == auto.PersonId)
            : null;
        Candidates = await idDocuments.CandidatesAsync(Document.CustomerId, Document);
        // The offer is only the proposed candidate, and only when the service allows it for
        // today's date; with no proposed candidate the service gets null.
        Offer = WwftIdDocuments.MayOfferTakeOver(Document, Candidates.FirstOrDefault(c => c.Proposed), Today)
            ? Candidates.First(c => c.Proposed)
            : null;

        // Only the first recognition job of the upload is used; where there are none,
        // RecognitionId stays null.
        var jobId = Document.UploadId is { } upload
            ? await db.DocumentRecognitions.AsNoTracking()
                .Where(r => r.UploadId == upload).Select(r => (Guid?)r.Id).FirstOrDefaultAsync()
            : null;
        RecognitionId = jobId;

        // Without an upload the BSN state, other side and pictures stay at their defaults.
        if (Document.UploadId is { } own)
        {
            BsnState = await db.Uploads.AsNoTracking().Where(u => u.Id == own).Select(u => u.BsnState).FirstOrDefaultAsync();
            BsnChecked = await db.Uploads.AsNoTracking().AnyAsync(u => u.Id == own && u.BsnCheckedAt != null);

            // Either direction: the other side is the upload that names this one as its
            // front, or the upload this one names as its front.
            var other = await db.Uploads.AsNoTracking()
                .Where(u => u.CustomerId == Document.CustomerId
                            && (u.IdFrontUploadId == own
                                || db.Uploads.Any(b => b.Id == own && b.IdFrontUploadId == u.Id)))
                .Select(u => new { u.Id, u.FileName })
                .FirstOrDefaultAsync();
            if (other is not null)
            {
                OtherSideFile = other.FileName;
                OtherSideRecognitionId = await db.DocumentRecognitions
                    .AsNoTracking().Where(r => r.UploadId == other.Id).Select(r => (Guid?)r.Id).FirstOrDefaultAsync();

                // Where this document is hidden as part of a pair, the other side's
                // document it belongs to.
                if ((await IdDocumentSides.PairsAsync(db, Document.CustomerId)).Hidden.Contains(Document.Id))
                {
                    // The newest not-dismissed document on the other side's upload is taken; a
                    // dismissed one is never linked as the pair this document belongs to.
                    PartOf = await db.WwftIdDocuments.AsNoTracking()
                        .Where(d => d.UploadId == other.Id && d.Status != WwftIdDocumentStatus.Dismissed)
                        .OrderByDescending(d => d.CreatedAt).Select(d => (Guid?)d.Id).FirstOrDefaultAsync();
                }
            }

            // The picture and what was read off it, side by side.
            Sides = await SidesAsync(own, other?.Id);
        }
        return true;
    }

    /// <summary>
    /// The picture of this document's own upload, then of the other side, each with its reading job, its edit and what
    /// the BSN redaction says about it. An upload without a reading job has no picture here.
    /// </summary>
    private async Task<IReadOnlyList<IdSidePicture>> SidesAsync(Guid own, Guid? other)
    {
        var ids = other is { } o ? new[] { own, o } : [own];
        var rows = await db.DocumentRecognitions.AsNoTracking()
            .Where(r => ids.Contains(r.UploadId))
            .Join(db.Uploads, r => r.UploadId, u => u.Id, (r, u) => new
            {
                RecognitionId = r.Id, UploadId = u.Id, r.FileName, u.IdSide, r.PictureEditJson, r.Pages,
                u.BsnState, u.BsnCheckedAt,
            })
            .ToListAsync();
        return ids.SelectMany(id => rows.Where(r => r.UploadId == id).Take(1))
            .Select(r => new IdSidePicture(r.RecognitionId, r.UploadId, r.FileName, r.IdSide ?? "",
                PictureEdit.Parse(r.PictureEditJson) ?? PictureEdit.None,
                IdPictureState.Of(r.BsnState, r.BsnCheckedAt, redaction.CanRedact),
                RecognitionWorker.CanEditPicture(r.FileName), r.Pages ?? 1, r.UploadId == own))
            .ToList();
    }

    /// <summary>The pictures of this document's sides.</summary>
    public IReadOnlyList<IdSidePicture> Sides { get; private set; } = [];

    public string? OtherSideFile { get; private set; }

    public Guid? OtherSideRecognitionId { get; private set; }

    public string? BsnState { get; private set; }

    public bool BsnChecked { get; private set; }

    public Guid? PartOf { get; private set; }

    public class ConfirmInput
    {
        [Display(Name = "Person")]
        public Guid? PersonId { get; set; }

        [Display(Name = "Valid until")]
        public DateOnly? ExpiryDate { get; set; }

        [Display(Name = "Also record this gender on the person")]
        public bool TakeGender { get; set; }

        [Display(Name = "Kind of document")]
        public string? DocumentKind { get; set; }

        [Display(Name = "Issuing country")]
        public string? IssuingCountry { get; set; }

        [Display(Name = "Document number")]
        public string? DocumentNumber { get; set; }

        [Display(Name = "Surname")]
        public string? Surname { get; set; }

        [Display(Name = "Given names")]
        public string? GivenNames { get; set; }

        [Display(Name = "Nationality")]
        public string? Nationality { get; set; }

        [Display(Name = "Date of birth")]
        public DateOnly? BirthDate { get; set; }

        [Display(Name = "Sex")]
        public string? Sex { get; set; }

        public bool ApplyBirthDate { get; set; }

        public bool ApplyFirstName { get; set; }

        public bool ApplyLastName { get; set; }

        public bool ApplyNationality { get; set; }

        public Guid? DiffPersonId { get; set; }

        [Display(Name = "I compared the document with the file and it belongs to this person")]
        public bool Checked { get; set; }
    }
}
