/*
 * Handles the admin posts that adjust one customer's tax overview for a year, and one post that
 * confirms the person for a bulk-intake file. Each tax handler first checks tax access and the
 * year, and where used the document, section or person. It answers NotFound when a check fails.
 * Otherwise it writes TaxOverviewEntry rows for the customer in Id, adds an audit event, saves
 * once and redirects to that year's tax view. Corrections, manual items and exclusions are added
 * as new rows. The split, child usufruct and entrepreneur settings delete the stored rows for
 * their key first, so only the latest choice remains.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using CustomerPortal.Data;
using CustomerPortal.Services;
using CustomerPortal.Services.BulkIntake;
using CustomerPortal.Services.DocumentRequests;
using CustomerPortal.Services.Onboarding;
using CustomerPortal.Services.Tax;

namespace CustomerPortal.Pages.Admin.Customers;

public partial class DetailsModel : PageModel
{
    // --- Tax overview ---------------------------------------------------

    /// <summary>Corrects one figure for one year.</summary>
    public async Task<IActionResult> OnPostTaxOverrideAsync(
        int year, Guid recognitionId, string factKey, string amount, string note,
        [FromServices] DocumentRequestService requests)
    {
        // Failed checks all give NotFound rather than an error message, so a forged year, fact key
        // or document id looks the same as a missing page.
        if (!await MayUseTaxAsync(requests) || !TaxInput.ValidYear(year) || !TaxInput.ValidFactKey(factKey)
            || !await OwnOrLinkedAsync(recognitionId))
            return NotFound();
        var value = TaxOverviewService.Amount(amount);
        // The amount can be positive or negative but is capped at 100,000,000 either way; an
        // unparsable string gives null and takes the same error path.
        if (value is null || Math.Abs(value.Value) > 100_000_000m)
        {
            TempData["Error"] = _L["Enter an amount such as 1.234,56."].Value;
            return BackToTax(year);
        }
        // Each correction is a new row, so correcting the same figure twice leaves two Override
        // rows for the same year, document and fact key; undoing one of them in
        // OnPostTaxRemoveAsync removes them all.
        _db.TaxOverviewEntries.Add(new TaxOverviewEntry
        {
            Id = Guid.NewGuid(), CustomerId = Id, Year = year,
            Kind = TaxEntryKind.Override, RecognitionId = recognitionId, FactKey = factKey,
            Amount = value, Note = TaxInput.Cut(note, 500),
            CreatedAt = _clock.GetUtcNow(), CreatedByName = ActorName(),
        });
        _audit.Add("tax_overview.figure_overridden", Id, "DocumentRecognition", recognitionId.ToString(),
            new { year, factKey, amount = value });
        await _db.SaveChangesAsync();
        TempData["Message"] = _L["Figure corrected."].Value;
        return BackToTax(year);
    }

    /// <summary>Adds an amount that no uploaded document showed.</summary>
    public async Task<IActionResult> OnPostTaxManualAsync(
        int year, string section, string label, string amount, string note,
        [FromServices] DocumentRequestService requests)
    {
        if (!await MayUseTaxAsync(requests) || !TaxInput.ValidYear(year) || !TaxSections.IsKnown(section))
            return NotFound();
        var value = TaxOverviewService.Amount(amount);
        // A manual item needs a non-blank label as well as a valid amount, because the label is
        // all that describes it.
        if (value is null || Math.Abs(value.Value) > 100_000_000m || string.IsNullOrWhiteSpace(label))
        {
            TempData["Error"] = _L["Enter a description and an amount such as 1.234,56."].Value;
            return BackToTax(year);
        }
        // The entry is built into a variable first because its Id is needed for the audit record
        // below.
        var entry = new TaxOverviewEntry
        {
            Id = Guid.NewGuid(), CustomerId = Id, Year = year,
            Kind = TaxEntryKind.Manual, Section = section, Label = TaxInput.Cut(label, 200),
            Amount = value, Note = TaxInput.Cut(note, 500),
            CreatedAt = _clock.GetUtcNow(), CreatedByName = ActorName(),
        };
        _db.TaxOverviewEntries.Add(entry);
        _audit.Add("tax_overview.item_added", Id, "TaxOverviewEntry", entry.Id.ToString(),
            new { year, section, entry.Label, amount = value });
        await _db.SaveChangesAsync();
        TempData["Message"] = _L["Item added."].Value;
        return BackToTax(year);
    }

    /// <summary>Leaves one document out of a year's calculation.</summary>
    public async Task<IActionResult> OnPostTaxExcludeAsync(
        int year, Guid recognitionId, [FromServices] DocumentRequestService requests)
    {
        if (!await MayUseTaxAsync(requests) || !TaxInput.ValidYear(year) || !await OwnOrLinkedAsync(recognitionId))
            return NotFound();
        _db.TaxOverviewEntries.Add(new TaxOverviewEntry
        {
            Id = Guid.NewGuid(), CustomerId = Id, Year = year,
            Kind = TaxEntryKind.ExcludeDocument, RecognitionId = recognitionId,
            CreatedAt = _clock.GetUtcNow(), CreatedByName = ActorName(),
        });
        _audit.Add("tax_overview.document_excluded", Id, "DocumentRecognition", recognitionId.ToString(),
            new { year });
        await _db.SaveChangesAsync();
        TempData["Message"] = _L["Document left out of this year's overview."].Value;
        return BackToTax(year);
    }

    /// <summary>
    /// Undoes an entry. For an Override it deletes every correction of the same figure (same year,
    /// document and fact key). For an exclusion it deletes every exclusion of that document in that
    /// year. Any other kind deletes just this row.
    /// </summary>
    public async Task<IActionResult> OnPostTaxRemoveAsync(
        Guid entryId, [FromServices] DocumentRequestService requests)
    {
        // The lookup is limited to this customer, so an entry id from another customer is treated
        // as not found.
        var entry = await _db.TaxOverviewEntries.SingleOrDefaultAsync(e => e.Id == entryId && e.CustomerId == Id);
        if (entry is null || !await MayUseTaxAsync(requests)) return NotFound();
        List<TaxOverviewEntry> removed = entry.Kind == TaxEntryKind.Override
            ? await _db.TaxOverviewEntries.Where(e => e.CustomerId == Id
                && e.Year == entry.Year && e.Kind == TaxEntryKind.Override
                && e.RecognitionId == entry.RecognitionId && e.FactKey == entry.FactKey).ToListAsync()
            : entry.Kind == TaxEntryKind.ExcludeDocument
            ? await _db.TaxOverviewEntries.Where(e => e.CustomerId == Id
                && e.Year == entry.Year && e.Kind == TaxEntryKind.ExcludeDocument
                && e.RecognitionId == entry.RecognitionId).ToListAsync()
            : [entry];
        _db.TaxOverviewEntries.RemoveRange(removed);
        // The audit names only the clicked entry, even when several rows were deleted with it.
        _audit.Add("tax_overview.entry_removed", Id, "TaxOverviewEntry", entry.Id.ToString(),
            new { entry.Year, Kind = entry.Kind.ToString(), entry.FactKey, entry.Section, entry.Label, entry.Amount });
        await _db.SaveChangesAsync();
        TempData["Message"] = _L["Change undone."].Value;
        // The year is taken from the deleted entry because this post carries no year of its own.
        return BackToTax(entry.Year);
    }

    /// <summary>Marks one child as receiving nothing of the usufruct.</summary>
    public async Task<IActionResult> OnPostTaxChildUsufructAsync(
        int year, Guid childId, bool noUsufruct, [FromServices] DocumentRequestService requests)
    {
        // This only checks that a person with that id exists; the id is then stored as text in
        // Label to key the flag.
        if (!await MayUseTaxAsync(requests) || !TaxInput.ValidYear(year)
            || !await _db.Persons.AnyAsync(p => p.Id == childId)) return NotFound();
        var key = childId.ToString();
        var stored = await _db.TaxOverviewEntries.Where(e => e.CustomerId == Id && e.Year == year
            && e.Kind == TaxEntryKind.ChildNoUsufruct && e.Label == key).ToListAsync();
        // Old flags for this child and year are always deleted, so posting noUsufruct false clears
        // the flag and posting true leaves exactly one row.
        _db.TaxOverviewEntries.RemoveRange(stored);
        if (noUsufruct) _db.TaxOverviewEntries.Add(new TaxOverviewEntry
        {
            Id = Guid.NewGuid(), CustomerId = Id, Year = year,
            Kind = TaxEntryKind.ChildNoUsufruct, Label = key,
            CreatedAt = _clock.GetUtcNow(), CreatedByName = ActorName(),
        });
        // replaced is true when a flag was stored before this post, whichever way it is now set.
        _audit.Add("tax_overview.child_usufruct_set", Id, "Person", key, new { year, noUsufruct, replaced = stored.Count > 0 });
        await _db.SaveChangesAsync();
        TempData["Message"] = _L["Saved."].Value;
        return BackToTax(year);
    }

    /// <summary>The split of the box 3 base for one year. An empty share
    /// removes the stored split.</summary>
    public async Task<IActionResult> OnPostTaxSplitAsync(
        int year, string percent, [FromServices] DocumentRequestService requests)
    {
        if (!await MayUseTaxAsync(requests) || !TaxInput.ValidYear(year)) return NotFound();
        // A blank share means "clear the split"; it skips parsing, so value stays null without
        // being treated as an error.
        var value = string.IsNullOrWhiteSpace(percent) ? null : TaxOverviewService.Amount(percent);
        // The range check only applies to non-blank input; for example -5 or 120 is rejected,
        // while 0 and 100 pass.
        if (!string.IsNullOrWhiteSpace(percent)
            && value is null or < 0 or > 100)
        {
            TempData["Error"] = _L["Enter a share between 0 and 100 percent."].Value;
            return BackToTax(year);
        }
        var existing = await _db.TaxOverviewEntries.Where(e =>
            e.CustomerId == Id && e.Year == year && e.Kind == TaxEntryKind.Box3Split).ToListAsync();
        // Any stored split for the year is deleted before the new one is written, so at most one
        // Box3Split row exists per year.
        _db.TaxOverviewEntries.RemoveRange(existing);
        var entry = new TaxOverviewEntry
        {
            Id = Guid.NewGuid(), CustomerId = Id, Year = year, Kind = TaxEntryKind.Box3Split,
            Amount = value is { } p ? Math.Round(p, 2) : null,
            CreatedAt = _clock.GetUtcNow(), CreatedByName = ActorName(),
        };
        // A cleared split adds no row, yet the audit below still uses the new entry's Id, which
        // then matches no stored row.
        if (entry.Amount is not null) _db.TaxOverviewEntries.Add(entry);
        _audit.Add("tax_overview.box3_split_set", Id, "TaxOverviewEntry", entry.Id.ToString(),
            new { year, percent = entry.Amount, previous = existing.Select(o => o.Amount).LastOrDefault() });
        await _db.SaveChangesAsync();
        TempData["Message"] = _L["Division of the box 3 base saved."].Value;
        return BackToTax(year);
    }

    /// <summary>The business result recorded for one year, with its source.
    /// An empty amount removes the stored results.</summary>
    public async Task<IActionResult> OnPostTaxResultAsync(
        int year, string amount, string source, string note,
        [FromServices] DocumentRequestService requests)
    {
        // The source must be a known one only when an amount is given; clearing the result needs
        // no source.
        if (!await MayUseTaxAsync(requests) || !TaxInput.ValidYear(year)
            || (!string.IsNullOrWhiteSpace(amount) && !ResultSources.IsKnown(source))) return NotFound();
        var value = string.IsNullOrWhiteSpace(amount) ? null : TaxOverviewService.Amount(amount);
        // Results may be up to 1,000,000,000 in either direction, ten times the cap used for
        // single figures.
        if (!string.IsNullOrWhiteSpace(amount)
            && (value is null || Math.Abs(value.Value) > 1_000_000_000m))
        {
            TempData["Error"] = _L["Enter an amount such as 1.234,56."].Value;
            return BackToTax(year);
        }
        var stored = await _db.TaxOverviewEntries.Where(e =>
            e.CustomerId == Id && e.Year == year && e.Kind == TaxEntryKind.Result).ToListAsync();
        // The previous result is read before any change, so the audit can show what the new value
        // replaces.
        var previous = BusinessResults.Latest(stored);
        var row = new TaxOverviewEntry
        {
            Id = Guid.NewGuid(), CustomerId = Id, Year = year,
            Kind = TaxEntryKind.Result, Label = source,
            Amount = value, Note = TaxInput.Cut(note, 500),
            CreatedAt = _clock.GetUtcNow(), CreatedByName = ActorName(),
        };
        // Saving a new amount keeps the older Result rows and adds another; only a blank amount
        // deletes them all. Picking the current one is left to BusinessResults.Latest.
        if (value is null) _db.TaxOverviewEntries.RemoveRange(stored);
        else _db.TaxOverviewEntries.Add(row);
        _audit.Add("tax_overview.result_set", Id, "TaxOverviewEntry", row.Id.ToString(),
            new { year, amount = value, source = value is null ? null : source, note = row.Note,
                replaced = previous is null ? null : new { previous.Amount, previous.Source, previous.Note } });
        await _db.SaveChangesAsync();
        TempData["Message"] = _L[value is null ? "Result removed." : "Result saved."].Value;
        return BackToTax(year);
    }

    /// <summary>Two entrepreneur flags for one person and year: whether the
    /// hours criterion is met, and whether the person is a starter.</summary>
    public async Task<IActionResult> OnPostTaxEntrepreneurAsync(
        int year, Guid? personId, string hours, bool starter,
        [FromServices] DocumentRequestService requests)
    {
        // hours must be null, empty, "yes" or "no". A given personId must hold a role at this
        // customer; a null personId skips that check and goes through BusinessResults.PersonKey.
        if (!await MayUseTaxAsync(requests) || !TaxInput.ValidYear(year)
            || hours is not (null or "" or "yes" or "no")
            || personId is { } pid && !await _db.PersonCompanyRoles.AnyAsync(r => r.PersonId == pid && r.CustomerId == Id))
            return NotFound();
        var key = BusinessResults.PersonKey(personId);
        var stored = await _db.TaxOverviewEntries.Where(e =>
            e.CustomerId == Id && e.Year == year && e.Kind == TaxEntryKind.Entrepreneur && e.Label == key).ToListAsync();
        // The old flags are read before the rows are deleted, so the audit can report them.
        var previous = BusinessResults.Flags(stored, personId);
        _db.TaxOverviewEntries.RemoveRange(stored);
        var now = _clock.GetUtcNow();
        // A blank hours value stores no hours row, leaving the criterion unanswered. "yes" is
        // stored as 1 and "no" as 0 in Amount.
        if (hours is "yes" or "no")
            _db.TaxOverviewEntries.Add(new TaxOverviewEntry
            {
                Id = Guid.NewGuid(), CustomerId = Id, Year = year,
                Kind = TaxEntryKind.Entrepreneur, Label = key, FactKey = "hours",
                Amount = hours == "yes" ? 1m : 0m,
                CreatedAt = now, CreatedByName = ActorName(),
            });
        // Only a true starter flag is stored; false is represented by the missing row.
        if (starter)
            _db.TaxOverviewEntries.Add(new TaxOverviewEntry
            {
                Id = Guid.NewGuid(), CustomerId = Id, Year = year,
                Kind = TaxEntryKind.Entrepreneur, Label = key, FactKey = "starter", Amount = 1m,
                CreatedAt = now, CreatedByName = ActorName(),
            });
        _audit.Add("tax_overview.entrepreneur_set", Id, "Person", key,
            new { year, meetsHoursCriterion = hours is "yes" or "no" ? hours : null,
                isStarter = starter,
                replaced = new { Hours = previous.Hours is { } h ? (h ? "yes" : "no") : null, previous.Starter } });
        await _db.SaveChangesAsync();
        TempData["Message"] = _L["Saved."].Value;
        return BackToTax(year);
    }

    /// <summary>
    /// Redirects to this same page for the current customer, with the tab name as the URL fragment.
    /// </summary>
    private RedirectToPageResult BackTo(string tab) => RedirectToPage(null, null, new { id = Id }, tab);

    // --- Bulk file intake -----------------------------------------------
    // Only a manager of the account may confirm a file's person. The back
    // link returns to the page the form was posted from.

    public async Task<IActionResult> OnPostConfirmFileAsync(
        Guid intakeId, Guid rowId, string back,
        [FromServices] DocumentRequestService requests, [FromServices] NewCompanyWizard wizard)
    {
        // The customer is read without tracking because only its account manager is needed for the
        // permission check.
        var customer = await _db.Customers.AsNoTracking().SingleOrDefaultAsync(c => c.Id == Id);
        var viewer = await requests.ViewerAsync(User, HttpContext.RequestAborted);
        if (customer is null || !viewer.MayManage(customer.AccountManagerId)) return NotFound();
        // A BulkIntakeException from the wizard becomes the error message; other exceptions are
        // not caught here.
        try { TempData["Message"] = await wizard.ConfirmFilePersonAsync(viewer, CurrentUserId(), Id, intakeId, rowId, HttpContext.RequestAborted); }
        catch (BulkIntakeException ex) { TempData["Error"] = ex.Message; }
        // The back link is followed only when it is a local URL; otherwise, or when empty, the
        // page returns to the people tab.
        return !string.IsNullOrEmpty(back) && Url.IsLocalUrl(back) ? LocalRedirect(back) : BackTo("tab-people");
    }

    /// <summary>
    /// Reads the signed-in user's id from the NameIdentifier claim; Guid.Parse throws if that claim
    /// is missing or not a GUID.
    /// </summary>
    private Guid CurrentUserId() => Guid.Parse(User.FindFirstValue(ClaimTypes.NameIdentifier)!);
}
