namespace CustomerPortal.Data;

// Cached copy of the client's company logo.
public class CompanyLogo
{
    /// <summary>
    /// One row per customer; Version changes when the image changes.
    /// </summary>
    public Guid CustomerId { get; set; }
    public byte[] Content { get; set; } = [];
    public string ContentType { get; set; } = "";
    public string Version { get; set; } = "";
    public DateTimeOffset UpdatedAt { get; set; }
}
