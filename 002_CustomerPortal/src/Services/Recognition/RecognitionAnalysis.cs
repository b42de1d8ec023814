/*
 * Immutable record holding one recognition pass's results; Learned is optional, and Suggestion
 * exposes Match's best candidate.
 */
using CustomerPortal.Data;

namespace CustomerPortal.Services.Recognition;

/// <summary>What one recognition pass came to, in memory.</summary>
public sealed record RecognitionAnalysis(
    ExtractedText Extracted,
    DocumentTypeResult Type,
    Classification Match,
    IReadOnlyList<ClassifierItem> Items,
    RecognitionStatus Status,
    string? ReasonCode,
    LearnedMatch? Learned = null)
{
    public ClassifierCandidate? Suggestion => Match.Best;
}
