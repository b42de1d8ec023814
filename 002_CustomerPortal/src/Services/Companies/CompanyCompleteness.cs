using CustomerPortal.Data;
using CustomerPortal.Services.Companies;
using CustomerPortal.Services.Persons;
using CustomerPortal.Services.Wwft;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.Companies;

/// <summary>
/// What is still missing from a company, shown to everyone who works with it.
/// Every item says what cannot happen until it is filled in, because people
/// read "email is missing" very differently from "emails are not sent".
/// </summary>
public class CompanyCompleteness(
    AppDbContext db,
    WwftService wwft,
    StructureEditor structures,
    StructureValidation validation,
    TimeProvider clock,
    AutoInvitations invitations)
{
    /// <summary>
    /// The constants are paired as what is missing and what cannot happen because of it. The item
    /// texts hold placeholders that are filled from PageArgs.
    /// </summary>
    public const string NoEmail = "No e-mail address on the company or a contact";
    public const string NoEmailEffect = "Emails (document requests, reminders, invitations) are not sent";

    public const string NoKvk = "No KvK number";
    public const string NoKvkEffect = "KvK check and extract are not possible";

    public const string NoUbo = "Ownership or percentages missing in the structure";
    public const string NoUboEffect = "UBOs cannot be determined (Wwft file incomplete)";

    public const string NoAccount = "No contact with a portal account";
    public const string NoAccountEffect = "The client cannot sign in or sign documents";

    public const string EmptyBoxesText = "Boxes in the structure still empty";
    public const string EmptyBoxesEffect = "Those companies and persons are not linked yet";

    /// <summary>
    /// {0} is the number of illegal links.
    /// </summary>
    public const string NotLegal = "The structure does not fit the legal form ({0} link(s))";
    public const string NotLegalEffect = "Dutch law does not allow it: fix or remove it with one click";

    public const string NoContact = "No contact person with an e-mail address";
    public const string NoContactEffect = "Missing details cannot be asked from the client";

    public const string RequirementEffect = "Dutch law asks for it; the client is asked in the portal";

    /// <summary>
    /// {0} is the node name and {1} is the total formatted by CompanyGroups.FormatShare.
    /// </summary>
    public const string NotHundred = "{0}: the percentages add up to {1}, not 100 %";

    /// <summary>
    /// A person in the company without an e-mail address can never get into the portal.
    /// </summary>
    public const string NoPersonEmail = "{0} person(s) in the company without an e-mail address";
    public const string NoPersonEmailEffect = "They cannot get their own login; the client cannot fill in their details";

    public const string NotHundredEffect = "The UBOs may be wrong until the owners add up to 100 %";

    public const string PersonNeedEffect = "Required for this kind of client; each person gets their own login";

    /// <summary>
    /// A company's contacts who have an e-mail address but no invitation yet.
    /// </summary>
    public const string NotInvited = "{0}: not invited yet";
    public const string NotInvitedEffect = "Gets the company portal with their own login once invited";
    public const string WwftOpen = "The Wwft is not finished yet";
    public const string WwftOpenEffect = "The client due diligence is not recorded yet";

    public const string NoAdvisor = "No advisor";
    public const string NoAdvisorEffect = "Notifications about this company reach nobody: choose a new advisor";

    /// <summary>
    /// Where the company's people are edited, and the tab that opens there.
    /// </summary>
    public const string PeoplePage = "/Admin/Customers/Details";
    public const string PeopleFragment = "tab-people";

    public static List<CompletenessItem> Evaluate(CompletenessFacts f)
    {
        var items = new List<CompletenessItem>();

        // The e-mail item appears only when the company, its invoice address and every contact or
        // active person all lack an address.
        if (!f.HasCompanyEmail && !f.HasContactEmail)
            items.Add(new CompletenessItem(
                NoEmail, NoEmailEffect, "/Admin/Customers/Company", FragmentId: "address"));

        if (!f.HasPortalAccount)
            items.Add(new CompletenessItem(
                NoAccount, NoAccountEffect, PeoplePage, FragmentId: PeopleFragment));

        // Private individuals, foreign clients and estates are not expected to have a KvK number.
        if (!f.HasKvk && f.LegalForm is not (LegalForm.PrivateIndividual or LegalForm.ForeignEntity or LegalForm.Estate))
            items.Add(new CompletenessItem(
                NoKvk, NoKvkEffect, "/Admin/Customers/Company", FragmentId: "general"));

        // A private individual has no UBOs to determine.
        if (f.UbosUndetermined && f.LegalForm != LegalForm.PrivateIndividual)
            items.Add(new CompletenessItem(NoUbo, NoUboEffect, "/Admin/Customers/Structure"));

        if (f.EmptyBoxes > 0)
            items.Add(new CompletenessItem(EmptyBoxesText, EmptyBoxesEffect, "/Admin/Customers/Structure"));

        return items;
    }

    public async Task<List<CompletenessItem>> CheckAsync(Guid customerId, CancellationToken ct = default)
    {
        var customer = await db.Customers.AsNoTracking()
            .Where(x => x.Id == customerId)
            .Select(x => new
            {
                Form = x.Profile != null ? x.Profile.LegalForm : LegalForm.Unknown,
                Email = x.Profile != null ? x.Profile.Email : null,
                InvoiceEmail = x.Profile != null ? x.Profile.InvoiceEmail : null,
                Kvk = x.Profile != null ? x.Profile.KvkNumber : null,
                x.IsZzp,
                x.DisplayName,
            })
            .SingleOrDefaultAsync(ct);

        // An unknown customerId gives an empty list, not an error.
        if (customer == null) return new();

        // A zzp or private individual has no board, shareholders or articles to draw.
        var isNatural = !ClientKinds.HasStructure(customer.Form, customer.IsZzp);

        // Today is taken as the UTC date. A role whose EndDate is today still counts as active.
        var today = DateOnly.FromDateTime(clock.GetUtcNow().UtcDateTime);
        var contacts = await db.ContactUsers(customerId, today)
            .AsNoTracking()
            .Where(u => u.IsActive)
            .Select(u => u.Email)
            .ToListAsync(ct);

        var hasActivePeople = await db.PersonCompanyRoles.AsNoTracking()
            .Where(r => r.CustomerId == customerId
                        && (r.EndDate == null || r.EndDate >= today)
                        && r.Person.Email != null && r.Person.Email != ""
                        && r.Person.DateOfDeath == null)
            .AnyAsync(ct);

        var undetermined = false;
        var emptyBoxes = 0;
        var missing = new List<CompletenessItem>();

        if (!isNatural)
        {
            var graph = await structures.LoadAsync(customerId, ct);
            if (graph is not null)
            {
                // A structure where the shares do not add up to 100 % is a drawing
                // that cannot be believed, and it says so before the UBOs are read.
                foreach (var (node, _, total) in ShareBalance.NotHundred(graph))
                    missing.Add(new CompletenessItem(
                        NotHundred,
                        NotHundredEffect,
                        "/Admin/Customers/Structure",
                        FragmentId: "structure-drawing",
                        PageArgs: [node.Name, CompanyGroups.FormatShare(total)]));

                var boxes = graph.Nodes;
                // Draft nodes are the boxes that were drawn but are not linked yet, for example 3
                // drafts give one EmptyBoxes item.
                emptyBoxes = boxes.Count(n => n.IsDraft);

                // Draft edges never count as owners.
                var anchor = graph.Anchor;
                // An owner counts only when its edge points at the anchor and is not a draft.
                // Either the role is an ownership role, or it is CompanyRole.Owner, which is
                // accepted even if IsOwnership does not list it.
                var hasOwners = graph.Edges.Any(e =>
                    e.To == anchor && e.Source != EdgeSource.Draft && StructureRoles.IsOwnership(e.Role)
                    || e.To == anchor && e.Role == CompanyRole.Owner && e.Source != EdgeSource.Draft);

                // Cannot be decided while percentages or owners are missing.
                var companies = await wwft.UboCompaniesAsync(customerId, ct);
                var ubos = UboFinder.Find(customerId, companies, await wwft.RegimeAsync(ct));
                // The UBOs count as undetermined if any box lacks a percentage, if UboFinder has
                // an owner whose share is unknown, or if this legal form must name owners and none
                // are drawn. Any one of these is enough.
                undetermined = StructureChecks.MissingPercentages(graph, anchor).Count > 0
                               || UboFinder.ShareUnknown(customerId, companies, ubos).Count > 0
                               || (NeedsOwners(customer.Form) && !hasOwners);
            }
        }

        // HasPortalAccount counts every active contact user, even one without an e-mail address.
        // HasContactEmail is also true when an active, living person in the company has an e-mail
        // address, even without a login.
        var items = new List<CompletenessItem>(Evaluate(new CompletenessFacts(
            customer.Form,
            HasCompanyEmail: !string.IsNullOrWhiteSpace(customer.Email) || !string.IsNullOrWhiteSpace(customer.InvoiceEmail),
            HasContactEmail: contacts.Any(e => !string.IsNullOrWhiteSpace(e))
                || hasActivePeople,
            HasKvk: !string.IsNullOrWhiteSpace(customer.Kvk),
            HasPortalAccount: contacts.Count > 0,
            UbosUndetermined: undetermined,
            EmptyBoxes: emptyBoxes)));

        // Share warnings come after the items from Evaluate, so the fixed checks keep their order
        // at the top.
        items.AddRange(missing);

        // True only when the customer has an account manager whose account is inactive.
        var noAdvisor = await db.Customers.AsNoTracking()
            .AnyAsync(x => x.Id == customerId && !x.AccountManager!.IsActive, ct);
        if (noAdvisor)
            items.Insert(0, new CompletenessItem(
                NoAdvisor, NoAdvisorEffect, "/Admin/Customers/Company", FragmentId: "office"));

        // People in the company with no e-mail address and no active login.
        var people = await db.PersonCompanyRoles.AsNoTracking()
            .Where(r => r.CustomerId == customerId
                        && (r.EndDate == null || r.EndDate >= today)
                        && r.Person.DateOfDeath == null
                        && (r.Person.Email == null || r.Person.Email == "")
                        && !db.Users.Any(u => u.PersonId == r.PersonId && u.IsActive))
            .Select(r => new { r.PersonId, r.Person.DisplayName })
            .Distinct()
            .ToListAsync(ct);

        // The list pattern matches a list with at least one person. An empty result adds no item.
        if (people is [_, ..])
        {
            // Who they are, in the item itself, so that a company with one contact
            // asks about that one instead of just "someone".
            var names = people
                .DistinctBy(p => p.PersonId)
                .Select(p => p.DisplayName)
                .Order(StringComparer.CurrentCultureIgnoreCase)
                .ToList();
            // The count fills {0} in NoPersonEmail. The joined names go in as the item's extra
            // text, for example "Bakker, Jansen" with count 2.
            items.Add(new CompletenessItem(
                NoPersonEmail, NoPersonEmailEffect, PeoplePage, PeopleFragment,
                [names.Count], null, string.Join(", ", names)));
        }

        foreach (var person in await invitations.NotInvitedAsync(customerId, ct))
            items.Add(new CompletenessItem(
                NotInvited, NotInvitedEffect, PeoplePage, PeopleFragment,
                PageArgs: [person.Person.DisplayName], RelatedPersonId: person.Person.Id));

        // Only an active client is chased about its Wwft; for the others it stays
        // on the record, but it is no longer an open task.
        var active = await db.Customers.AsNoTracking()
            .AnyAsync(x => x.Id == customerId && x.Status == CustomerStatus.Active, ct);
        // Only active clients get an open Wwft item. A single completed file is enough to close
        // it.
        if (active)
        {
            var finished = await db.WwftFiles.AsNoTracking()
                .AnyAsync(f => f.CustomerId == customerId && f.CompletedAt != null, ct);
            if (!finished)
                items.Add(new CompletenessItem(
                    WwftOpen, WwftOpenEffect, PeoplePage, FragmentId: "tab-wwft"));
        }

        // The issues are fetched once and filtered differently for natural clients and for clients
        // with a structure.
        var issues = await validation.IssuesAsync(customerId, ct: ct);

        if (isNatural)
        {
            // A zzp has no structure page: everything it shows about itself is on the
            // client page's profile, so the links point there.
            var roles = (await db.PersonCompanyRoles.AsNoTracking()
                .Where(r => r.CustomerId == customerId
                            && (r.EndDate == null || r.EndDate >= today)
                            && r.Person.DateOfDeath == null)
                .Select(r => new { r.PersonId, r.Role })
                .ToListAsync(ct))
                .Select(r => (r.PersonId, r.Role))
                .ToList();

            // The required persons are checked against the roles that are still running, held by
            // people who are alive.
            foreach (var need in ClientKinds.Unmet(ClientKinds.RequiredPersons(customer.Form, customer.IsZzp, StructureKind.Auto), roles))
                items.Add(new CompletenessItem(
                    need.Text, PersonNeedEffect, PeoplePage, FragmentId: PeopleFragment, PageArgs: ClientKinds.Args(need, customer.DisplayName, roles)));

            // StructureItems only reports illegal links and Missing issues. Keeping only
            // non-Missing issues plus "contact.missing" means a natural client sees the illegal
            // count and the contact question, and no requirement questions about a structure it
            // does not have.
            items.AddRange(StructureItems(issues.Where(i =>
                i.Severity != IssueSeverity.Missing || i.Code == "contact.missing").ToList(), noEmailShown: items.Any(i => i.Missing == NoEmail), PeoplePage, PeopleFragment));
            return items;
        }

        items.AddRange(StructureItems(issues, noEmailShown: items.Any(i => i.Missing == NoEmail), "/Admin/Customers/Structure", "structure-issues"));
        return items;
    }

    /// <summary>The edge problems on the client's portal, the advice and the company page.</summary>
    public static IEnumerable<CompletenessItem> StructureItems(
        IReadOnlyCollection<StructureIssue> issues, bool noEmailShown, string page = "/Admin/Customers/Structure", string fragment = "structure-issues")
    {
        var illegal = issues.Count(i => i.Severity == IssueSeverity.Illegal);
        if (illegal > 0)
            yield return new CompletenessItem(NotLegal, NotLegalEffect, page, FragmentId: fragment,
                PageArgs: [illegal]);

        // Codes starting with "percent." are left out here because missing percentages already
        // appear through NotHundred and the undetermined-UBO item.
        foreach (var issue in issues.Where(i => i.Severity == IssueSeverity.Missing && !i.Code.StartsWith("percent.", StringComparison.Ordinal)))
        {
            if (issue.Code == "contact.missing")
            {
                // The "no contact" question is dropped when NoEmail is already in the list, so the
                // same gap is not reported twice.
                if (noEmailShown) continue; // already counted by the e-mail check
                yield return new CompletenessItem(NoContact, NoContactEffect, page, FragmentId: fragment);
                continue;
            }
            // A question about a named relation says who: without the name the
            // client page asked, for example, about "this contact person".
            yield return new CompletenessItem(issue.Text, RequirementEffect, page, FragmentId: fragment,
                PageArgs: issue.WithName ? [issue.NodeName!, ..issue.Args] : issue.Args);
        }
    }

    /// <summary>
    /// Which kinds of client have to say who their owners are.
    /// </summary>
    public static bool NeedsOwners(LegalForm form)
    {
        // The form is first mapped by LegalForms.RuleForm, so a variant form follows the rules of
        // the form it maps to.
        return LegalForms.RuleForm(form) is LegalForm.PrivateLimitedCompany or LegalForm.PublicLimitedCompany or LegalForm.StichtingAdministratiekantoor or LegalForm.GeneralPartnership or LegalForm.LimitedPartnership or LegalForm.ProfessionalPartnership;
    }
}
