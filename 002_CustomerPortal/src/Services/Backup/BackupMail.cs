namespace CustomerPortal.Services.Backup;

using CustomerPortal.Data;
using CustomerPortal.Services.Branding;
using CustomerPortal.Services.Localization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

/// <summary>
/// Letters about backups to the portal's owners, such as a restore that did not finish.
///
/// Each letter is written in the recipient's OWN language. The letters go through the shared
/// e-mail outbox.
/// </summary>
public class BackupMail(AppDbContext db, BrandingCache branding, LanguageSettings languages,
    TimeProvider clock, IStringLocalizer<SharedResource> L)
{
    /// <summary>Queues one letter per active owner with an e-mail address, each written in that
    /// owner's own language.</summary>
    /// <returns>How many were queued.</returns>
    public async Task<int> QueueToOwnersAsync(Func<string, (string Subject, string Text)> build, CancellationToken ct)
    {
        // The brand and the clock are read once, so every letter in the batch carries the same
        // portal name and the same creation time.
        Brand brand = await branding.GetAsync(ct);
        string portalName = brand.Settings.PortalName;
        DateTimeOffset now = clock.GetUtcNow();
        // SingleAsync throws when no role is named "Owner" or when more than one is, so a missing
        // or duplicated role stops the queueing instead of silently mailing nobody.
        Guid ownerRole = await db.Roles.AsNoTracking().Where(r => r.Name == "Owner")
            .Select(r => r.Id).SingleAsync(ct);
        // Owners without an e-mail address or whose account is inactive are left out; with no such
        // owners nothing is queued and the count is zero.
        var recipients = await
            (from ur in db.UserRoles
             join u in db.Users on ur.UserId equals u.Id
             where ur.RoleId == ownerRole && u.IsActive && u.Email != null
             select new { u.Email, u.Language })
            .ToListAsync(ct);
        foreach (var recipient in recipients)
        {
            // Each owner's letter is written in the language that owner asked for, rather than
            // in whatever culture happens to be current while the letter is queued.
            string language = await languages.ForAsync(ct, recipient.Language);
            using CultureScope culture = CultureScope.Use(language);
            (string subject, string text) = build(portalName);
            // Messages are only added to the context here; nothing is saved, so the caller has to
            // save the changes for the letters to reach the outbox.
            db.EmailOutbox.Add(new EmailOutboxMessage
            {
                Id = Guid.NewGuid(),
                Kind = EmailKind.SystemNotice,
                To = recipient.Email,
                Subject = subject,
                BodyText = text,
                Language = language,
                Status = EmailStatus.Pending,
                CreatedAt = now,
                NextAttemptAt = now,
            });
        }
        // The count is of recipients found, which equals the letters added because each recipient
        // gets exactly one.
        return recipients.Count;
    }

    /// <summary>A restore that did not finish: the letter says what went wrong and whether the
    /// backup made just before could be put back.</summary>
    public Task QueueRestoreFailedAsync(RestoreOutcome outcome, CancellationToken ct) =>
        QueueToOwnersAsync(portalName => (
            L["{0}: restoring a backup failed", portalName],
            L["Restoring the backup {0} of {1} failed. What went wrong:", outcome.BackupName, portalName]
            + "\n\n" + (outcome.Error ?? "?") + "\n\n" +
            (outcome.RolledBack
                 ? L["The portal put back the backup it made just before ({0}), so everything is as it was before the restore.", outcome.SafetyName]
                 : L["Putting back the backup made just before ({0}) did not work either. Check on the server whether the portal runs; Restore-PortalBackup.ps1 can put that backup back by hand (it is in the data folder under backups\\restore).", outcome.SafetyName]) +
            "\n\n" + L["Settings > Back-up > Restore shows the details."]),
        ct);
}
