/*
 * Turns a list of health items into one warning email per active Owner or Admin address and adds
 * each email to the outbox as a pending message. Recipients come from a role lookup followed by a
 * user join. Each body and subject is rendered in the recipient's language. The messages are only
 * added to the context here; nothing in this method saves them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CustomerPortal.Data;
using CustomerPortal.Services.Localization;
using CustomerPortal.Services.M365;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services;

public partial class Notifier
{
    public async Task QueueHealthWarningsAsync(IReadOnlyList<HealthItem> items, CancellationToken ct)
    {
        var brand = await branding.GetAsync(ct);
        string portalName = brand.Settings.PortalName;
        DateTimeOffset now = clock.GetUtcNow();

        // Role ids are loaded first, so the recipient query filters on a plain list of ids.
        List<Guid> roleIds = await db.Roles
            .AsNoTracking()
            .Where(r => r.Name == "Owner" || r.Name == "Admin")
            .Select(r => r.Id)
            .ToListAsync(ct);

        // Distinct compares Email and Language together, so one address stored with two languages
        // still yields two rows here.
        var recipients = await (
                from ur in db.UserRoles
                join u in db.Users on ur.UserId equals u.Id
                where roleIds.Contains(ur.RoleId) && u.IsActive && u.Email != null
                select new { u.Email, u.Language })
            .Distinct()
            .ToListAsync(ct);

        // A single Critical item switches the subject for every recipient.
        bool critical = items.Any(i => i.Level == HealthLevel.Critical);

        // Addresses are de-duplicated case-insensitively, and only the first row per address is
        // kept, along with its language.
        foreach (var recipient in recipients.DistinctBy(r => r.Email.ToLowerInvariant()))
        {
            string language = await languages.ForAsync(ct, recipient.Language);
            // The scope makes every L lookup inside it resolve in the recipient's culture until it
            // is disposed.
            using (CultureScope.Use(language))
            {
                var body = new StringBuilder()
                    .Append(L["The daily check of {0} found something that needs action to keep the connections working:", portalName].Value)
                    .Append("\n\n");

                foreach (var item in items)
                {
                    // Null Args is treated as no format arguments.
                    body.Append("- ")
                        .Append(L[item.Text, (item.Args ?? []).Cast<object>().ToArray()].Value)
                        .Append('\n');
                    // An empty hint and a null link are each left out of the body.
                    var (hint, link) = IntegrationHealth.HowToFix(item.Key);
                    if (hint.Length > 0)
                        body.Append("  ").Append(L[hint].Value).Append('\n');
                    if (link != null)
                        body.Append("  ").Append(link).Append('\n');
                    body.Append('\n');
                }

                body.Append(L["You get this email once per step (60, 30, 14 and 7 days before an expiry, and when something stops working). The current status is on the home page and under Settings > Microsoft 365."].Value);

                // Setting NextAttemptAt to now makes the message due at once.
                db.EmailOutbox.Add(new EmailOutboxMessage
                {
                    Id = Guid.NewGuid(),
                    Kind = EmailKind.SystemNotice,
                    To = recipient.Email,
                    Subject = critical
                        ? L["{0}: action needed to keep the connections working", portalName].Value
                        : L["{0}: a connection needs attention soon", portalName].Value,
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
