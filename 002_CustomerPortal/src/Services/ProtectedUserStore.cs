using CustomerPortal.Data;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services;

/// <summary>
/// Keeps the provider tokens stored for a user encrypted at rest. Identity reads and writes every
/// token through GetTokenAsync/SetTokenAsync, so wrapping just those two in the user store covers
/// every reader and every writer.
/// </summary>
public class ProtectedUserStore : UserStore<AppUser, AppRole, AppDbContext, Guid>
{
	private readonly UserTokenProtection protection;
	private readonly ILogger<ProtectedUserStore> logger;

	public ProtectedUserStore(AppDbContext context, UserTokenProtection protection,
		ILogger<ProtectedUserStore> logger, IdentityErrorDescriber? describer = null) : base(context, describer)
	{
		this.protection = protection;
		this.logger = logger;
	}

	/// <summary>
	/// Only providers that UserTokenProtection.Applies accepts are encrypted. Tokens of other
	/// providers are stored as given, so a change to Applies leaves existing rows in their old
	/// form.
	/// </summary>
	public override Task SetTokenAsync(AppUser user, string loginProvider, string name, string value,
		CancellationToken cancellationToken)
	{
		// A null value deletes the token; there is nothing to protect.
		if (value is not null && UserTokenProtection.Applies(loginProvider))
			value = protection.Protect(user.Id, name, value);
		// The user id and token name go into Protect, and GetTokenAsync passes the same pair to
		// TryUnprotect. A stored value therefore decrypts only for the user and name it was
		// written under.
		return base.SetTokenAsync(user, loginProvider, name, value, cancellationToken);
	}

	public override async Task<string?> GetTokenAsync(AppUser user, string loginProvider, string name,
		CancellationToken cancellationToken)
	{
		var stored = await base.GetTokenAsync(user, loginProvider, name, cancellationToken);
		if (stored is null || !UserTokenProtection.Applies(loginProvider)) return stored;
		// A value that can't be decrypted reaches the caller as null, the same as a missing token.
		// The caller then treats the token as never set.
		if (protection.TryUnprotect(user.Id, name, stored, out var plain)) return plain;

		// The value can't be decrypted here. Hand back nothing rather than failing the request.
		logger.LogWarning("The stored {TokenName} of user {UserId} can't be decrypted on this PC; their two-factor sign-in has to be reset.",
			name, user.Id);
		return null;
	}
}
