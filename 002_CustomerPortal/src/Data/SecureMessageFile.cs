namespace CustomerPortal.Data;

/// <summary>
/// A file of a secure message: an attachment stored in the client's SharePoint folder, or a picture
/// in the text, kept here in protected form. A picture belongs to no message until it is sent.
/// </summary>
public class SecureMessageFile
{
    public Guid Id { get; set; }
    public Guid? MessageId { get; set; }
    public Guid? ItemId { get; set; }
    public SecureFileKind Kind { get; set; }
    public string FileName { get; set; } = "";
    public string ContentType { get; set; } = "";
    public long Size { get; set; }
    public byte[]? ContentProtected { get; set; }
    public string? SharePointDriveId { get; set; }
    public string? SharePointItemId { get; set; }
    public Guid? CreatedByUserId { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
}
