namespace CustomerPortal.Data;

public class MrzLearnedCorrection
{
    public Guid Id { get; set; }
    public string Kind { get; set; } = "";
    public string Field { get; set; } = "";
    public string ReadValue { get; set; } = "";
    public string CorrectValue { get; set; } = "";
    public int LearnSource { get; set; }
    public long Occurrences { get; set; }
}
