/*
 * Keeps one opt-out row per normalised email address and blocks mailings to it. Callers check an
 * address with IsOptedOutAsync, resolve an unsubscribe token to its recipient with
 * FindByTokenAsync, then add or remove the row with UnsubscribeAsync or ResubscribeAsync, each
 * change also going to the audit log.
 */
using CustomerPortal.Data;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.Mailings;

/// <summary>One opt-out per email address. An unsubscribe holds across every mailing.</summary>
public class MailingOptOuts(
    AppDbContext db,
    AuditLog audit,
    TimeProvider clock)
{
    /// <summary>
    /// Only SourceLink puts the address into the audit entry's customer email.
    /// </summary>
    public const string SourceLink = "link";
    public const string SourcePortal = "portal";

    public async Task<bool> IsOptedOutAsync(string? email, CancellationToken ct = default)
    {
        // A null normalised address counts as not opted out.
        var address = MailingAudience.Normalize(email);
        return address is not null &&
               await db.MailingOptOuts.AnyAsync(o => o.Email == address, ct);
    }

    /// <summary>The recipient a confirmation token belongs to. Tokens are stored only as their hash.</summary>
    public async Task<MailingRecipient?> FindByTokenAsync(string? token, CancellationToken ct = default)
    {
        // Blank or over-long tokens are rejected before hashing, so no query runs for them.
        if (string.IsNullOrWhiteSpace(token) || token.Length > 100)
        {
            return null;
        }

        // SingleOrDefault throws if two recipients share a hash; AsNoTracking because the
        // recipient is only read.
        var hash = InvitationService.HashToken(token);
        return await db.MailingRecipients.AsNoTracking()
            .SingleOrDefaultAsync(r => r.UnsubscribeTokenHash == hash, ct);
    }

    public async Task<bool> UnsubscribeAsync(string email, string source, Guid? customerId,
        CancellationToken ct = default)
    {
        var address = MailingAudience.Normalize(email);
        // Returns false both for an unusable address and for one already opted out, so callers
        // cannot tell these apart.
        if (address is null || await db.MailingOptOuts.AnyAsync(o => o.Email == address, ct))
        {
            return false;
        }

        var optOut = new MailingOptOut
        {
            Id = Guid.NewGuid(),
            Email = address,
            Source = source,
            CreatedAt = clock.GetUtcNow(),
        };
        db.MailingOptOuts.Add(optOut);
        audit.Add("mailing.unsubscribed", customerId, nameof(MailingOptOut), optOut.Id.ToString(),
            new { email = address, source }, customerEmail: source == SourceLink ? address : null);

        try
        {
            // After a failed save, clearing the tracker drops the unsaved opt-out and anything
            // else pending, so a later SaveChangesAsync on this context won't retry them.
            await db.SaveChangesAsync(ct);
        }
        catch (DbUpdateException)
        {
            // Two clicks on the same link landed together. Already opted out.
            db.ChangeTracker.Clear();
            return false;
        }

        return true;
    }

    /// <summary>
    /// Puts someone back on the list by removing their opt-out.
    /// </summary>
    public async Task<bool> ResubscribeAsync(string email, string reason, Guid? customerId,
        CancellationToken ct = default)
    {
        var address = MailingAudience.Normalize(email);
        var optOut = address is null
            ? null
            : await db.MailingOptOuts.SingleOrDefaultAsync(o => o.Email == address, ct);
        if (optOut is null)
        {
            return false;
        }

        // The row is deleted rather than flagged, so the audit entry keeps its original time and
        // source.
        db.MailingOptOuts.Remove(optOut);
        audit.Add("mailing.resubscribed", customerId, nameof(MailingOptOut), optOut.Id.ToString(),
            new { email = address, reason, optedOutAt = optOut.CreatedAt, optOut.Source });

        await db.SaveChangesAsync(ct);
        return true;
    }
}
