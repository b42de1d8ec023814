/*
 * Entity tracking recognition of one uploaded file for a customer: a queue record with status,
 * attempt count and next-attempt time, and the extracted text and page data. It also holds the
 * detected year, period and type, a suggested request with confidence values, and the request a
 * user confirmed. Structured results such as candidates, type reasons, facts, pages and scores are
 * kept as JSON text.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Data;

public class DocumentRecognition
{
    public Guid Id { get; set; }

    public Guid UploadId { get; set; }

    public Guid CustomerId { get; set; }

    public string FileName { get; set; } = "";

    public RecognitionStatus Status { get; set; }
    public int Attempts { get; set; }

    public long SizeBytes { get; set; }

    public string? Method { get; set; }
    public DateTimeOffset QueuedAt { get; set; }
    public DateTimeOffset NextAttemptAt { get; set; }
    public DateTimeOffset? StartedAt { get; set; }
    public DateTimeOffset? FinishedAt { get; set; }

    public string? ContentSha256 { get; set; }
    public string? ReasonCode { get; set; }

    public string? ErrorDetail { get; set; }
    public int? Pages { get; set; }

    public string? Text { get; set; }

    /// <summary>
    /// The length has its own column, so it can stay known after Text is removed and TextRemovedAt
    /// is set.
    /// </summary>
    public int TextLength { get; set; }
    public DateTimeOffset? TextRemovedAt { get; set; }

    public int? DetectedYear { get; set; }
    public string? DetectedPeriod { get; set; }
    /// <summary>
    /// The suggestion and ConfirmedRequestId are separate fields, so the confirmed request may
    /// differ from the suggested one.
    /// </summary>
    public Guid? SuggestedRequestId { get; set; }

    public string? SuggestedTitle { get; set; }

    public int? Confidence { get; set; }

    public string? CandidatesJson { get; set; }

    public string? DocumentType { get; set; }

    public int? TypeConfidence { get; set; }
    public string? TypeReasonsJson { get; set; }
    public string? FactsJson { get; set; }

    public bool Sensitive { get; set; }

    public string? PagesJson { get; set; }

    public Guid? ConfirmedRequestId { get; set; }
    public DateTimeOffset? ConfirmedAt { get; set; }
    public string? ConfirmedByName { get; set; }

    public Guid? TemplateId { get; set; }

    public string? ScoresJson { get; set; }
    public DateTimeOffset? RereadChangedAt { get; set; }
    public string? RereadChangesJson { get; set; }
    public string? PictureEditJson { get; set; }

    public string? ReadEngine { get; set; }

    public DateTimeOffset? PersonLinkRemovedAt { get; set; }
}
