/*
 * Entity recording one onboarding of a customer: its route and status, the contact, step counters,
 * invitation and reminder times, consent, submission and completion, and the answers kept as JSON
 * text. Only IsActive is computed; every other member is a plain stored property.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Data;

public class ClientOnboarding
{
    public Guid Id { get; set; }
    public Guid CustomerId { get; set; }
    public Customer Customer { get; set; } = null!;

    public OnboardingRoute Route { get; set; }

    public OnboardingStatus Status { get; set; }

    public string? ContactName { get; set; }
    public string? ContactEmail { get; set; }
    public Guid? ContactPersonId { get; set; }

    public int LastStep { get; set; }

    public int AdvisorStep { get; set; }

    public Guid? DocumentBatchId { get; set; }

    public string? BaseUrl { get; set; }

    public Guid? InvitationId { get; set; }
    public DateTimeOffset? InvitedAt { get; set; }
    public int ReminderCount { get; set; }
    public DateTimeOffset? LastReminderAt { get; set; }
    public DateTimeOffset? ConsentAt { get; set; }

    public DateTimeOffset? SubmittedAt { get; set; }
    public string? SubmittedByName { get; set; }
    /// <summary>Submitted while checklist items were still missing; they stay open with the company.</summary>
    public bool SubmitWithOpenItems { get; set; }
    public DateTimeOffset? CompletedAt { get; set; }

    /// <summary>
    /// Starts as an empty JSON object, so a new row holds valid JSON rather than null or an empty
    /// string.
    /// </summary>
    public string AnswersJson { get; set; } = "{}";

    public DateTimeOffset CreatedAt { get; set; }
    public string? CreatedByName { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }

    /// <summary>
    /// Active means not finished: any status other than Completed or Cancelled counts, including
    /// values added to OnboardingStatus later.
    /// </summary>
    public bool IsActive => Status is not (OnboardingStatus.Completed or OnboardingStatus.Cancelled);
}
