/*
 * Checks how the portal starts and is first used, each test on its own PortalFactory and data
 * folder: a first start creates the database and a setup code file, and creating the first owner
 * with that code removes the file and closes setup. Sign-in needs a password plus an authenticator
 * code, and so does a password change. Starting a second factory on a folder a first one already
 * filled gives a login page instead of setup.
 */
using System.Net;

namespace CustomerPortal.Tests.Start;

/// <summary>The build-and-start jobs: first start, the first owner, sign-in, and every later start.</summary>
public class StartTests
{
    [Fact]
    public async Task Start_on_an_empty_data_folder_creates_the_database_and_sends_the_visitor_to_setup()
    {
        using var portal = new PortalFactory();
        // An anonymous browser's first request both starts the portal and shows where a visitor
        // without an owner is sent.
        var home = await portal.Browser().GetAsync("/");

        Assert.Equal(HttpStatusCode.Redirect, home.StatusCode);
        Assert.Equal("/Setup", PortalFactory.Location(home));
        // The database file and the setup code file are both created in the factory's data folder
        // on that first start.
        Assert.True(File.Exists(Path.Combine(portal.DataDirectory, "portal.db")));
        Assert.True(File.Exists(Path.Combine(portal.DataDirectory, "setup-token.txt")));
    }

    [Fact]
    public async Task Create_the_first_owner_with_the_setup_code_and_then_setup_is_closed()
    {
        using var portal = new PortalFactory();
        var browser = portal.Browser();
        // A wrong setup code re-renders the form with status 200 and leaves the code file in
        // place, so setup stays open.
        var wrong = await PortalFactory.PostFormAsync(browser, "/Setup", new Dictionary<string, string>
        {
            ["Code"] = "not-the-code", ["DisplayName"] = "Mallory", ["Email"] = "mallory@office.test", ["Password"] = PortalFactory.OwnerPassword,
        });
        Assert.Equal(HttpStatusCode.OK, wrong.StatusCode);
        Assert.True(File.Exists(Path.Combine(portal.DataDirectory, "setup-token.txt")));

        // CreateOwnerAsync goes through setup with the real code; afterwards the code file is gone
        // and /Setup redirects home.
        await portal.CreateOwnerAsync();

        Assert.False(File.Exists(Path.Combine(portal.DataDirectory, "setup-token.txt")));
        var again = await portal.Browser().GetAsync("/Setup");
        Assert.Equal(HttpStatusCode.Redirect, again.StatusCode);
        Assert.Equal("/", PortalFactory.Location(again));
    }

    [Fact]
    public async Task Sign_in_with_password_and_authenticator_change_the_password_and_sign_out()
    {
        using var portal = new PortalFactory();
        await portal.CreateOwnerAsync();

        var anonymous = portal.Browser();
        var admin = await anonymous.GetAsync("/Admin");
        // An anonymous request to /Admin is redirected to the login page.
        Assert.Contains("/Account/Login", PortalFactory.Location(admin));
        // A wrong password re-renders the login form (200) instead of redirecting.
        var refused = await PortalFactory.PostFormAsync(anonymous, "/Account/Login",
            new Dictionary<string, string> { ["Input.Email"] = PortalFactory.OwnerEmail, ["Input.Password"] = "wrong password 123" });
        Assert.Equal(HttpStatusCode.OK, refused.StatusCode);

        // SignInAsync takes the authenticator key, from which the one-time code for the second
        // step is made.
        var owner = await portal.SignInAsync(PortalFactory.OwnerEmail, PortalFactory.OwnerPassword, portal.OwnerKey!);
        Assert.Equal(HttpStatusCode.OK, (await owner.GetAsync("/Admin")).StatusCode);

        const string newPassword = "Another-Long-Passphrase-7";
        // Changing the password needs the current password and a fresh authenticator code; the new
        // password is sent twice.
        var changed = await PortalFactory.PostFormAsync(owner, "/Account/ChangePassword", new Dictionary<string, string>
        {
            ["CurrentPassword"] = PortalFactory.OwnerPassword, ["Code"] = PortalFactory.Totp(portal.OwnerKey!),
            ["NewPassword"] = newPassword, ["ConfirmPassword"] = newPassword,
        });
        Assert.Equal(HttpStatusCode.Redirect, changed.StatusCode);

        // The logout post takes its antiforgery token from the change-password page; afterwards
        // /Admin sends the client to the login page again.
        var signedOut = await owner.PostAsync("/Account/Logout", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["__RequestVerificationToken"] = await PortalFactory.TokenAsync(owner, "/Account/ChangePassword"),
        }));
        Assert.Contains("Login", PortalFactory.Location(signedOut));
        Assert.Contains("/Account/Login", PortalFactory.Location(await owner.GetAsync("/Admin")));

        // Signing in with the new password shows the change took effect.
        await portal.SignInAsync(PortalFactory.OwnerEmail, newPassword, portal.OwnerKey!);
    }

    [Fact]
    public async Task Every_start_runs_the_startup_tasks_on_an_empty_and_on_a_filled_database()
    {
        // A data folder under the temp path, unique per run, is shared by both factories so the
        // second start finds the first one's database.
        var data = Path.Combine(Path.GetTempPath(), "portal-restart-" + Guid.NewGuid().ToString("N"));
        try
        {
            // The first factory is disposed at the end of this block, before the second opens the
            // same folder.
            using (var first = new PortalFactory(data))
            {
                await first.CreateOwnerAsync();
            }
            using var second = new PortalFactory(data);
            var home = await second.Browser().GetAsync("/");
            // With an owner in the database, the home page sends visitors to login, and no new
            // setup code file is made.
            Assert.Equal("/Account/Login", PortalFactory.Location(home));
            Assert.False(File.Exists(Path.Combine(data, "setup-token.txt")));
        }
        finally
        {
            // Cleanup ignores an IOException, so a file still in use cannot fail the test.
            try { Directory.Delete(data, true); } catch (IOException) { }
        }
    }
}
