/*
 * Holds one upload's reading as filled by RecognitionView.Projection, whose arguments follow this
 * record's parameter order. Its JSON columns are parsed again on each access, through ParseList.
 */
using System.Text.Json;
using CustomerPortal.Data;

namespace CustomerPortal.Services.Recognition;

public record RecognitionInfo(
    Guid Id,
    Guid UploadId,
    Guid CustomerId,
    RecognitionStatus Status,
    string? ReasonCode,
    int Attempts,
    DateTimeOffset NextAttemptAt,
    Guid? SuggestedRequestId,
    string? SuggestedTitle,
    int? Confidence,
    int? DetectedYear,
    string? DetectedPeriod,
    Guid? ConfirmedRequestId,
    DateTimeOffset? ConfirmedAt,
    string? ConfirmedByName,
    string? DocumentType = null,
    int? TypeConfidence = null,
    string? TypeReasonsJson = null,
    string? FactsJson = null,
    string? Method = null,
    int? Pages = null,
    int TextLength = 0,
    bool Sensitive = false,
    string? PagesJson = null,
    DateTimeOffset? TextRemovedAt = null,
    string? FileName = null,
    DateTimeOffset? RereadChangedAt = null)
{
    /// <summary>
    /// Both null and "other" count as unknown, so Summary returns null and BadgeTitle leaves out
    /// the reasons.
    /// </summary>
    public bool TypeKnown => DocumentType != null && DocumentType != "other";
    /// <summary>
    /// A null, empty or malformed JSON value gives an empty list rather than throwing.
    /// </summary>
    public IReadOnlyList<string> Reasons => RecognitionView.ParseList<string>(TypeReasonsJson);
    public IReadOnlyList<DocumentFact> Facts => RecognitionView.ParseList<DocumentFact>(FactsJson);
    public IReadOnlyList<PageText> PageList => RecognitionView.ParseList<PageText>(PagesJson);
}

/// <summary>
/// RequestTitle is the batch's title, or null when OptionsAsync finds no batch for it.
/// </summary>
public record RecognitionOption(Guid Id, string Title, string? RequestTitle, DocumentRequestStatus Status);
