/*
 * One document in a training set, with its file details, the turn and cut set on it, the outcome
 * of its check, the type, template and variant it matched, and who handled it and when.
 */
namespace CustomerPortal.Data;

public class TrainingDocument
{
    public Guid Id { get; set; }
    public int Sequence { get; set; }
    public TrainingStatus Status { get; set; }
    public string FileName { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public long SizeBytes { get; set; }
    public int Turn { get; set; }
    public double Angle { get; set; }
    /// <summary>
    /// A new instance starts with CutX 0, CutY 0, CutW 1 and CutH 1, so a cut that was never set
    /// has a size of 1 by 1, not 0 by 0.
    /// </summary>
    public double CutH { get; set; } = 1;
    public double CutW { get; set; } = 1;
    public double CutX { get; set; }
    public double CutY { get; set; }
    public string? CheckJson { get; set; }
    /// <summary>
    /// CheckOk and PreviousCheckOk are bool?, so each holds three states: null for no result, true
    /// or false.
    /// </summary>
    public bool? CheckOk { get; set; }
    public bool? PreviousCheckOk { get; set; }
    public DateTimeOffset? CheckedAt { get; set; }
    public string? ConfirmedType { get; set; }
    public string? CreatedByName { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public string? DocumentType { get; set; }
    public int? TypeConfidence { get; set; }
    public Guid? TemplateId { get; set; }
    public Guid? VariantId { get; set; }
    public int? MatchScore { get; set; }
    public string? HandledByName { get; set; }
    public DateTimeOffset? HandledAt { get; set; }
    public string? Method { get; set; }
    public int? Pages { get; set; }
    public string? ReadEngine { get; set; }
    public DateTimeOffset? ReadAt { get; set; }
    public string? ReasonCode { get; set; }
    public bool MayHoldBsn { get; set; }
    public bool? Relevant { get; set; }
    public string? RelevanceReason { get; set; }
    public Guid? RuleId { get; set; }
    public DateTimeOffset? IdDeadline { get; set; }
    public DateTimeOffset? ExpiresAt { get; set; }
}
