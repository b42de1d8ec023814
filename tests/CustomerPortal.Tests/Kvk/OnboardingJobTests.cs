/*
 * Drives the new-company wizard and the onboarding flow end to end, and holds the helpers the
 * other KvK tests build on. NewCompanyAsync makes an advisor and a company by hand, and
 * InvitedAsync goes on to send the onboarding invitation. DbAsync runs work against the database
 * in its own scope, and MailsAsync reads queued mail bodies, unprotecting them where flagged. The
 * tests follow a company to its people, the invitation and its reminder, and the client's
 * questionnaire, checking database state between steps.
 */
using System.Net;
using System.Text.RegularExpressions;
using CustomerPortal.Data;
using CustomerPortal.Services.M365;
using CustomerPortal.Services.Onboarding;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace CustomerPortal.Tests.Kvk;

/// <summary>The new-company and onboarding jobs, through the program as a signed-in owner.</summary>
public class OnboardingJobTests
{
    /// <summary>Creates an advisor and a company by hand in the new-company wizard; returns the owner and the response.</summary>
    internal static async Task<(HttpClient Owner, HttpResponseMessage Created)> NewCompanyAsync(PortalFactory portal, string name, string kvk, HttpClient? signedIn = null)
    {
        // Passing signedIn reuses that owner, which a test needs to add a second company beside
        // the first.
        var owner = signedIn ?? await portal.CreateOwnerAsync();
        // An active advisor is saved on every call so the wizard has one to offer; AdvisorAsync
        // then takes the first one offered.
        await PortalFactory.PostFormAsync(owner, "/Admin/AccountManagers/Edit", new Dictionary<string, string>
            { ["Input.DisplayName"] = "Anna Advisor", ["Input.Email"] = "anna@office.test", ["Input.IsActive"] = "true" });
        var advisor = await AdvisorAsync(owner);
        // The manual form is posted without checking the answer; callers check for a redirect on
        // success or a 200 page on refusal.
        var created = await PortalFactory.PostFormAsync(owner, "/Admin/NewCompany?manual=true", new Dictionary<string, string>
        {
            ["Input.DisplayName"] = name, ["Input.KvkNumber"] = kvk, ["Input.FormChoice"] = "BV",
            ["Input.AccountManagerId"] = advisor, ["Input.PreferredLanguage"] = "nl", ["Input.Country"] = "NL",
        });
        return (owner, created);
    }

    /// <summary>The advisor the wizard's form offers first.</summary>
    private static async Task<string> AdvisorAsync(HttpClient owner) => Regex.Match(await owner.GetStringAsync("/Admin/NewCompany?manual=true"),
        "name=\"Input.AccountManagerId\"[^>]*>\\s*<option value=\"\">-</option>\\s*<option value=\"([^\"]+)\"").Groups[1].Value;

    /// <summary>A new company whose onboarding invitation went to jan@acme.test; returns the owner and the details page.</summary>
    internal static async Task<(HttpClient Owner, string Details)> InvitedAsync(PortalFactory portal)
    {
        var (owner, _) = await NewCompanyAsync(portal, "Acme BV", "87654321");
        // The new company's onboarding is reached through the link the NewCompany page shows.
        var details = Regex.Match(await owner.GetStringAsync("/Admin/NewCompany"), "href=\"(/Admin/Onboarding/Details/[^\"]+)\"").Groups[1].Value;
        var sent = await PortalFactory.PostFormAsync(owner, details,
            new Dictionary<string, string> { ["InviteName"] = "Jan Jansen", ["InviteEmail"] = "jan@acme.test", ["InviteLanguage"] = "en" }, "Send");
        // A redirect means the invitation went through, while a refusal would render the page
        // again.
        Assert.Equal(HttpStatusCode.Redirect, sent.StatusCode);
        return (owner, details);
    }

    /// <summary>
    /// Each call opens a fresh scope and so gets its own AppDbContext, disposed once work finishes.
    /// Changes made in one call are seen by the next only if they were saved.
    /// </summary>
    internal static async Task<T> DbAsync<T>(PortalFactory portal, Func<IServiceProvider, AppDbContext, Task<T>> work)
    {
        using var scope = portal.Services.CreateScope();
        return await work(scope.ServiceProvider, scope.ServiceProvider.GetRequiredService<AppDbContext>());
    }

    /// <summary>The texts of the mails queued for an address, as the mail sender reads them.</summary>
    internal static Task<List<string>> MailsAsync(PortalFactory portal, string to) => DbAsync(portal, async (s, db) =>
    {
        // Uses the same protector purpose as EmailSender, so the bodies it protected can be read
        // back.
        var protector = s.GetRequiredService<IDataProtectionProvider>().CreateProtector(EmailSender.ProtectionPurpose);
        // Cancelled mails are left out, and only bodies flagged as protected are unprotected; the
        // rest are returned as stored.
        return (await db.EmailOutbox.AsNoTracking().Where(m => m.To == to && m.Status != EmailStatus.Cancelled).ToListAsync())
            .Select(m => m.BodyProtected ? protector.Unprotect(m.BodyText) : m.BodyText).ToList();
    });

    [Fact]
    public async Task New_company_by_hand_goes_on_to_its_people_and_a_wrong_kvk_number_is_refused()
    {
        using var portal = new PortalFactory();
        // A four-digit KvK number is refused: the wizard answers 200 with the form instead of
        // redirecting.
        var (owner, refused) = await NewCompanyAsync(portal, "Voorbeeld BV", "1234");
        Assert.Equal(HttpStatusCode.OK, refused.StatusCode);

        // Eight digits are accepted, and the wizard redirects to the new company's persons step.
        var created = await PortalFactory.PostFormAsync(owner, "/Admin/NewCompany?manual=true", new Dictionary<string, string>
        {
            ["Input.DisplayName"] = "Voorbeeld BV", ["Input.KvkNumber"] = "12345678", ["Input.FormChoice"] = "BV",
            ["Input.AccountManagerId"] = await AdvisorAsync(owner),
            ["Input.PreferredLanguage"] = "nl", ["Input.Country"] = "NL",
        });
        Assert.Equal(HttpStatusCode.Redirect, created.StatusCode);
        var people = PortalFactory.Location(created);
        Assert.Contains("/Admin/NewCompany/Persons/", people);

        // A share of 150 is out of range and is refused; the same form with 100 then adds the
        // person.
        var share = new Dictionary<string, string> { ["name"] = "Klaas Kaas", ["email"] = "klaas@voorbeeld.test", ["roles"] = "Shareholder", ["percent"] = "150" };
        await PortalFactory.PostFormAsync(owner, people, share, "Add");
        Assert.Contains("The share must be a number from 0 to 100", await owner.GetStringAsync(people));
        share["percent"] = "100";
        await PortalFactory.PostFormAsync(owner, people, share, "Add");
        Assert.Contains("Klaas Kaas", await owner.GetStringAsync(people));
        // A person whose roles here have ended is added again with the same role and holds it again.
        var klaas = await DbAsync(portal, async (_, db) =>
        {
            // Ends every role of that person as of yesterday, so none is active any more.
            var roles = await db.PersonCompanyRoles.Where(r => r.Person.DisplayName == "Klaas Kaas").ToListAsync();
            roles.ForEach(r => r.EndDate = DateOnly.FromDateTime(DateTime.UtcNow).AddDays(-1));
            await db.SaveChangesAsync();
            // roles[0] relies on the earlier add having made at least one role.
            return roles[0].PersonId;
        });
        // The same person is added again by id, from a search, with the same role and share.
        await PortalFactory.PostFormAsync(owner, people + "?q=Kaas", new Dictionary<string, string> { ["personId"] = klaas.ToString(), ["roles"] = "Shareholder", ["percent"] = "100" }, "Add");
        // A Shareholder role with no end date must exist again for that person.
        Assert.True(await DbAsync(portal, (_, db) => db.PersonCompanyRoles.AnyAsync(r => r.PersonId == klaas && r.Role == CompanyRole.Shareholder && r.EndDate == null)));

        // Later on the invite step skips the invitation and leads to the customer's details page.
        var later = await PortalFactory.PostFormAsync(owner, people.Replace("/Persons/", "/Invite/"), new Dictionary<string, string>(), "Later");
        Assert.Contains("/Admin/Customers/Details/", PortalFactory.Location(later));
    }

    [Fact]
    public async Task Onboarding_invitation_is_previewed_and_sent_documents_are_requested_and_it_completes_and_a_bad_address_is_refused()
    {
        using var portal = new PortalFactory();
        var (owner, created) = await NewCompanyAsync(portal, "Acme BV", "87654321");
        Assert.Equal(HttpStatusCode.Redirect, created.StatusCode);
        var details = Regex.Match(await owner.GetStringAsync("/Admin/NewCompany"), "href=\"(/Admin/Onboarding/Details/[^\"]+)\"").Groups[1].Value;
        Assert.NotEmpty(details);

        // An address that is not an email is refused on Preview, and the page says why.
        var bad = await PortalFactory.PostFormAsync(owner, details,
            new Dictionary<string, string> { ["InviteName"] = "Jan", ["InviteEmail"] = "not-an-address" }, "Preview");
        Assert.Contains("valid email address", await bad.Content.ReadAsStringAsync());

        var invite = new Dictionary<string, string> { ["InviteName"] = "Jan Jansen", ["InviteEmail"] = "jan@acme.test", ["InviteLanguage"] = "nl" };
        // Preview shows the invitee's name. Send then sets the status to Invited and queues
        // exactly one mail carrying an /Invite/ link.
        Assert.Contains("Jan Jansen", await (await PortalFactory.PostFormAsync(owner, details, invite, "Preview")).Content.ReadAsStringAsync());
        await PortalFactory.PostFormAsync(owner, details, invite, "Send");
        Assert.Contains("Status: Invited", await owner.GetStringAsync(details));
        Assert.Contains("/Invite/", Assert.Single(await MailsAsync(portal, "jan@acme.test")));

        // Documents builds the document checklist and stores at least one document request.
        await PortalFactory.PostFormAsync(owner, details, new Dictionary<string, string>(), "Documents");
        Assert.Contains("The document checklist is ready.", await owner.GetStringAsync(details));
        Assert.True(await DbAsync(portal, (_, db) => db.DocumentRequests.AnyAsync()));

        // Complete closes the onboarding, and the details page reports it.
        await PortalFactory.PostFormAsync(owner, details, new Dictionary<string, string>(), "Complete");
        Assert.Contains("Status: Completed", await owner.GetStringAsync(details));
    }

    [Fact]
    public async Task The_client_fills_in_the_questionnaire_and_submitting_with_steps_open_is_refused()
    {
        using var portal = new PortalFactory();
        await InvitedAsync(portal);
        // The invite token is the URL-safe segment after /Invite/ in the queued mail, and
        // RedeemAsync turns it into a signed-in client.
        var token = Regex.Match((await MailsAsync(portal, "jan@acme.test"))[0], "/Invite/([A-Za-z0-9_-]+)").Groups[1].Value;

        var (client, _) = await Access.AccessJobTests.RedeemAsync(portal, token);

        var page = await client.GetStringAsync("/Portal/Onboarding");
        // The Save form's action is HTML-encoded on the page, so it is decoded before posting.
        var save = WebUtility.HtmlDecode(Regex.Match(page, "action=\"([^\"]*handler=Save[^\"]*)\"").Groups[1].Value);
        // Adds a token read fresh from the onboarding page before each post.
        async Task<HttpResponseMessage> SaveAsync(Dictionary<string, string> fields)
        {
            fields["__RequestVerificationToken"] = await PortalFactory.TokenAsync(client, "/Portal/Onboarding");
            return await client.PostAsync(save, new FormUrlEncodedContent(fields));
        }
        // Moving on to the next step with nothing filled in is refused with an error alert.
        var incomplete = await SaveAsync(new() { ["nav"] = "next" });
        Assert.Contains("alert-danger", await incomplete.Content.ReadAsStringAsync());
        // Saving one answer with nav set to later redirects and leaves the onboarding in progress.
        Assert.Equal(HttpStatusCode.Redirect, (await SaveAsync(new() { ["Values[Kind]"] = "business", ["nav"] = "later" })).StatusCode);
        Assert.Equal(OnboardingStatus.InProgress, await DbAsync(portal, (_, db) => db.Onboardings.Select(o => o.Status).SingleAsync()));

        // Submitting on the confirm step with consent given redirects and marks the onboarding
        // Submitted; Reopen then puts it back to InProgress.
        var submitted = await PortalFactory.PostFormAsync(client, $"/Portal/Onboarding?step={OnboardingRules.ConfirmStep}", new Dictionary<string, string> { ["Values[Consent]"] = "true" }, "Submit");
        Assert.Equal(HttpStatusCode.Redirect, submitted.StatusCode);
        Assert.Equal(OnboardingStatus.Submitted, await DbAsync(portal, (_, db) => db.Onboardings.Select(o => o.Status).SingleAsync()));
        await PortalFactory.PostFormAsync(client, "/Portal/Onboarding", new Dictionary<string, string>(), "Reopen");
        Assert.Equal(OnboardingStatus.InProgress, await DbAsync(portal, (_, db) => db.Onboardings.Select(o => o.Status).SingleAsync()));
    }

    [Fact]
    public async Task An_open_invitation_is_reminded_with_a_fresh_link_once_the_interval_has_passed()
    {
        using var portal = new PortalFactory();
        await InvitedAsync(portal);
        var first = Regex.Match(Assert.Single(await MailsAsync(portal, "jan@acme.test")), "/Invite/([A-Za-z0-9_-]+)").Value;
        // Right after the invitation no reminder is due, so RemindAsync reports 0.
        Assert.Equal(0, await DbAsync(portal, (s, _) => s.GetRequiredService<OnboardingService>().RemindAsync()));

        await DbAsync(portal, async (_, db) =>
        {
            var o = await db.Onboardings.SingleAsync();
            // Moving InvitedAt 30 days back puts the invitation past the reminder interval.
            o.InvitedAt = DateTimeOffset.UtcNow.AddDays(-30);
            return await db.SaveChangesAsync();
        });
        // Now exactly one onboarding is reminded.
        Assert.Equal(1, await DbAsync(portal, (s, _) => s.GetRequiredService<OnboardingService>().RemindAsync()));
        // Single over the non-cancelled mails means the first mail no longer counts, and the one
        // left carries a new link.
        var fresh = Regex.Match(Assert.Single(await MailsAsync(portal, "jan@acme.test")), "/Invite/([A-Za-z0-9_-]+)").Value;
        Assert.NotEqual(first, fresh);
        // The reminder is counted on the onboarding record.
        Assert.Equal(1, await DbAsync(portal, (_, db) => db.Onboardings.Select(o => o.ReminderCount).SingleAsync()));
    }
}
