/*
 * Holds the home page's results as HomeDashboard.LoadAsync fills them: plain counts, and short
 * lists of records that each carry enough to link to a customer, person or request; two derived
 * flags tell the page whether a panel has anything to show.
 */
using CustomerPortal.Services.Persons;

namespace CustomerPortal.Services;

/// <summary>
/// Turns is the age on the day and InDays counts from today, so someone born 5 March 2000 gives, on
/// 1 March 2024, On 5 March 2024, Turns 24, InDays 4.
/// </summary>
public sealed record BirthdayItem(PersonAvatar Avatar, string Company, DateOnly On, int Turns, int InDays);

public sealed record AnniversaryItem(
    Guid CustomerId,
    string Name,
    DateOnly FoundedOn,
    DateOnly On,
    int Years,
    int InDays)
{
    /// <summary>
    /// True for 5, 10, 15 years; the loader puts these first among anniversaries on the same day.
    /// </summary>
    public bool Milestone => HomeDashboard.IsMilestone(Years);
}

/// <summary>
/// WwftUrgent uses Count for open sanctions hits and Date for the review date.
/// </summary>
public sealed record CompanyTodo(Guid CustomerId, string Name, DateOnly? Date = null, int Count = 0);

public sealed record SigningTodo(Guid Id, string Title, string Company, DateTimeOffset SentAt);

public sealed record InvitationTodo(
    Guid? CustomerId,
    Guid? AccountManagerId,
    string Email,
    string For,
    DateTimeOffset ExpiresAt);

public sealed class HomeDashboardView
{
    public bool SeesAll { get; init; }
    public DateOnly Today { get; init; }

    public int ActiveCustomers { get; set; }
    public int CustomerUsers { get; set; }
    public int OpenInvitations { get; set; }
    public int Families { get; set; }
    public int Structures { get; set; }

    public int WwftOverdue { get; set; }
    public int WwftDueSoon { get; set; }
    public int WwftNotStarted { get; set; }
    public int WwftOpenHits { get; set; }
    public int WwftReviewNeeded { get; set; }

    public bool WwftHasWork => WwftOverdue + WwftDueSoon + WwftNotStarted + WwftOpenHits + WwftReviewNeeded > 0;

    public List<BirthdayItem> Birthdays { get; set; } = [];
    public List<AnniversaryItem> Anniversaries { get; set; } = [];
    public List<CompanyTodo> WwftUrgent { get; set; } = [];

    public int OverdueRequestCount { get; set; }
    public List<CompanyTodo> OverdueRequests { get; set; } = [];
    public List<SigningTodo> ToSignMyself { get; set; } = [];
    public int WaitingForCustomerSignatureCount { get; set; }
    public List<SigningTodo> WaitingForCustomerSignature { get; set; } = [];
    public List<CompanyTodo> PendingBankAccounts { get; set; } = [];
    public List<CompanyTodo> ProposalsToReview { get; set; } = [];
    public List<InvitationTodo> ExpiringInvitations { get; set; } = [];
    public List<CompanyTodo> WithoutActiveManager { get; set; } = [];

    /// <summary>
    /// Reads the full counts, not the lists, which are capped at five.
    /// </summary>
    public bool OtherHasWork =>
        OverdueRequestCount > 0 || ToSignMyself.Count > 0 || WaitingForCustomerSignatureCount > 0
        || PendingBankAccounts.Count > 0 || ProposalsToReview.Count > 0 || ExpiringInvitations.Count > 0
        || WithoutActiveManager.Count > 0;
}
