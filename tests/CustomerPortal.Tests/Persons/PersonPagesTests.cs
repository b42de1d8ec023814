/*
 * Integration tests that drive the admin person card through a PortalFactory host, seeding data
 * with helpers from the person-jobs and Wwft test classes. Each test posts a form the way a
 * browser would, checks that the redirect returns to the card, then inspects the database and the
 * re-rendered card. Form targets are scraped from the card's HTML with regular expressions and
 * HTML-decoded, so the tests post to whatever action the page actually renders.
 */
using System.Net;
using System.Text.RegularExpressions;
using CustomerPortal.Data;
using CustomerPortal.Tests.Wwft;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Tests.Persons;

/// <summary>What the person card offers beyond its own handlers: the ID document take-over and the automatic invitations' notes.</summary>
public class PersonPagesTests
{
    [Fact]
    public async Task An_automatic_invitation_is_noted_once_where_the_save_returns_and_is_withdrawn_from_there()
    {
        // Each test builds its own factory and disposes it when the test ends.
        using var portal = new PortalFactory();
        var admin = await portal.CreateOwnerAsync();
        var company = await PersonJobsTests.CompanyAsync(portal, "Auto BV");
        var person = await PersonJobsTests.AddPersonAsync(admin, "Mail", "Wel", "1970-01-01", "mail@client.test");
        var card = $"/Admin/Persons/Details/{person}";
        // The test expects that adding the director role produces the automatic invitation checked
        // below. The returnUrl is the card, and the next assert requires the redirect to land
        // there.
        var added = await PersonJobsTests.PostAsync(admin, card, "/Admin/Persons/Roles?handler=Add", new()
            { ["personId"] = person.ToString(), ["customerId"] = company.ToString(), ["role"] = ((int)CompanyRole.Director).ToString(), ["returnUrl"] = card });
        Assert.Equal(card, PortalFactory.Location(added));

        var noted = await admin.GetStringAsync(card);
        Assert.Contains("data-auto-invite=\"invited\"", noted);
        // The lazy .*? with Singleline crosses line breaks and stops at the first action attribute
        // after the invited marker. Attribute values are HTML-encoded, so the query string must be
        // decoded before comparing or posting.
        var withdraw = Regex.Match(noted, "data-auto-invite=\"invited\".*?action=\"([^\"]+)\"", RegexOptions.Singleline).Groups[1].Value;
        Assert.Equal("/Admin/Persons/Access?handler=Withdraw", WebUtility.HtmlDecode(withdraw));
        await PersonJobsTests.PostAsync(admin, card, WebUtility.HtmlDecode(withdraw), new()
            { ["customerId"] = company.ToString(), ["personId"] = person.ToString(), ["kind"] = "invited", ["returnUrl"] = card });
        // After the withdrawal, no unrevoked invitation may remain for the company, and the card
        // must no longer render the marker.
        Assert.False(await PersonJobsTests.DbAsync(portal, db => db.Invitations.AnyAsync(i => i.CustomerId == company && i.RevokedAt == null)));
        Assert.DoesNotContain("data-auto-invite", await admin.GetStringAsync(card));
    }

    [Fact]
    public async Task An_id_document_is_taken_over_from_the_person_card()
    {
        using var portal = new PortalFactory();
        var (company, person) = await WwftJobTests.SeedAsync(portal, "Bakkerij Jansen BV");
        var owner = await portal.CreateOwnerAsync();
        // The proposed document is seeded with noBirthDate set. The assert on the person's date of
        // birth after the take-over therefore checks a value that came from the document.
        var id = await WwftJobTests.ProposedIdDocumentAsync(portal, company, person, noBirthDate: true);
        var card = $"/Admin/Persons/Details/{person}";
        // Only a form whose action starts with /Admin/Wwft/IdDocument/ and ends in
        // handler=TakeOverFromId matches. The captured path must carry the seeded document's id.
        var action = WebUtility.HtmlDecode(Regex.Match(await owner.GetStringAsync(card), "action=\"(/Admin/Wwft/IdDocument/[^\"]+handler=TakeOverFromId)\"").Groups[1].Value);
        Assert.Equal($"/Admin/Wwft/IdDocument/{id}?handler=TakeOverFromId", action);

        var taken = await PersonJobsTests.PostAsync(owner, card, action, new() { ["returnUrl"] = card });
        Assert.Equal(card, PortalFactory.Location(taken));
        Assert.Equal(new DateOnly(1970, 3, 4), await PersonJobsTests.DbAsync(portal, db => db.Persons.Where(p => p.Id == person).Select(p => p.DateOfBirth).SingleAsync()));
        // The re-rendered card must carry a data-auto attribute holding that document id.
        Assert.Contains($"data-auto=\"{id}\"", await owner.GetStringAsync(card));
    }
}
