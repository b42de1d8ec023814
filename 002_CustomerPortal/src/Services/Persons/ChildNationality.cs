using CustomerPortal.Data;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.Persons;

/// <summary>
/// Derives a child's nationality from its two legal parents when they agree on it. Only the Dutch case is filled in
/// automatically, under the provision named in <see cref="LawReference"/>; every change is written to the audit log.
/// </summary>
public class ChildNationality
{
	private readonly AppDbContext _db;
	private readonly AuditLog _audit;
	private readonly TimeProvider _clock;

	public ChildNationality(AppDbContext db, AuditLog audit, TimeProvider clock)
	{
		_db = db;
		_audit = audit;
		_clock = clock;
	}

	/// <summary>Dutch, as an ALPHA-2 code.</summary>
	public const string Dutch = "NL";

	/// <summary>The provision a nationality filled in from the parents is recorded under.</summary>
	public const string LawReference = "Rijkswet op het Nederlanderschap art. 3 lid 1";

	/// <summary>One-time global pass, over every existing child: see <see cref="ApplyToExistingOnceAsync"/>.</summary>
	private const string OnceKey = "Upgrades:ChildNationalityFromParents";

	/// <summary>
	/// The nationality the legal parents agree on. There must be exactly two, both filled in and equal once trimmed
	/// and compared without regard to case, so <c>"nl"</c> and <c>"NL"</c> are the same; otherwise there is no
	/// outcome. The outcome is automatic only when it is Dutch.
	/// </summary>
	public static NationalityFromParents? From(IReadOnlyCollection<string?> parentNationalities)
	{
		if (parentNationalities.Count != 2)
		{
			return null;
		}

		// Blank or whitespace entries become null, so a single missing parent nationality rules
		// out any outcome.
		var codes = parentNationalities.Select(n => string.IsNullOrWhiteSpace(n) ? null : n.Trim().ToUpperInvariant()).ToList();
		string? one = codes[0];
		if (one is null || codes[1] != one)
		{
			return null;
		}

		return new NationalityFromParents(one, one == Dutch);
	}

	/// <summary>
	/// For each child that has no nationality of its own, what its current, unsuppressed legal parents agree on.
	/// Children without such an outcome are left out.
	/// </summary>
	public async Task<Dictionary<Guid, NationalityFromParents>> ForAsync(IReadOnlyCollection<Guid> childIds, CancellationToken ct = default)
	{
		if (childIds.Count == 0)
		{
			return [];
		}

		var relations = await _db.PersonRelations.AsNoTracking()
			.Where(r => r.Kind == RelationKind.ParentOf && !r.Suppressed && r.Until == null && childIds.Contains(r.RelatedPersonId))
			.Select(r => new { Child = r.RelatedPersonId, Parent = r.PersonId })
			.ToListAsync(ct);
		// Children are loaded along with parents, because a child that already has a nationality
		// is skipped.
		var ids = relations.Select(p => p.Parent).Concat(childIds).Distinct().ToList();
		Dictionary<Guid, string?> nationality = await _db.Persons.AsNoTracking()
			.Where(p => ids.Contains(p.Id))
			.ToDictionaryAsync(p => p.Id, p => p.Nationality, ct);

		var outcome = new Dictionary<Guid, NationalityFromParents>();
		foreach (var group in relations.GroupBy(p => p.Child))
		{
			// A child with no current parent relation has no group here and so never gets an
			// outcome.
			if (string.IsNullOrWhiteSpace(nationality.GetValueOrDefault(group.Key))
				&& From(group.Select(p => p.Parent).Distinct().Select(id => nationality.GetValueOrDefault(id)).ToList()) is { } parents)
			{
				outcome[group.Key] = parents;
			}
		}

		return outcome;
	}

	/// <summary>
	/// Fills in Dutch for every child in <paramref name="childIds"/> that has no nationality yet and whose legal
	/// parents are both Dutch, and records each change in the audit log with <paramref name="reason"/>.
	/// </summary>
	public async Task<int> ApplyAsync(IReadOnlyCollection<Guid> childIds, string reason, CancellationToken ct = default)
	{
		// Only the automatic (Dutch) outcomes are applied; any other agreement is left for staff
		// to take over.
		List<KeyValuePair<Guid, NationalityFromParents>> outcome = (await ForAsync(childIds, ct)).Where(x => x.Value.Automatic).ToList();
		if (outcome.Count == 0)
		{
			return 0;
		}

		List<Guid> ids = outcome.Select(a => a.Key).ToList();
		List<Person> children = await _db.Persons.Where(p => ids.Contains(p.Id)).ToListAsync(ct);
		DateTimeOffset now = _clock.GetUtcNow();
		// Re-checked on tracked rows, since the nationality may have been filled in after ForAsync
		// read it.
		foreach (Person child in children.Where(c => string.IsNullOrWhiteSpace(c.Nationality)))
		{
			child.Nationality = Dutch;
			child.UpdatedAt = now;
			_audit.Add("person.nationality_from_parents", child.ClientCustomerId, nameof(Person), child.Id.ToString(),
				new { child.DisplayName, Nationality = Dutch, Law = LawReference, reason });
		}

		await _db.SaveChangesAsync(ct);
		// Counts every loaded child, including any that the check above skipped.
		return children.Count;
	}

	/// <summary>
	/// Runs <see cref="ApplyAsync"/> once over every child with a current parent relation and no nationality, and
	/// records in <see cref="Setting"/> under <see cref="OnceKey"/> that it has been done.
	/// </summary>
	public async Task<int> ApplyToExistingOnceAsync(CancellationToken ct = default)
	{
		// The marker only exists once the pass has saved, so a pass that throws will run again
		// next time.
		if (await _db.Settings.AnyAsync(s => s.Key == OnceKey, ct))
		{
			return 0;
		}

		List<Guid> childIds = await _db.PersonRelations.AsNoTracking()
			.Where(r => r.Kind == RelationKind.ParentOf && !r.Suppressed && r.Until == null && (r.RelatedPerson.Nationality == null || r.RelatedPerson.Nationality == ""))
			.Select(r => r.RelatedPersonId).Distinct()
			.ToListAsync(ct);
		int filled = await ApplyAsync(childIds, "existing children, once", ct);
		// The marker is added even when nothing was filled, so an empty pass is not repeated.
		_db.Settings.Add(new Setting { Key = OnceKey, Value = "1", UpdatedAt = _clock.GetUtcNow() });
		await _db.SaveChangesAsync(ct);
		return filled;
	}

	/// <summary>
	/// Takes over whatever code the parents agree on, Dutch or not, as a staff action; returns null
	/// when there is no such agreement.
	/// </summary>
	public async Task<string?> TakeOverAsync(Guid childId, CancellationToken ct = default)
	{
		Dictionary<Guid, NationalityFromParents> outcome = await ForAsync([childId], ct);
		if (!outcome.TryGetValue(childId, out NationalityFromParents? both))
		{
			return null;
		}

		// SingleAsync throws if the child was removed after ForAsync read it.
		Person child = await _db.Persons.SingleAsync(p => p.Id == childId, ct);
		child.Nationality = both.Code;
		child.UpdatedAt = _clock.GetUtcNow();
		_audit.Add("person.nationality_from_parents", child.ClientCustomerId, nameof(Person), child.Id.ToString(),
			new { child.DisplayName, Nationality = both.Code, Law = "both legal parents, taken over by staff", reason = "staff" });
		await _db.SaveChangesAsync(ct);
		return both.Code;
	}
}

/// <summary>The nationality both legal parents agree on. <c>Automatic</c> is whether it may be filled in without
/// staff, which holds only for the Dutch case.</summary>
public sealed record NationalityFromParents(string Code, bool Automatic);
