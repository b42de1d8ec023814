/*
 * Queues one localized notice email per recipient about a signing certificate's state, and adds
 * each to the email outbox as a pending system notice. The recipients are active users who have an
 * email address and hold the Owner or Admin role. The warning value picks the subject and body
 * text, with a shared explanation line and footer added after. Nothing here saves the database
 * context, so the queued rows are only stored once changes are saved elsewhere.
 */
using CustomerPortal.Data;
using CustomerPortal.Services.Branding;
using CustomerPortal.Services.Localization;
using CustomerPortal.Services.Signing;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services;

public partial class Notifier
{
    // Warns every active owner and admin about a missing or expiring signing certificate.
    public async Task QueueSigningCertificateWarningAsync(SigningCertificate certificate, SigningCertificateWarning warning,
                                                     int daysLeft, string? explainerUrl, CancellationToken ct,
                                                     DateTimeOffset? missingSince = null)
    {
        Brand brand = await branding.GetAsync(ct);
        var portalName = brand.Settings.PortalName;
        // The time is read once, so every message queued in this call gets the same CreatedAt and
        // NextAttemptAt.
        var now = clock.GetUtcNow();

        // Roles are matched by their exact names. If neither role exists, roleIds is empty, no
        // user matches and no email is queued.
        List<Guid> roleIds = await db.Roles
            .AsNoTracking()
            .Where(r => r.Name == "Owner" || r.Name == "Admin")
            .Select(r => r.Id)
            .ToListAsync(ct);

        // A user with both roles joins twice. Distinct collapses that pair, because both rows
        // share the same email and language.
        var recipients = await db.UserRoles
            .Join(db.Users, ur => ur.UserId, u => u.Id, (ur, u) => new { ur, u })
            .Where(x => roleIds.Contains(x.ur.RoleId) && x.u.IsActive && x.u.Email != null)
            .Select(x => new { Email = x.u.Email!, Language = x.u.Language })
            .Distinct()
            .ToListAsync(ct);

        var who = Plain(certificate.Subject);
        // The invariant culture keeps the date as yyyy-MM-dd in every message, whatever the
        // recipient's language.
        var validUntil = certificate.NotAfter.UtcDateTime.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

        // Rows can still differ by letter case or by language. Keying on the lowercased address
        // keeps only the first row, so "A@x" and "a@x" get one email, in the first row's language.
        foreach (var recipient in recipients.DistinctBy(r => r.Email.ToLowerInvariant()))
        {
            // The culture scope is set before any L lookup so the text resolves in the recipient's
            // language. The using declaration ends the scope at the end of each iteration.
            string language = await languages.ForAsync(ct, recipient.Language);
            using CultureScope scope = CultureScope.Use(language);

            var body = new System.Text.StringBuilder();
            string subject;
            switch (warning)
            {
                case SigningCertificateWarning.Expired:
                    subject = L["{0}: the signing certificate has expired", portalName];
                    body.Append(L["The certificate that seals the documents signed in {0} ({1}) expired on {2}.",
                        portalName, who, validUntil]).Append("\n\n");
                    body.Append(certificate.Source == SigningCertificateSource.Generated
                        ? L["What to do: nothing is required, the portal makes a new certificate of its own when the next document is sealed. You can also select Make a new certificate under Settings > Signing."]
                        : L["What to do: renew the certificate with your provider, then choose the new certificate under Settings > Signing and select Test signature. Until then, signed documents are not sealed."]);
                    break;
                case SigningCertificateWarning.TokenMissing:
                    subject = L["{0}: the USB token for sealing is not found", portalName];
                    // missingSince must be supplied for TokenMissing, since .Value on a null value
                    // throws InvalidOperationException.
                    body.Append(L["The certificate on the USB token ({0}) has not been found on the portal's PC since {1}. Signed documents are not sealed until it is back; the portal does not seal with another certificate.",
                        who, missingSince!.Value.UtcDateTime.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture) + " UTC"]).Append("\n\n");
                    body.Append(L["What to do: plug the token into the portal's PC and check that the token software sees it. If the token was replaced, choose the new certificate under Settings > Signing and select Test signature."]);
                    break;
                // Every warning value other than Expired and TokenMissing uses the expiring text,
                // which is the only branch that shows daysLeft.
                default:
                    subject = L["{0}: the signing certificate expires on {1}", portalName, validUntil];
                    body.Append(L["The certificate that seals the documents signed in {0} ({1}) is valid until {2}: {3} day(s) left.",
                        portalName, who, validUntil, daysLeft]).Append("\n\n");
                    body.Append(certificate.Source == SigningCertificateSource.Generated
                        ? L["What to do: select Make a new certificate under Settings > Signing before then."]
                        : L["What to do: renew the certificate with your provider in time (checks by the provider can take days to weeks). Then choose the new certificate under Settings > Signing and select Test signature."]);
                    break;
            }

            // With no explainer URL, the email points to the settings page instead of a link.
            body.Append("\n\n").Append(explainerUrl is null
                ? L["The explanation is in the portal under Settings > Signing."].Value
                : L["Explanation: {0}", explainerUrl].Value).Append("\n\n");
            // The footer differs by kind: a one-time note for a missing token, and the list of
            // reminder steps otherwise.
            body.Append(warning == SigningCertificateWarning.TokenMissing
                ? L["You get this email once, until the token is found again."]
                : L["You get this email once per step: 60, 30, 14 and 7 days before the certificate expires, and on the day it expires."]);

            db.EmailOutbox.Add(new EmailOutboxMessage
            {
                Id = Guid.NewGuid(),
                Kind = EmailKind.SystemNotice,
                To = recipient.Email,
                Subject = subject,
                BodyText = body.ToString(),
                Language = language,
                Status = EmailStatus.Pending,
                CreatedAt = now,
                NextAttemptAt = now,
            });
        }
    }
}
