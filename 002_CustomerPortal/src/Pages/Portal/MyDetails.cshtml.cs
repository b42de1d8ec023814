using CustomerPortal.Data;
using CustomerPortal.Services;
using CustomerPortal.Services.SelfService;

using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Pages.Portal;

/// <summary>
/// "Mein Datensatz": a client looks at their own record and proposes changes.
/// <br/>
/// It stays on the client's side. The client only sees their household; what
/// they propose is checked and imported by the advisor.
/// </summary>
public class MyDetailsModel(CurrentCustomer currentCustomer, PersonProposals proposals,
	CustomerPortal.Data.AppDbContext db, IStringLocalizer<SharedResource> L,
	Services.Persons.ChildNationality childNationality, Services.Onboarding.KnownAcross across) : PageModel
{
	public Customer? Customer { get; private set; }
	public List<ConnectedPerson> People { get; private set; } = [];

	/// <summary>How complete the record is - shown, not measured as a score.</summary>
	public Completeness? Completeness { get; private set; }

	public PersonProposals Proposals => proposals;

	/// <summary>
	/// May this member bring in people for the family? Right when they have their
	/// own record in the household. Whoever only belongs through the company is a
	/// contact person, not a client.
	/// </summary>
	public bool CanAddFamily { get; private set; }

	/// <summary>
	/// The client's own partner record, shown as its own card. Only when the
	/// client has their own record in the household.
	/// </summary>
	public ConnectedPerson? OwnPartner { get; private set; }

	/// <summary>
	/// What each child's nationality can be derived from, by the parents.
	/// </summary>
	public Dictionary<Guid, Services.Persons.NationalityFromParents> NationalityHints { get; private set; } = [];

	/// <summary>
	/// Changes that are proposed but not yet applied - what the client sees before
	/// they are on the card, marked "Sent".
	/// </summary>
	public Dictionary<(Guid PersonId, string Field), string?> Pending { get; private set; } = [];

	/// <summary>What has been sent recently, so the client can see what became of it.</summary>
	public List<PersonProposal> Recent { get; private set; } = [];

	/// <summary>The names to show, by person.</summary>
	public Dictionary<Guid, string> Names { get; private set; } = [];

	/// <summary>For the step hints: what kind of company this is. No form, no hint.</summary>
	public LegalForm? LegalForm { get; private set; }

	/// <summary>
	/// A business relationship contributes its company and role - and nothing
	/// besides.
	/// </summary>
	public static bool NameAndRoleOnly(ConnectedPerson c) => c.Kind == ConnectedKind.Company && !c.Editable;

	/// <summary>The values of proposed changes, by person and field.</summary>
	[BindProperty]
	public Dictionary<string, string?> Values { get; set; } = [];

	public async Task<IActionResult> OnGetAsync() => await LoadAsync() is not null ? Page() : Forbid();

	/// <summary>Propose changes to a person in the household.</summary>
	public async Task<IActionResult> OnPostProposeAsync(Guid personId)
	{
		// Loading again on post makes sure the actor and household are checked against the current
		// state before any proposal is accepted.
		var actor = await LoadAsync();
		if (actor is null)
		{
			return Forbid();
		}

		var (errors, count) = await proposals.ProposeAsync(Customer!, actor, personId, Values,
			HttpContext.RequestAborted);

		// A count of zero means nothing differed from the stored values, so a different message is
		// shown.
		return Done(errors,
			count == 0 ? L["No changes."].Value : L["Thank you! Your advisor checks the details and then adds them."].Value);
	}

	/// <summary>
	/// Bring a new person in - the client only specifies who they are; the
	/// advisor checks and adds them.
	/// </summary>
	public async Task<IActionResult> OnPostAddPersonAsync(RelationKind kind)
	{
		var actor = await LoadAsync();
		if (actor is null)
		{
			return Forbid();
		}

		var errors = await proposals.ProposeNewPersonAsync(Customer!, actor, kind, Values,
			HttpContext.RequestAborted);

		return Done(errors, L["Thank you! Your advisor checks the details and then adds them."].Value);
	}

	/// <summary>Afterwards: errors back into the form, otherwise what was sent - then back to the start.</summary>
	private RedirectToPageResult Done(List<string> errors, string message)
	{
		if (errors.Count > 0)
		{
			TempData["Error"] = string.Join(" ", errors);
		}
		else
		{
			TempData["Message"] = message;
		}

		// Redirecting after the post means a refresh never sends the proposal twice. Messages are
		// carried over in TempData.
		return RedirectToPage();
	}

	private async Task<ProposalActor?> LoadAsync()
	{
		var customer = await currentCustomer.GetAsync(HttpContext.RequestAborted);
		if (customer is null)
		{
			return null;
		}

		// Being signed in is not enough. Without an actor for this customer the page answers
		// Forbid, and no properties are filled.
		var actor = await proposals.ActorAsync(User, customer.Id, HttpContext.RequestAborted);
		if (actor is null)
		{
			return null;
		}

		Customer = customer;
		People = await proposals.ConnectedAsync(customer.Id, actor.PersonId, HttpContext.RequestAborted);
		// Only a client with their own record in the household may propose family members.
		CanAddFamily = People.Any(p => p.Kind == ConnectedKind.Self);

		var self = People.FirstOrDefault(p => p.Kind == ConnectedKind.Self);
		// Only the partner anchored to the client's own record, not a partner of some other
		// household member.
		OwnPartner = self is null ? null
			: People.FirstOrDefault(p => p.Kind == ConnectedKind.Partner && p.AnchorId == self.Person.Id);

		// Only editable children get nationality hints.
		var childIds = People.Where(p => p.Kind == ConnectedKind.Child && p.Editable)
			.Select(p => p.Person.Id).ToList();
		NationalityHints = await childNationality.ForAsync(childIds, HttpContext.RequestAborted);

		Completeness = await proposals.CompletenessAsync(customer.Id, actor.PersonId,
			HttpContext.RequestAborted, actor.UserId);

		// Only what goes to people of the household; a company proposal has none.
		var ids = People.Select(p => p.Person.Id).ToList();
		// ...and only those one may change - the role relationships show, without
		// being editable, and take no proposal.
		var editable = People.Where(p => p.Editable).Select(p => p.Person.Id).ToList();

		var all = await db.PersonProposals.AsNoTracking()
			.Where(p => p.CustomerId == customer.Id && p.Status == ProposalStatus.Pending
				&& p.PersonId != null)
			.ToListAsync();
		// Only pending proposals about people shown on this page reach the cards. A pending
		// proposal for someone outside the household is dropped here, even though the query above
		// loaded it for the whole customer.
		Pending = all.Where(p => ids.Contains(p.PersonId!.Value))
			.ToDictionary(p => (p.PersonId!.Value, p.Field), p => p.NewValue);

		// Values still waiting elsewhere for the editable people are shown too,
		// unless a proposal for the same field is already pending.
		var waiting = await across.WaitingAsync(editable, actor.UserId, HttpContext.RequestAborted);
		foreach (var ((personId, field), value) in waiting)
		{
			// TryAdd keeps a proposal already pending for the same person and field, so a value
			// waiting elsewhere never overwrites it.
			Pending.TryAdd((personId, field), value.Value);
		}

		// The last proposals - including those that were taken over or refused,
		// so the client sees what became of a change they sent. Their own, those
		// for the people of the household, those for people brought in next to
		// them, and the company's.
		var since = DateTimeOffset.UtcNow.AddDays(-90);
		// Company contacts that show only name and role are left out, so their proposals from
		// other users stay hidden.
		var household = People.Where(p => !NameAndRoleOnly(p)).Select(p => p.Person.Id).ToHashSet();
		var firm = await db.PersonProposals.AsNoTracking()
			.Where(p => p.CustomerId == customer.Id).ToListAsync();
		// Keeps proposals from the last 90 days, newest first, capped at 60. A proposal counts if
		// the actor sent it, or if it is about a household person. Otherwise, with no PersonId, it
		// counts when NewPersonKey is null (a proposal about the company) or when the new person
		// is related to a household person.
		Recent = firm.Where(p => p.ProposedAt > since)
			.Where(p => p.ProposedByUserId == actor.UserId
				|| (p.PersonId != null ? household.Contains(p.PersonId.Value)
					: p.NewPersonKey == null || (p.RelatedToPersonId != null && household.Contains(p.RelatedToPersonId.Value))))
			.OrderByDescending(p => p.ProposedAt).Take(60).ToList();

		LegalForm = await db.CompanyProfiles.AsNoTracking()
			.Where(p => p.CustomerId == customer.Id).Select(p => p.LegalForm).FirstOrDefaultAsync(
				HttpContext.RequestAborted);

		Names = People.ToDictionary(p => p.Person.Id, p => p.Person.DisplayName);
		return actor;
	}

	/// <summary>The name of the person a proposal is about.</summary>
	public string NameOf(PersonProposal p)
	{
		if (p.PersonId is { } id)
		{
			// A person no longer in the household gives an empty name.
			return Names.GetValueOrDefault(id, "");
		}

		if (PersonProposals.IsCompanyProposal(p))
		{
			// Customer is set whenever LoadAsync succeeded, which the page requires before
			// rendering.
			return Customer!.DisplayName;
		}

		// A proposed new person has no record yet. Their name is put together from the FirstName,
		// NamePrefix and LastName proposals that share its NewPersonKey, skipping missing parts.
		// For example, "Anna", none, "Berg" gives "Anna Berg". Only proposals in Recent are
		// searched.
		var group = Recent.Where(r => r.NewPersonKey == p.NewPersonKey).ToList();
		return string.Join(" ", new[] { "FirstName", "NamePrefix", "LastName" }
			.Select(f => group.FirstOrDefault(g => g.Field == f)?.NewValue).Where(v => v != null));
	}
}
