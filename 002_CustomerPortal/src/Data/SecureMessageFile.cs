namespace CustomerPortal.Data;

public class SecureMessageFile
{
    public Guid Id { get; set; }
    public string? ContentType { get; set; }
    public string? FileName { get; set; }
    public Guid? ItemId { get; set; }
    public Guid MessageId { get; set; }
    public Guid? SharePointDriveId { get; set; }
    public Guid? SharePointItemId { get; set; }
}
