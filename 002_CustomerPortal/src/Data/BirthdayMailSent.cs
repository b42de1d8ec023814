namespace CustomerPortal.Data;

// One birthday mail per person per year.
public class BirthdayMailSent
{
    /// <summary>
    /// The person and year pair allows one birthday mail per person per year.
    /// </summary>
    public Guid Id { get; set; }
    public Guid PersonId { get; set; }
    public int Year { get; set; }
    public Guid RunId { get; set; }
    public DateTimeOffset SentAt { get; set; }
}
