/*
 * Drives the staff dashboard of a test portal as a signed-in owner. One test seeds a client whose
 * account manager is inactive, with a pending bank account change and an invitation close to
 * expiry, and checks that each work list links to that client. The other follows every staff
 * navigation link, then saves the notification settings.
 */
using System.Net;
using System.Text.RegularExpressions;
using CustomerPortal.Data;
using Microsoft.Extensions.DependencyInjection;

namespace CustomerPortal.Tests.Access;

/// <summary>The dashboard's work lists and the staff navigation, through the pages.</summary>
public class DashboardPagesTests
{
    [Fact]
    public async Task The_dashboard_lists_bank_account_changes_expiring_invitations_and_clients_without_an_active_advisor()
    {
        using var portal = new PortalFactory();
        var owner = await portal.CreateOwnerAsync();
        // Seeding runs in its own scope, which is disposed before the page is requested.
        // SaveChangesAsync has committed the rows by then, so the page's own context reads them.
        using (var scope = portal.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
            var gone = new AccountManager { Id = Guid.NewGuid(), DisplayName = "Oud Adviseur", Email = "oud@office.test", IsActive = false };
            var client = new Customer { Id = Guid.NewGuid(), CustomerKey = "K-0001", DisplayName = "Bakkerij Zonnebloem", Status = CustomerStatus.Active, AccountManagerId = gone.Id };
            // These rows feed the three lists: the inactive manager, the pending IBAN, and an
            // invitation that expires in one day.
            db.AddRange(gone, client,
                new CompanyProfile { CustomerId = client.Id, PendingIban = "NL91ABNA0417164300", PendingIbanRequestedAt = DateTimeOffset.UtcNow },
                new Invitation
                {
                    Id = Guid.NewGuid(), Email = "jan@zonnebloem.test", DisplayName = "Jan", CustomerId = client.Id, TokenHash = "x",
                    CreatedAt = DateTimeOffset.UtcNow.AddDays(-10), ExpiresAt = DateTimeOffset.UtcNow.AddDays(1),
                });
            await db.SaveChangesAsync();
        }

        var page = await owner.GetStringAsync("/Admin");

        // Each list's marker attribute must close its opening tag and be followed by a first item
        // linking to a client's details page.
        foreach (var list in new[] { "data-pending-bank-accounts", "data-expiring-invitations", "data-without-manager" })
            Assert.Matches(list + ">\\s*<li>\\s*<a href=\"/Admin/Customers/Details/", page);
        Assert.Contains("jan@zonnebloem.test", page);
    }

    [Fact]
    public async Task The_staff_navigation_reaches_each_staff_page_and_the_help_of_the_page()
    {
        using var portal = new PortalFactory();
        var owner = await portal.CreateOwnerAsync();
        var page = await owner.GetStringAsync("/Admin");
        var nav = Regex.Match(page, "<nav>(.*?)</nav>", RegexOptions.Singleline).Groups[1].Value;
        // Only the first nav element is read. The root link and branding links are left out before
        // each remaining link is requested.
        var links = Regex.Matches(nav, "href=\"(/[^\"]*)\"").Select(m => m.Groups[1].Value).Where(l => l != "/" && !l.StartsWith("/branding")).ToList();

        Assert.Contains("/handleiding/adviseurshandleiding", links);
        Assert.Contains("action=\"/Admin/Search\"", nav);
        foreach (var link in links)
            Assert.True((await owner.GetAsync(link)).StatusCode == HttpStatusCode.OK, link);

        await PortalFactory.PostFormAsync(owner, "/Admin/Notifications", new Dictionary<string, string> { ["UploadEmails"] = "true" });
        // The save confirmation must show on the next dashboard request.
        Assert.Contains("Notification settings saved.", await owner.GetStringAsync("/Admin"));
    }
}
