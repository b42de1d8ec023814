/*
 * Holds one attachment's file name, content type and raw bytes for an outbox message, linked
 * through MessageId.
 */
namespace CustomerPortal.Data;

public class EmailOutboxAttachment
{
    public Guid Id { get; set; }
    public Guid MessageId { get; set; }
    public string FileName { get; set; } = "";
    public string ContentType { get; set; } = "";
    public byte[] Content { get; set; } = [];
}
