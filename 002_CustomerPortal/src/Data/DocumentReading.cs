namespace CustomerPortal.Data;

public class DocumentReading
{
    public Guid Id { get; set; }
    public Guid RecognitionId { get; set; }
    /// <summary>The reading (ExtractedText as gzipped JSON), protected with DataProtection.</summary>
    public byte[] Data { get; set; } = [];
    public DateTimeOffset ReadAt { get; set; }
    public long ReadMs { get; set; }
}
