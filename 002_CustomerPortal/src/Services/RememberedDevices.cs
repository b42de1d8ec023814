using System.Security.Claims;
using CustomerPortal.Data;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services;

public class RememberedDevices
{
	/// <summary>How long a browser that has signed in with a second factor does not have to do it again.</summary>
	public static readonly TimeSpan Period = TimeSpan.FromDays(30);

	/// <summary>Whether the remember-this-device option may be offered at all.</summary>
	public const string AllowedKey = "SignIn:RememberDevice";

	private readonly AppDbContext db;
	private readonly UserManager<AppUser> users;
	private readonly AuditLog audit;
	private readonly TimeProvider clock;

	public RememberedDevices(AppDbContext db, UserManager<AppUser> users, AuditLog audit, TimeProvider clock)
	{
		this.db = db;
		this.users = users;
		this.audit = audit;
		this.clock = clock;
	}

	/// <summary>Whether an administrator has allowed remembering at all.</summary>
	public async Task<bool> AllowedAsync(CancellationToken ct = default) =>
		await db.Settings.AsNoTracking().Where(s => s.Key == AllowedKey).Select(s => s.Value)
			.SingleOrDefaultAsync(ct) is not "false";

	/// <summary>
	/// An account's security stamp names every cookie it issued, so changing the stamp forgets them.
	/// The allow-list, though, names no user, so it forgets through a row of its own: a sign-in
	/// accepts only a cookie issued after the row's newest change, and a cookie without an issue
	/// date is forgotten rather than trusted.
	/// </summary>
	public async Task<bool> AcceptsCookieIssuedAtAsync(DateTimeOffset? issuedAt, CancellationToken ct = default)
	{
		var row = await db.Settings.AsNoTracking().SingleOrDefaultAsync(s => s.Key == AllowedKey, ct);
		// With no row, every cookie is accepted, whatever its date. With a row, the comparison is
		// in whole seconds and strict. A cookie issued in the same second as the change is
		// rejected, and a null issuedAt makes the lifted comparison false.
		return row is null || (row.Value != "false"
			&& issuedAt?.ToUnixTimeSeconds() > row.UpdatedAt.ToUnixTimeSeconds());
	}

	/// <summary>Allow or forbid remembering. A change forgets every device, the way changing a password does.</summary>
	public async Task SetAllowedAsync(bool allowed, Guid userId, CancellationToken ct = default)
	{
		var row = await db.Settings.SingleOrDefaultAsync(s => s.Key == AllowedKey, ct);
		var was = row?.Value is not "false";
		// Returning early when nothing changes keeps UpdatedAt as it was. Bumping it would forget
		// every remembered device for no reason.
		if (was == allowed) return;

		if (row is null)
		{
			row = new Setting { Key = AllowedKey };
			db.Settings.Add(row);
		}
		row.Value = allowed ? "true" : "false";
		row.UpdatedAt = clock.GetUtcNow();
		row.UpdatedByUserId = userId;
		// The audit entry is only staged here. It is written by the same SaveChangesAsync as the
		// setting, so the two are saved together.
		audit.Add("signin_settings.changed", null, null, null, new { rememberDevice = new { before = was, after = allowed } });
		await db.SaveChangesAsync(ct);
	}

	public async Task ForgetAsync(AppUser user, CancellationToken ct = default)
	{
		// A new security stamp makes ValidateSecurityStampAsync reject every remember-me cookie
		// issued before it.
		await users.UpdateSecurityStampAsync(user);
		await audit.WriteAsync("2fa.devices_forgotten", user.CustomerId, nameof(AppUser), user.Id.ToString(),
			new { user.Email }, ct: ct);
	}
}

/// <summary>
/// Identity's sign-in manager, except that a remembered second factor is accepted only while the
/// administrator's remember-device setting allows the cookie, and that it adds the Microsoft sign-in.
/// </summary>
public class PortalSignInManager : SignInManager<AppUser>
{
	private readonly RememberedDevices remembered;

	public PortalSignInManager(UserManager<AppUser> users, Microsoft.AspNetCore.Http.IHttpContextAccessor http,
		IUserClaimsPrincipalFactory<AppUser> claims, Microsoft.Extensions.Options.IOptions<IdentityOptions> options,
		ILogger<SignInManager<AppUser>> logger, Microsoft.AspNetCore.Authentication.IAuthenticationSchemeProvider schemes,
		IUserConfirmation<AppUser> confirmation, RememberedDevices remembered)
		: base(users, http, claims, options, logger, schemes, confirmation) => this.remembered = remembered;

	public override async Task<bool> IsTwoFactorClientRememberedAsync(AppUser user)
	{
		var result = await Context.AuthenticateAsync(IdentityConstants.TwoFactorRememberMeScheme);
		// All three checks must pass: the cookie names this user, its stamp is current, and the
		// administrator's setting still accepts its issue time. The && chain stops at the first
		// failure, so the settings query runs only for a matching, current cookie.
		var accepted = result.Principal?.FindFirstValue(ClaimTypes.Name) == user.Id.ToString()
			&& await ValidateSecurityStampAsync(user, result.Principal!.FindFirstValue(Options.ClaimsIdentity.SecurityStampClaimType))
			&& await remembered.AcceptsCookieIssuedAtAsync(result.Properties?.IssuedUtc);
		return accepted;
	}

	/// <summary>
	/// Signs in a user who came back from Microsoft. When the portal's own code is not needed, or the
	/// browser is remembered for the account's second factor, the user is signed in on the spot with an
	/// "mfa" authentication method and the external cookie is cleared. Otherwise an account with
	/// two-factor enabled goes on to its second step, and any other is not allowed.
	/// </summary>
	public async Task<SignInResult> MicrosoftSignInAsync(AppUser user, bool needsPortalCode, bool automatic = false)
	{
		// An inactive or locked-out account is refused before any cookie is issued or cleared.
		if (!await CanSignInAsync(user) || await UserManager.IsLockedOutAsync(user) || !user.IsActive)
			return SignInResult.NotAllowed;

		var claims = new[] { new Claim("amr", "mfa"),
			new Claim(ClaimTypes.AuthenticationMethod, "Microsoft") };

		// The external cookie is cleared before the portal cookie is issued, so a successful
		// sign-in leaves no external cookie behind.
		if (!needsPortalCode || (await IsTwoFactorEnabledAsync(user) && await IsTwoFactorClientRememberedAsync(user)))
		{
			await Context.SignOutAsync(IdentityConstants.ExternalScheme);
			await SignInWithClaimsAsync(user, false, claims);
			return SignInResult.Success;
		}

		// The automatic flag only changes the provider name passed to the base two-factor step.
		return await IsTwoFactorEnabledAsync(user)
			? await base.SignInOrTwoFactorAsync(user, false, automatic ? "Microsoft (automatic)" : "Microsoft")
			: SignInResult.NotAllowed;
	}

	/// <inheritdoc />
	protected override async Task<SignInResult> SignInOrTwoFactorAsync(AppUser user, bool isPersistent,
		string? loginProvider = null, bool bypassTwoFactor = false)
	{
		// Only a sign-in without a login provider, such as a password sign-in, takes this
		// shortcut. Calls with a provider, including the Microsoft one above, go to the base
		// method.
		if (!bypassTwoFactor && loginProvider is null && await IsTwoFactorEnabledAsync(user)
			&& await IsTwoFactorClientRememberedAsync(user))
		{
			await SignInWithClaimsAsync(user, isPersistent, [new Claim("amr", "mfa")]);
			return SignInResult.Success;
		}

		return await base.SignInOrTwoFactorAsync(user, isPersistent, loginProvider, bypassTwoFactor);
	}
}
