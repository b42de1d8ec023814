namespace CustomerPortal.Data;

/// <summary>
/// The fixed limits of an HTML mailing (the limits the fixed template form and
/// massmail.js share).
/// </summary>
public static class MailingHtmlLimits
{
    /// <summary>Longest body text, in characters.</summary>
    public const int BodyLength = 100000;
    /// <summary>Total of all files of a mailing (body images + attachments).</summary>
    public const int MaxTotalBytes = 10 * 1024 * 1024;
    /// <summary>Every one body image.</summary>
    public const int MaxImageBytes = 1024 * 1024;
    /// <summary>Sum of the body images.</summary>
    public const int MaxImagesBytes = 2 * 1024 * 1024;
    /// <summary>Longest side of a body image.</summary>
    public const int MaxImageSide = 1200;
}
