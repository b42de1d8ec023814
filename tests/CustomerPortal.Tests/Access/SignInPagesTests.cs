/*
 * Exercises staff sign-in through Microsoft from end to end, and the sign-out-everywhere button.
 * The tests run in the "Alone" xUnit collection, so they run one at a time. Clients here do not
 * follow redirects, so each Location header is read by hand. A helper takes a browser client from
 * a portal link to the Microsoft page at portal.Stub. It fetches that page with a separate
 * HttpClient and posts its hidden fields back to the portal's /signin-microsoft callback.
 */
using System.Net;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Mvc.Testing;

namespace CustomerPortal.Tests.Access;

/// <summary>Signing in with Microsoft from the sign-in page, and signing out of every device from the layout.</summary>
[Collection("Alone")]
public class SignInPagesTests
{
    /// <summary>
    /// Duplicate keys would make ToDictionary throw, so each field name may appear only once.
    /// </summary>
    private static Dictionary<string, string> Form(params (string Key, string Value)[] fields) => fields.ToDictionary(f => f.Key, f => f.Value);

    /// <summary>Follows a portal link to Microsoft (the stand-in) as a browser does and posts its answer back; returns the page it finishes on.</summary>
    private static async Task<string> ThroughMicrosoftAsync(M365.M365Portal portal, HttpClient browser, string start)
    {
        var challenge = await browser.GetAsync(start);
        // A Location carrying fresh=1 is one more portal hop before the redirect to Microsoft, so
        // it is followed once.
        if (PortalFactory.Location(challenge).Contains("fresh=1")) challenge = await browser.GetAsync(PortalFactory.Location(challenge));
        Assert.StartsWith(portal.Stub, PortalFactory.Location(challenge));
        // The Microsoft page is reached over plain HTTP rather than through the in-memory portal
        // client. The browser client keeps the portal's cookies for the callback.
        using var microsoft = new HttpClient();
        var answer = await microsoft.GetStringAsync(PortalFactory.Location(challenge));
        // Every name/value input pair on the answer page becomes a form field, with HTML entities
        // decoded.
        var fields = Regex.Matches(answer, "name=\"([^\"]+)\" value=\"([^\"]*)\"").ToDictionary(m => m.Groups[1].Value, m => WebUtility.HtmlDecode(m.Groups[2].Value));
        // Only the /signin-microsoft path is kept from the form action, so the post goes to the
        // portal through the browser client and its cookies.
        var callback = await browser.PostAsync(Regex.Match(answer, "action=\"[^\"]*(/signin-microsoft)\"").Groups[1].Value, new FormUrlEncodedContent(fields));
        return await browser.GetStringAsync(PortalFactory.Location(callback));
    }

    [Fact]
    public async Task Staff_sign_in_with_Microsoft_from_the_sign_in_page()
    {
        using var portal = new M365.M365Portal();
        await portal.ConnectAsync();
        HttpClient Https() => portal.CreateClient(new WebApplicationFactoryClientOptions { BaseAddress = new Uri("https://localhost"), AllowAutoRedirect = false });
        var owner = Https();
        var password = await PortalFactory.PostFormAsync(owner, "/Account/Login", Form(("Input.Email", PortalFactory.OwnerEmail), ("Input.Password", PortalFactory.OwnerPassword)));
        // The password sign-in redirects to the second-factor page, where a TOTP code from the
        // owner's key completes it.
        await PortalFactory.PostFormAsync(owner, PortalFactory.Location(password), Form(("Code", PortalFactory.Totp(portal.OwnerKey!))));
        Directory.CreateDirectory(Path.Combine(portal.StubData, "entra"));
        // This file names the account the Microsoft sign-in reports, so the Link handler below
        // binds that account to the signed-in owner.
        File.WriteAllText(Path.Combine(portal.StubData, "entra", "signed-in.txt"), "bram@office.test");
        await ThroughMicrosoftAsync(portal, owner, "/Account/MicrosoftSignIn?handler=Link&returnUrl=%2FAdmin%2FSignIn");
        // Turns on Microsoft sign-in for staff and trusts Microsoft's MFA.
        await PortalFactory.PostFormAsync(owner, "/Admin/SignIn", Form(("MicrosoftEnabled", "true"), ("TrustMicrosoftMfa", "true")), "Microsoft");

        var browser = Https();
        var login = await browser.GetStringAsync("/Account/Login?returnUrl=%2FAdmin");
        // The tag is decoded before its href is taken, so &amp; in the query becomes a real
        // separator.
        var link = WebUtility.HtmlDecode(Regex.Match(login, "<a[^>]*data-microsoft-signin[^>]*>").Value);
        link = Regex.Match(link, "href=\"([^\"]+)\"").Groups[1].Value;
        Assert.StartsWith("/Account/MicrosoftSignIn", link);
        var finished = await ThroughMicrosoftAsync(portal, browser, link);

        // Microsoft's answer carries no second factor of its own, so the portal asks for the authenticator code next.
        var next = WebUtility.HtmlDecode(Regex.Match(finished, "href=\"([^\"]+)\" data-continue").Groups[1].Value);
        Assert.StartsWith("/Account/LoginWith2fa", next);
        var signedIn = await PortalFactory.PostFormAsync(browser, next, Form(("Code", PortalFactory.Totp(portal.OwnerKey!))));
        Assert.Equal("/Admin", PortalFactory.Location(signedIn));
        Assert.Equal(HttpStatusCode.OK, (await browser.GetAsync("/Admin")).StatusCode);
        // An anonymous browser asking for the login page with staff=microsoft gets the staff
        // Microsoft marker.
        Assert.Contains("data-staff-microsoft", await portal.Browser().GetStringAsync("/Account/Login?staff=microsoft"));
    }

    [Fact]
    public async Task Sign_me_out_of_all_my_devices_signs_out_and_says_every_device_needs_a_code()
    {
        using var portal = new PortalFactory();
        var owner = await portal.CreateOwnerAsync();
        var page = await owner.GetStringAsync("/Account");
        Assert.Contains("action=\"/Account/Logout?handler=ForgetDevices\"", page);

        // Razor Pages check this antiforgery token on posts, so it is scraped from the account
        // page and sent along.
        var token = Regex.Match(page, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
        var signedOut = await owner.PostAsync("/Account/Logout?handler=ForgetDevices", new FormUrlEncodedContent(Form(("__RequestVerificationToken", token))));

        Assert.Equal("/Account/Login", PortalFactory.Location(signedOut));
        Assert.Contains("Every device now needs a code", await owner.GetStringAsync("/Account/Login"));
        // The old cookie no longer opens /Admin; that request redirects to the login page.
        Assert.Contains("/Account/Login", PortalFactory.Location(await owner.GetAsync("/Admin")));
    }
}
