using CustomerPortal.Data;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services;

/// <summary>
/// Resets a person's two-factor sign-in. Two-factor is switched off, the
/// authenticator key is reset, the recovery codes are cleared and the current
/// enrolment is ended. An active account also loses its lockout. The person is
/// then mailed a link. Microsoft users get a Microsoft sign-in link. Everyone
/// else gets a link that sets up a new authenticator.
/// </summary>
public class TwoFactorReset
{
    private readonly UserManager<AppUser> users;
    private readonly AuditLog audit;
    private readonly Notifier notifier;
    private readonly AuthenticatorEnrolment enrolment;
    private readonly AppDbContext db;
    private readonly StaffAccess staffAccess;
    private readonly MicrosoftSignIn microsoft;

    public TwoFactorReset(UserManager<AppUser> users, AuditLog audit,
                          Notifier notifier, AuthenticatorEnrolment enrolment,
                          AppDbContext db, StaffAccess staffAccess,
                          MicrosoftSignIn microsoft)
    {
        this.users = users;
        this.audit = audit;
        this.notifier = notifier;
        this.enrolment = enrolment;
        this.db = db;
        this.staffAccess = staffAccess;
        this.microsoft = microsoft;
    }

    /// <summary>Whether this person signs in with Microsoft.</summary>
    public async Task<bool> SignsInWithMicrosoftAsync(AppUser user,
        CancellationToken ct = default)
    {
        // Staff get the check against the staff access settings (none while Microsoft sign-in
        // is off); anyone else falls back to the user's own flag.
        if (StaffAccess.IsStaffRole(await users.GetRolesAsync(user)))
        {
            var settings = await microsoft.IsActiveAsync(ct) ? await staffAccess.GetAsync(ct) : null;
            // A null settings object or an offer that is not made both count as not signing in
            // with Microsoft.
            return microsoft.For(settings)?.Offered(user) == true;
        }

        return MicrosoftSignIn.Signs(user);
    }

    /// <summary>Resets two-factor and returns only the mailed link.</summary>
    public async Task<string> ResetAsync(AppUser user, Func<string, string> linkFor,
        CancellationToken ct = default)
    {
        var r = await ResetWithDetailsAsync(user, linkFor, ct);
        return r.Link;
    }

    /// <param name="linkFor">Turns a relative path into the absolute URL.</param>
    public async Task<Result> ResetWithDetailsAsync(AppUser user,
        Func<string, string> linkFor, CancellationToken ct = default)
    {
        // Decided before anything is cleared, so the choice of link reflects how the person signed
        // in while two-factor was still set up.
        var viaMicrosoft = await SignsInWithMicrosoftAsync(user, ct);

        await users.SetTwoFactorEnabledAsync(user, false);
        await users.ResetAuthenticatorKeyAsync(user);
        // "[AspNetUserStore]" and "RecoveryCodes" are the login provider and token name Identity
        // uses for recovery codes; null removes them, so old codes stop working.
        await users.SetAuthenticationTokenAsync(user, "[AspNetUserStore]",
            "RecoveryCodes", null);
        await enrolment.EndAsync(user);

        if (user.IsActive)
        {
            // Cleared so the reset link does not land on a locked account.
            await users.ResetAccessFailedCountAsync(user);
            await users.SetLockoutEndDateAsync(user, null);
        }

        string link;
        if (viaMicrosoft)
        {
            // The person may enrol through Microsoft before the mail goes out.
            await enrolment.AllowViaMicrosoftAsync(user);
            link = linkFor("/Account/Login?staff=reset");
            await notifier.QueueTwoFactorResetMicrosoftAsync(user, link, ct);
        }
        else
        {
            var code = await enrolment.CreateLinkCodeAsync(user);
            // The code is escaped because it goes into a query string; the user id and code are
            // both needed by the new authenticator page.
            link = linkFor($"/Account/NewAuthenticator?user={user.Id}&code={Uri.EscapeDataString(code)}");
            await notifier.QueueTwoFactorResetAsync(user, link, ct);
        }

        // The user changes, the enrolment changes and the queued mail are committed together here,
        // before the audit entry is written.
        await db.SaveChangesAsync(ct);

        await audit.WriteAsync("2fa.reset", user.CustomerId, "AppUser", user.Id.ToString(),
            new
            {
                user = user.Email,
                method = viaMicrosoft ? "Sign in with Microsoft" : "emailed link + password"
            });

        return new Result(link, viaMicrosoft);
    }

    /// <summary>The link that was sent, and whether it leads to Microsoft
    /// sign-in.</summary>
    public sealed record Result(string Link, bool ViaMicrosoft)
    {
        /// <summary>
        /// The properties are declared explicitly with init so callers can copy the result with a
        /// changed link using a with expression.
        /// </summary>
        public string Link { get; init; } = Link;
        public bool ViaMicrosoft { get; init; } = ViaMicrosoft;
        public void Deconstruct(out string Link, out bool ViaMicrosoft)
        {
            Link = this.Link;
            ViaMicrosoft = this.ViaMicrosoft;
        }
    }
}
