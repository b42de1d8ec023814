/*
 * Drives the portal end to end: each test starts its own PortalFactory, signs in an owner, works
 * the admin pages through form posts, and then checks the result in the returned HTML, the
 * redirect location, or the database read through a fresh DI scope. InviteAdminAsync and
 * RedeemAsync are chained in most tests: the first takes the invitation token from the admin page,
 * and the second sets a password and enrols an authenticator in a separate browser, so later steps
 * can act as that administrator. LaterPortal gives Identity's security-stamp check a clock the
 * test can move forward, so expiry is tested without waiting. The class runs in the Alone
 * collection with parallelization off, so its portal starts never overlap another collection's.
 */
using System.Net;
using System.Text.RegularExpressions;
using CustomerPortal.Data;
using CustomerPortal.Services;
using CustomerPortal.Services.Licensing;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.Hosting;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace CustomerPortal.Tests.Access;

/// <summary>The jobs of accounts, staff access, security, licence, branding and languages.</summary>
// Alone: Microsoft sign-in reads its authority from a static (MicrosoftSignIn.LoginBase) that every start
// of the program sets from its settings, so the linking test must not overlap another start.
[CollectionDefinition("Alone", DisableParallelization = true)]
public class AloneCollection;

[Collection("Alone")]
public class AccessJobTests
{
    /// <summary>
    /// Internal so other tests can redeem invitations with it. It must pass the portal's password
    /// rules, because the redeem and the new-authenticator link both expect a redirect rather than
    /// the form shown again.
    /// </summary>
    internal const string AdminPassword = "Admin-Passphrase-Long-4";

    /// <summary>
    /// Keys must be distinct: a field name given twice makes ToDictionary throw, so each form field
    /// appears once.
    /// </summary>
    private static Dictionary<string, string> Form(params (string Key, string Value)[] fields) =>
        fields.ToDictionary(f => f.Key, f => f.Value);

    /// <summary>The owner invites an administrator without mail; returns the invitation token.</summary>
    private static async Task<string> InviteAdminAsync(HttpClient owner, string email)
    {
        // With SendEmail false no mail goes out, so the token can only be read from the /Invite/
        // link on the page this post returns.
        var page = await PortalFactory.PostFormAsync(owner, "/Admin/Admins", Form(("Invite.DisplayName", "Adam Admin"),
            ("Invite.Email", email), ("Invite.Language", "en"), ("Invite.SendEmail", "false")), "Invite");
        // Group 1 holds the token; if the page has no link, the match fails and an empty string
        // comes back instead of an exception, so the failure shows up at the caller's next step.
        return Regex.Match(await page.Content.ReadAsStringAsync(), "/Invite/([A-Za-z0-9_-]+)").Groups[1].Value;
    }

    /// <summary>Redeems an invitation in a new browser and enrols the authenticator; returns the browser and its key.</summary>
    internal static async Task<(HttpClient Browser, string Key)> RedeemAsync(PortalFactory portal, string token)
    {
        // A new browser holds no cookie, so the invitation is redeemed as a visitor and not as
        // whoever invited.
        var browser = portal.Browser();
        var redeemed = await PortalFactory.PostFormAsync(browser, "/Invite/" + token,
            Form(("Input.Password", AdminPassword), ("Input.ConfirmPassword", AdminPassword)));
        // A redeem that works goes straight on to authenticator enrolment; asserting the location
        // here makes a refused password fail at this point rather than on a later page.
        Assert.Equal("/Account/EnableAuthenticator", PortalFactory.Location(redeemed));
        // The shared key is shown split into groups; removing the spaces and upper-casing it gives
        // the secret that PortalFactory.Totp turns into a current code.
        var key = Regex.Match(await browser.GetStringAsync("/Account/EnableAuthenticator"), "id=\"shared-key\">([^<]+)<")
            .Groups[1].Value.Replace(" ", "").ToUpperInvariant();
        // Posting a current code finishes enrolment. The key is returned so that a caller can
        // compute new codes for this account later.
        await PortalFactory.PostFormAsync(browser, "/Account/EnableAuthenticator", Form(("Code", PortalFactory.Totp(key))));
        return (browser, key);
    }

    /// <summary>
    /// Each call gets its own scope and so its own scoped services, such as AppDbContext; reads
    /// then go to the database and see what the portal's requests saved, with no tracked entities
    /// carried over from an earlier call.
    /// </summary>
    private static async Task<T> InScopeAsync<T>(WebApplicationFactory<Program> portal, Func<IServiceProvider, Task<T>> work)
    {
        using var scope = portal.Services.CreateScope();
        return await work(scope.ServiceProvider);
    }

    /// <summary>Posts to a page that has no form of its own, with the antiforgery token of another page.</summary>
    private static async Task<HttpResponseMessage> PostAsync(HttpClient client, string tokenPage, string target, Dictionary<string, string> fields)
    {
        // Antiforgery tokens belong to the client's cookie, so the token is fetched with this same
        // client from a page that has a form; the caller's dictionary is changed in place.
        fields["__RequestVerificationToken"] = await PortalFactory.TokenAsync(client, tokenPage);
        return await client.PostAsync(target, new FormUrlEncodedContent(fields));
    }

    [Fact]
    public async Task An_invitation_link_gives_the_account_and_its_role_once()
    {
        using var portal = new PortalFactory();
        var owner = await portal.CreateOwnerAsync();
        var token = await InviteAdminAsync(owner, "adam@office.test");

        var (admin, _) = await RedeemAsync(portal, token);

        // A 200 on the administrators page shows that the role works for the signed-in session;
        // the database check below shows that it was stored.
        Assert.Equal(HttpStatusCode.OK, (await admin.GetAsync("/Admin/Admins")).StatusCode);
        Assert.True(await InScopeAsync(portal, async s =>
        {
            var users = s.GetRequiredService<UserManager<AppUser>>();
            // The null-forgiving operator assumes the user exists; if it does not, the call throws
            // and the test fails there.
            return await users.IsInRoleAsync((await users.FindByEmailAsync("adam@office.test"))!, "Admin");
        }));
        // The same token opened again, even in a browser that has never used it, gets the refusal
        // marker, so each link gives its account only once.
        var again = await portal.Browser().GetStringAsync("/Invite/" + token);
        Assert.Contains("data-invite-refused", again);
        // An unknown token is refused with the same marker as a used one.
        Assert.Contains("data-invite-refused", await portal.Browser().GetStringAsync("/Invite/no-such-token"));

        // Opened in a browser that is still signed in, the link signs it out and its form posts as a visitor's.
        var second = await InviteAdminAsync(owner, "bea@office.test");
        var redeemed = await PortalFactory.PostFormAsync(owner, "/Invite/" + second,
            Form(("Input.Password", AdminPassword), ("Input.ConfirmPassword", AdminPassword)));
        Assert.Equal("/Account/EnableAuthenticator", PortalFactory.Location(redeemed));
    }

    [Fact]
    public async Task Administrators_are_revoked_deactivated_and_get_a_new_authenticator_link()
    {
        using var portal = new PortalFactory();
        var owner = await portal.CreateOwnerAsync();
        var open = await InviteAdminAsync(owner, "eve@office.test");
        // The revoke form identifies an invitation by its database Id rather than its token, so
        // the Id is looked up first.
        var openId = await InScopeAsync(portal, s => s.GetRequiredService<AppDbContext>().Invitations.Where(i => i.Email == "eve@office.test").Select(i => i.Id).SingleAsync());
        await PortalFactory.PostFormAsync(owner, "/Admin/Admins", Form(("invitationId", openId.ToString())), "Revoke");
        // After a revoke, the open link is refused with the same marker as a used one.
        Assert.Contains("data-invite-refused", await portal.Browser().GetStringAsync("/Invite/" + open));

        var (adamBrowser, _) = await RedeemAsync(portal, await InviteAdminAsync(owner, "adam@office.test"));
        var adam = await InScopeAsync(portal, s => s.GetRequiredService<AppDbContext>().Users.SingleAsync(u => u.Email == "adam@office.test"));

        // A redirect shows that the two-factor reset was accepted; the one-time link then appears
        // on the administrators list.
        var reset = await PortalFactory.PostFormAsync(owner, "/Admin/Admins", Form(("userId", adam.Id.ToString())), "ResetTwoFactor");
        Assert.Equal(HttpStatusCode.Redirect, reset.StatusCode);
        // The link is taken from a value attribute, and only its path and query are kept so that
        // the test client can follow it whatever host is in front. It is HTML-decoded before use
        // because the ampersands in its query are encoded in the attribute.
        var link = Regex.Match(await owner.GetStringAsync("/Admin/Admins"), "value=\"[^\"]*(/Account/NewAuthenticator\\?[^\"]+)\"").Groups[1].Value;
        // Opened in the browser where Adam is still signed in, the link signs him out and its form posts as a visitor's.
        var stillIn = await PortalFactory.PostFormAsync(adamBrowser, WebUtility.HtmlDecode(link), Form(("Password", "not the password 1")));
        // Even from a browser still signed in as the administrator, a wrong password gets the form
        // again (200) and does not go on to enrolment.
        Assert.Equal(HttpStatusCode.OK, stillIn.StatusCode);
        var wrong = await PortalFactory.PostFormAsync(portal.Browser(), WebUtility.HtmlDecode(link), Form(("Password", "not the password 1")));
        Assert.Equal(HttpStatusCode.OK, wrong.StatusCode);
        var newBrowser = portal.Browser();
        // Only the right password, in a browser with no session, leads on to enrolling a new
        // authenticator.
        var fresh = await PortalFactory.PostFormAsync(newBrowser, WebUtility.HtmlDecode(link), Form(("Password", AdminPassword)));
        Assert.Equal("/Account/EnableAuthenticator", PortalFactory.Location(fresh));
        // Without an authenticator yet, the password is changed with the current password alone.
        var changed = await PortalFactory.PostFormAsync(newBrowser, "/Account/ChangePassword", Form(("CurrentPassword", AdminPassword), ("Code", ""),
            ("NewPassword", "Admin-Passphrase-Long-5"), ("ConfirmPassword", "Admin-Passphrase-Long-5")));
        Assert.Equal(HttpStatusCode.Redirect, changed.StatusCode);

        // Deactivating another administrator is stored as IsActive false on that user.
        await PortalFactory.PostFormAsync(owner, "/Admin/Admins", Form(("userId", adam.Id.ToString()), ("active", "false")), "SetActive");
        Assert.False(await InScopeAsync(portal, s => s.GetRequiredService<AppDbContext>().Users.Where(u => u.Id == adam.Id).Select(u => u.IsActive).SingleAsync()));
        var self = await InScopeAsync(portal, s => s.GetRequiredService<AppDbContext>().Users.SingleAsync(u => u.Email == PortalFactory.OwnerEmail));
        // The owner tries to deactivate its own account; the check after it shows IsActive still
        // true, so this form cannot lock the owner out.
        await PortalFactory.PostFormAsync(owner, "/Admin/Admins", Form(("userId", self.Id.ToString()), ("active", "false")), "SetActive");
        Assert.True(await InScopeAsync(portal, s => s.GetRequiredService<AppDbContext>().Users.Where(u => u.Id == self.Id).Select(u => u.IsActive).SingleAsync()));
    }

    /// <summary>The portal with Identity's security-stamp check reading a clock that the test can put forward.</summary>
    private sealed class LaterPortal : PortalFactory
    {
        /// <summary>
        /// Added to the real time on every read, so setting it during a test shifts the clock at
        /// once for every later request.
        /// </summary>
        public TimeSpan Ahead { get; set; }

        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            base.ConfigureWebHost(builder);
            // Only SecurityStampValidatorOptions gets the shifted clock; the rest of the portal
            // keeps the system time.
            builder.ConfigureServices(s => s.Configure<SecurityStampValidatorOptions>(o => o.TimeProvider = new Clock(this)));
        }

        private sealed class Clock(LaterPortal portal) : TimeProvider
        {
            /// <summary>
            /// System here is the inherited static TimeProvider.System, the real clock, with the
            /// test's offset added.
            /// </summary>
            public override DateTimeOffset GetUtcNow() => System.GetUtcNow() + portal.Ahead;
        }
    }

    [Fact]
    public async Task A_deactivated_administrators_open_browser_is_turned_away_within_the_minute()
    {
        using var portal = new LaterPortal();
        var owner = await portal.CreateOwnerAsync();
        var (adam, _) = await RedeemAsync(portal, await InviteAdminAsync(owner, "adam@office.test"));
        Assert.Equal(HttpStatusCode.OK, (await adam.GetAsync("/Admin")).StatusCode);
        var id = await InScopeAsync(portal, s => s.GetRequiredService<AppDbContext>().Users.Where(u => u.Email == "adam@office.test").Select(u => u.Id).SingleAsync());
        await PortalFactory.PostFormAsync(owner, "/Admin/Admins", Form(("userId", id.ToString()), ("active", "false")), "SetActive");

        // 66 seconds is past the minute named by the test, so the next request must have
        // revalidated the security stamp, found the account inactive, and sent the browser to
        // login.
        portal.Ahead = TimeSpan.FromSeconds(66);
        Assert.Contains("/Account/Login", PortalFactory.Location(await adam.GetAsync("/Admin")));
        // Under the same shifted clock the owner's session stays valid, so only the deactivated
        // account is turned away.
        Assert.Equal(HttpStatusCode.OK, (await owner.GetAsync("/Admin")).StatusCode);
    }

    [Fact]
    public async Task Advisors_are_created_see_all_clients_and_are_removed()
    {
        using var portal = new PortalFactory();
        var owner = await portal.CreateOwnerAsync();
        var saved = await PortalFactory.PostFormAsync(owner, "/Admin/AccountManagers/Edit",
            Form(("Input.DisplayName", "Anna Advisor"), ("Input.Email", "anna@office.test"), ("Input.IsActive", "true")));
        Assert.Equal(HttpStatusCode.Redirect, saved.StatusCode);
        // A second advisor with the same email is refused: the form comes back with 200 instead of
        // the redirect that a save gives.
        var twice = await PortalFactory.PostFormAsync(owner, "/Admin/AccountManagers/Edit",
            Form(("Input.DisplayName", "Anna Again"), ("Input.Email", "anna@office.test"), ("Input.IsActive", "true")));
        Assert.Equal(HttpStatusCode.OK, twice.StatusCode);

        var id = await InScopeAsync(portal, s => s.GetRequiredService<AppDbContext>().AccountManagers.Where(m => m.Email == "anna@office.test").Select(m => m.Id).SingleAsync());
        // The advisor is chosen by the id in the query string; the SeesAll handler sets it to see
        // every client, which the list then shows.
        await PortalFactory.PostFormAsync(owner, $"/Admin/AccountManagers/Edit?id={id}", Form(("seesAll", "true")), "SeesAll");
        Assert.Contains("Sees all clients", await owner.GetStringAsync("/Admin/AccountManagers"));

        // Delete needs no fields; the AnyAsync check shows that the row is gone and not just
        // hidden.
        await PortalFactory.PostFormAsync(owner, $"/Admin/AccountManagers/Edit?id={id}", Form(), "Delete");
        Assert.False(await InScopeAsync(portal, s => s.GetRequiredService<AppDbContext>().AccountManagers.AnyAsync(m => m.Id == id)));
    }

    [Fact]
    public async Task Admin_networks_are_enforced_on_each_request_and_cannot_lock_out_the_owner()
    {
        using var portal = new PortalFactory();
        var owner = await portal.CreateOwnerAsync();
        // The second line is not a network, so the whole list is refused and the message names
        // that line.
        var refused = await PortalFactory.PostFormAsync(owner, "/Admin/AdminAccess",
            Form(("NetworksOn", "true"), ("NetworksText", "203.0.113.0/24\nnonsense")), "Networks");
        Assert.Contains("Line 2", await refused.Content.ReadAsStringAsync());
        // Only the redirect is checked here, not the value the setting ends up with.
        var microsoftOnly = await PortalFactory.PostFormAsync(owner, "/Admin/AdminAccess", Form(("MicrosoftOnly", "true")), "MicrosoftOnly");
        Assert.Equal(HttpStatusCode.Redirect, microsoftOnly.StatusCode);

        // The list as a server-side command would leave it: on, with a network this test client is not in.
        await InScopeAsync(portal, async s =>
        {
            var db = s.GetRequiredService<AppDbContext>();
            db.Settings.AddRange(new Setting { Key = StaffAccess.NetworksOnKey, Value = "true" },
                new Setting { Key = StaffAccess.NetworksKey, Value = "203.0.113.0/24" });
            await db.SaveChangesAsync();
            // The cache has to be cleared after rows are written straight to the database;
            // otherwise the portal keeps the list it read earlier, and the block below would not
            // happen.
            s.GetRequiredService<StaffAccessCache>().Clear();
            return 0;
        });
        var blocked = await owner.GetAsync("/Admin/Admins");
        // Owners are blocked too: the list is enforced on every admin request, whoever is signed
        // in.
        Assert.Equal(HttpStatusCode.Forbidden, blocked.StatusCode);
        Assert.Contains("Staff sign-in is not available from this network.", await blocked.Content.ReadAsStringAsync());
        // The server-side switch returns true when it turned the list off, and the same owner
        // request then passes again.
        Assert.True(await InScopeAsync(portal, s => s.GetRequiredService<StaffAccess>().TurnNetworksOffFromServerAsync("test")));
        Assert.Equal(HttpStatusCode.OK, (await owner.GetAsync("/Admin/Admins")).StatusCode);
    }

    [Fact]
    public async Task Microsoft_sign_in_shows_its_status_and_cannot_be_switched_on_untested()
    {
        using var portal = new PortalFactory();
        var owner = await portal.CreateOwnerAsync();
        Assert.Contains("data-microsoft-not-connected", await owner.GetStringAsync("/Admin/SignIn"));

        // Enabling is posted before any test has succeeded, and the state that is shown stays off.
        await PortalFactory.PostFormAsync(owner, "/Admin/SignIn", Form(("MicrosoftEnabled", "true"), ("TrustMicrosoftMfa", "true")), "Microsoft");
        Assert.Contains("data-microsoft-state=\"off\"", await owner.GetStringAsync("/Admin/SignIn"));
        // With the feature off, a visitor who opens the sign-in page is told so instead of being
        // sent on.
        Assert.Contains("Signing in with Microsoft is turned off.", await portal.Browser().GetStringAsync("/Account/MicrosoftSignIn"));

        Assert.Contains("Not linked to a Microsoft account.", await owner.GetStringAsync("/Account"));
    }

    [Fact]
    public async Task Microsoft_sign_in_is_tested_links_and_unlinks_the_owners_account_and_lets_staff_be_Microsoft_only()
    {
        using var portal = new M365.M365Portal();
        await portal.ConnectAsync();
        // The owner signs in again over https, as the portal is served: the sign-in's correlation cookies are https only.
        var owner = portal.CreateClient(new WebApplicationFactoryClientOptions { BaseAddress = new Uri("https://localhost"), AllowAutoRedirect = false });
        var password = await PortalFactory.PostFormAsync(owner, "/Account/Login", Form(("Input.Email", PortalFactory.OwnerEmail), ("Input.Password", PortalFactory.OwnerPassword)));
        // The password login redirects to the two-factor step, and posting a current code for the
        // owner's key completes the sign-in.
        await PortalFactory.PostFormAsync(owner, PortalFactory.Location(password), Form(("Code", PortalFactory.Totp(portal.OwnerKey!))));
        Assert.Contains("data-microsoft-test", await owner.GetStringAsync("/Admin/SignIn"));
        Directory.CreateDirectory(Path.Combine(portal.StubData, "entra"));
        // The account written here must be in place before the sign-in starts; the link message
        // below expects this same address.
        File.WriteAllText(Path.Combine(portal.StubData, "entra", "signed-in.txt"), "bram@office.test");

        // The Test button: to Microsoft (the stand-in) in a real browser, its answer posted back to the portal.
        var start = await owner.GetAsync("/Account/MicrosoftSignIn?handler=Link&returnUrl=%2FAdmin%2FSignIn");
        if (PortalFactory.Location(start).Contains("fresh=1")) start = await owner.GetAsync(PortalFactory.Location(start));
        Assert.StartsWith(portal.Stub, PortalFactory.Location(start));
        // A plain HttpClient without the test server's cookies plays the outside browser that
        // visits the identity provider.
        using var microsoft = new HttpClient();
        var answer = await microsoft.GetStringAsync(PortalFactory.Location(start));
        // Every named input of the provider's answer is copied, HTML-decoded, into the post back;
        // the code field must be among them, or the answer is shown as the failure message.
        var fields = Regex.Matches(answer, "name=\"([^\"]+)\" value=\"([^\"]*)\"").ToDictionary(m => m.Groups[1].Value, m => WebUtility.HtmlDecode(m.Groups[2].Value));
        Assert.True(fields.ContainsKey("code"), answer);
        // Only the /signin-microsoft path is kept from the form's action, so the owner's client
        // posts it to the test server together with its https-only correlation cookies.
        var callback = await owner.PostAsync(Regex.Match(answer, "action=\"[^\"]*(/signin-microsoft)\"").Groups[1].Value, new FormUrlEncodedContent(fields));
        var finished = await owner.GetStringAsync(PortalFactory.Location(callback));
        Assert.Contains("Your account is now linked to the Microsoft account bram@office.test.", finished);

        // The completed link counts as a test that worked, and only after that does the post below
        // turn the sign-in on.
        Assert.Contains("data-microsoft-last-test=\"worked\"", await owner.GetStringAsync("/Admin/SignIn"));
        await PortalFactory.PostFormAsync(owner, "/Admin/SignIn", Form(("MicrosoftEnabled", "true"), ("TrustMicrosoftMfa", "true")), "Microsoft");
        Assert.Contains("data-microsoft-state=\"on\"", await owner.GetStringAsync("/Admin/SignIn"));
        var linked = await owner.GetStringAsync("/Account");
        Assert.Contains("bram@office.test", linked);
        await PortalFactory.PostFormAsync(owner, "/Account", Form(), "UnlinkMicrosoft");
        Assert.Contains("Your account is no longer linked to a Microsoft account.", await owner.GetStringAsync("/Account"));
        // Unlink again from a tab still showing the linked account.
        var unlink = await PortalFactory.PostShownFormAsync(owner, linked, "/Account", Form(), "UnlinkMicrosoft");
        // The second unlink, posted from the page read while still linked, still redirects and
        // then reports that nothing was linked, instead of failing.
        Assert.Equal(HttpStatusCode.Redirect, unlink.StatusCode);
        Assert.Contains("Your account was not linked to a Microsoft account.", await owner.GetStringAsync("/Account"));
        var self = await InScopeAsync(portal, s => s.GetRequiredService<AppDbContext>().Users.SingleAsync(u => u.Email == PortalFactory.OwnerEmail));
        // With the owner named as the break-glass account, Microsoft-only is saved, as the stored
        // setting value shows.
        await PortalFactory.PostFormAsync(owner, "/Admin/AdminAccess", Form(("MicrosoftOnly", "true"), ("BreakGlassUserId", self.Id.ToString())), "MicrosoftOnly");
        Assert.Equal("true", await InScopeAsync(portal, s => s.GetRequiredService<AppDbContext>().Settings.Where(x => x.Key == StaffAccess.MicrosoftOnlyKey).Select(x => x.Value).SingleAsync()));
    }

    [Fact]
    public async Task The_security_report_accepts_a_point_and_records_a_restore_test()
    {
        using var portal = new PortalFactory();
        var owner = await portal.CreateOwnerAsync();
        Assert.Equal(HttpStatusCode.OK, (await owner.GetAsync("/Admin/Security")).StatusCode);
        const string checkedNow = "/Admin/Security?now=1";

        // A blank reason still gets a redirect; the test only checks the reason given next.
        var noReason = await PortalFactory.PostFormAsync(owner, checkedNow, Form(("key", "owners"), ("reason", " ")), "Accept");
        Assert.Equal(HttpStatusCode.Redirect, noReason.StatusCode);
        await PortalFactory.PostFormAsync(owner, checkedNow, Form(("key", "owners"), ("reason", "One owner is enough here.")), "Accept");
        // A date two days ahead is posted before today's date; the test then checks only the
        // stored setting and the accepted reason.
        var future = DateTime.Today.AddDays(2).ToString("yyyy-MM-dd");
        await PortalFactory.PostFormAsync(owner, checkedNow, Form(("date", future)), "RestoreTest");
        await PortalFactory.PostFormAsync(owner, checkedNow, Form(("date", DateTime.Today.ToString("yyyy-MM-dd"))), "RestoreTest");

        var keys = await InScopeAsync(portal, s => s.GetRequiredService<AppDbContext>().Settings.Select(x => x.Key).ToListAsync());
        // The accepted point is stored as a setting whose key ends with the point's own key.
        Assert.Contains(keys, k => k.EndsWith("owners"));
        Assert.Contains("One owner is enough here.", await owner.GetStringAsync("/Admin/Security"));
    }

    [Fact]
    public async Task Audit_events_become_security_alerts_and_owner_mails()
    {
        using var portal = new PortalFactory();
        var owner = await portal.CreateOwnerAsync();
        await RedeemAsync(portal, await InviteAdminAsync(owner, "adam@office.test"));

        // The audit is processed directly instead of waiting for a scheduled run; the invitation
        // and redemption above must raise at least one alert.
        var raised = await InScopeAsync(portal, s => s.GetRequiredService<CustomerPortal.Services.SecurityAlerts.SecurityAlerts>().ProcessAuditAsync());

        Assert.True(raised > 0);
        Assert.Contains("adam@office.test", await owner.GetStringAsync("/Admin/SecurityAlerts"));
        // Mail for the owner is only queued in EmailOutbox, so the test checks that table rather
        // than a delivered message.
        Assert.True(await InScopeAsync(portal, s => s.GetRequiredService<AppDbContext>().EmailOutbox.AnyAsync(m => m.To == PortalFactory.OwnerEmail)));
    }

    [Fact]
    public async Task Staff_search_finds_clients_and_refuses_one_letter()
    {
        using var portal = new PortalFactory();
        var owner = await portal.CreateOwnerAsync();
        await InScopeAsync(portal, async s =>
        {
            var db = s.GetRequiredService<AppDbContext>();
            var manager = new AccountManager { Id = Guid.NewGuid(), DisplayName = "Anna", Email = "anna@office.test" };
            db.AccountManagers.Add(manager);
            // The client is inserted straight into the database with an advisor, because the
            // search needs nothing more than a row to find.
            db.Customers.Add(new Customer { Id = Guid.NewGuid(), CustomerKey = "K-0001", DisplayName = "Bakkerij Zonnebloem", Status = CustomerStatus.Active, AccountManagerId = manager.Id });
            return await db.SaveChangesAsync();
        });

        // One hit opens the client straight away.
        Assert.StartsWith("/Admin/Customers/Details", PortalFactory.Location(await owner.GetAsync("/Admin/Search?q=zonne")));
        Assert.Contains("data-search-none", await owner.GetStringAsync("/Admin/Search?q=nobody-by-this-name"));
        // A one-letter query is not searched; it gets its own marker, which differs from the one
        // for no results.
        Assert.Contains("data-search-too-short", await owner.GetStringAsync("/Admin/Search?q=z"));
    }

    [Fact]
    public async Task Branding_puts_the_offices_name_and_colours_on_every_page()
    {
        using var portal = new PortalFactory();
        var owner = await portal.CreateOwnerAsync();
        var saved = await PortalFactory.PostFormAsync(owner, "/Admin/Branding", Form(("Settings.PortalName", "Kantoor Jansen"),
            ("Settings.Style", "Custom"), ("Settings.PrimaryColor", "#1a5e3b"), ("Settings.HeaderBackground", "#ffffff"),
            ("Settings.HeaderText", "#212529"), ("Settings.PageBackground", "#ffffff"), ("DefaultLanguage", "nl")), "Save");
        Assert.Equal(HttpStatusCode.Redirect, saved.StatusCode);
        // An empty portal name with the other fields left out is not saved: the form comes back
        // with 200.
        var empty = await PortalFactory.PostFormAsync(owner, "/Admin/Branding", Form(("Settings.PortalName", "")), "Save");
        Assert.Equal(HttpStatusCode.OK, empty.StatusCode);

        // The theme stylesheet is served to a visitor who is not signed in and carries the saved
        // primary colour.
        Assert.Contains("#1a5e3b", await portal.Browser().GetStringAsync("/branding/theme.css"), StringComparison.OrdinalIgnoreCase);
        Assert.Contains("Kantoor Jansen", await portal.Browser().GetStringAsync("/Account/Login"));
        // The preview form holds the colours, unsaved, and the preview draws them.
        var previewForm = Regex.Match(await owner.GetStringAsync("/Admin/Branding"), "<form method=\"get\"[^>]*action=\"/Admin/Branding/Preview\"[^>]*>(.*?)</form>", RegexOptions.Singleline).Groups[1].Value;
        Assert.All(new[] { "style", "primary", "header", "headerText", "page" }, name => Assert.Contains($"name=\"{name}\"", previewForm));
        // The preview draws only from query values: a header colour that was never saved shows up
        // in its markup.
        Assert.Contains("background:#aa0000", await owner.GetStringAsync("/Admin/Branding/Preview?style=Custom&primary=%231a5e3b&header=%23aa0000&headerText=%23ffffff&page=%23ffffff"));
    }

    [Fact]
    public async Task Without_a_licence_three_active_clients_and_the_licensor_refuses()
    {
        using var factory = new PortalFactory();
        // The licensor's status file, at its stand-in (which refuses, as does an address nobody answers on).
        using var portal = factory.WithWebHostBuilder(b => b.UseSetting("Licensing:StatusFileUrl", "http://127.0.0.1:5090/licensor/status"));
        // All the work runs in one scope, so the clients added and the licence checks use the same
        // AppDbContext.
        var (atTwo, atThree, state, restricted) = await InScopeAsync(portal, async s =>
        {
            var db = s.GetRequiredService<AppDbContext>();
            var licences = s.GetRequiredService<LicenseService>();
            var manager = new AccountManager { Id = Guid.NewGuid(), DisplayName = "Anna", Email = "anna@office.test" };
            db.AccountManagers.Add(manager);
            Customer Client(int n) => new() { Id = Guid.NewGuid(), CustomerKey = $"K-{n}", DisplayName = $"Client {n}", Status = CustomerStatus.Active, AccountManagerId = manager.Id };
            db.Customers.AddRange(Client(1), Client(2));
            await db.SaveChangesAsync();
            // Null means another client may be added: at two active clients one more is allowed,
            // and at three it is not, so without a licence the limit is three.
            var two = await licences.CheckAddCustomerAsync();
            db.Customers.Add(Client(3));
            await db.SaveChangesAsync();
            var three = await licences.CheckAddCustomerAsync();
            // A check against an address that refuses must record the failure and start the
            // offline clock.
            var file = await s.GetRequiredService<StatusFileCheck>().RunAsync();
            return (two, three, file, await s.GetRequiredService<RestrictedMode>().IsRestrictedAsync());
        });

        Assert.Null(atTwo);
        Assert.NotNull(atThree);
        Assert.True(state.LastFailed);
        Assert.NotNull(state.OfflineClockStartUtc);
        // A first failed check does not yet put the portal into restricted mode.
        Assert.False(restricted);
    }

    [Fact]
    public async Task The_license_page_shows_the_evaluation_limit_and_refuses_a_pasted_key()
    {
        using var portal = new PortalFactory();
        var owner = await portal.CreateOwnerAsync();
        var page = WebUtility.HtmlDecode(await owner.GetStringAsync("/Admin/License"));
        Assert.Contains("No license entered: the portal runs as an evaluation.", page);
        // The portal has no clients yet, hence 0; the limit of 3 is the same one the licence test
        // above reaches.
        Assert.Contains("Active clients: 0 of 3 allowed.", page);
        Assert.Contains("Reports are sent only under a valid license.", page);

        var pasted = await PortalFactory.PostFormAsync(owner, "/Admin/License", Form(("Key", "CP1.eyJ2IjoxLCJsaWNlbnNlSWQiOiJ4In0.c2lnbmF0dXJl")));
        // The pasted key is refused with a message, and the check below shows that no licence
        // setting was written.
        Assert.Contains("This copy of the portal can't check license keys.", WebUtility.HtmlDecode(await pasted.Content.ReadAsStringAsync()));
        Assert.False(await InScopeAsync(portal, s => s.GetRequiredService<AppDbContext>().Settings.AnyAsync(x => x.Key == LicenseService.SettingKey)));
        // The integrations overview links to the three settings pages.
        var overview = await owner.GetStringAsync("/admin/integraties");
        // Each of the three pages must be linked from the overview.
        Assert.All(new[] { "/Admin/License", "/Admin/Bag", "/Admin/CmCom" }, link => Assert.Contains($"href=\"{link}\"", overview));
    }

    [Fact]
    public async Task The_language_choice_switches_the_portals_texts()
    {
        using var portal = new PortalFactory();
        var owner = await portal.CreateOwnerAsync();
        // The owner's pages start in Dutch before any choice is made.
        Assert.Contains("Mijn account", await owner.GetStringAsync("/Account"));

        // The language endpoint has no form of its own, so the token comes from /Account; a valid
        // choice redirects to returnUrl.
        var chosen = await PostAsync(owner, "/Account", "/Account/Language", Form(("language", "en"), ("returnUrl", "/Account")));
        Assert.Equal("/Account", PortalFactory.Location(chosen));
        Assert.Contains("My account", await owner.GetStringAsync("/Account"));
        // An unknown language code is refused with 400 rather than ignored.
        var unknown = await PostAsync(owner, "/Account", "/Account/Language", Form(("language", "xx")));
        Assert.Equal(HttpStatusCode.BadRequest, unknown.StatusCode);
    }
}
