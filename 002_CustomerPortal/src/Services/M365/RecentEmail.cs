namespace CustomerPortal.Services.M365;

/// <summary>
/// A single recent email thread for one user, as returned by
/// <see cref="IRecentEmailsService"/>. Only the five bounded metadata fields are
/// exposed — no body, snippet, internal id, account id, or admin-only primary
/// email. <c>Date</c> is nullable: a missing sent/received timestamp must not
/// crash the pass, and the UI renders it defensively.
/// </summary>
public record RecentEmail(
    string Subject,
    DateTimeOffset? Date,
    EmailDirection Direction,
    string From,
    IReadOnlyList<string> To);
