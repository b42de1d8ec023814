/*
 * Queues one localized expiry-warning e-mail for a single expiring item to each active owner who
 * has an e-mail address. It reads the portal name from branding and the owners from the role,
 * user-role and user tables. Then, for each distinct address, it switches to that owner's
 * language, builds the subject and body, and adds a pending outbox row. The rows are added to the
 * context without being saved here.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CustomerPortal.Data;
using CustomerPortal.Services.Branding;
using CustomerPortal.Services.Expiry;
using CustomerPortal.Services.Localization;
using CustomerPortal.Services.M365;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Services;

/// <summary>
/// Queues the expiring / expired e-mails for Microsoft 365 connection and secret material.
/// Active users with the "Owner" role in the portal are notified directly.
/// </summary>
public partial class Notifier
{
    // The messages go out in the language of their recipients.
    public async Task QueueExpiryWarningAsync(ExpiringItem item, int daysLeft, string? pageUrl, CancellationToken ct)
    {
        // The portal name goes into the mail subject.
        var brand = await branding.GetAsync(ct);
        var portalName = brand.Settings.PortalName;

        var now = clock.GetUtcNow();
        // A list is used because more than one role can carry the name "Owner", and their ids are
        // matched with Contains.
        var ownerRoles = await db.Roles.AsNoTracking()
            .Where(r => r.Name == "Owner").Select(r => r.Id).ToListAsync(ct);
        var owners = await (from ur in db.UserRoles
                            join u in db.Users on ur.UserId equals u.Id
                            where ownerRoles.Contains(ur.RoleId) && u.IsActive && u.Email != null
                            select new { u.Email, u.Language }).Distinct().ToListAsync(ct);

        var when = ExpiryRule.Day(item.NotAfter);
        // An item whose NotAfter equals the current time already counts as expired.
        var expired = item.NotAfter <= now;
        var logicKey = expired ? item.ExpiredText : item.ExpiringText;
        // Negative steps are the reminders sent after expiry, so they are listed only in the
        // expired mail.
        var steps = string.Join(", ", ExpiryRule.Steps
            .Where(s => s >= 0 || expired)
            .Select(s => s.ToString(CultureInfo.InvariantCulture)));

        // The query's Distinct compares address and language together, so an address can appear
        // twice with different casing or language. Grouping by the lower-cased address sends one
        // mail per address, using the first language found.
        foreach (var owner in owners.DistinctBy(o => o.Email!.ToLowerInvariant()))
        {
            var language = await languages.ForAsync(ct, owner.Language);
            // The scope is disposed at the end of each iteration, so every lookup inside the loop
            // uses this owner's language.
            using var culture = CultureScope.Use(language);

            // The name arguments are localized before they are placed into the localized name.
            var what = L[item.Name, item.NameArgs.Select(a => (object)L[a].Value).ToArray()].Value;
            var body = new System.Text.StringBuilder();
            body.Append(L[logicKey, when, Plain(item.TextArg)]);
            if (!expired) body.Append(' ').Append(L["{0} day(s) left.", daysLeft]);
            body.Append("\n\n");

            var (whatTitleKey, how) = IntegrationHealth.HowToFix(item.Key);
            // An empty title key means no remedy is known; the how text is optional even when a
            // title exists.
            if (whatTitleKey.Length > 0)
            {
                body.Append(L["What to do: {0}", L[whatTitleKey].Value]).Append('\n');
                if (how is not null) body.Append(how).Append('\n');
                body.Append('\n');
            }

            body.Append(pageUrl is null
                ? L["The overview of all integrations is in the portal under Management > Integrations > Overview."].Value
                : L["Open the page: {0}", pageUrl].Value).Append("\n\n");
            body.Append(L["You get this email once per step: {0} days before it expires, and on the day it expires.", steps]);

            // Setting NextAttemptAt to now makes the mail due for sending at once.
            db.EmailOutbox.Add(new EmailOutboxMessage
            {
                Id = Guid.NewGuid(),
                Kind = EmailKind.SystemNotice,
                To = owner.Email!,
                Subject = expired
                    ? L["{0}: {1} has expired", portalName, what]
                    : L["{0}: {1} expires on {2}", portalName, what, when],
                BodyText = body.ToString(),
                Language = language,
                Status = EmailStatus.Pending,
                CreatedAt = now,
                NextAttemptAt = now,
            });
        }
    }
}
