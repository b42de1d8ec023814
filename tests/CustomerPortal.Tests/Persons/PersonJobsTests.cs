/*
 * Exercises the persons features through HTTP, both as staff and through the client portal. Shared
 * helpers create persons through the edit form and build families with relations through the
 * family pages. They seed companies, roles and signed-in client logins straight into the database,
 * and post to handler URLs with a token taken from the page that hosts the form. Assertions read
 * the rendered HTML and also the database through DbAsync, which saves whatever the callback
 * changed. Scenarios cover the register and card, company roles, invitations, account linking,
 * fiscal partners and in-law relations, client proposals, photos, external contacts and ID
 * reminders.
 */
using System.Net;
using System.Text.RegularExpressions;
using CustomerPortal.Data;
using CustomerPortal.Services.Persons;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace CustomerPortal.Tests.Persons;

/// <summary>The persons part's jobs, through the pages as staff and clients use them.</summary>
public class PersonJobsTests
{
    /// <summary>
    /// Fills in only the first name, last name and country NL, plus the birth date or email when
    /// given.
    /// </summary>
    internal static async Task<Guid> AddPersonAsync(HttpClient admin, string first, string last, string? born = null, string? email = null)
    {
        var fields = new Dictionary<string, string> { ["Input.FirstName"] = first, ["Input.LastName"] = last, ["Input.Country"] = "NL" };
        if (born is not null) fields["Input.DateOfBirth"] = born;
        if (email is not null) fields["Input.Email"] = email;
        var created = await PortalFactory.PostFormAsync(admin, "/Admin/Persons/Edit", fields);
        Assert.Equal(HttpStatusCode.Redirect, created.StatusCode);
        // The new person's id is the last path segment of the redirect location.
        return Guid.Parse(PortalFactory.Location(created).Split('/').Last());
    }

    /// <summary>
    /// Every call runs in a fresh scope and calls SaveChangesAsync after the callback. A callback
    /// can therefore add or change entities without saving them itself, and for plain reads the
    /// save has nothing to write.
    /// </summary>
    internal static async Task<T> DbAsync<T>(PortalFactory portal, Func<AppDbContext, Task<T>> work)
    {
        using var scope = portal.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        var result = await work(db);
        await db.SaveChangesAsync();
        return result;
    }

    /// <summary>
    /// This static counter is never reset, so no two seeded advisors in the test process share an
    /// email address. The first one gets suffix 0.
    /// </summary>
    private static int advisorCount;

    /// <summary>An active BV with its advisor, as the companies part would have made it.</summary>
    internal static Task<Guid> CompanyAsync(PortalFactory portal, string name) => DbAsync(portal, db =>
    {
        var now = DateTimeOffset.UtcNow;
        var advisor = new AccountManager { Id = Guid.NewGuid(), DisplayName = "Adriaan Adviseur", Email = $"adriaan-{advisorCount++}@office.test", CreatedAt = now };
        // The name also serves as the customer key suffix, so each company in a test needs a
        // different name.
        var company = new Customer
        {
            Id = Guid.NewGuid(), CustomerKey = "K-" + name, DisplayName = name, AccountManagerId = advisor.Id, Status = CustomerStatus.Active,
            CreatedAt = now, UpdatedAt = now, Profile = new CompanyProfile { LegalForm = LegalForm.PrivateLimitedCompany },
        };
        db.AccountManagers.Add(advisor);
        db.Customers.Add(company);
        // Only the entities are added here; DbAsync saves them once the callback returns.
        return Task.FromResult(company.Id);
    });

    private static async Task<Guid> FamilyAsync(HttpClient admin, string name, params Guid[] members)
    {
        // Creating a family redirects to its details page, whose last segment is the family id.
        // Members are added on that page.
        var created = await PortalFactory.PostFormAsync(admin, "/Admin/Families/Edit", new Dictionary<string, string> { ["Input.Name"] = name });
        var page = PortalFactory.Location(created);
        foreach (var member in members)
        {
            // Reads the person's shown name from the card heading and passes it as the q search on
            // the family page before AddMember is posted with the person id.
            var shown = Regex.Match(await admin.GetStringAsync($"/Admin/Persons/Details/{member}"), "<h1 class=\"h3 mb-0\">([^<]+)").Groups[1].Value.Trim();
            await PortalFactory.PostFormAsync(admin, $"{page}?q={Uri.EscapeDataString(shown)}", new Dictionary<string, string> { ["personId"] = member.ToString() }, "AddMember");
        }
        return Guid.Parse(page.Split('/').Last());
    }

    /// <summary>
    /// The relation kind is posted as its integer enum value. Callers get the response so they can
    /// check the redirect.
    /// </summary>
    private static Task<HttpResponseMessage> RelateAsync(HttpClient admin, Guid family, Guid person, RelationKind kind, Guid related)
        => PortalFactory.PostFormAsync(admin, $"/Admin/Families/Details/{family}", new Dictionary<string, string>
        {
            ["personId"] = person.ToString(), ["kind"] = ((int)kind).ToString(), ["relatedPersonId"] = related.ToString(),
        }, "AddRelation");

    [Fact]
    public async Task Person_register_shows_a_couple_on_one_line_with_their_minor_child_under_them()
    {
        using var portal = new PortalFactory();
        var admin = await portal.CreateOwnerAsync();
        var jan = await AddPersonAsync(admin, "Jan", "Jansen", "1970-05-01");
        var marie = await AddPersonAsync(admin, "Marie", "Jansen", "1972-03-02");
        var kees = await AddPersonAsync(admin, "Kees", "Jansen", "2015-07-07");
        // This person stays outside the family, to check a plain row and the search.
        await AddPersonAsync(admin, "Piet", "Pieters", "1950-01-01");
        var family = await FamilyAsync(admin, "Jansen", jan, marie, kees);
        await RelateAsync(admin, family, jan, RelationKind.Spouse, marie);
        await RelateAsync(admin, family, jan, RelationKind.ParentOf, kees);

        var list = await admin.GetStringAsync("/Admin/Persons");
        // The couple attribute may list the two ids in either order, so the reverse order is
        // rewritten before matching.
        Assert.Contains($"data-couple=\"{jan}-{marie}\"", list.Replace($"{marie}-{jan}", $"{jan}-{marie}"));
        Assert.Contains($"{kees}\" data-couple-child", list);
        Assert.Contains("Piet Pieters", list);
        // Search matches on birth year: the child's year finds the child, and the father's year
        // does not list the unrelated person.
        Assert.Contains("Kees Jansen", await admin.GetStringAsync("/Admin/Persons?search=2015"));
        Assert.DoesNotContain("Piet Pieters", await admin.GetStringAsync("/Admin/Persons?search=1970"));
    }

    [Fact]
    public async Task Person_card_hides_a_minor_child_edits_and_deletes()
    {
        using var portal = new PortalFactory();
        var admin = await portal.CreateOwnerAsync();
        var mother = await AddPersonAsync(admin, "Anna", "Berg", "1980-01-01");
        var child = await AddPersonAsync(admin, "Bo", "Berg", "2018-02-02");
        var family = await FamilyAsync(admin, "Berg", mother, child);
        await RelateAsync(admin, family, mother, RelationKind.ParentOf, child);

        // A minor child without an administration of their own may be hidden; an adult may not.
        await PortalFactory.PostFormAsync(admin, $"/Admin/Persons/Details/{child}", new Dictionary<string, string>(), "Hide");
        // The adult's card offers no Hide handler, and the database holds only the child as
        // hidden.
        Assert.DoesNotContain("handler=Hide", await admin.GetStringAsync($"/Admin/Persons/Details/{mother}"));
        var hidden = await DbAsync(portal, db => db.Persons.Where(p => p.HiddenFromLists).Select(p => p.Id).ToListAsync());
        Assert.Equal(new[] { child }, hidden);

        // The nationality is sent in lowercase. The check only needs the new last name to show on
        // the card.
        var edited = await PortalFactory.PostFormAsync(admin, $"/Admin/Persons/Edit?id={mother}", new Dictionary<string, string>
        {
            ["Input.FirstName"] = "Anna", ["Input.LastName"] = "Bergman", ["Input.Nationality"] = "nl", ["Input.Country"] = "NL",
        });
        Assert.Equal(HttpStatusCode.Redirect, edited.StatusCode);
        Assert.Contains("Anna Bergman", await admin.GetStringAsync($"/Admin/Persons/Details/{mother}"));

        // A death date before the birth date is refused, so the form re-renders with 200 and does
        // not redirect.
        var refused = await PortalFactory.PostFormAsync(admin, $"/Admin/Persons/Edit?id={mother}", new Dictionary<string, string>
        {
            ["Input.FirstName"] = "Anna", ["Input.LastName"] = "Bergman", ["Input.DateOfBirth"] = "1980-01-01", ["Input.DateOfDeath"] = "1979-01-01",
        });
        Assert.Equal(HttpStatusCode.OK, refused.StatusCode);

        // Delete is posted on the edit page with the Id field, and afterwards the row is gone from
        // Persons.
        await PortalFactory.PostFormAsync(admin, $"/Admin/Persons/Edit?id={child}", new Dictionary<string, string> { ["Id"] = child.ToString() }, "Delete");
        Assert.False(await DbAsync(portal, db => db.Persons.AnyAsync(p => p.Id == child)));
    }

    /// <summary>Posts to a handler-only page with the antiforgery token of the page the form sits on.</summary>
    internal static async Task<HttpResponseMessage> PostAsync(HttpClient client, string formPage, string target, Dictionary<string, string> fields)
    {
        // Handler-only endpoints have no form of their own, so the token comes from formPage. The
        // caller's dictionary is changed in place.
        fields["__RequestVerificationToken"] = await PortalFactory.TokenAsync(client, formPage);
        return await client.PostAsync(target, new FormUrlEncodedContent(fields));
    }

    /// <summary>
    /// Inserts the role row directly, bypassing the Roles handlers and whatever they do on Add.
    /// </summary>
    private static Task<Guid> RoleAsync(PortalFactory portal, Guid person, Guid company, CompanyRole role) => DbAsync(portal, db =>
    {
        var row = new PersonCompanyRole { Id = Guid.NewGuid(), PersonId = person, CustomerId = company, Role = role, CreatedAt = DateTimeOffset.UtcNow };
        db.PersonCompanyRoles.Add(row);
        return Task.FromResult(row.Id);
    });

    /// <summary>A client login of the company with a password and an enrolled authenticator, signed in.</summary>
    private static async Task<(HttpClient Browser, Guid UserId)> ClientAsync(PortalFactory portal, Guid company, Guid? person, string email)
    {
        using var scope = portal.Services.CreateScope();
        // Creates a customer-type user with the shared owner password, the Customer role, a fresh
        // authenticator key and two-factor turned on. It then adds a company membership with
        // company access.
        var users = scope.ServiceProvider.GetRequiredService<Microsoft.AspNetCore.Identity.UserManager<AppUser>>();
        var user = new AppUser
        {
            Id = Guid.NewGuid(), UserName = email, Email = email, EmailConfirmed = true, DisplayName = email, UserType = UserType.Customer,
            CustomerId = company, PersonId = person, CreatedAt = DateTimeOffset.UtcNow,
        };
        Assert.True((await users.CreateAsync(user, PortalFactory.OwnerPassword)).Succeeded);
        await users.AddToRoleAsync(user, "Customer");
        // The key must be reset before it can be read. SignInAsync uses it to produce the code the
        // sign-in asks for.
        await users.ResetAuthenticatorKeyAsync(user);
        var key = await users.GetAuthenticatorKeyAsync(user);
        await users.SetTwoFactorEnabledAsync(user, true);
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        db.CustomerMemberships.Add(new CustomerMembership { UserId = user.Id, CustomerId = company, CompanyAccess = true, CreatedAt = DateTimeOffset.UtcNow });
        await db.SaveChangesAsync();
        // Returns a signed-in browser for the client, plus the user id for database checks.
        return (await portal.SignInAsync(email, PortalFactory.OwnerPassword, key!), user.Id);
    }

    [Fact]
    public async Task Roles_are_added_changed_and_removed_and_a_sole_shareholder_becomes_director()
    {
        using var portal = new PortalFactory();
        var admin = await portal.CreateOwnerAsync();
        var company = await CompanyAsync(portal, "Voorbeeld BV");
        var piet = await AddPersonAsync(admin, "Piet", "Pot", "1975-01-01");
        var card = $"/Admin/Persons/Details/{piet}";

        // A 100 percent shareholding is added, and the assertions then expect a director role next
        // to it for the same person.
        await PostAsync(admin, card, "/Admin/Persons/Roles?handler=Add", new()
        {
            ["personId"] = piet.ToString(), ["customerId"] = company.ToString(), ["role"] = ((int)CompanyRole.Shareholder).ToString(), ["share"] = "100",
        });
        // AsNoTracking reads the rows as stored, without entities tracked by this scope.
        var roles = await DbAsync(portal, db => db.PersonCompanyRoles.AsNoTracking().Where(r => r.PersonId == piet).ToListAsync());
        var shares = Assert.Single(roles, r => r.Role == CompanyRole.Shareholder);
        Assert.Equal(100m, shares.SharePercent);
        Assert.Contains(roles, r => r.Role == CompanyRole.Director);

        // The 150 percent update is posted first. Only the final state, 60 percent with the UBO
        // flag set, is asserted.
        await PostAsync(admin, card, "/Admin/Persons/Roles?handler=Update", new() { ["roleId"] = shares.Id.ToString(), ["personId"] = piet.ToString(), ["share"] = "150" });
        await PostAsync(admin, card, "/Admin/Persons/Roles?handler=Update", new() { ["roleId"] = shares.Id.ToString(), ["personId"] = piet.ToString(), ["share"] = "60", ["isUbo"] = "true" });
        var changed = await DbAsync(portal, db => db.PersonCompanyRoles.AsNoTracking().SingleAsync(r => r.Id == shares.Id));
        Assert.Equal(60m, changed.SharePercent);
        Assert.True(changed.IsUbo);

        // Removing deletes the role row itself.
        await PostAsync(admin, card, "/Admin/Persons/Roles?handler=Remove", new() { ["roleId"] = shares.Id.ToString(), ["personId"] = piet.ToString() });
        Assert.False(await DbAsync(portal, db => db.PersonCompanyRoles.AnyAsync(r => r.Id == shares.Id)));
    }

    [Fact]
    public async Task Giving_a_person_with_an_email_an_access_role_invites_them_automatically()
    {
        using var portal = new PortalFactory();
        var admin = await portal.CreateOwnerAsync();
        var company = await CompanyAsync(portal, "Auto BV");
        // Both persons get the director role through the Add handler. Only the one with an email
        // address may end up invited.
        var (with, without) = (await AddPersonAsync(admin, "Mail", "Wel", "1970-01-01", "mail@client.test"), await AddPersonAsync(admin, "Geen", "Mail", "1970-01-01"));
        foreach (var person in new[] { with, without })
            await PostAsync(admin, $"/Admin/Persons/Details/{person}", "/Admin/Persons/Roles?handler=Add", new()
            {
                ["personId"] = person.ToString(), ["customerId"] = company.ToString(), ["role"] = ((int)CompanyRole.Director).ToString(),
            });

        var invited = await DbAsync(portal, db => db.Invitations.AsNoTracking().Where(i => i.CustomerId == company).Select(i => i.PersonId).ToListAsync());
        // Invitations are compared by PersonId, so the list must hold exactly the person with an
        // email.
        Assert.Equal(new Guid?[] { with }, invited);
    }

    [Fact]
    public async Task Access_invites_and_withdraws_and_accounts_are_linked_rejected_and_unlinked()
    {
        using var portal = new PortalFactory();
        var admin = await portal.CreateOwnerAsync();
        var company = await CompanyAsync(portal, "Toegang BV");
        var director = await AddPersonAsync(admin, "Dora", "Directeur", "1970-01-01", "dora@client.test");
        var silent = await AddPersonAsync(admin, "Stijn", "Stil", "1971-01-01");
        await RoleAsync(portal, director, company, CompanyRole.Director);
        await RoleAsync(portal, silent, company, CompanyRole.Director);
        var card = $"/Admin/Persons/Details/{director}";

        // Inviting the person without an email leaves no open invitation for them, so only the
        // director's invitation remains.
        await PostAsync(admin, card, "/Admin/Persons/Access?handler=Invite", new() { ["customerId"] = company.ToString(), ["personId"] = director.ToString() });
        await PostAsync(admin, card, "/Admin/Persons/Access?handler=Invite", new() { ["customerId"] = company.ToString(), ["personId"] = silent.ToString() });
        var open = await DbAsync(portal, db => db.Invitations.AsNoTracking().Where(i => i.CustomerId == company && i.RevokedAt == null).ToListAsync());
        Assert.Equal(director, Assert.Single(open).PersonId);

        // After Withdraw with kind invited, no invitation of the company has RevokedAt still null.
        await PostAsync(admin, card, "/Admin/Persons/Access?handler=Withdraw", new() { ["customerId"] = company.ToString(), ["personId"] = director.ToString(), ["kind"] = "invited" });
        Assert.False(await DbAsync(portal, db => db.Invitations.AnyAsync(i => i.CustomerId == company && i.RevokedAt == null)));

        // A login of the company without a person is proposed for the person of the same address.
        var (_, login) = await ClientAsync(portal, company, null, "DORA@client.test");
        Assert.Contains($"name=\"userId\" value=\"{login}\"", await admin.GetStringAsync(card));
        // Rejecting the login for the other person stores a PersonAccountRejection for that pair.
        // Linking and unlinking then set and clear the user's PersonId.
        await PostAsync(admin, card, "/Admin/Persons/Accounts?handler=Reject", new() { ["userId"] = login.ToString(), ["personId"] = silent.ToString() });
        Assert.True(await DbAsync(portal, db => db.PersonAccountRejections.AnyAsync(r => r.UserId == login && r.PersonId == silent)));
        await PostAsync(admin, card, "/Admin/Persons/Accounts?handler=Link", new() { ["userId"] = login.ToString(), ["personId"] = director.ToString() });
        // After Link, the login's PersonId is the director.
        Assert.Equal(director, await DbAsync(portal, db => db.Users.Where(u => u.Id == login).Select(u => u.PersonId).SingleAsync()));
        await PostAsync(admin, card, "/Admin/Persons/Accounts?handler=Unlink", new() { ["userId"] = login.ToString(), ["personId"] = director.ToString() });
        Assert.Null(await DbAsync(portal, db => db.Users.Where(u => u.Id == login).Select(u => u.PersonId).SingleAsync()));
    }

    [Fact]
    public async Task A_former_contact_invited_again_from_the_dossier_is_a_contact_again()
    {
        using var portal = new PortalFactory();
        var admin = await portal.CreateOwnerAsync();
        var company = await CompanyAsync(portal, "Terug BV");
        var person = await AddPersonAsync(admin, "Tim", "Terug", "1970-01-01", "tim@client.test");
        var (_, login) = await ClientAsync(portal, company, person, "tim@client.test");
        // The contact role ends yesterday, so it is a former role, and the same date is passed to
        // ContactMemberships.
        var today = DateOnly.FromDateTime(DateTime.UtcNow);
        var ended = await RoleAsync(portal, person, company, CompanyRole.Contact);
        await DbAsync(portal, async db => (await db.PersonCompanyRoles.SingleAsync(r => r.Id == ended)).EndDate = today.AddDays(-1));

        // Inviting the same address from the customer dossier, with no email sent, must make the
        // existing login a current contact again.
        await PortalFactory.PostFormAsync(admin, $"/Admin/Customers/Details/{company}", new Dictionary<string, string>
            { ["Invite.DisplayName"] = "Tim Terug", ["Invite.Email"] = "tim@client.test", ["Invite.Language"] = "nl", ["Invite.SendEmail"] = "false" }, "Invite");
        Assert.True(await DbAsync(portal, db => db.ContactMemberships(today).AnyAsync(m => m.UserId == login && m.CustomerId == company)));
    }

    [Fact]
    public async Task Families_make_spouses_fiscal_partners_and_derive_in_laws_and_the_upgrade_marks_hand_ticked_partners()
    {
        using var portal = new PortalFactory();
        var admin = await portal.CreateOwnerAsync();
        // The older person becomes the parent of b, so the spouse relation between a and b lets
        // the portal derive that parent as a parent-in-law of a.
        var (a, b, parent) = (await AddPersonAsync(admin, "Ad", "Aa", "1970-01-01"), await AddPersonAsync(admin, "Bea", "Bee", "1971-01-01"),
            await AddPersonAsync(admin, "Piet", "Bee", "1940-01-01"));
        var family = await FamilyAsync(admin, "Aa-Bee", a, b, parent);
        await RelateAsync(admin, family, a, RelationKind.Spouse, b);
        await RelateAsync(admin, family, parent, RelationKind.ParentOf, b);
        // Making b a parent of its own parent would close a loop. The post still redirects, but no
        // such relation is stored.
        var loop = await RelateAsync(admin, family, b, RelationKind.ParentOf, parent);
        Assert.Equal(HttpStatusCode.Redirect, loop.StatusCode);

        var relations = await DbAsync(portal, db => db.PersonRelations.AsNoTracking().ToListAsync());
        Assert.True(relations.Single(r => r.Kind == RelationKind.Spouse).FiscalPartner);
        // The derived in-law row is marked Automatic and runs from the parent to a.
        Assert.Contains(relations, r => r.Kind == RelationKind.ParentInLawOf && r.Automatic && r.PersonId == parent && r.RelatedPersonId == a);
        Assert.DoesNotContain(relations, r => r.Kind == RelationKind.ParentOf && r.PersonId == b);

        // A cohabitation ticked by hand before anything computed it gets checked once at start.
        var ticked = await DbAsync(portal, db =>
        {
            // A partner relation with FiscalPartner ticked is added by hand. The upgrade marker
            // setting is removed so UpgradeOnceAsync runs again.
            var row = new PersonRelation { Id = Guid.NewGuid(), PersonId = parent, RelatedPersonId = a, Kind = RelationKind.Partner, FiscalPartner = true };
            db.PersonRelations.Add(row);
            db.Settings.RemoveRange(db.Settings.Where(s => s.Key == FiscalPartnerService.UpgradeKey));
            return Task.FromResult(row.Id);
        });
        using (var scope = portal.Services.CreateScope())
            await scope.ServiceProvider.GetRequiredService<FiscalPartnerService>().UpgradeOnceAsync();
        var upgraded = await DbAsync(portal, db => db.PersonRelations.AsNoTracking().SingleAsync(r => r.Id == ticked));
        // The upgrade clears the fiscal-partner tick and asks for a check instead.
        Assert.Equal((true, false), (upgraded.FiscalCheckNeeded, upgraded.FiscalPartner));
    }

    [Fact]
    public async Task Staff_approve_and_reject_the_changes_a_client_proposes()
    {
        using var portal = new PortalFactory();
        var admin = await portal.CreateOwnerAsync();
        var company = await CompanyAsync(portal, "Voorstel BV");
        var person = await AddPersonAsync(admin, "Vera", "Voorstel", "1980-01-01");
        await RoleAsync(portal, person, company, CompanyRole.Director);
        var (client, _) = await ClientAsync(portal, company, person, "vera@client.test");

        // This batch holds an invalid email value. The post still redirects, but no proposal is
        // stored, not even for the valid fields.
        var sent = await PortalFactory.PostFormAsync(client, "/Portal/MyDetails", new Dictionary<string, string>
        {
            ["personId"] = person.ToString(), ["Values[LastName]"] = "Voorstel-Smit", ["Values[Phone]"] = "0612345678", ["Values[Email]"] = "geen-adres",
        }, "Propose");
        Assert.Equal(HttpStatusCode.Redirect, sent.StatusCode);
        // Nothing is stored from the batch that held the bad email.
        Assert.False(await DbAsync(portal, db => db.PersonProposals.AnyAsync()));
        // The same change without the email is accepted and yields a last-name proposal and a
        // phone proposal.
        await PortalFactory.PostFormAsync(client, "/Portal/MyDetails", new Dictionary<string, string>
        {
            ["personId"] = person.ToString(), ["Values[LastName]"] = "Voorstel-Smit", ["Values[Phone]"] = "0612345678",
        }, "Propose");
        // AddPerson proposes a new child and sends the relation kind by enum name.
        await PortalFactory.PostFormAsync(client, "/Portal/MyDetails", new Dictionary<string, string>
        {
            ["kind"] = nameof(RelationKind.ParentOf), ["Values[FirstName]"] = "Vos", ["Values[LastName]"] = "Voorstel", ["Values[DateOfBirth]"] = "2016-04-04",
        }, "AddPerson");

        var proposals = await DbAsync(portal, db => db.PersonProposals.AsNoTracking().ToListAsync());
        // All proposals come from one client company, which the section count below relies on.
        var queue = await admin.GetStringAsync("/Admin/Proposals");
        Assert.Contains("Voorstel-Smit", queue);
        // All of one customer's changes stand in one section.
        Assert.Single(Regex.Matches(queue, "<section"));
        // Each decision uses only with one proposal id, so approving the name leaves the phone
        // proposal to be rejected on its own.
        var name = proposals.Single(p => p.Field == "LastName" && p.PersonId == person);
        var phone = proposals.Single(p => p.Field == "Phone");
        await PortalFactory.PostFormAsync(admin, "/Admin/Proposals", new Dictionary<string, string> { ["only"] = name.Id.ToString() }, "Approve");
        await PortalFactory.PostFormAsync(admin, "/Admin/Proposals", new Dictionary<string, string> { ["only"] = phone.Id.ToString() }, "Reject");
        // The new-person proposal is the one with NewPersonKey set. Approving it must create the
        // person and the ParentOf relation.
        var child = proposals.First(p => p.NewPersonKey != null);
        await PortalFactory.PostFormAsync(admin, "/Admin/Proposals", new Dictionary<string, string> { ["only"] = child.Id.ToString() }, "Approve");

        var vera = await DbAsync(portal, db => db.Persons.AsNoTracking().SingleAsync(p => p.Id == person));
        // The phone stays null because its proposal was rejected.
        Assert.Equal(("Voorstel-Smit", (string?)null), (vera.LastName, vera.Phone));
        Assert.True(await DbAsync(portal, db => db.PersonRelations.AnyAsync(r => r.PersonId == person && r.Kind == RelationKind.ParentOf
            && r.RelatedPerson.FirstName == "Vos")));
    }

    [Fact]
    public async Task Client_photo_is_served_to_the_client_and_staff_only_and_switching_to_a_strange_company_is_refused()
    {
        using var portal = new PortalFactory();
        var admin = await portal.CreateOwnerAsync();
        var company = await CompanyAsync(portal, "Foto BV");
        var other = await CompanyAsync(portal, "Ander BV");
        var person = await AddPersonAsync(admin, "Fien", "Foto", "1985-01-01");
        await RoleAsync(portal, person, company, CompanyRole.Director);
        var (client, _) = await ClientAsync(portal, company, person, "fien@client.test");

        // The client's portal home shows the company of the login's membership.
        Assert.Contains("Foto BV", await client.GetStringAsync("/Portal/Index"));
        byte[] png = [0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 0];
        var form = new MultipartFormDataContent
        {
            { new StringContent(await PortalFactory.TokenAsync(client, "/Portal/Profile")), "__RequestVerificationToken" },
            { new ByteArrayContent(png), "photo", "me.png" },
        };
        // The photo is posted with a token from the profile page.
        await client.PostAsync("/Portal/Profile?handler=Photo", form);

        // The owner gets the photo back as image/png, and staff can fetch it too.
        Assert.Equal("image/png", (await client.GetAsync($"/persons/{person}/photo")).Content.Headers.ContentType?.MediaType);
        Assert.Equal(HttpStatusCode.OK, (await admin.GetAsync($"/persons/{person}/photo")).StatusCode);
        var stranger = await AddPersonAsync(admin, "Sam", "Vreemd", "1990-01-01");
        // A person outside the client's company gives 404.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/persons/{stranger}/photo")).StatusCode);

        // Switching to a company the login has no membership in redirects to AccessDenied.
        // Switching to its own company redirects into /Portal.
        var refused = await PostAsync(client, "/Portal/Profile", "/Portal/Switch", new() { ["id"] = other.ToString() });
        Assert.Contains("AccessDenied", PortalFactory.Location(refused));
        var own = await PostAsync(client, "/Portal/Profile", "/Portal/Switch", new() { ["id"] = company.ToString() });
        Assert.StartsWith("/Portal", PortalFactory.Location(own));
    }

    [Fact]
    public async Task External_contacts_are_added_edited_turned_off_enabled_again_and_deleted()
    {
        using var portal = new PortalFactory();
        var admin = await portal.CreateOwnerAsync();
        // Every external-contact action is a named handler on the same page. All of them except
        // Add identify the contact by contactId.
        await PortalFactory.PostFormAsync(admin, "/Admin/ExternalContacts", new Dictionary<string, string>
        {
            ["Input.Name"] = "Nora Notaris", ["Input.Organisation"] = "Notariaat", ["Input.Email"] = "nora@notaris.test", ["Input.Mobile"] = "06 12345678",
        }, "Add");
        // The new contact's id is found by its name, because the Add handler's response does not
        // carry it.
        var id = await DbAsync(portal, db => db.ExternalContacts.Where(c => c.Name == "Nora Notaris").Select(c => c.Id).SingleAsync());
        await PortalFactory.PostFormAsync(admin, "/Admin/ExternalContacts", new Dictionary<string, string>
        {
            ["contactId"] = id.ToString(), ["Input.Name"] = "Nora de Notaris", ["Input.Organisation"] = "Notariaat", ["Input.Email"] = "nora@notaris.test", ["Input.Mobile"] = "06 12345678",
        }, "Edit");
        Assert.Contains("Nora de Notaris", await admin.GetStringAsync("/Admin/ExternalContacts"));
        await PortalFactory.PostFormAsync(admin, "/Admin/ExternalContacts", new Dictionary<string, string> { ["contactId"] = id.ToString() }, "TurnOff");
        // TurnOff and TurnOn switch IsActive and keep the row; only Delete removes it.
        Assert.False(await DbAsync(portal, db => db.ExternalContacts.Where(c => c.Id == id).Select(c => c.IsActive).SingleAsync()));
        await PortalFactory.PostFormAsync(admin, "/Admin/ExternalContacts", new Dictionary<string, string> { ["contactId"] = id.ToString() }, "TurnOn");
        Assert.True(await DbAsync(portal, db => db.ExternalContacts.Where(c => c.Id == id).Select(c => c.IsActive).SingleAsync()));
        await PortalFactory.PostFormAsync(admin, "/Admin/ExternalContacts", new Dictionary<string, string> { ["contactId"] = id.ToString() }, "Delete");
        Assert.False(await DbAsync(portal, db => db.ExternalContacts.AnyAsync(c => c.Id == id)));
    }

    [Fact]
    public async Task Stakeholders_without_their_ID_are_reminded_once_the_wait_is_over()
    {
        using var portal = new PortalFactory();
        var admin = await portal.CreateOwnerAsync();
        var company = await CompanyAsync(portal, "Herinner BV");
        var late = await AddPersonAsync(admin, "Lot", "Laat", "1970-01-01");
        var fresh = await AddPersonAsync(admin, "Vers", "Nieuw", "1971-01-01");
        foreach (var p in new[] { late, fresh }) await RoleAsync(portal, p, company, CompanyRole.Director);
        // The persons were created without email addresses, so the reminder mail is checked
        // against these login addresses.
        await ClientAsync(portal, company, late, "lot@client.test");
        await ClientAsync(portal, company, fresh, "vers@client.test");
        await DbAsync(portal, db =>
        {
            // One invite is 30 days old and the other one day old. Only the older one is past the
            // wait.
            foreach (var (p, days) in new[] { (late, 30), (fresh, 1) })
                db.StakeholderInvites.Add(new StakeholderInvite { Id = Guid.NewGuid(), CustomerId = company, PersonId = p, InvitedAt = DateTimeOffset.UtcNow.AddDays(-days), InvitedByName = "Olivia", BaseUrl = "http://localhost" });
            return Task.FromResult(0);
        });

        // RemindAsync returns the number of reminders sent, which is one here, and only the older
        // invite's login receives mail.
        using (var scope = portal.Services.CreateScope())
            Assert.Equal(1, await scope.ServiceProvider.GetRequiredService<StakeholderIds>().RemindAsync());
        Assert.True(await DbAsync(portal, db => db.EmailOutbox.AnyAsync(m => m.To == "lot@client.test")));
        Assert.False(await DbAsync(portal, db => db.EmailOutbox.AnyAsync(m => m.To == "vers@client.test")));
    }
}
