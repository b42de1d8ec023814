/*
 * An invitation to one of a customer's persons, with who sent it, the linked invitation and
 * request, and its reminder count and times.
 */
namespace CustomerPortal.Data;

public class StakeholderInvite
{
    public Guid Id { get; set; }
    public string? BaseUrl { get; set; }
    public Guid CustomerId { get; set; }
    public string? InvitedByName { get; set; }
    public Guid PersonId { get; set; }
    public Guid? InvitationId { get; set; }
    public Guid? RequestId { get; set; }
    public DateTimeOffset InvitedAt { get; set; }
    public Guid InvitedByUserId { get; set; }
    /// <summary>
    /// On a new instance, ReminderCount starts at 0 and LastReminderAt at null.
    /// </summary>
    public int ReminderCount { get; set; }
    public DateTimeOffset? LastReminderAt { get; set; }
    public DateTimeOffset? AllDoneNotifiedAt { get; set; }
}
