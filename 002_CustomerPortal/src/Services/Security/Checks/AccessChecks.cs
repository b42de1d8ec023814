using CustomerPortal.Data;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.Security.Checks;

public sealed record StaffMember(Guid Id, string Name, string Role, bool TwoFactor, DateTimeOffset CreatedAt, DateTimeOffset? LastSignInAt);

/// <summary>The active staff, each with their most privileged role, sorted by name, for the access checks.</summary>
public sealed class StaffMembers(AppDbContext db)
{
    public async Task<List<StaffMember>> ActiveAsync(CancellationToken ct)
    {
        // One row per role; a user holding several keeps the most privileged one.
        var rows = await (from u in db.Users.AsNoTracking()
                          join ur in db.UserRoles on u.Id equals ur.UserId
                          join r in db.Roles on ur.RoleId equals r.Id
                          where u.IsActive && (r.Name == "Owner" || r.Name == "Admin" || r.Name == "AccountManager")
                          select new { u.Id, u.DisplayName, u.Email, Role = r.Name!, u.TwoFactorEnabled, u.CreatedAt, u.LastSignInAt })
            .ToListAsync(ct);
        // The query yields one row per user and role, so a user holding Owner and Admin appears
        // twice until grouped here.
        return rows
            .GroupBy(r => r.Id)
            .Select(g => g.OrderBy(r => RoleRank(r.Role)).First())
            .Select(r => new StaffMember(r.Id, string.IsNullOrWhiteSpace(r.DisplayName) ? r.Email ?? "?" : r.DisplayName, r.Role,
                r.TwoFactorEnabled, r.CreatedAt, r.LastSignInAt))
            .OrderBy(s => s.Name)
            .ToList();
    }

    /// <summary>
    /// Lower is more privileged; any name other than Owner or Admin ranks 2, which the query limits
    /// to AccountManager.
    /// </summary>
    internal static int RoleRank(string role) => role == "Owner" ? 0 : role == "Admin" ? 1 : 2;
}

/// <summary>
/// Staff without two-step verification. This is checked fresh with each dashboard request rather than only at sign-in time.
/// </summary>
public sealed class TwoFactorCheck(StaffMembers staff, StaffAccess access) : ISecurityCheck
{
    public const string Key = "two-factor";

    public async Task<IReadOnlyList<SecurityCheckResult>> RunAsync(SecurityCheckContext context, CancellationToken ct)
    {
        var settings = await access.GetAsync(ct);
        // Staff and settings are read on every run, so a user who just set up two-step
        // verification clears the warning on the next load.
        return [Evaluate(await staff.ActiveAsync(ct), settings.MicrosoftOnly, settings.BreakGlassUserId)];
    }

    private const string Title = "Two-step verification for staff";

    public static SecurityCheckResult Evaluate(IReadOnlyList<StaffMember> staff, bool microsoftOnly, Guid? breakGlass)
    {
        // With Microsoft 365 sign-in only, the emergency account is the only one left with a password, so only it counts.
        var without = staff.Where(s => !s.TwoFactor && (!microsoftOnly || s.Id == breakGlass)).Select(s => s.Name).ToList();
        if (without.Count == 0)
        {
            // The Ok text switches on the setting alone: under Microsoft-only it claims the
            // emergency account has two-step verification even if no break-glass user is set or
            // active, since then nobody is counted.
            return new(Key, SecurityGroup.Accounts, Title, SecurityLevel.Ok, microsoftOnly
                ? (SecurityText)"Staff sign in with Microsoft 365, and the emergency account has two-step verification."
                : new SecurityText("All staff accounts have two-step verification ({0}).", [CheckHelpers.Number(staff.Count)]));
        }
        // Names come from StaffMember.Name, already sorted, so the list reads alphabetically; the
        // email stands in for a blank display name.
        return new(Key, SecurityGroup.Accounts, Title, SecurityLevel.Warning,
            new SecurityText("Without two-step verification: {0}. Whoever knows such a password can set up the authenticator app themselves.", [string.Join(", ", without)]))
        {
            Steps = [(SecurityText)"Ask them to sign in now and set up the authenticator app (the portal asks for it right after the password).",
                (SecurityText)"Not needed any more? Deactivate the account under Management > Advisors or Settings > Administrators."],
            Page = "/Admin/Admins/Index", PageLabel = "Settings > Administrators",
        };
    }
}

/// <summary>
/// Active staff accounts who are Owners. Only a zero count is critical on its own.
/// </summary>
public sealed class OwnerCountCheck(StaffMembers staff) : ISecurityCheck
{
    public const string Key = "owners";

    public async Task<IReadOnlyList<SecurityCheckResult>> RunAsync(SecurityCheckContext context, CancellationToken ct)
        => [Evaluate((await staff.ActiveAsync(ct)).Count(s => s.Role == "Owner"))];

    private const string Title = "Number of owners";

    /// <summary>
    /// The discard arm catches zero, and also any negative count, as critical.
    /// </summary>
    public static SecurityCheckResult Evaluate(int owners) => owners switch
    {
        >= 2 => new(Key, SecurityGroup.Accounts, Title, SecurityLevel.Ok, new SecurityText("There are {0} owners: one can help the other.", [CheckHelpers.Number(owners)])),
        1 => new(Key, SecurityGroup.Accounts, Title, SecurityLevel.Warning, (SecurityText)"There is one owner. If that person loses their phone or is away, nobody can change the settings.")
        {
            Steps = [(SecurityText)"Advice: make a second, trusted administrator owner under Settings > Administrators.",
                (SecurityText)"One owner is fine too, if the recovery steps are kept safe: the recovery codes of the authenticator app, and the server's administrator password for \"CustomerPortal.exe reset-two-factor\". Then mark this as \"Deliberately left like this\"."],
            Page = "/Admin/Admins/Index", PageLabel = "Settings > Administrators",
        },
        _ => new(Key, SecurityGroup.Accounts, Title, SecurityLevel.Critical, (SecurityText)"There is no active owner.")
        {
            Steps = [(SecurityText)"On the server, in PowerShell as administrator, reset the two-factor sign-in of the first owner with the command below, then sign in and make a second owner."],
            Command = $"& \"{Path.Combine(CheckHelpers.InstallDirectory, "CustomerPortal.exe")}\" reset-two-factor owner@example.com",
        },
    };
}

/// <summary>
/// Advisors who see and manage all clients. By design an advisor sees only the clients that advisor manages; "all the clients"
/// is a right for staff who stand in: colleagues during illness or holiday. Owners and administrators always see all clients;
/// this is about advisors.
/// </summary>
public sealed class AllClientsRightCheck(IAdvisorScopeStatus scope) : ISecurityCheck
{
    public const string Key = "all-clients";

    public async Task<IReadOnlyList<SecurityCheckResult>> RunAsync(SecurityCheckContext context, CancellationToken ct)
        => [Evaluate(await scope.AdvisorsSeeingAllClientsAsync(ct))];

    private const string Title = "Advisors who see all clients";

    /// <summary>
    /// Null and empty mean different things: null means the right cannot be read at all and gives
    /// Unknown, an empty list is Ok.
    /// </summary>
    public static SecurityCheckResult Evaluate(IReadOnlyList<string>? advisors) => advisors switch
    {
        null => new(Key, SecurityGroup.Accounts, Title, SecurityLevel.Unknown, (SecurityText)"Can't be determined: this version of the portal does not know this right yet."),
        { Count: 0 } => new(Key, SecurityGroup.Accounts, Title, SecurityLevel.Ok, (SecurityText)"Every advisor sees only their own clients. Owners and administrators see all."),
        _ => new(Key, SecurityGroup.Accounts, Title, SecurityLevel.Warning, new SecurityText("{0} advisor(s) may see and manage all clients: {1}.", [CheckHelpers.Number(advisors.Count), string.Join(", ", advisors)]))
        {
            Steps = [(SecurityText)"Check that each still needs it, for example someone who stands in for colleagues. Switch it off where not, under Management > Advisors.",
                (SecurityText)"Still needed? Mark this as \"Deliberately left like this\" with the reason."],
            Page = "/Admin/AccountManagers/Index", PageLabel = "Management > Advisors",
        },
    };
}

/// <summary>
/// Staff accounts which have not been used for a long time. The portal knows when someone signed in last; someone who left
/// keeps that access until somebody deactivates the account.
/// </summary>
public sealed class UnusedAccountsCheck(StaffMembers staff) : ISecurityCheck
{
    public const string Key = "unused-accounts";
    /// <summary>
    /// The messages below print the literal 90 rather than Days, so changing this limit leaves the
    /// texts showing 90.
    /// </summary>
    public const int Days = 90;

    public async Task<IReadOnlyList<SecurityCheckResult>> RunAsync(SecurityCheckContext context, CancellationToken ct)
        => [Evaluate(await staff.ActiveAsync(ct), context.Now)];

    private const string Title = "Unused staff accounts";

    public static SecurityCheckResult Evaluate(IReadOnlyList<StaffMember> staff, DateTimeOffset now)
    {
        // A staff account that never signed in counts from its creation.
        var stale = staff.Where(s => now - (s.LastSignInAt ?? s.CreatedAt) >= TimeSpan.FromDays(Days)).Select(s => s.Name).ToList();
        return stale.Count == 0
            ? new(Key, SecurityGroup.Accounts, Title, SecurityLevel.Ok, new SecurityText("Every staff account was used in the last {0} days.", [CheckHelpers.Number(90)]))
            : new(Key, SecurityGroup.Accounts, Title, SecurityLevel.Warning, new SecurityText("Not signed in for {0} days or more: {1}.", [CheckHelpers.Number(90), string.Join(", ", stale)]))
            {
                Steps = [(SecurityText)"Someone left, or no longer works in the portal? Deactivate the account: Management > Advisors for advisors, Settings > Administrators for administrators.",
                    (SecurityText)"Deactivating keeps everything they did; the account can be switched on again."],
                Page = "/Admin/AccountManagers/Index", PageLabel = "Management > Advisors",
            };
    }
}
