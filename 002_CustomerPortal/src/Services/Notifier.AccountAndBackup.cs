using System.Globalization;
using System.Text.RegularExpressions;
using CustomerPortal.Data;
using CustomerPortal.Services.Branding;
using CustomerPortal.Services.Expiry;
using CustomerPortal.Services.M365;
using CustomerPortal.Services.Localization;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Services;

/// <summary>
/// The email outbox. A message is written into the outbox table and sent from there.
///
/// The methods do not save. They take part in the transaction of the caller.
/// </summary>
public partial class Notifier
{
    /// <summary>The window within which several changes in one company form a common batch.</summary>
    public static readonly TimeSpan ProposalBatchWindow = TimeSpan.FromMinutes(10);

    /// <summary>
    /// The window within which several uploads by the same customer user form a common batch. Bulk
    /// uploads are the normal case here, not the exception — 2 minutes instead of 10.
    /// </summary>
    public static readonly TimeSpan UploadBatchWindow = TimeSpan.FromMinutes(2);

    private static readonly Regex YesNoPattern = new("'(Yes|No)'", RegexOptions.CultureInvariant);

    private static readonly Regex StatusValuePattern = new("'(Active|Suspended|Archived)'", RegexOptions.CultureInvariant);

    /// <summary>
    /// Two-factor at Microsoft was reset for this user. The mail carries the sign-in link.
    /// </summary>
    public async Task QueueTwoFactorResetMicrosoftAsync(
        AppUser user, string link, CancellationToken ct = default)
    {
        // Without an address there is nowhere to send. The method returns without queuing anything
        // and without raising an error.
        if (string.IsNullOrEmpty(user.Email)) return;

        // In the customer's language, not in the advisor's ambient one.
        var language = await languages.ForAsync(ct, user.Language);
        // Culture is switched before any localized string or the portal name is read. The using
        // ends the scope when the method returns, restoring the caller's culture.
        using var _ = CultureScope.Use(language);

        var portalName = (await branding.GetAsync(ct)).Settings.PortalName;
        // One timestamp serves the text, CreatedAt and NextAttemptAt, so the time in the mail
        // matches the time stored with the row.
        var now = clock.GetUtcNow();
        // Displayed in UTC at the instant of sending rather than in an advisor's time zone.
        var body =
            L["Hello {0},", user.DisplayName] + "\n\n" +
            L["The two-factor sign-in for your {0} account was reset on {1} UTC.",
                portalName, now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)] + "\n\n" +
            L["Sign in with Microsoft, as usual. The second step is at Microsoft; right after it the portal asks you to set up your authenticator app again."] + "\n" +
            BrandedEmail.Button(L["Sign in with Microsoft"], link) + "\n\n" +
            L["This works for 24 hours."] + "\n" +
            L["If you did not ask for this, contact your advisor right away."] + "\n\n" +
            L["Button not working? Copy this address into your browser:"] + "\n" + link;

        // Only added to the change tracker. Nothing is sent or saved until the caller saves, so a
        // rolled-back transaction also drops this mail.
        db.EmailOutbox.Add(new EmailOutboxMessage
        {
            Id = Guid.NewGuid(),
            Kind = EmailKind.TwoFactorReset,
            To = user.Email,
            Subject = L["{0}: your two-factor sign-in was reset", portalName],
            BodyText = protection.CreateProtector("CustomerPortal.EmailBody.v1").Protect(body),
            BodyProtected = true,
            Language = language,
            RelatedCustomerId = user.CustomerId,
            Status = EmailStatus.Pending,
            CreatedAt = now,
            NextAttemptAt = now, // as soon as possible
        });
    }

    /// <summary>Tells the user that the password of their account was changed.</summary>
    public async Task QueuePasswordChangedAsync(AppUser user, CancellationToken ct = default)
    {
        // Same rule as the two-factor mail: no address means nothing is queued.
        if (string.IsNullOrEmpty(user.Email)) return;

        var language = await languages.ForAsync(ct, user.Language);
        using var _ = CultureScope.Use(language);

        var portalName = (await branding.GetAsync(ct)).Settings.PortalName;
        var now = clock.GetUtcNow();
        var body =
            L["Hello {0},", BrandedEmail.Plain(user.DisplayName, false)] + "\n\n" +
            L["The password of your {0} account was changed on {1} UTC.",
                portalName, now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)] + "\n\n" +
            L["If you did not do this, contact your advisor right away."];

        // Like the two-factor mail, the body is protected with the same purpose string. Reading it
        // back needs a protector created with that exact purpose.
        db.EmailOutbox.Add(new EmailOutboxMessage
        {
            Id = Guid.NewGuid(),
            Kind = EmailKind.TwoFactorReset,
            To = user.Email,
            Subject = L["{0}: your password was changed", portalName],
            BodyText = protection.CreateProtector("CustomerPortal.EmailBody.v1").Protect(body),
            BodyProtected = true,
            Language = language,
            RelatedCustomerId = user.CustomerId,
            Status = EmailStatus.Pending,
            CreatedAt = now,
            NextAttemptAt = now,
        });
    }

    /// <summary>
    /// The Owners once per backup state change, each in their own language: either that the
    /// off-site backup failed and why, or that it succeeded again.
    /// </summary>
    public async Task QueueBackupStatusAsync(bool failing, string? detail, CancellationToken ct = default)
    {
        // The brand settings are read once, before the loop, and shared by every owner's message.
        var brand = await branding.GetAsync(ct);
        var portalName = brand.Settings.PortalName;
        var now = clock.GetUtcNow();

        // SingleAsync throws when no role is named "Owner" or when more than one is, so a missing
        // role fails the call instead of silently queuing no mail.
        var ownerRole = await db.Roles.AsNoTracking()
            .Where(r => r.Name == "Owner").Select(r => r.Id)
            .SingleAsync(ct);
        // Only active owners with an email address are selected, so every row that follows has a
        // non-null Email. An empty list queues nothing and is not an error.
        var owners = await db.UserRoles
            .Join(db.Users, ur => ur.UserId, u => u.Id, (ur, u) => new { ur, u })
            .Where(x => x.ur.RoleId == ownerRole && x.u.IsActive && x.u.Email != null)
            .Select(x => new { x.u.Email, x.u.Language })
            .ToListAsync(ct);

        foreach (var owner in owners)
        {
            // The culture is resolved per owner, so two owners with different languages each get
            // their own wording of the same state change.
            var language = await languages.ForAsync(ct, owner.Language);
            // The scope is disposed at the end of each loop pass, so every owner's text is built
            // in that owner's culture and never picks up the previous owner's.
            using var _ = CultureScope.Use(language);
            // The error text passes through Plain before it goes into the body, so raw error
            // content is not inserted into the mail unchanged.
            var body = failing
                ? L["The off-site backup of {0} failed. What went wrong:", portalName] + "\n\n" +
                  Plain(detail) + "\n\n" +
                  L["Open Settings > Back-up to see the details, test the connection and make a backup by hand. You get this email once; when a backup succeeds again you get another one."]
                : L["The off-site backup of {0} succeeded again.", portalName];

            db.EmailOutbox.Add(new EmailOutboxMessage
            {
                Id = Guid.NewGuid(),
                Kind = EmailKind.SystemNotice,
                To = owner.Email!,
                Subject = failing
                    ? L["{0}: the off-site backup failed", portalName]
                    : L["{0}: the off-site backup works again", portalName],
                BodyText = body,
                Language = language,
                Status = EmailStatus.Pending,
                CreatedAt = now,
                NextAttemptAt = now,
            });
        }
    }
}
