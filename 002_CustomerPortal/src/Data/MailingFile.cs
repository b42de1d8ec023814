/*
 * Stores a file's bytes with its name, content type and size; MailingId is optional, and Removed
 * flags a file without deleting the row.
 */
namespace CustomerPortal.Data;

public class MailingFile
{
    public Guid Id { get; set; }

    public Guid? MailingId { get; set; }
    public MailingFileKind Kind { get; set; }
    public string FileName { get; set; } = "";
    public string ContentType { get; set; } = "";
    public byte[] Content { get; set; } = [];
    public int Size { get; set; }

    public bool Removed { get; set; }
    public Guid? CreatedByUserId { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
}
