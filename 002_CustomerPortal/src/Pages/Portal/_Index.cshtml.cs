/*
 * Builds the portal home page for the signed-in client. It resolves the current customer first and
 * sends anyone without one to /Portal/MyId; every later step is keyed on that customer's id. It
 * then loads the profile type, completeness, the open onboarding, the open document requests with
 * their batch titles and person names, and the user's latest uploads. Recognition results,
 * hand-picked categories and notes are loaded for those uploads only. Last come the upload policy
 * and whether uploads can be offered at all.
 */
using CustomerPortal.Data;
using CustomerPortal.Services;
using CustomerPortal.Services.Documents;
using CustomerPortal.Services.M365;
using CustomerPortal.Services.Recognition;
using CustomerPortal.Services.SelfService;
using CustomerPortal.Services.Uploads;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using System.Security.Claims;

namespace CustomerPortal.Pages.Portal;

/// <summary>
/// Home van de portal: openstaande opdrachten en de eigen uploads.
/// </summary>
public class IndexModel : PageModel
{
    private readonly CurrentCustomer Current;
    private readonly UploadService UploadsService;
    private readonly MicrosoftSettingsStore Microsoft_;
    private readonly AppDbContext Db;
    private readonly TimeProvider Clock;
    private readonly PersonProposals Proposals;

    public IndexModel(CurrentCustomer currentCustomer, UploadService uploads,
        MicrosoftSettingsStore microsoft, AppDbContext db, TimeProvider clock,
        PersonProposals proposals)
    {
        (Current, UploadsService, Microsoft_, Db, Clock) = (currentCustomer, uploads, microsoft, db, clock);
        Proposals = proposals;
    }

    /// <summary>
    /// Naam, datum, grootte, eigenaarslabel, categorie — voor de rij in het "Mijn
    /// uploads"-overzicht. <paramref name="CategoryManual"/> = de cliënt heeft die
    /// categorie handmatig gekozen.
    /// </summary>
    public record UploadRow(
        Guid Id,
        string FileName,
        long SizeBytes,
        DateTimeOffset CompletedAt,
        string UploadedBy,
        string? Category = null,
        bool CategoryManual = false);

    /// <summary>
    /// Assigned only in OnGetAsync, after a customer has been found; it keeps its default until
    /// then.
    /// </summary>
    public Completeness Completeness { get; private set; } = default!;
    public Customer? Customer { get; private set; }
    public IReadOnlyList<string> AllowedExtensions { get; private set; } = [];
    public long MaxFileBytes { get; private set; }
    public List<UploadRow> Uploads { get; private set; } = [];

    /// <summary>Rij-id → herkenning van de upload.</summary>
    public Dictionary<Guid, RecognitionInfo> Recognition { get; private set; } = new();

    /// <summary>Rij-id → categorie die de cliënt zelf heeft gekozen.</summary>
    public Dictionary<Guid, DocumentCategory> KindByHand { get; } = new();

    /// <summary>Rij-id → notitie bij de upload.</summary>
    public Dictionary<Guid, UploadNoteView> Notes { get; private set; } = new();

    public bool UploadsAvailable { get; private set; }
    public List<DocumentRequest> Requested { get; private set; } = [];
    /// <summary>Batch-id → titel, voor de batch-kopjes in het overzicht.</summary>
    public Dictionary<Guid, string> RequestTitles { get; private set; } = new();
    /// <summary>Persoon-id → weergavenaam, voor de koppen per persoon.</summary>
    public Dictionary<Guid, string> RequestPersons { get; private set; } = new();
    /// <summary>Vandaag — voor de verlopen-markering van open opdrachten.</summary>
    public DateOnly Today { get; private set; }
    /// <summary>Het onboarding-traject van de cliënt, of <c>null</c> als er geen is.</summary>
    public ClientOnboarding? Onboarding { get; private set; }

    public bool IsPrivate { get; private set; }

    /// <summary>The companies this client may act for, to switch between (/Portal/Switch).</summary>
    public IReadOnlyList<PortalCompany> Companies { get; private set; } = [];

    public async Task<IActionResult> OnGetAsync()
    {
        // The request-abort token is passed to every query, so all database work stops if the
        // browser disconnects.
        var ct = HttpContext.RequestAborted;
        Customer = await Current.GetAsync(ct);
        // Someone who only sends their own ID has no company to show here.
        if (Customer is null) return RedirectToPage("/Portal/MyId");
        // A missing or non-GUID NameIdentifier claim gives Guid.Empty. The upload query below then
        // matches only rows whose UserId is Guid.Empty, and CompletenessAsync receives that value
        // too.
        var userId = Guid.TryParse(User.FindFirstValue(ClaimTypes.NameIdentifier), out var id) ? id : Guid.Empty;
        Companies = await Current.ContactCompaniesAsync(ct);
        // Takes the UTC calendar date, whatever the server's time zone is. For example, 23:30 UTC
        // on one day still counts as that day.
        Today = DateOnly.FromDateTime(Clock.GetUtcNow().UtcDateTime);
        // True when any company profile of this customer has the PrivateIndividual legal form.
        IsPrivate = await Db.CompanyProfiles.AsNoTracking()
            .AnyAsync(p => p.CustomerId == Customer.Id && p.LegalForm == LegalForm.PrivateIndividual, ct);
        // The actor can be null; completeness is then computed with a null person id.
        var actor = await Proposals.ActorAsync(User, Customer.Id, ct);
        Completeness = await Proposals.CompletenessAsync(Customer.Id, actor?.PersonId, ct, userId);
        // Picks the newest onboarding that is neither Completed nor Cancelled; null when there is
        // none.
        Onboarding = await Db.Onboardings.AsNoTracking()
            .Where(o => o.CustomerId == Customer.Id && o.Status != OnboardingStatus.Completed && o.Status != OnboardingStatus.Cancelled)
            .OrderByDescending(o => o.CreatedAt).FirstOrDefaultAsync(ct);

        // The open requests, per batch and per person.
        Requested = await Db.DocumentRequests.AsNoTracking()
            .Where(r => r.CustomerId == Customer.Id && r.Status == DocumentRequestStatus.Open)
            .OrderBy(r => r.BatchId).ThenBy(r => r.SortOrder).ThenBy(r => r.Title).ToListAsync(ct);
        // Only batches with a non-null Title get an entry, so a batch id can be absent from
        // RequestTitles.
        var batchIds = Requested.Select(r => r.BatchId).Distinct().ToList();
        RequestTitles = await Db.DocumentRequestBatches.AsNoTracking().Where(b => batchIds.Contains(b.Id) && b.Title != null)
            .ToDictionaryAsync(b => b.Id, b => b.Title!, ct);
        // OfType<Guid> drops requests that have no PersonId. A person without a DisplayName maps
        // to an empty string.
        var personIds = Requested.Select(r => r.PersonId).OfType<Guid>().Distinct().ToList();
        RequestPersons = await Db.Persons.AsNoTracking().Where(p => personIds.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, p => p.DisplayName ?? "", ct);

        // The signed-in client's own uploads to this company, newest first.
        Uploads = await Db.Uploads.AsNoTracking()
            .Where(u => u.CustomerId == Customer.Id && u.UserId == userId && !u.UploadedByStaff)
            .OrderByDescending(u => u.CompletedAt).Take(100)
            .Select(u => new UploadRow(u.Id, u.FileName, u.SizeBytes, u.CompletedAt, User.Identity!.Name ?? "",
                u.ClientCategory ?? u.Category, u.CategoryManual))
            .ToListAsync(ct);
        // These ids, at most 100 because of Take(100), limit the Recognition and Notes lookups to
        // the rows actually shown.
        var uploadIds = Uploads.Select(u => u.Id).ToList();
        Recognition = await RecognitionView.LoadAsync(Db, uploadIds, ct);
        // Only rows whose category was chosen by hand are kept, and only when
        // DocumentCategories.Find resolves the stored string. An unknown category string leaves no
        // entry.
        foreach (var row in Uploads.Where(u => u.CategoryManual && u.Category is not null))
            if (DocumentCategories.Find(row.Category!) is { } category) KindByHand[row.Id] = category;
        // Joins each upload to its note through UploadNoteId. An upload has a single UploadNoteId,
        // so each upload id occurs once and ToDictionary cannot hit a duplicate key. The note's
        // author is shown as the signed-in user's name.
        Notes = (await Db.Uploads.AsNoTracking().Where(u => uploadIds.Contains(u.Id) && u.UploadNoteId != null)
                .Join(Db.UploadNotes.AsNoTracking(), u => u.UploadNoteId, n => n.Id, (u, n) => new { u.Id, Note = n })
                .ToListAsync(ct))
            .ToDictionary(x => x.Id, x => new UploadNoteView(x.Note.Id, x.Note.Text, User.Identity?.Name ?? "", x.Note.CreatedAt));

        var policy = await UploadsService.GetPolicyAsync(Customer.Id, ct);
        MaxFileBytes = policy.MaxFileBytes;
        // The allowed extensions are derived from the same per-customer policy that sets
        // MaxFileBytes.
        AllowedExtensions = UploadService.AllowedExtensions(policy);
        // Read once, so every credential is checked against the same instant.
        var now = Clock.GetUtcNow();
        // All three conditions must hold: complete Microsoft settings, a non-empty
        // Microsoft:DriveId, and at least one Active Graph credential whose NotAfter is later than
        // now. The && operator skips the later lookups as soon as one condition fails.
        UploadsAvailable = (await Microsoft_.GetAsync()).IsComplete
            && !string.IsNullOrEmpty(await Microsoft_.GetValueAsync("Microsoft:DriveId"))
            && await Db.GraphCredentials.AnyAsync(c => c.Status == GraphCredentialStatus.Active && c.NotAfter > now, ct);
        return Page();
    }
}
