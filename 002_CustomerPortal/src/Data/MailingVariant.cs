/*
 * One keyed content version of a mailing, with Nl and En subject and body and an IsHtml flag.
 */
namespace CustomerPortal.Data;

public class MailingVariant
{
    public Guid Id { get; set; }
    public Guid MailingId { get; set; }
    public string Key { get; set; } = "";
    public string? SubjectNl { get; set; }
    public string? BodyNl { get; set; }
    public string? SubjectEn { get; set; }
    public string? BodyEn { get; set; }
    public bool IsHtml { get; set; }
}
