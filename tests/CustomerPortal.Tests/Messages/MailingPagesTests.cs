/*
 * Drives the mailing editor page with form posts: each test seeds clients, company profiles or
 * people through DbAsync, posts an Edit form with the Preview or Save button, and checks the
 * rendered HTML or the stored Mailing with its Variants. Page text is HTML-decoded before the text
 * checks.
 */
using System.Net;
using CustomerPortal.Data;
using CustomerPortal.Services.Mailings;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Tests.Messages;

/// <summary>The mailing editor's conditions, client-kind texts and preview, through its page.</summary>
public class MailingPagesTests
{
    [Fact]
    public async Task A_mailing_picks_its_clients_by_condition_speaks_to_each_kind_and_previews_what_recipients_lack()
    {
        using var portal = new MessagesPortal();
        var owner = await portal.CreateOwnerAsync();
        var client = await portal.ClientAsync("Bakkerij Utrecht BV");
        await portal.DbAsync(async (db, _) =>
        {
            // A second active client under the same account manager as the first, which is the
            // only customer before this insert.
            var other = new Customer
            {
                Id = Guid.NewGuid(), CustomerKey = "K-0002", DisplayName = "Schilder Amsterdam", Status = CustomerStatus.Active,
                AccountManagerId = (await db.Customers.SingleAsync()).AccountManagerId,
            };
            // The first client is a BV in Utrecht, the other a sole proprietorship in Amsterdam,
            // so the City condition leaves only the Utrecht one.
            db.AddRange(other, new CompanyProfile { CustomerId = client, City = "Utrecht", LegalForm = LegalForm.PrivateLimitedCompany, Email = "info@bakkerij.test" },
                new CompanyProfile { CustomerId = other.Id, City = "Amsterdam", LegalForm = LegalForm.SoleProprietorship, Email = "info@schilder.test" });
            return await db.SaveChangesAsync();
        });
        // The base texts give the general variant and Kinds[capital] a second one; {{KvKNummer}}
        // is used while neither profile has a KvK number, so the preview should flag it as
        // missing.
        var form = new Dictionary<string, string>
        {
            ["Input.Name"] = "Jaarwerk", ["Input.Kind"] = "Service", ["Input.ToCompanyEmail"] = "true", ["Input.Repeat"] = "Now",
            ["Input.Conditions.City"] = "Utrecht", ["Input.PreviewTo"] = "info@bakkerij.test",
            ["Input.SubjectNl"] = "Jaarwerk", ["Input.BodyNl"] = "<p>Uw KvK-nummer: {{KvKNummer}}</p>",
            ["Input.Kinds[capital].SubjectNl"] = "Jaarwerk voor uw BV", ["Input.Kinds[capital].BodyNl"] = "<p>KvK {{KvKNummer}}</p>",
        };

        // The last argument names the submit button, so the same form is posted once as Preview
        // and once as Save.
        var preview = WebUtility.HtmlDecode(await (await PortalFactory.PostFormAsync(owner, "/Admin/Mailings/Edit", form, "Preview")).Content.ReadAsStringAsync());
        Assert.Contains("1 recipient(s).", preview);
        // The preview for the BV client shows the capital subject, not the general one.
        Assert.Contains("Jaarwerk voor uw BV", preview);
        Assert.Contains("data-preview-recipient", preview);
        Assert.Contains("data-preview-missing", preview);

        var saved = await PortalFactory.PostFormAsync(owner, "/Admin/Mailings/Edit", form, "Save");
        Assert.Equal(HttpStatusCode.Redirect, saved.StatusCode);
        var mailing = await portal.DbAsync((db, _) => db.Mailings.Include(m => m.Variants).SingleAsync());
        Assert.Equal("Utrecht", MailingConditions.Parse(mailing.ConditionsJson).City);
        // Saving stores both variants, general and capital, compared after ordering their keys.
        Assert.Equal(["capital", "general"], mailing.Variants.Select(v => v.Key).Order());
        var page = await owner.GetStringAsync(PortalFactory.Location(saved));
        Assert.Contains("value=\"Utrecht\"", page);
        Assert.Contains("Jaarwerk voor uw BV", WebUtility.HtmlDecode(page));
        // The editor offers each placeholder in English too, here {{KvkNumber}} for {{KvKNummer}}.
        Assert.Contains("data-insert-en=\"{{KvkNumber}}\"", page);
    }

    [Fact]
    public async Task A_contact_mailing_without_a_legal_form_filter_also_reaches_the_entrepreneurs_partner_at_home()
    {
        using var portal = new MessagesPortal();
        var owner = await portal.CreateOwnerAsync();
        var client = await portal.ClientAsync("Bakkerij Utrecht BV");
        await portal.DbAsync(async (db, _) =>
        {
            // Bas is director of the client and has no email; Els is his spouse with a home
            // address.
            var baker = new Person { Id = Guid.NewGuid(), FirstName = "Bas", LastName = "Bakker", DisplayName = "Bas Bakker", Country = "NL" };
            var partner = new Person { Id = Guid.NewGuid(), FirstName = "Els", LastName = "Bakker", DisplayName = "Els Bakker", Country = "NL", Email = "els@thuis.test" };
            db.AddRange(baker, partner,
                new PersonCompanyRole { Id = Guid.NewGuid(), PersonId = baker.Id, CustomerId = client, Role = CompanyRole.Director, CreatedAt = DateTimeOffset.UtcNow },
                new PersonRelation { Id = Guid.NewGuid(), PersonId = baker.Id, RelatedPersonId = partner.Id, Kind = RelationKind.Spouse, CreatedAt = DateTimeOffset.UtcNow });
            return await db.SaveChangesAsync();
        });
        // Contacts are the recipients and no legal form condition is set, so the preview should
        // reach Els through her relation to the director.
        var form = new Dictionary<string, string>
        {
            ["Input.Name"] = "Jaarwerk", ["Input.Kind"] = "Service", ["Input.ToContacts"] = "true", ["Input.Repeat"] = "Now",
            ["Input.SubjectNl"] = "Jaarwerk", ["Input.BodyNl"] = "<p>Beste klant</p>",
        };

        var preview = WebUtility.HtmlDecode(await (await PortalFactory.PostFormAsync(owner, "/Admin/Mailings/Edit", form, "Preview")).Content.ReadAsStringAsync());
        Assert.Contains("1 recipient(s).", preview);
    }
}
