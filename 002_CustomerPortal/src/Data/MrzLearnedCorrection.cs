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
    /// <summary>How often staff corrected this read value to this value.</summary>
    public int Count { get; set; }
    public DateTimeOffset LastSeenAt { get; set; }
}
