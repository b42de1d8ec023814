/*
 * Queues onboarding reminders for active customers whose invited or in-progress onboarding has
 * waited at least the configured number of days, with at most two reminders per onboarding. Each
 * due onboarding either gets a continue message sent to its contacts or a reissued invitation.
 * Each reminder raises the count, stamps the time, writes an audit entry and saves.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Security.Claims;
using CustomerPortal.Data;
using CustomerPortal.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.Onboarding;

public partial class OnboardingService {
  public async Task<int> ReminderSweepAsync(CancellationToken ct) {
    var now = _clock.GetUtcNow();
    var wait = TimeSpan.FromDays(await ReminderDaysAsync(ct));
    // The database query applies only the status, customer and count filters. The elapsed-time
    // test runs in memory: with a 3-day wait, a reminder sent 2 days ago is skipped.
    var due = (await _db.Onboardings
        .Include(o => o.Customer).ThenInclude(c => c!.AccountManager)
        .Where(o => (o.Status == OnboardingStatus.Invited || o.Status == OnboardingStatus.InProgress)
            && o.InvitedAt != null
            && o.ReminderCount < 2
            && o.Customer.Status == CustomerStatus.Active)
        .ToListAsync(ct))
      .Where(o => o.ReminderCount < 2 && now - (o.LastReminderAt ?? o.InvitedAt!.Value) >= wait)
      .ToList();
    var restricted = await _filter.IsRestrictedAsync(ct);
    var cid = 0;
    foreach (var o in due) {
      var items = await ChecklistAsync(o, ct, false);
      // Skips onboardings with no completed checklist item, and an empty checklist is skipped too.
      if (items.All(i => i.State != OnboardingItemState.Complete)) continue;

      var inv = o.InvitationId is { } iid
        ? await _db.Invitations.AsNoTracking().SingleOrDefaultAsync(i => i.Id == iid, ct)
        : null;
      var contacts = await _db.ContactUsers(o.CustomerId, DateOnly.FromDateTime(now.UtcDateTime))
        .AsNoTracking()
        .Where(u => u.IsActive && u.Email != null)
        .Select(u => new Contact(u.Id, u.Email!, u.DisplayName, u.Language))
        .ToListAsync(ct);
      var eligible = contacts
        .Where(c => ShouldSend(c.UserId, restricted, inv?.PersonId, c.Email))
        .ToList();

      // If the invitation was redeemed but no contact passes the filter, every contact is
      // messaged.
      if (eligible.Count > 0 || (inv?.RedeemedAt is not null && contacts.Count > 0)) {
        await QueueContinueAsync(o, o.Customer,
          eligible.Count > 0 ? eligible : contacts,
          true, ct);
      }
      else if (!restricted && inv is not null && o.BaseUrl is not null) {
        // Revokes the old invitation before issuing a new one with the same recipient details, so
        // only the new token's link works.
        await _invite.RevokeAsync(inv.Id, ct);
        var created = await _invite.CreateAsync(InvitationKind.ClientOnboarding,
          o.CustomerId, inv.Email, inv.DisplayName, inv.CreatedByUserId,
          language: inv.Language, personId: inv.PersonId, ct: ct);
        await QueueInvitationAsync(o, o.Customer, created.Invitation,
          $"{o.BaseUrl}/Invite/{created.Token}", true, ct);
        o.InvitationId = created.Invitation.Id;
      }
      else continue;

      // The count advances only after a message is queued. Once it reaches 2, the query excludes
      // the onboarding from later sweeps.
      o.ReminderCount += 1;
      o.LastReminderAt = now;
      _audit.Add(ReminderQueued, o.CustomerId, nameof(ClientOnboarding), o.Id.ToString(),
        new { n = o.ReminderCount });
      // Saving per onboarding keeps reminders already processed if a later iteration throws.
      await _db.SaveChangesAsync(ct);
      cid++;
    }
    return cid;
  }
}
