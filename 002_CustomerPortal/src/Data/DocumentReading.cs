namespace CustomerPortal.Data;

public class DocumentReading
{
    public Guid Id { get; set; }
    public Guid RecognitionId { get; set; }
    public byte[] ReadAt { get; set; }
    public long ReadMs { get; set; }
}
