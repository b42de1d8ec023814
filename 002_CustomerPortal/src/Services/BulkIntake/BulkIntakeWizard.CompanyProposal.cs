/*
 * Assembles the company proposal for a bulk intake from its non-failed items and a count of people
 * whose decision is not NotNeeded. It then layers the stored address choice and any matching
 * existing customer on top. A customer search is also offered for manual linking. Both methods
 * only read, without tracking. The KvK lookup runs after the address choice is applied, so it uses
 * the final proposal's KvK number.
 */
using CustomerPortal.Data;
using CustomerPortal.Services.DocumentRequests;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.BulkIntake;

public partial class BulkIntakeWizard
{
	// Builds the company proposal from the evidence files, applies the
	// operator's chosen address and links an existing customer with the
	// same KvK number.
	public async Task<BulkCompanyProposal> ProposalAsync(Guid intakeId, CancellationToken ct = default)
	{
		// The last argument is true only when Confidence is above 0 and at most 20, so a zero
		// confidence never sets it.
		var files = await db.BulkIntakeItems
			.AsNoTracking()
			.Where(i => i.BulkIntakeId == intakeId && i.Status != BulkItemStatus.Failed)
			.Select(i => new BulkEvidenceFile(
				i.Id,
				i.FileName,
				i.DocumentType,
				i.KvkNumber,
				i.Subject,
				i.Sender,
				i.Evidence,
				i.Sequence,
				i.Confidence > 0 && i.Confidence <= 20))
			.ToListAsync(ct);
		var people = await db.BulkIntakePersons.CountAsync(p => p.BulkIntakeId == intakeId && p.Decision != BulkPersonDecision.NotNeeded, ct);
		var proposal = BulkProposal.Build(files, L, people);
		var choice = await db.BulkIntakes
			.AsNoTracking()
			.Where(b => b.Id == intakeId)
			.Select(b => new { b.ChosenAddress, b.ChosenAddressBy })
			.SingleOrDefaultAsync(ct);
		if (choice is not null)
		{
			// When Unpack gives null, the built proposal is kept as is. A missing ChosenAddressBy
			// is passed as an empty string.
			var picked = BulkAddress.Unpack(choice.ChosenAddress);
			if (picked is not null)
				proposal = BulkProposal.WithChoice(proposal, picked, choice.ChosenAddressBy ?? "", L);
		}
		var kvk = proposal.KvkNumber;
		if (kvk is not null)
		{
			// If several profiles share the KvK number, only the first joined customer is used.
			var company = await db.CompanyProfiles
				.AsNoTracking()
				.Where(p => p.KvkNumber == kvk)
				.Join(db.Customers, p => p.CustomerId, c => c.Id, (p, c) => new { c.Id, c.DisplayName })
				.FirstOrDefaultAsync(ct);
			if (company is not null)
			{
				proposal = proposal with
				{
					ExistingId = company.Id,
					ExistingName = company.DisplayName
				};
			}
		}
		return proposal;
	}

	// Customers visible to the viewer, searchable by customer name or KvK number.
	public async Task<List<(Guid Id, string DisplayName, string? Kvk)>> SearchCompaniesAsync(DocumentRequestViewer viewer, string? text, CancellationToken ct = default)
	{
		var linked = requests.VisibleCustomers(viewer)
			.AsNoTracking();
		var search = text?.Trim();
		if (!string.IsNullOrEmpty(search))
		{
			// Names match case-insensitively by substring, while the KvK number must equal the
			// trimmed text exactly. Whitespace-only text applies no filter.
			var lower = search.ToLower();
			linked = linked.Where(c => c.DisplayName.ToLower().Contains(lower)
				|| c.Profile != null && c.Profile.KvkNumber == search);
		}
		// At most 50 customers return, ordered by name.
		var choices = await linked
			.OrderBy(c => c.DisplayName)
			.Take(50)
			.Select(c => new { c.Id, c.DisplayName, Kvk = c.Profile == null ? null : c.Profile.KvkNumber })
			.ToListAsync(ct);
		return choices.Select(r => (r.Id, r.DisplayName, r.Kvk)).ToList();
	}
}
