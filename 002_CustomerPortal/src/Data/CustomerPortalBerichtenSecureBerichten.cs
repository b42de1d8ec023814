/*
 * Entities for a secure message thread with a customer: the thread with its consent, expiry and
 * retraction data, and its individual posts. The thread holds lists of items, recipients and
 * files. The subject and each post body are kept in the properties named Protected.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Data;

public class SecureMessage
{
    public Guid Id { get; set; }

    public Guid CustomerId { get; set; }

    public Customer Customer { get; set; } = null!;

    public bool StartedByClient { get; set; }
    public Guid? CreatedByUserId { get; set; }

    public string? CreatedByName { get; set; }

    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset LastActivityAt { get; set; }

    public bool ClientConsent { get; set; }

    public string? ConsentByName { get; set; }
    public DateTimeOffset? ConsentAt { get; set; }

    public DateTimeOffset? ExpiresAt { get; set; }
    public DateTimeOffset? RetractedAt { get; set; }

    public string? RetractedByName { get; set; }

    /// <summary>
    /// Closed once retracted, or once ExpiresAt is set and not later than now; an expiry equal to
    /// now already counts as closed. With neither set, the thread stays open.
    /// </summary>
    public bool IsClosedFor(DateTimeOffset now) => RetractedAt is not null || (ExpiresAt is not null && ExpiresAt <= now);
    public List<SecureMessageItem> Items { get; set; } = [];
    public List<SecureMessageRecipient> Recipients { get; set; } = [];
    public List<SecureMessageFile> Files { get; set; } = [];

    public string SubjectProtected { get; set; } = "";
}

public class SecureMessageItem
{
    public Guid Id { get; set; }
    public Guid MessageId { get; set; }

    public SecureAuthorKind AuthorKind { get; set; }
    public Guid? AuthorUserId { get; set; }
    public Guid? AuthorRecipientId { get; set; }

    public string AuthorName { get; set; } = "";

    public string BodyProtected { get; set; } = "";

    public DateTimeOffset CreatedAt { get; set; }
}
