namespace CustomerPortal.Data;

/// <summary>
/// How a file belongs to a thread: an attachment, or an image pasted into the message body
/// (lore 1010263: body images are a separate ThreadFile table, per thread).
/// </summary>
public enum SecureFileKind
{
    /// <summary>
    /// Here Attachment is zero, whereas in MailingFileKind Image is zero.
    /// </summary>
    Attachment = 0,
    Image = 1,
}
