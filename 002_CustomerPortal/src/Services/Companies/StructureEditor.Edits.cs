/*
 * Edits a customer's ownership structure, which has two kinds of parts: draft boxes and links
 * stored as serialized text on the anchor customer, and real edges backed by parent moves,
 * certificates, person roles or company relations. Filling a draft box points its links at a real
 * key and saves the draft, then creates the links that no longer touch a draft key. Edge edits
 * first resolve the edge and then dispatch on its source. Most steps save through the shared Db
 * context and return an Outcome with a localized message.
 */
using CustomerPortal.Data;
using System.ComponentModel.DataAnnotations;
using CustomerPortal.Services.Persons;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace CustomerPortal.Services.Companies;

public partial class StructureEditor
{
	/// <summary>
	/// Swaps a draft box for the real node realKey. Every link end equal to the box key is
	/// rewritten to realKey, and links that become self-loops are dropped. For example, with
	/// realKey c:5, a link from the box to c:5 becomes c:5 to c:5 and is removed.
	/// </summary>
	private async Task<Outcome> FillAsync(
		Customer anchor, StructureDraft draft, DraftBox box, string realKey, CancellationToken ct)
	{
		string boxKey = StructureKeys.Draft(box.Key);
		draft.Boxes.Remove(box);
		draft.Links = draft.Links
			.Select(l => l with
			{
				From = l.From == boxKey ? realKey : l.From,
				To = l.To == boxKey ? realKey : l.To,
			})
			.Where(l => l.From != l.To)
			.ToList();
        // Links with neither end starting with "d:" leave the draft and become real links below.
        // Links that still touch another draft box stay in the draft.
        var ready = draft.Links.Where(l => !l.From.StartsWith("d:", StringComparison.Ordinal)
                                        && !l.To.StartsWith("d:", StringComparison.Ordinal)).ToList();
        draft.Links = draft.Links.Except(ready).ToList();
		anchor.StructureDraft = draft.Write();
		Log.Add("group.box_filled", anchor.Id, "Customer", anchor.Id.ToString(),
			new { structurename = anchor.DisplayName, Label = box.Label, Key = realKey });
		// The draft is saved before the real links are created. If a link fails, the box stays
		// filled and the failure only shows up in the returned message.
		await Db.SaveChangesAsync(ct);

		var problems = new List<string>();
		foreach (var line in ready)
		{
			var from = StructureKeys.Parse(line.From);
			var to = StructureKeys.Parse(line.To);
			// Only links whose target is a company ('c') are created, and a 'p' source is passed
			// as a person. Other ready links were already taken out of the draft, so they are
			// neither created nor kept.
			if (from is (var fromKind, var fromId, _) && to is ('c', var toId, _))
			{
				var o = await LinkRealAsync(fromKind == 'p', fromId, toId,
					line.Role, line.Percent, ct);
				if (!o.Ok) problems.Add(o.Message);
			}
		}

		// A company that fills a Stak box is switched to Stak only while its kind is still Auto.
		// Any other kind is left as it is.
		if (box.Kind == StructureKind.Stak && StructureKeys.Parse(realKey) is ('c', var id, _))
		{
			var stak = await Db.Customers.SingleOrDefaultAsync(
				c => c.Id == id && c.StructureKind == StructureKind.Auto, ct);
			if (stak != null)
				await Groups.SetKindAsync(stak.Id, StructureKind.Stak, ct);
		}
		return problems.Count == 0
			? new Outcome(true, L["Box filled."])
			: new Outcome(false, L["Box filled, but not every line could be saved: {0}", string.Join(" ", problems)]);
	}

	/// <summary>
	/// Changes the percent only for roles where StructureRoles.HasPercent is true. The write is
	/// then handed to the store that backs the edge's source.
	/// </summary>
	public async Task<Outcome> SetPercentAsync(
		Guid anchorId, string edgeRef, decimal? percent, CancellationToken ct = default)
	{
		var edge = await EdgeAsync(anchorId, edgeRef, ct);
		if (edge == null)
			return Outcome.Error(L["This line no longer exists."]);
		if (!StructureRoles.HasPercent(edge.Role))
			return Outcome.Error(L["This role has no percentage."]);

		switch (edge.Source)
		{
			case EdgeSource.Parent:
				var move = await Groups.MoveAsync(edge.RecordId,
					StructureKeys.Parse(edge.From)!.Value.id, percent, ct);
				return move.Ok ? new Outcome(true, move.Message) : Outcome.Error(move.Message);

			case EdgeSource.Certificate:
				var error = await Groups.SetCertificateHolderAsync(
					StructureKeys.Parse(edge.To)!.Value.id, StructureKeys.Parse(edge.From)!.Value.id, percent, ct);
				return error != null ? Outcome.Error(L[error]) : new Outcome(true, L["Saved."]);

			case EdgeSource.PersonRole:
				var row = await Db.PersonCompanyRoles.AsNoTracking().SingleAsync(r => r.Id == edge.RecordId, ct);
				var rerror = await Persons.UpdateRoleAsync(row.Id, percent, row.IsUbo, row.Title,
					row.StartDate, row.EndDate, ct);
				return rerror != null ? Outcome.Error(rerror) : new Outcome(true, L["Saved."]);

			case EdgeSource.Relation:
				var relation = await Db.CompanyRelations.Include(r => r.Customer).Include(r => r.Holder)
					.SingleAsync(r => r.Id == edge.RecordId, ct);
				// Runs the link checks with this relation's id given as the link being replaced.
				// The percent is written only if the check returns no error.
				var check = await Guard.CheckCompanyLinkAsync(relation.HolderCustomerId,
					relation.CustomerId, relation.Role, percent,
					new LinkBeingReplaced(null, false, relation.Id), ct);
				if (check != null) return Outcome.Error(check);
				var was = relation.SharePercent;
				relation.SharePercent = percent;
				// Audits the old and new percent before the single save.
				AuditRelation(relation.Customer, relation.Holder, relation.Role, was, percent, "set");
				await Db.SaveChangesAsync(ct);
				return new Outcome(true, L["Saved."]);

			case EdgeSource.Draft:
				var anchor = await Db.Customers.SingleAsync(c => c.Id == anchorId, ct);
				var draft = StructureDraft.Read(anchor.StructureDraft);
				// edge.Index is a position in the draft's Links list, which is read fresh from the
				// anchor here.
				draft.Links[edge.Index] = draft.Links[edge.Index] with { Percent = percent };
				anchor.StructureDraft = draft.Write();
				await Db.SaveChangesAsync(ct);
				return new Outcome(true, L["Saved."]);
		}
		// Reached when the edge source matches none of the cases above.
		return Outcome.Error(L["This role has no percentage."]);
	}

	/// <summary>
	/// Only draft keys ('d') are accepted. The box, every link touching it and its layout position
	/// are removed, then saved together.
	/// </summary>
	public async Task<Outcome> RemoveBoxAsync(Guid anchorId, string boxKey, CancellationToken ct = default)
	{
		var anchor = await Db.Customers.SingleOrDefaultAsync(c => c.Id == anchorId, ct);
		if (anchor == null || StructureKeys.Parse(boxKey) is not ('d', _, var key))
			return Outcome.Error(L["This box no longer exists."]);

		var draft = StructureDraft.Read(anchor.StructureDraft);
		draft.Boxes.RemoveAll(b => b.Key == key);
		draft.Links.RemoveAll(l => l.From == boxKey || l.To == boxKey);
		anchor.StructureDraft = draft.Write();

		var layout = StructureLayout.Read(anchor.StructureLayout);
		layout.Positions.Remove(boxKey);
		anchor.StructureLayout = layout.Write();
		await Db.SaveChangesAsync(ct);
		return new Outcome(true, L["Box removed."]);
	}

	public async Task<Outcome> NewPersonAsync(
		Guid anchorId, string name, string? fill, CancellationToken ct = default)
	{
		var (first, tussen, last) = PersonNames.Split(name);
		// Rejected when the split name has no first or last part, or when the trimmed input is
		// longer than 200 characters.
		if (first.Length + last.Length == 0 || (name ?? "").Trim().Length > 200)
			return Outcome.Error(L["Fill in the person's name."]);

		var person = await Persons.CreateAsync(new PersonInput(
			null, first, tussen, last,
			null, null, null, null, null, null, null, null, null, null,
			null, null, null, null,
			Gender.Unknown), ct);

		var key = StructureKeys.Person(person.Id);
		var message = L["{0} added.", person.DisplayName].Value;
		// The person stays created even if linking fails. The outcome's Ok then follows the link
		// result, and the new key is returned either way.
		if (fill != null)
		{
			var filled = await LinkAsync(anchorId, key, fill, CompanyRole.Shareholder, null, ct);
			return new Outcome(filled.Ok, message + " " + filled.Message, key);
		}
		return new Outcome(true, message, key);
	}

	/// <summary>
	/// Changes a role by creating the new link before removing the old one, so a rejected role
	/// leaves the old line in place. If the unlink fails, both links remain and the unlink outcome
	/// is returned. Draft edges are refused, and the same role returns success without any change.
	/// </summary>
	public async Task<Outcome> ChangeRoleAsync(
		Guid anchorId, string edgeRef, CompanyRole role, CancellationToken ct = default)
	{
		var edge = await EdgeAsync(anchorId, edgeRef, ct);
		if (edge == null || edge.Source == EdgeSource.Draft)
			return Outcome.Error(L["This line no longer exists."]);
		if (edge.Role == role)
			return new Outcome(true, L["Saved."]);

		var linked = await LinkAsync(anchorId, edge.From, edge.To, role, edge.Percent, ct);
		if (!linked.Ok)
			return linked;

		var removed = await UnlinkAsync(anchorId, edgeRef, ct);
		// The role change is logged only when the edge ends at a company.
		if (StructureKeys.Parse(edge.To) is ('c', var companyId, _))
		{
			Log.Add("group.role_changed", companyId, "Customer", companyId.ToString(),
				new { From = edge.From, Before = edge.Role.ToString(), After = role.ToString(), Percent = Plain(edge.Percent) });
			await Db.SaveChangesAsync(ct);
		}
		return removed.Ok ? new Outcome(true, L["Role changed."]) : removed;
	}

	public async Task<Outcome> MakeContactAsync(
		Guid customerId, Guid personId, string email, CancellationToken ct = default)
	{
		var person = await Db.Persons.SingleOrDefaultAsync(p => p.Id == personId, ct);
		var company = await Db.Customers.AsNoTracking()
			.Where(c => c.Id == customerId)
			.Select(c => c.DisplayName)
			.SingleOrDefaultAsync(ct);
		if (person == null || company == null)
			return Outcome.Error(L["This person no longer exists."]);

		var address = (email ?? "").Trim();
		var added = false;
		// An email is required only when the person has none. It must be non-empty, at most 320
		// characters and valid, and is stored in lower case. An existing email is kept and the
		// given address is ignored.
		if (string.IsNullOrWhiteSpace(person.Email))
		{
			if (address.Length == 0 || address.Length > 320 || !new EmailAddressAttribute().IsValid(address))
				return Outcome.Error(L["Fill in a valid email address."]);
			person.Email = address.ToLowerInvariant();
			person.UpdatedAt = Clock.GetUtcNow();
			person.UpdatedByName = Http.HttpContext?.User.Identity?.Name;
			added = true;
			AccessChanges.NoteEmail(Http.HttpContext, person.Id);
		}

		// A contact role counts as active when it has no end date or ends today or later.
		var today = Today();
		if (!await Db.PersonCompanyRoles.AnyAsync(
			    r => r.PersonId == personId && r.CustomerId == customerId
			         && r.Role == CompanyRole.Contact
			         && (r.EndDate == null || r.EndDate >= today), ct))
		{
			// Saves the email change first, so it persists even if adding the role fails.
			await Db.SaveChangesAsync(ct);
			var error = (await Persons.AddRoleWithNoticeAsync(new RoleInput(
				personId, customerId, CompanyRole.Contact, null, false, null, null, null), ct)).Item1;
			if (error != null)
				return Outcome.Error(error);
		}

		Log.Add("group.contact_made", customerId, "Customer", customerId.ToString(),
			new { Company = company, Person = person.DisplayName, PersonId = person.Id, Email = added ? person.Email : null });
		await Db.SaveChangesAsync(ct);
		return new Outcome(true, L["{0} is now the contact person of {1}.", person.DisplayName, company]);
	}

	/// <summary>
	/// Builds a holding name from the person's name. For example, prefix "de" with last name "Berg"
	/// gives "De Berg Holding B.V.": only the first letter of the prefix is uppercased. With an
	/// empty last name, every "B.V." is removed from the company name, in any case, so "Acme B.V."
	/// gives "Acme Holding B.V.".
	/// </summary>
	public static string HoldingName(string prefix, string lastName, string companyName)
	{
		var last = (lastName ?? "").Trim();
		if (last.Length == 0)
			return companyName.Replace("B.V.", "", StringComparison.OrdinalIgnoreCase).Trim() + " Holding B.V.";

		var pre = (prefix ?? "").Trim();
		var name = pre.Length != 0
			? char.ToUpperInvariant(pre[0]) + pre.Substring(1) + " " + last
			: last;
		return name + " Holding B.V.";
	}

	/// <summary>
	/// Key carries a structure key for the caller, such as the key of a newly created person.
	/// </summary>
	public sealed record Outcome(bool Ok, string Message, string? Key = null)
	{
		public static Outcome Error(string message) => new(false, message);
	}
}
