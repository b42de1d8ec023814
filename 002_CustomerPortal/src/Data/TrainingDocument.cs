namespace CustomerPortal.Data;

public class TrainingDocument
{
    public Guid Id { get; set; }
    public int Turn { get; set; }
    public double CutH { get; set; }
    public double CutW { get; set; }
    public double CutX { get; set; }
    public double CutY { get; set; }
    public string? CheckJson { get; set; }
    public string? ConfirmedType { get; set; }
    public string? CreatedByName { get; set; }
    public string? DocumentType { get; set; }
    public string? FileName { get; set; }
    public string? HandledByName { get; set; }
    public string? Method { get; set; }
    public string? ReadEngine { get; set; }
    public string? ReasonCode { get; set; }
    public string? RelevanceReason { get; set; }
    public string? Sequence { get; set; }
    public string? Sha256 { get; set; }
    public string? Status { get; set; }
}
