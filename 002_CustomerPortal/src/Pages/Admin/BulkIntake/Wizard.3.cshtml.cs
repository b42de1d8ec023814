/*
 * Runs a staff intake wizard over one DisclosureStaffImport record, whose stored Step value
 * decides what the GET prepares and which POST handlers take effect. The GET loads the import with
 * its documents and, by step, refreshes zip suggestions, stores a generated summary (step 3) or
 * records an audit view (step 4). Each POST handler reloads the import by id, changes documents or
 * link fields, saves, and redirects back to the GET so the page is rebuilt from stored state. Link
 * handlers do nothing while Step is below 2, and skipping only moves step 1 to step 2.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;

namespace CustomerPortal.Pages.Admin.BulkIntake;

[Authorize(Policy = Policies.CrmOrEmployee)]
public sealed class WizardModel(
    ApplicationDbContext db,
    DisclosureZipSuggestionService suggestions,
    IDisclosureDocumentAiReader ai,
    IStaffNoteLlmService llm,
    IAuditService audit,
    ILogger<WizardModel> logger) : PageModel
{
    /// <summary>
    /// Set only in OnGetAsync; DocumentCount dereferences it, so it is valid only while rendering
    /// after a GET.
    /// </summary>
    public DisclosureStaffImport Intake { get; private set; } = null!;

    public int Step { get; private set; }

    public int DocumentCount => Intake.Documents.Count;

    public List<DisclosureZipSuggestionRow> Suggestions { get; private set; } = new();

    public string? DocText { get; private set; }

    /// <summary>
    /// Bound form values are read only by the POST handlers; every handler redirects, so they never
    /// reach the next render.
    /// </summary>
    [BindProperty]
    public Guid ToCustomerPortalAccountId { get; set; }

    [BindProperty]
    public Guid? ToRegisteredPartnerId { get; set; }

    [BindProperty]
    public Guid? ToSpouseRegisteredPartnerId { get; set; }

    [BindProperty]
    public Guid? ToHoldingId { get; set; }

    [BindProperty]
    public Guid? ToStakId { get; set; }

    [BindProperty]
    public string? NewPartnerFirstName { get; set; }

    [BindProperty]
    public string? NewPartnerLastName { get; set; }

    public async Task<IActionResult> OnGetAsync(Guid id, CancellationToken ct)
    {
        var intake = await db.DisclosureStaffImports.Include(x => x.Documents)
            .SingleOrDefaultAsync(x => x.Id == id, ct);
        if (intake is null)
        {
            return NotFound();
        }

        Intake = intake;
        Step = intake.Step;
        return await LoadStepPayloadAsync(intake, ct);
    }

    public async Task<IActionResult> OnPostSkipAsync(Guid id, CancellationToken ct)
    {
        // FirstAsync throws for an unknown id, unlike the GET, which returns NotFound.
        var row = await db.DisclosureStaffImports.FirstAsync(x => x.Id == id, ct);
        // Only step 1 advances; posting again at any other step leaves the row unchanged.
        if (row.Step == 1)
        {
            row.Step = 2;
            await db.SaveChangesAsync(ct);
        }

        return RedirectToPage(new { id });
    }

    public async Task<IActionResult> OnPostAddFileAsync(Guid id, IFormFile? file, CancellationToken ct)
    {
        var row = await db.DisclosureStaffImports.Include(x => x.Documents)
            .FirstOrDefaultAsync(x => x.Id == id, ct);
        // A missing import, a missing upload or an empty upload redirects with no notice and no
        // save.
        if (row is null || file is null || file.Length == 0)
        {
            return RedirectToPage(new { id });
        }

        var doc = await ai.AddDocumentToImportAsync(db, row, file, ct);
        // A null document from the reader means nothing was added, so nothing is saved.
        if (doc is null)
        {
            return RedirectToPage(new { id });
        }

        await db.SaveChangesAsync(ct);
        TempData["Notice"] = "Added a file and refined the summary and guesses.";
        // At step 1 the first save is enough; suggestions are refreshed here only from step 2 on,
        // followed by a second save that stamps ModifiedAt.
        if (row.Step == 1)
        {
            return RedirectToPage(new { id });
        }

        await suggestions.UpdateSuggestionsAsync(db, row, ct);
        row.ModifiedAt = DateTimeOffset.UtcNow;
        await db.SaveChangesAsync(ct);
        return RedirectToPage(new { id });
    }

    public async Task<IActionResult> OnPostLinkCpaAsync(Guid id, CancellationToken ct)
    {
        var row = await db.DisclosureStaffImports.Include(x => x.Documents)
            .FirstAsync(x => x.Id == id, ct);
        if (row.Step < 2)
        {
            return RedirectToPage(new { id });
        }

        row.ToCustomerPortalAccountId = ToCustomerPortalAccountId;
        // Linking an account clears DisclosureCompanyId, so the two links are never stored
        // together by this handler.
        row.DisclosureCompanyId = null;
        row.ModifiedAt = DateTimeOffset.UtcNow;
        await db.SaveChangesAsync(ct);
        return RedirectToPage(new { id });
    }

    public async Task<IActionResult> OnPostLinkRpAsync(Guid id, CancellationToken ct)
    {
        var row = await db.DisclosureStaffImports.Include(x => x.Documents)
            .FirstAsync(x => x.Id == id, ct);
        if (row.Step < 2)
        {
            return RedirectToPage(new { id });
        }

        // Both ids are overwritten, so a posted null clears the stored partner or spouse link.
        row.ToRegisteredPartnerId = ToRegisteredPartnerId;
        row.ToSpouseRegisteredPartnerId = ToSpouseRegisteredPartnerId;
        row.ModifiedAt = DateTimeOffset.UtcNow;
        await db.SaveChangesAsync(ct);
        TempData["Notice"] = "Updated this import: registered partner is individual; spouse is Veldhaven\'s (business) record if any.";
        return RedirectToPage(new { id });
    }

    public async Task<IActionResult> OnPostCreatePartnerAsync(Guid id, CancellationToken ct)
    {
        await db.AssertStaffIntakeCpaOnLinkedTrackAsync(id, ct);
        // Blank or whitespace-only names are stored as null rather than as empty strings.
        var fn = (NewPartnerFirstName ?? "").Trim();
        var ln = (NewPartnerLastName ?? "").Trim();
        var row = new RegisteredPartner
        {
            Id = Guid.NewGuid(),
            FirstName = string.IsNullOrEmpty(fn) ? null : fn,
            LastName = string.IsNullOrEmpty(ln) ? null : ln,
            CreatedAt = DateTimeOffset.UtcNow,
            ModifiedAt = DateTimeOffset.UtcNow,
        };
        db.RegisteredPartners.Add(row);
        // Saved first so the new partner row exists before the import refers to its Id.
        await db.SaveChangesAsync(ct);
        ToRegisteredPartnerId = row.Id;
        // Reuses the link handler, which also applies the bound spouse id and its own step check;
        // its redirect result is discarded.
        await OnPostLinkRpAsync(id, ct);
        return RedirectToPage(new { id });
    }

    public async Task<IActionResult> OnPostLinkEmployerAsync(Guid id, CancellationToken ct)
    {
        await db.AssertStaffIntakeCpaOnLinkedTrackAsync(id, ct);
        var row = await db.DisclosureStaffImports.FirstAsync(x => x.Id == id, ct);
        if (row.Step < 2)
        {
            return RedirectToPage(new { id });
        }

        // Holding and stake links exclude each other: if both are posted the holding wins and the
        // stake is cleared; if neither is posted both end up null.
        if (ToHoldingId is { } h)
        {
            row.ToHoldingId = h;
            row.ToStakId = null;
        }
        else
        {
            row.ToHoldingId = null;
            row.ToStakId = ToStakId;
        }

        row.ModifiedAt = DateTimeOffset.UtcNow;
        await db.SaveChangesAsync(ct);
        return RedirectToPage(new { id });
    }

    private async Task<IActionResult> LoadStepPayloadAsync(DisclosureStaffImport intake, CancellationToken ct)
    {
        // Step 0 skips suggestions; every GET at step 1 or later refreshes them, steps 3 and 4
        // included.
        if (intake.Step >= 1)
        {
            await suggestions.UpdateSuggestionsAsync(db, intake, ct);
        }

        if (intake.Step == 3)
        {
            // Every GET at step 3 asks for a new summary and overwrites the stored one; an empty
            // or whitespace result falls back to the guidance message.
            DocText = await llm.SummarizeNoteAsync(intake.ToString(), ct);
            DocText = string.IsNullOrWhiteSpace(DocText) ? DisclosureStaffStakImport.StakReviewGuidanceMessage : DocText;
            await JsonSaveForStakReviewAsync(intake, DocText, ct);
            intake.ModifiedAt = DateTimeOffset.UtcNow;
            // This save still stores ModifiedAt when the summary save below failed and was only
            // logged.
            await db.SaveChangesAsync(ct);
        }
        else if (intake.Step == 4)
        {
            // An audit entry is written on every view of step 4, not once per import.
            await audit.ConfirmationPageViewedAsync(new AuditPageViewContext
            {
                UserName = User.Identity?.Name,
                FullName = User.GetFullName(),
                DisplayLine = $"disclosure import {intake.Id}",
                EntityType = "DisclosureStaffImport",
                EntityId = intake.Id,
            }, cancellationToken: ct);
            TempData["SuccessMessage"] = "Import saved for this step. Further processing (name guesses) can be added here.";
        }

        return Page();
    }

    private async Task JsonSaveForStakReviewAsync(DisclosureStaffImport i, string text, CancellationToken ct)
    {
        try
        {
            // The summary text is stored as given, without JSON serialization.
            i.SummaryJson = text;
            // Saved inside the try so a failure is logged instead of thrown; the caller then saves
            // again.
            await db.SaveChangesAsync(ct);
        }
        catch (Exception ex)
        {
            // Best-effort: save failures (transient) are ok for this page
            logger.LogWarning(ex, "Updating summary on disclosure import {Id} failed", i.Id);
        }
    }
}
