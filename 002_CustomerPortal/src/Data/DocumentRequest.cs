/*
 * Models requested documents and their uploads. Requests that share a BatchId form one batch, and
 * each request collects DocumentRequestUpload rows through RequestId. A request can point to an
 * Upload through ReceivedUploadId, and review fields appear on both the request and each upload.
 */
namespace CustomerPortal.Data;

/// <summary>
/// One requested document in a batch.
/// </summary>
public class DocumentRequest
{
    public Guid Id { get; set; }
    public Guid CustomerId { get; set; }
    public Customer Customer { get; set; } = null!;
    public string Title { get; set; } = "";
    /// <summary>
    /// Requests in one batch share this id, and EmailOutboxMessage.RelatedRequestBatchId can refer
    /// to it.
    /// </summary>
    public Guid BatchId { get; set; }
    public string? Description { get; set; }
    public DateOnly? DueDate { get; set; }
    public DocumentRequestStatus Status { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public Guid? CreatedByUserId { get; set; }
    public string? CreatedByName { get; set; }
    public string? BaseUrl { get; set; }
    public DateTimeOffset? ReceivedAt { get; set; }
    public string? ReceivedByName { get; set; }
    public Guid? ReceivedUploadId { get; set; }
    public string? ReceivedNote { get; set; }
    public DateTimeOffset? CancelledAt { get; set; }
    /// <summary>
    /// Starts at 0, with LastReminderAt null, and is kept apart from the single PreDueReminderAt
    /// timestamp.
    /// </summary>
    public int ReminderCount { get; set; }
    public DateTimeOffset? LastReminderAt { get; set; }
    public DateTimeOffset? PreDueReminderAt { get; set; }
    public string? Section { get; set; }
    public string? ItemKey { get; set; }
    /// <summary>
    /// Defaults to 0, so requests that are never sorted tie at 0.
    /// </summary>
    public int SortOrder { get; set; }

    public DateTimeOffset? ReviewedAt { get; set; }
    public string? ReviewedByName { get; set; }
    public string? RejectReason { get; set; }

    public Guid? PersonId { get; set; }
    public Person? Person { get; set; }
}

/// <summary>
/// One upload (or upload attempt) tied to a request.
/// </summary>
public class DocumentRequestUpload
{
    public Guid Id { get; set; }
    public Guid RequestId { get; set; }
    public DocumentRequest Request { get; set; } = null!;
    public Guid UploadSessionId { get; set; }
    /// <summary>
    /// UploadSessionId is always set while UploadId is nullable, so an attempt can exist without a
    /// finished Upload row.
    /// </summary>
    public Guid? UploadId { get; set; }
    public string FileName { get; set; } = "";
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset? CompletedAt { get; set; }
    /// <summary>
    /// A non-nullable enum, so a new upload starts with the enum's zero value as its review state.
    /// </summary>
    public DocumentReview Review { get; set; }
    public DateTimeOffset? ReviewedAt { get; set; }
    public string? ReviewedByName { get; set; }
    public string? RejectReason { get; set; }
}
