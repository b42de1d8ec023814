/*
 * Tied to a customer by CustomerId, it holds the questionnaire's status, the times and names of
 * its creation, invite, reminder, submission and acceptance, and the answers.
 */
namespace CustomerPortal.Data;

/// <summary>The questions a client answers in the portal for its file, and the answers.</summary>
public class WwftQuestionnaire
{
    public Guid Id { get; set; }
    public Guid CustomerId { get; set; }
    public Customer Customer { get; set; } = null!;
    public WwftQuestionnaireStatus Status { get; set; }
    public bool ForReview { get; set; }
    public bool FromOnboarding { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public string? CreatedByName { get; set; }
    public DateTimeOffset? InvitedAt { get; set; }
    public DateTimeOffset? RemindedAt { get; set; }
    public DateTimeOffset? SubmittedAt { get; set; }
    public Guid? SubmittedByUserId { get; set; }
    public string? SubmittedByName { get; set; }
    public string? Purpose { get; set; }
    /// <summary>
    /// The yes/no answers are bool?, so null keeps an unanswered question apart from an answer of
    /// no.
    /// </summary>
    public bool? UbosCorrect { get; set; }
    public string? UboChanges { get; set; }
    public string? SourceOfFunds { get; set; }
    public string? SourceOfFundsKinds { get; set; }
    /// <summary>
    /// PepAnswersJson keeps its answers as JSON text, so their shape is set by the code that writes
    /// them.
    /// </summary>
    public string? PepAnswersJson { get; set; }
    public bool? HighRiskTies { get; set; }
    public string? HighRiskCountries { get; set; }
    public bool? CompanyDataCorrect { get; set; }
    public bool? IdDocumentsValid { get; set; }
    public DateTimeOffset? AcceptedAt { get; set; }
    public string? AcceptedByName { get; set; }
}
