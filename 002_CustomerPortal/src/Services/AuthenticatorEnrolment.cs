using Microsoft.AspNetCore.Identity;
using CustomerPortal.Data;

namespace CustomerPortal.Services;

/// <summary>
/// Decides whether this login is allowed to set up an authenticator.
///
/// The right is held as a note against the account that runs out on its own. That note is cleared by <see cref="EndAsync"/>.
/// </summary>
public class AuthenticatorEnrolment
{
    private readonly UserManager<AppUser> _users;
    private readonly TimeProvider _clock;

    public AuthenticatorEnrolment(UserManager<AppUser> users, TimeProvider clock)
    {
        _users = users;
        _clock = clock;
    }

    // How long the right lasts: a day after the account is created, an hour after a setup code is used.
    public static readonly TimeSpan AfterAccountCreated = TimeSpan.FromHours(24);
    public static readonly TimeSpan AfterResetLink = TimeSpan.FromHours(1);

    private const string Provider = "CustomerPortal";
    private const string Name = "AuthenticatorSetupAllowedUntil";

    /// <summary>
    /// The expiry is stored as round-trip text so it parses back exactly; calling again replaces
    /// the earlier expiry rather than extending it.
    /// </summary>
    public async Task AllowAsync(AppUser user, TimeSpan period)
        => await _users.SetAuthenticationTokenAsync(user, Provider, Name, (_clock.GetUtcNow() + period).ToString("O"));

    public async Task<bool> IsAllowedAsync(AppUser user)
    {
        // Once two-factor is on, a leftover unexpired note grants nothing.
        if (user.TwoFactorEnabled) return false;
        // A missing or unparseable note counts as not allowed, and an expiry equal to now has
        // already run out.
        return DateTimeOffset.TryParse(await _users.GetAuthenticationTokenAsync(user, Provider, Name), out var until)
               && until > _clock.GetUtcNow();
    }

    public async Task EndAsync(AppUser user)
    {
        // Both notes are cleared, so ending the right also ends any Microsoft Authenticator route
        // granted alongside it.
        await _users.RemoveAuthenticationTokenAsync(user, Provider, Name);
        await _users.RemoveAuthenticationTokenAsync(user, Provider, MicrosoftName);
    }

    private const string MicrosoftName = "AuthenticatorSetupViaMicrosoftUntil";

    /// <summary>
    /// Like <see cref="AllowAsync"/> for the period after an account is created, but it also allows the setup to go through Microsoft Authenticator.
    /// </summary>
    public async Task AllowViaMicrosoftAsync(AppUser user)
    {
        // One timestamp is used for both notes so they expire at the same moment.
        var until = (_clock.GetUtcNow() + AfterAccountCreated).ToString("O");
        await _users.SetAuthenticationTokenAsync(user, Provider, Name, until);
        await _users.SetAuthenticationTokenAsync(user, Provider, MicrosoftName, until);
    }

    public async Task<bool> IsAllowedViaMicrosoftAsync(AppUser user)
    {
        // Only the Microsoft note is read here; the general note may still be valid after this
        // returns false.
        if (user.TwoFactorEnabled) return false;
        return DateTimeOffset.TryParse(await _users.GetAuthenticationTokenAsync(user, Provider, MicrosoftName), out var until)
               && until > _clock.GetUtcNow();
    }

    /// <summary>
    /// A one-time code that lets this account set up an authenticator.
    ///
    /// Using it renews the account's security stamp, so it and any other code issued before it stop working, even before they time out.
    /// </summary>
    public const string LinkPurpose = "CustomerPortal.NewAuthenticator";

    public async Task<string> CreateLinkCodeAsync(AppUser user)
        => await _users.GenerateUserTokenAsync(user, TokenOptions.DefaultProvider, LinkPurpose);

    public async Task<bool> UseLinkCodeAsync(AppUser user, string code)
    {
        // A wrong, expired or already-used code leaves the stamp and the note untouched.
        if (!await _users.VerifyUserTokenAsync(user, TokenOptions.DefaultProvider, LinkPurpose, code))
            return false;
        // The stamp is renewed before the right is granted, so this code cannot be replayed for
        // another hour.
        await _users.UpdateSecurityStampAsync(user);
        // This overwrites any longer right from account creation, cutting it to one hour from now.
        await AllowAsync(user, AfterResetLink);
        return true;
    }
}
