namespace CustomerPortal.Services.Companies;

using CustomerPortal.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

/// <summary>
/// What changed when legal form changed. <see cref="PreviewAsync"/> tells the screen what the new form would turn up before it is saved, and <see cref="AfterChangeAsync"/> what the saved form turns up now.
/// </summary>
public class LegalFormChangeCheck(AppDbContext db, StructureValidation validation, AuditLog audit, IStringLocalizer<SharedResource> L) : ILegalFormChangeHandler
{
    /// <summary>
    /// Stored with each audit entry; changing it separates new entries from those already written.
    /// </summary>
    public const string NoLongerFitsEvent = "group.legal_form_no_longer_fits";
    public const string ChangedText = "The legal form is now {0}. Not everything in the structure fits any more: see Check the structure.";

    /// <summary>What saving <paramref name="newForm"/> would turn up that the saved form did not (never what was already there).</summary>
    public async Task<List<StructureIssue>> PreviewAsync(Guid customerId, LegalForm newForm, CancellationToken ct = default)
    {
        // Passing null makes the validation use the saved form, so this is the baseline that the
        // new form is compared against.
        var now = await validation.IssuesAsync(customerId, null, ct);
        // An issue counts as already there only when Code, EdgeRef and Node all match; an issue
        // that differs in any one of them shows as new.
        return [.. (await validation.IssuesAsync(customerId, newForm, ct)).Where(t => !now.Any(n => n.Code == t.Code && n.EdgeRef == t.EdgeRef && n.Node == t.Node))];
    }

    /// <summary>The wording about what the saved form newly turns up (<see cref="Severity.New"/> only), or <c>null</c> when that is nothing. The same question as <see cref="PreviewAsync"/>, but now for the saved form.</summary>
    public async Task<string?> AfterChangeAsync(Guid customerId, LegalForm oldForm, CancellationToken ct = default)
    {
        // Casting to a nullable form lets a customer without a profile give null instead of a
        // default form, and that leads to the early return below.
        var p = await db.CompanyProfiles.AsNoTracking().Where(x => x.CustomerId == customerId).Select(x => (LegalForm?)x.LegalForm).SingleOrDefaultAsync(ct);
        if (p is not { } newForm || newForm == oldForm)
            return null;

        var before = await validation.IssuesAsync(customerId, oldForm, ct);
        // The null form reads the saved form. Only illegal issues that were absent under the
        // old form are counted.
        var relaxed = (await validation.IssuesAsync(customerId, null, ct))
            .Where(a => a.Severity == IssueSeverity.Illegal && !before.Any(b => b.Code == a.Code && b.EdgeRef == a.EdgeRef && b.Node == a.Node))
            .ToList();
        return relaxed.Count == 0 ? null : LegalStructureRules.Say(L, ChangedText, [LegalStructureRules.FormArg(newForm)]);
    }

    public async Task OnLegalFormChangedAsync(LegalFormChange change, CancellationToken ct = default)
    {
        // An unchanged form cannot turn up new issues, so it writes no audit entry.
        if (change.Before == change.After)
            return;

        var before = await validation.IssuesAsync(change.CustomerId, change.Before, ct);
        var relaxed = (await validation.IssuesAsync(change.CustomerId, change.After, ct))
            .Where(a => a.Severity == IssueSeverity.Illegal && !before.Any(b => b.Code == a.Code && b.EdgeRef == a.EdgeRef && b.Node == a.Node))
            .ToList();

        // Only the code and edge of each issue are logged, not the node.
        if (relaxed.Count > 0)
            await audit.WriteAsync(NoLongerFitsEvent, change.CustomerId, nameof(Customer), change.CustomerId.ToString(),
                new { Before = change.Before.ToString(), After = change.After.ToString(), change.Source, Issues = relaxed.Select(b => new { b.Code, b.EdgeRef }).ToList() }, null, null, ct);
    }
}
