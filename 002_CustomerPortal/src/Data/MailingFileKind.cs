namespace CustomerPortal.Data;

/// <summary>How a file belongs to a mailing: an image in the body, or an attachment.</summary>
public enum MailingFileKind
{
    /// <summary>
    /// Image is zero, so a file whose kind was never set counts as a body image.
    /// </summary>
    Image = 0,
    Attachment = 1,
}
