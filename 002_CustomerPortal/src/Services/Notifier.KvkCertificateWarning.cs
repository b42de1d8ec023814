/*
 * Queues one localized warning email per owner account about a KVK Dataservice certificate that is
 * close to expiry or has expired. It loads the portal name, collects the ids of roles named
 * "Owner", and joins user roles to users to find active owners with an email address. It then
 * loops over those owners, collapsing emails that differ only in letter case. For each owner it
 * switches to that owner's culture, builds the subject and body, and adds a pending outbox row.
 */
using System.Globalization;
using System.Text;
using CustomerPortal.Data;
using CustomerPortal.Pages.Admin.KvkDataservice;
using CustomerPortal.Services.Expiry;
using CustomerPortal.Services.Localization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Services;

public partial class Notifier
{
    /// <summary>Queues a mail to every active owner of the office, in their own language, about a KVK
    /// Dataservice certificate that expires soon or has expired. The caller saves the changes.</summary>
    public async Task QueueKvkCertificateWarningAsync(KvkCertificateDue due, int daysLeft, string? pageUrl, CancellationToken ct)
    {
        var brand = await branding.GetAsync(ct);
        var portalName = brand.Settings.PortalName;
        // One timestamp is used for the expiry test and for every message's CreatedAt and
        // NextAttemptAt, so all rows from one call share the same instant.
        var now = clock.GetUtcNow();
        // If no role is named "Owner", this list is empty, the Contains test matches nothing, and
        // no mail is queued.
        var ownerRoles = await db.Roles.AsNoTracking()
            .Where(r => r.Name == "Owner")
            .Select(r => r.Id)
            .ToListAsync(ct);
        // Distinct removes a user who holds several owner roles, but two users whose emails differ
        // only in case both remain.
        var owners = await (from ur in db.UserRoles
                            join u in db.Users on ur.UserId equals u.Id
                            where ownerRoles.Contains(ur.RoleId) && u.IsActive && u.Email != null
                            select new { u.Email, u.Language })
            .Distinct()
            .ToListAsync(ct);

        // The date is formatted in UTC with the invariant culture, so it reads the same in every
        // language. A NotAfter just after midnight at +02:00 prints as the previous day.
        var notAfter = due.NotAfter.UtcDateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // This flag alone picks between the "expired" and "expires on" texts; daysLeft comes from
        // the caller and is not checked against it.
        var expired = due.Expired(now);

        // The first row for each lower-cased email wins, so its Language decides the message when
        // duplicates disagree.
        foreach (var owner in owners.DistinctBy(o => o.Email!.ToLowerInvariant()))
        {
            // The resolved language sets the culture scope and is also stored on the message.
            var language = await languages.ForAsync(ct, owner.Language);
            // The owner's culture must be active before any L lookup below, including the
            // environment name; texts looked up outside this scope would use the request's
            // culture.
            using (CultureScope.Use(language))
            {
                var environment = L[IndexModel.EnvironmentName(due.Environment)].Value;
                var body = new StringBuilder();
                string subject;
                // IsKvks selects texts about KVK's own certificate; the other branch covers the
                // office's certificate and the steps to replace it.
                if (due.IsKvks)
                {
                    subject = expired
                        ? L["{0}: KVK's certificate for the KVK Dataservice ({1}) has expired", portalName, environment]
                        : L["{0}: KVK's certificate for the KVK Dataservice ({1}) expires on {2}", portalName, environment, notAfter];
                    body.Append((string)(expired
                        ? L["KVK's certificate {0} for the KVK Dataservice ({1}) expired on {2}.", due.Name, environment, notAfter]
                        : L["KVK's certificate {0} for the KVK Dataservice ({1}) is valid until {2}: {3} day(s) left.", due.Name, environment, notAfter, daysLeft])).Append("\n\n");
                    body.Append((string)L["KVK will replace its certificate soon. Download the new certificates on the KVK page ({0}) and upload them under Integrations > KVK Dataservice.",
                        "https://www.kvk.nl/producten-bestellen/kvk-dataservice-aansluiten-bedrijf/"]);
                }
                else
                {
                    subject = expired
                        ? L["{0}: your certificate for the KVK Dataservice ({1}) has expired", portalName, environment]
                        : L["{0}: your certificate for the KVK Dataservice ({1}) expires on {2}", portalName, environment, notAfter];
                    body.Append((string)(expired
                        ? L["Your office's certificate {0} for the KVK Dataservice ({1}) expired on {2}. KVK refuses requests with it.", due.Name, environment, notAfter]
                        : L["Your office's certificate {0} for the KVK Dataservice ({1}) is valid until {2}: {3} day(s) left. KVK refuses requests once it has expired.", due.Name, environment, notAfter, daysLeft])).Append("\n\n");
                    body.Append((string)L["What to do: 1. Order a new PKIoverheid certificate (RSA 4096, no wildcard) at your certificate provider; this often takes one to two weeks. 2. Choose it under Integrations > KVK Dataservice (from the Windows certificate store or as a .pfx). 3. Download its public key there and send the .txt to KVK; KVK needs 2 to 5 working days to process it."]);
                }
                // The page link line is added only when a URL is given.
                if (pageUrl != null)
                {
                    body.Append("\n\n").Append(L["Open the page: {0}", pageUrl].Value);
                }
                body.Append("\n\n").Append((string)L["You get this email once per step: 60, 30, 14 and 7 days before the certificate expires, and on the day it expires."]);

                // The row is only added to the context; it is written when the caller saves.
                db.EmailOutbox.Add(new EmailOutboxMessage
                {
                    Id = Guid.NewGuid(),
                    Kind = EmailKind.SystemNotice,
                    To = owner.Email!,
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
}
