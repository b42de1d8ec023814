using CustomerPortal.Data;
using CustomerPortal.Services.ServerStatus;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Options;

namespace CustomerPortal.Services;

/// <summary>
///     Commands that run on the server instead of starting it.
///     Reached from outside, for example over an administration remote connection, where the web address is
///     hidden. Created to switch off admin-only-from-listed-networks when the list shuts the administrator out.
/// </summary>
public static class ServerCommands
{
    /// <summary>Whether the arguments ask for a command to run instead of starting the server.</summary>
    public static bool IsCommand(string[] args)
    {
        // The two-factor reset takes exactly one argument after its name, which RunAsync later
        // reads as the email address.
        return args is ["reset-two-factor", _] || IsAdminNetworks(args) || IsStatus(args) || IsHelp(args);
    }

    public static bool IsAdminNetworks(string[] args)
    {
        return args is ["admin-networks", "off"];
    }

    /// <summary>Whether the dashboard is asked for, once or until it is left.</summary>
    public static bool IsStatus(string[] args)
    {
        return args is ["status"] or ["status", "--once"];
    }

    /// <summary>Whether the dashboard is asked for its options.</summary>
    public static bool IsHelp(string[] args)
    {
        return args is ["help"] or ["--help"] or ["-h"] or ["/?"] or ["-?"];
    }

    /// <summary>Whether the command only reads.</summary>
    public static bool IsReadOnly(string[] args)
    {
        return IsStatus(args) || IsHelp(args);
    }

    /// <summary>Runs the command and returns the exit code.</summary>
    public static async Task<int> RunAsync(IServiceProvider services, string[] args)
    {
        await using var scope = services.CreateAsyncScope();
        var sp = scope.ServiceProvider;

        // Status and help go first, since they only read and need no account or elevation.
        if (IsReadOnly(args))
        {
            return await StatusAsync(sp, args, Console.In, Console.Out, !Console.IsInputRedirected);
        }

        if (IsAdminNetworks(args))
        {
            return await AdminNetworksOffAsync(sp, Console.Out, Console.Error,
                Environment.IsPrivilegedProcess);
        }

        // Reached only for reset-two-factor, whose pattern guarantees a second argument.
        var email = args[1];
        var users = sp.GetRequiredService<UserManager<AppUser>>();
        var user = await users.FindByEmailAsync(email);
        // Inactive accounts are refused just like unknown addresses, with the same message and
        // exit code 1.
        if (user == null || !user.IsActive)
        {
            Console.Error.WriteLine($"No active account with the email address {email}.");
            return 1;
        }

        // Disabling two-factor, the new key, the cleared recovery codes and the cleared lockout
        // together let the user sign in with the password alone and enrol again.
        await users.SetTwoFactorEnabledAsync(user, false);
        await users.ResetAuthenticatorKeyAsync(user);
        await users.SetAuthenticationTokenAsync(user, "[AspNetUserStore]", "RecoveryCodes", null);
        await users.ResetAccessFailedCountAsync(user);
        await users.SetLockoutEndDateAsync(user, null);
        // Enrolment is allowed only for the AfterResetLink period, which the message below also
        // reports in minutes.
        await sp.GetRequiredService<AuthenticatorEnrolment>()
            .AllowAsync(user, AuthenticatorEnrolment.AfterResetLink);

        // The actor is the operating system user, since no portal account is signed in on the
        // command line.
        await sp.GetRequiredService<AuditLog>().WriteAsync("2fa.reset", user.CustomerId,
            nameof(AppUser), user.Id.ToString(),
            new { user.Email, Via = "command line on the server" },
            actorName:
            $"server administrator ({Environment.UserName})");

        Console.WriteLine($"Two-factor sign-in reset for {user.Email}.");
        Console.WriteLine(
            $"Within {AuthenticatorEnrolment.AfterResetLink.TotalMinutes:0} minutes, sign in with the password and set up the authenticator app again.");
        return 0;
    }

    /// <summary>
    ///     Turns admin only from these networks off for the whole installation. The reason for the command:
    ///     a mistake in the list shuts the administrator out of the management pages entirely.
    /// </summary>
    public static async Task<int> AdminNetworksOffAsync(IServiceProvider sp,
        TextWriter output, TextWriter error, bool elevated)
    {
        // Refused with exit code 1 unless the process runs elevated, so only the server's
        // administrator can lift the restriction.
        if (!elevated)
        {
            await error.WriteLineAsync("Run this in PowerShell opened as administrator on the web PC.");
            return 1;
        }

        var changed = await sp.GetRequiredService<StaffAccess>()
            .TurnNetworksOffFromServerAsync(
                $"server administrator ({Environment.UserName})");

        // Already off still returns 0, so repeating the command is harmless.
        await output.WriteLineAsync(changed
            ? "Admin only from these networks is now off. The admin pages can be reached from every network again within a minute."
            : "Admin only from these networks was already off.");
        await output.WriteLineAsync(
            "Switch it on again under Settings > Admin access, after correcting the list.");
        return 0;
    }

    public static async Task<int> StatusAsync(IServiceProvider sp, string[] args,
        TextReader input, TextWriter output, bool interactive, CancellationToken ct = default)
    {
        string language;
        try
        {
            language = await sp.GetRequiredService<CustomerPortal.Services.Localization.LanguageSettings>()
                .DefaultAsync(ct);
        }
        catch (Exception ex) when (ex is Microsoft.Data.Sqlite.SqliteException or InvalidOperationException)
        {
            // The dashboard is the screen that has to work when the database cannot be read, so it falls
            // back to the language of the service file rather than refusing to start.
            language = CustomerPortal.Services.Localization.Languages.Normalize(
                sp.GetRequiredService<IOptions<PortalOptions>>().Value.DefaultLanguage)
                ?? "nl";
        }

        // The dashboard's labels are translated at the same strings table as the rest of the portal.
        using var culture = CustomerPortal.Services.Localization.CultureScope.Use(language);
        var localizer = sp.GetRequiredService<IStringLocalizer<SharedResource>>();
        var console = new StatusConsole(localizer);
        if (IsHelp(args))
        {
            console.WriteHelp(output);
            return 0;
        }

        // The arrows, the dots and the bars must not be garbled where the console
        // still decodes output with the PC's old code page.
        if (OperatingSystem.IsWindows() && output == Console.Out)
        {
            Console.OutputEncoding = System.Text.Encoding.UTF8;
        }

        var builder = sp.GetRequiredService<StatusDashboardBuilder>();
        await console.RunAsync(() => builder.BuildAsync(true, ct), input, output,
            sp.GetRequiredService<IStatusActions>(),
            !interactive || ((ReadOnlySpan<string>)args).Contains("--once"), ct);
        return 0;
    }
}
