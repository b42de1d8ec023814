namespace CustomerPortal.Data;

public class WwftQuestionnaire
{
    public Guid Id { get; set; }
    public bool? CompanyDataCorrect { get; set; }
    public bool ForReview { get; set; }
    public bool? IdDocumentsValid { get; set; }
    public DateTimeOffset? RemindedAt { get; set; }
    public bool FromOnboarding { get; set; }
    public string? HighRiskCountries { get; set; }
    public bool? HighRiskTies { get; set; }
    public string? SourceOfFundsKinds { get; set; }
    public string? AcceptedByName { get; set; }
    public string? CreatedByName { get; set; }
    public Customer? Customer { get; set; }
    public Guid CustomerId { get; set; }
    public string? PepAnswersJson { get; set; }
    public string? Purpose { get; set; }
    public string? SourceOfFunds { get; set; }
    public string? Status { get; set; }
    public string? SubmittedByName { get; set; }
    public string? UboChanges { get; set; }
}
