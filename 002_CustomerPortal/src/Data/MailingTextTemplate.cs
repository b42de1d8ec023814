/*
 * Holds a named template with separate Nl and En subjects and bodies, an IsHtml flag for the body
 * format, and creation and update details.
 */
namespace CustomerPortal.Data;

// A reusable text template of the mail library.
public class MailingTextTemplate
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    public string? SubjectNl { get; set; }
    public string? BodyNl { get; set; }
    public string? SubjectEn { get; set; }
    public string? BodyEn { get; set; }
    public bool IsHtml { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public Guid? CreatedByUserId { get; set; }
    public string? CreatedByName { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
    public string? UpdatedByName { get; set; }
}
