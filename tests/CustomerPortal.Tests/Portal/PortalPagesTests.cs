/*
 * Drives the client's side of the portal end to end. Every test builds its own PortalFactory on a
 * fresh data folder, so nothing carries over between tests. Most tests seed a company and a person
 * through WwftJobTests and get a client for them. They then read rendered pages or post forms with
 * PortalFactory.PostFormAsync, which takes the antiforgery token from the page and throws when no
 * matching form exists. Assertions work on raw HTML, cut out with non-greedy regular expressions,
 * or on AppDbContext in a service scope of its own when the outcome is stored rather than shown.
 */
using System.Net;
using System.Text.RegularExpressions;
using CustomerPortal.Tests.Kvk;
using CustomerPortal.Data;
using CustomerPortal.Tests.Wwft;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace CustomerPortal.Tests.Portal;

/// <summary>The client's company page: a stakeholder's e-mail, the bookkeeping software in its own section and what waits for the advisor.</summary>
public class PortalPagesTests
{
    [Fact]
    public async Task A_client_supplies_the_email_of_a_stakeholder_who_has_none()
    {
        using var portal = new PortalFactory();
        var (company, person) = await WwftJobTests.SeedAsync(portal, "Bakkerij Jansen BV");
        var client = await WwftJobTests.ClientAsync(portal, company, person);
        // The stakeholder section is checked first because the post below must redirect back to
        // that same anchor.
        Assert.Contains("id=\"stakeholder-ids\"", await client.GetStringAsync("/Portal/Company"));

        // The e-mail is not expected on the person itself: the test looks for one PersonProposals
        // row holding Field "Email" and the new value, so the change is stored as a proposal.
        var sent = await PortalFactory.PostFormAsync(client, "/Portal/Company", new Dictionary<string, string>
            { ["personId"] = person.ToString(), ["email"] = "piet@bakkerij.test" }, "StakeholderEmail");
        // Location returns the header as sent, fragment included, so the redirect must land on the
        // stakeholder section and not just on the page.
        Assert.Equal("/Portal/Company#stakeholder-ids", PortalFactory.Location(sent));
        using var scope = portal.Services.CreateScope();
        // SingleAsync also fails when no proposal or more than one exists for the person, so
        // exactly one row must have been written.
        var proposal = await scope.ServiceProvider.GetRequiredService<AppDbContext>().PersonProposals.SingleAsync(p => p.PersonId == person);
        Assert.Equal(("Email", "piet@bakkerij.test"), (proposal.Field, proposal.NewValue));
        Assert.Contains("email proposed", await client.GetStringAsync("/Portal/Company"));
    }

    [Fact]
    public async Task The_client_home_page_shows_the_advisor_card()
    {
        using var portal = new PortalFactory();
        var (company, person) = await WwftJobTests.SeedAsync(portal, "Bakkerij Jansen BV");
        var client = await WwftJobTests.ClientAsync(portal, company, person);
        // Singleline lets '.' cross line breaks, and the lazy '.*?' stops at the first
        // "</div></div>" after the card's opening tag, so both checks look only inside the advisor
        // card; a missing card gives an empty string and fails them.
        var card = Regex.Match(await client.GetStringAsync("/Portal"), "<div class=\"card account-manager-card\">.*?</div></div>", RegexOptions.Singleline).Value;
        Assert.Contains("Anna Adviseur", card);
        Assert.Contains("mailto:anna@office.test", card);
    }

    [Fact]
    public async Task The_structure_shows_a_company_once_to_its_director_and_shareholder()
    {
        using var portal = new PortalFactory();
        var (company, person) = await WwftJobTests.SeedAsync(portal, "Bakkerij Jansen BV");
        var client = await WwftJobTests.ClientAsync(portal, company, person);
        // Only the structure section is cut out, so the company name appearing elsewhere on the
        // page does not count.
        var tree = Regex.Match(await client.GetStringAsync("/Portal/Company"), "<section id=\"structure\">.*?</section>", RegexOptions.Singleline).Value;
        // Assert.Single fails on zero matches as well as on two, so the company must be drawn
        // exactly once in the tree.
        Assert.Single(Regex.Matches(tree, "Bakkerij Jansen BV"));
        Assert.Contains("Piet Jansen", tree);
    }

    [Fact]
    public async Task The_structure_shows_a_shared_holding_in_full_under_each_of_its_directors()
    {
        using var portal = new PortalFactory();
        // Two separate seeds give two companies, each with its own person; the updates below then
        // turn them into one holding with two people and one child company.
        var (holding, dirk) = await WwftJobTests.SeedAsync(portal, "Alfa Holding BV", "Dirk Directeur");
        var (zeta, eva) = await WwftJobTests.SeedAsync(portal, "Zeta Techniek BV", "Eva Tweede");
        // ExecuteUpdateAsync runs its UPDATE at once, without SaveChanges, and the scope is closed
        // before the client reads any page.
        using (var scope = portal.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
            // Moving the second person's roles onto the holding gives the holding two people, each
            // of whom gets a branch.
            await db.PersonCompanyRoles.Where(r => r.PersonId == eva).ExecuteUpdateAsync(s => s.SetProperty(r => r.CustomerId, holding));
            // The second company is hung below the holding with a 60 percent share, so it should
            // appear inside both branches.
            await db.Customers.Where(c => c.Id == zeta).ExecuteUpdateAsync(s => s.SetProperty(c => c.ParentCustomerId, holding).SetProperty(c => c.ParentSharePercent, 60m));
        }
        var client = await WwftJobTests.ClientAsync(portal, holding, dirk);
        var tree = Regex.Match(await client.GetStringAsync("/Portal/Company"), "<section id=\"structure\">.*?</section>", RegexOptions.Singleline).Value;
        // Dirk's branch and Eva's branch each reach Zeta below the holding.
        Assert.Matches("Dirk Directeur.*Alfa Holding BV.*Zeta Techniek BV.*Eva Tweede.*Alfa Holding BV.*Zeta Techniek BV", Regex.Replace(tree, "\\s+", " "));
    }

    [Fact]
    public async Task The_bookkeeping_software_is_proposed_from_its_section_and_shown_as_waiting_for_the_advisor()
    {
        using var portal = new PortalFactory();
        var (company, person) = await WwftJobTests.SeedAsync(portal, "Bakkerij Jansen BV");
        var client = await WwftJobTests.ClientAsync(portal, company, person);
        // Edit=general shows the general section as a form; the post below has no handler, so
        // PostFormAsync picks the form whose target carries no handler value.
        Assert.Contains("name=\"Input.BookkeepingSoftware\"", await client.GetStringAsync("/Portal/Company?Edit=general"));

        var saved = await PortalFactory.PostFormAsync(client, "/Portal/Company?Edit=general", new Dictionary<string, string> { ["Input.BookkeepingSoftware"] = "Exact Online" });
        // The check on Redirect only holds because the client reports redirects instead of
        // following them.
        Assert.Equal(HttpStatusCode.Redirect, saved.StatusCode);
        var shown = await client.GetStringAsync("/Portal/Company");
        // After a saved proposal, the page must no longer say "No changes." and must mark the
        // field with data-waiting while still showing the proposed value.
        Assert.DoesNotContain("No changes.", shown);
        Assert.Contains("data-waiting=\"BookkeepingSoftware\"", shown);
        Assert.Contains("Exact Online", shown);
    }

    [Fact]
    public async Task A_client_whose_software_is_known_changes_it_in_the_onboarding()
    {
        using var portal = new PortalFactory();
        // InvitedAsync is expected to leave a single customer, which the SingleAsync below needs;
        // it throws on none or on several.
        await OnboardingJobTests.InvitedAsync(portal);
        // The software is stored before the invitation is redeemed, so the onboarding starts with
        // a known value.
        await OnboardingJobTests.DbAsync(portal, async (_, db) =>
        {
            (await db.Customers.SingleAsync()).BookkeepingSoftware = "Twinfield";
            return await db.SaveChangesAsync();
        });
        // The token is taken from the first mail to the invited address; the character class ends
        // it at the first character that is not a letter, digit, '_' or '-'.
        var token = Regex.Match((await OnboardingJobTests.MailsAsync(portal, "jan@acme.test"))[0], "/Invite/([A-Za-z0-9_-]+)").Groups[1].Value;
        var (client, _) = await Access.AccessJobTests.RedeemAsync(portal, token);

        // Step 10 is expected to show the stored software, and its ChangeSoftware handler to send
        // the client to step 7.
        var confirm = "/Portal/Onboarding?step=10";
        Assert.Contains("Twinfield", await client.GetStringAsync(confirm));
        var change = await PortalFactory.PostFormAsync(client, confirm, new Dictionary<string, string>(), "ChangeSoftware");
        var software = PortalFactory.Location(change);
        Assert.Equal("/Portal/Onboarding?step=7", software);
        // All four fields must exist as inputs on step 7, or PostFormAsync throws; the Save
        // handler with nav=next is what is pressed.
        var saved = await PortalFactory.PostFormAsync(client, software, new Dictionary<string, string>
            { ["Values[Software]"] = "Other", ["Values[SoftwareOther]"] = "Exact Online", ["Values[SoftwareChange]"] = "true", ["nav"] = "next" }, "Save");
        Assert.Equal(HttpStatusCode.Redirect, saved.StatusCode);
        // Reading step 7 again must still offer the SoftwareChange input after the save.
        Assert.Contains("name=\"Values[SoftwareChange]\"", await client.GetStringAsync(software));
    }

    [Fact]
    public async Task My_id_offers_identification_with_the_bank_when_a_provider_is_active()
    {
        using var portal = new PortalFactory();
        var (company, person) = await WwftJobTests.SeedAsync(portal, "Bakkerij Jansen BV");
        var owner = await portal.CreateOwnerAsync();
        // The owner turns on the simulated identity provider before the client's page is read, so
        // the page has a provider to offer.
        await PortalFactory.PostFormAsync(owner, "/Admin/Idin", new Dictionary<string, string>
            { ["Input.IdentityProvider"] = "simulated", ["Input.AllowSimulated"] = "true" });
        var client = await WwftJobTests.ClientAsync(portal, company, person);

        // The href is HTML-decoded because "&amp;" in the attribute would otherwise be sent
        // literally and split the query wrongly.
        var start = WebUtility.HtmlDecode(Regex.Match(await client.GetStringAsync("/Portal/MyId"), "href=\"(/Portal/Idin\\?handler=Start[^\"]+)\"").Groups[1].Value);
        Assert.Contains($"personId={person}", start);
        // The client reports redirects instead of following them, so the start link's Location can
        // be checked; with the simulated provider it leads to the simulation page.
        Assert.StartsWith("/Portal/Wwft/Simulate", PortalFactory.Location(await client.GetAsync(start)));
    }

    [Fact]
    public async Task After_sending_the_wwft_answers_the_client_sees_what_was_sent_instead_of_a_blank_form()
    {
        using var portal = new PortalFactory();
        var (company, person) = await WwftJobTests.SeedAsync(portal, "Bakkerij Jansen BV");
        var owner = await portal.CreateOwnerAsync();
        // The owner first asks the questions for this company with the Ask handler; without that,
        // the client's form might not be offered.
        await PortalFactory.PostFormAsync(owner, $"/Admin/Wwft/File/{company}", new Dictionary<string, string>(), "Ask");
        var client = await WwftJobTests.ClientAsync(portal, company, person);
        // The pep answer is keyed by the person's id, one field per stakeholder, so the name is
        // built from the seeded person.
        await PortalFactory.PostFormAsync(client, "/Portal/Wwft", new Dictionary<string, string>
            { ["purpose"] = "Annual accounts of the bakery.", ["ubos"] = "yes", [$"pep[{person}]"] = "no", ["highRiskTies"] = "no" });

        var shown = await client.GetStringAsync("/Portal/Wwft");
        Assert.Contains("data-submitted", shown);
        Assert.Contains("Annual accounts of the bakery.", shown);
        // The form's purpose input must be gone, so the page shows the submission instead of
        // offering a new blank form.
        Assert.DoesNotContain("name=\"purpose\"", shown);
    }
}
