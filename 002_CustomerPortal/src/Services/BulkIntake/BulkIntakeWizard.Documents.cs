/*
 * Builds the view model for a bulk intake's documents step. It loads the intake's owners and runs
 * auto-assignment when the intake is ready for review. It then reads the items and splits them
 * into per-owner groups and a paged unassigned list, with summary counts.
 */
using System.Linq.Expressions;
using System.Security.Cryptography;
using CustomerPortal.Data;
using CustomerPortal.Services;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;
using System.Text.Json.Nodes;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace CustomerPortal.Services.BulkIntake;

public sealed record BulkDocumentsView(
    IReadOnlyList<BulkOwnerGroup> Groups,
    IReadOnlyList<BulkIntakeItem> Unassigned,
    int UnassignedTotal,
    int UnassignedPage,
    int NonBillable,
    IReadOnlyList<BulkKindCount> KindCounts,
    IReadOnlyList<(Guid? Id, string Name)> Recipients,
    int StatementCount,
    IReadOnlyList<(string Sender, int Count)> StatementSenders);

public partial class BulkIntakeWizard
{
    public async Task<BulkDocumentsView> DocumentsAsync(CustomerPortal.Data.BulkIntake intake, int page, CancellationToken ct = default)
    {
        const int pageSize = 50;

        var owners = await OwnersAsync(intake.Id, ct);
        // Auto-assignment runs before the items are read, so the query below sees its results.
        if (intake.Status == BulkIntakeStatus.ReadyForReview)
            await AutoAssignAsync(intake, owners, ct);

        // Items with status 0 are left out of every list and count, and ordering by Sequence keeps
        // groups and pages in intake order.
        var items = await db.BulkIntakeItems.AsNoTracking()
            .Where(i => i.BulkIntakeId == intake.Id && i.Status != 0)
            .OrderBy(i => i.Sequence)
            .ToListAsync(ct);

        var keyed = owners.Select(o => (o.PersonId, o.Key, o.Hashes)).ToList();
        var unassigned = items.Where(i => IsUnassigned(i, keyed)).ToList();
        var names = owners.ToDictionary(o => o.PersonId, o => o.Name);

        // Sorting on !HasValue puts groups with a person first, since false sorts before true, and
        // then sorts by name.
        var groups = items
            .Where(i => IsAssigned(i, keyed))
            .GroupBy(i => OwnerOf(i, keyed))
            .Select(g => ToOwnerGroup(g, names))
            .OrderBy(g => !g.PersonId.HasValue)
            .ThenBy(g => g.Name)
            .ToList();

        // Pages below 1 become 1; for page 3 the paging skips (3-1)*50 = 100 unassigned items and
        // returns the next 50.
        page = Math.Max(1, page);

        var notNeeded = items.Where(i => i.Bucket == BulkBucket.NotNeeded).ToList();

        // The leading (null, "") entry is an empty recipient choice placed ahead of the owners.
        var recipients = new List<(Guid? Id, string Name)> { (null, "") };
        recipients.AddRange(owners.Select<Owner, (Guid? Id, string Name)>(o => (o.PersonId, o.Name)));

        // Sender counts use only unassigned items, compare senders case-insensitively and keep
        // senders with two or more items, top five by count. Kind counts keep the five most common
        // document types among not-needed items.
        return new BulkDocumentsView(
            groups,
            unassigned.Skip((page - 1) * pageSize).Take(pageSize).ToList(),
            unassigned.Count,
            page,
            notNeeded.Count,
            notNeeded
                .GroupBy(i => i.DocumentType)
                .Select(g => new BulkKindCount(g.Key, g.Count()))
                .OrderByDescending(k => k.Count)
                .Take(5)
                .ToList(),
            recipients,
            items.Count(i => i.Reason == "employee_annual_statement"),
            unassigned
                .Where(i => i.Sender != null)
                .GroupBy(i => i.Sender, StringComparer.OrdinalIgnoreCase)
                .Where(g => g.Count() >= 2)
                .Select(g => (Sender: g.First().Sender!, Count: g.Count()))
                .OrderByDescending(s => s.Count)
                .Take(5)
                .ToList());
    }
}
