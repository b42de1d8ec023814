using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services;

/// <summary>
/// Queues the portal's notification emails. Each one is rendered in the
/// recipient's own language and handed to the email outbox.
/// </summary>
public partial class Notifier
{
#if SIGNING_WARNING_REPEAT // a garbled repeat of QueueSigningCertificateWarningAsync in Notifier.SigningCertificateWarning.cs, for warnings (Missing, WrongMaterial) that do not exist; that copy is built
    /// <summary>
    /// daysLeft is used only by the Expiring case and explainerUrl only by the Missing case; the
    /// other cases ignore them.
    /// </summary>
    public async Task QueueSigningCertificateWarningAsync(Data.SigningCertificate certificate, Signing.SigningCertificateWarning warning,
        DateTimeOffset? missingSince, int daysLeft, string? explainerUrl, CancellationToken ct)
    {
        var brand = await _brand.GetAsync(ct);
        var portalName = brand.Settings.PortalName;
        // The portal settings page, for an owner.
        var settings = _linkGenerator.GetUriByPage(page: "/Admin/Tab", values: new { name = "settings" });
        var now = _clock.GetUtcNow();

        // The owners across all tenants, by email. The email itself is not per
        // tenant, so it goes to every owner of any company, each in their own
        // language.
        var ownerRoles = await _db.Roles.AsNoTracking().Where(r => r.Name == "Owner").Select(r => r.Id).ToListAsync(ct);
        var owners = await (from ur in _db.UserRoles
                            join u in _db.Users on ur.UserId equals u.Id
                            where ownerRoles.Contains(ur.RoleId) && u.IsActive && u.Email != null
                            select new { Email = u.Email!, u.Language })
                            .Distinct().ToListAsync(ct);

        // Owners who share an address in different letter case get one message; the first row for
        // that address wins, so its Language decides the rendering. The SQL Distinct above
        // compares email and language together and can still leave such duplicates.
        foreach (var o in owners.DistinctBy(o => o.Email.ToLowerInvariant()))
        {
            var language = await _languageCatalog.ForAsync(ct, o.Language);
            // Every _localizer lookup below resolves against this culture, so the scope must stay
            // open until subject and body are built. Disposing it at the end of each iteration
            // keeps one owner's language from leaking into the next.
            using var _ = Localization.CultureScope.Use(language);

            string subject, body;
            switch (warning)
            {
                case Signing.SigningCertificateWarning.Missing:
                {
                    // With no missingSince, the time of this call stands in as the detection time.
                    var detectedAt = (_localizer["Detected {0}.", missingSince ?? now]).Value;
                    // Without an explainer link the sentence drops its trailing reference, so no
                    // dangling "{0}" or empty link reaches the mail.
                    var retryContext = string.IsNullOrEmpty(explainerUrl)
                        ? _localizer[" The portal tries again in the background; once the file is back, this warning goes out again and asks you to check the fingerprint."]
                        : _localizer[" The portal tries again in the background; once the file is back, this warning goes out again and asks you to check the fingerprint. More about what we do about this: {0}.", explainerUrl];
                    subject = _localizer["{0}: signature certificate not found", portalName];
                    // Only the last 16 characters of the thumbprint are shown; Math.Max clamps the
                    // start at zero, so a thumbprint shorter than 16 characters appears whole
                    // instead of throwing. With a 40-character thumbprint the slice starts at
                    // index 24.
                    body = _localizer["{0} cannot find the signature certificate {1} (ending in {2}) at the place Settings > Signing has configured. {3}", portalName, certificate.Name, certificate.Thumbprint[Math.Max(0, certificate.Thumbprint.Length - 16)..], detectedAt].Value
                         + retryContext + "\n\n"
                         + Plain(_localizer["If an IT department does not normally replace this file as part of the yearly renewal, name them in the renewal warning, so the two arrive together and not in mid-mail. When the new file arrives, upload it under Settings > Signing, using the same file name, and set its validity date; that switches over softly and does not sign out anyone still waiting for email code 2. Check that the new file has no password: the portal detects that itself and turns it off again if it finds one. The portal also warns you a couple of weeks before the certificate expires."]);
                    break;
                }
                case Signing.SigningCertificateWarning.Expiring:
                {
                    subject = _localizer["{0}: signature certificate expires in {1} day(s)", portalName, daysLeft];
                    body = _localizer["The signature certificate is dated until {0} ({1} day(s) left), so portal does not accept the file any more at the next load, nor does it start up; ask IT for a renewal copy in good time. The car's certificate sits in one file, {2}, that a yearly renewal replaces as one file (the PDF copy is inside the .pfx, so replacing the .pfx is enough); a password inside the .pfx is on its own a warning. Upload the new file in Settings > Signing with the same name, set its valid-until date, and the portal switches to it softly. Check the fingerprint first, against the one agreed with the signer: PowerShell: Get-PfxCertificate <file>. When the list starts, this notice says so, once per company a week and not before 90% of the validity period has passed. More: {3}",
                        certificate.NotValidAfter, daysLeft, certificate.Name, settings.ToString()!];
                    break;
                }
                case Signing.SigningCertificateWarning.WrongMaterial:
                {
                    var name = _localizer["The signing certificate {0} (fingerprint ending in {1})", certificate.Name, certificate.Thumbprint[Math.Max(0, certificate.Thumbprint.Length - 16)..]];
                    subject = _localizer["{0}: the signature certificate is not usable", portalName];
                    body = _localizer["{0} cannot use {1} as a signature certificate: the file may not hold a password, and the signing certificate must expire. Nothing has broken yet, because the portal only warns so high a one from a background task; but the next load of Settings > Signing, or the portal starting up, will put an end to the portal. A yearly renewal changes {1} as one file, not separate certificate and key parts, because the car needs exactly one file. A password inside the .pfx is the image every time; the PDF copy is inside the .pfx, so replacing the .pfx is enough.",
                        portalName, name].Value
                         + " " + Plain(_localizer["Fix the filed certificate: deliver one renewal PDF with the fingerprint written down, / replace the file accordingly (without a password) and set Valid until. When the three questions are answered, the certificate is ready for the car. See Settings > Signing for the situation. The notice goes out again once a week."]);
                    break;
                }
                default:
                    // A warning value without a case here queues nothing for this owner, rather
                    // than an email with an empty subject or body.
                    continue;
            }
            // Only added to the change tracker here; nothing is saved in this method, so the
            // messages reach the outbox only when the caller saves the context. NextAttemptAt
            // equal to CreatedAt makes each one due at once.
            _db.EmailOutbox.Add(new Data.EmailOutboxMessage
            {
                Id = Guid.NewGuid(),
                Kind = Data.EmailKind.SystemNotice,
                To = o.Email,
                Subject = subject,
                BodyText = body,
                Language = language,
                Status = Data.EmailStatus.Pending,
                CreatedAt = now,
                NextAttemptAt = now,
            });
        }
    }
#endif
    public async Task QueueSanctionsListStaleAsync(string listName, DateTimeOffset lastGood, string error, CancellationToken ct)
    {
        var brand = await branding.GetAsync(ct);
        var portalName = brand.Settings.PortalName;
        var now = clock.GetUtcNow();

        // Same owner query as the certificate warning: active owners with an email, across all
        // tenants.
        var ownerRoles = await db.Roles.AsNoTracking().Where(r => r.Name == "Owner").Select(r => r.Id).ToListAsync(ct);
        var owners = await (from ur in db.UserRoles
                            join u in db.Users on ur.UserId equals u.Id
                            where ownerRoles.Contains(ur.RoleId) && u.IsActive && u.Email != null
                            select new { Email = u.Email!, u.Language })
                            .Distinct().ToListAsync(ct);
        // Formatted once with the invariant culture and a fixed pattern, so the date reads the
        // same in every recipient's language, unlike the culture-dependent date in the certificate
        // warning.
        var lastGoodDate = lastGood.UtcDateTime.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        foreach (var o in owners.DistinctBy(o => o.Email.ToLowerInvariant()))
        {
            var language = await languages.ForAsync(ct, o.Language);
            using var _ = Localization.CultureScope.Use(language);

            // The list name is itself a resource key, so it is looked up inside the culture scope
            // to be translated per recipient.
            var list = L[listName].Value;
            db.EmailOutbox.Add(new Data.EmailOutboxMessage
            {
                Id = Guid.NewGuid(),
                Kind = Data.EmailKind.SystemNotice,
                To = o.Email,
                Subject = L["{0}: the {1} could not be downloaded", portalName, list],
                BodyText = L["{0} could not download the {1}. The last good copy is from {2}; the screening keeps using it. What went wrong:", portalName, list, lastGoodDate].Value
                         + "\n\n" + Plain(error) + "\n\n"
                         + L["Open Settings > WWFT and sanctions list: check the address, take over a new address the portal found, or upload the file by hand. You get this email at most once a week while the list is out of date."].Value,
                Language = language,
                Status = Data.EmailStatus.Pending,
                CreatedAt = now,
                NextAttemptAt = now,
            });
        }
    }
}
