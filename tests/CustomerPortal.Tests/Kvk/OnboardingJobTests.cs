using System.Net;
using System.Text.RegularExpressions;

namespace CustomerPortal.Tests.Kvk;

/// <summary>The new-company and onboarding jobs, through the program as a signed-in owner.</summary>
public class OnboardingJobTests
{
    /// <summary>Creates a company by hand in the new-company wizard; returns the owner and the response.</summary>
    private static async Task<(HttpClient Owner, HttpResponseMessage Created)> NewCompanyAsync(PortalFactory portal, string name, string kvk)
    {
        var owner = await portal.CreateOwnerAsync();
        await PortalFactory.PostFormAsync(owner, "/Admin/AccountManagers/Edit", new Dictionary<string, string>
            { ["Input.DisplayName"] = "Anna Advisor", ["Input.Email"] = "anna@office.test", ["Input.IsActive"] = "true" });
        var form = await owner.GetStringAsync("/Admin/NewCompany?manual=true");
        var advisor = Regex.Match(form, "name=\"Input.AccountManagerId\"[^>]*>\\s*<option value=\"\">-</option>\\s*<option value=\"([^\"]+)\"").Groups[1].Value;
        var created = await PortalFactory.PostFormAsync(owner, "/Admin/NewCompany", new Dictionary<string, string>
        {
            ["Input.DisplayName"] = name, ["Input.KvkNumber"] = kvk, ["Input.FormChoice"] = "BV",
            ["Input.AccountManagerId"] = advisor, ["Input.PreferredLanguage"] = "nl", ["Input.Country"] = "NL",
        });
        return (owner, created);
    }

    [Fact]
    public async Task New_company_by_hand_goes_on_to_its_people_and_a_wrong_kvk_number_is_refused()
    {
        using var portal = new PortalFactory();
        var (owner, refused) = await NewCompanyAsync(portal, "Voorbeeld BV", "1234");
        Assert.Equal(HttpStatusCode.OK, refused.StatusCode);

        var created = await PortalFactory.PostFormAsync(owner, "/Admin/NewCompany", new Dictionary<string, string>
        {
            ["Input.DisplayName"] = "Voorbeeld BV", ["Input.KvkNumber"] = "12345678", ["Input.FormChoice"] = "BV",
            ["Input.AccountManagerId"] = Regex.Match(await refused.Content.ReadAsStringAsync(), "<option value=\"([0-9A-Fa-f-]{36})\"").Groups[1].Value,
            ["Input.PreferredLanguage"] = "nl", ["Input.Country"] = "NL",
        });
        Assert.Equal(HttpStatusCode.Redirect, created.StatusCode);
        Assert.Contains("/Admin/NewCompany/Persons/", PortalFactory.Location(created));
        Assert.Contains("Voorbeeld BV", await owner.GetStringAsync(PortalFactory.Location(created)));
    }

    [Fact]
    public async Task Onboarding_invitation_is_previewed_and_a_bad_address_is_refused()
    {
        using var portal = new PortalFactory();
        var (owner, created) = await NewCompanyAsync(portal, "Acme BV", "87654321");
        Assert.Equal(HttpStatusCode.Redirect, created.StatusCode);
        var details = Regex.Match(await owner.GetStringAsync("/Admin/NewCompany"), "href=\"(/Admin/Onboarding/Details/[^\"]+)\"").Groups[1].Value;
        Assert.NotEmpty(details);

        var bad = await PortalFactory.PostFormAsync(owner, details,
            new Dictionary<string, string> { ["InviteName"] = "Jan", ["InviteEmail"] = "not-an-address" }, "Preview");
        Assert.Contains("valid email address", await bad.Content.ReadAsStringAsync());

        var preview = await PortalFactory.PostFormAsync(owner, details,
            new Dictionary<string, string> { ["InviteName"] = "Jan Jansen", ["InviteEmail"] = "jan@acme.test", ["InviteLanguage"] = "nl" }, "Preview");
        Assert.Contains("Jan Jansen", await preview.Content.ReadAsStringAsync());
    }
}
