/*
 * Defines a mailing with its content variants, audience switches, conditions, schedule fields and
 * approval state, and each actual send is recorded as a MailingRun.
 */
namespace CustomerPortal.Data;

public class Mailing
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    public MailingKind Kind { get; set; }
    public MailingStatus Status { get; set; }

    public List<MailingVariant> Variants { get; set; } = [];

    public bool ToCompanyEmail { get; set; }
    /// <summary>
    /// ToContacts defaults to true and ToCompanyEmail to false, so a new mailing is addressed to
    /// contacts only.
    /// </summary>
    public bool ToContacts { get; set; } = true;

    public Guid? ScopeAccountManagerId { get; set; }
    public bool SendFromAdvisor { get; set; }
    /// <summary>
    /// Defaults to an empty JSON object rather than null.
    /// </summary>
    public string ConditionsJson { get; set; } = "{}";

    public MailingRepeat Repeat { get; set; }
    public DateTimeOffset? SendAt { get; set; } // one-time mailings
    /// <summary>
    /// TimeOfDay, Weekday, DayOfMonth, MonthOfYear, MonthOfPeriod and EndDate describe repeating
    /// schedules, next to the one-time SendAt.
    /// </summary>
    public TimeOnly? TimeOfDay { get; set; }
    public DayOfWeek? Weekday { get; set; }
    public int? DayOfMonth { get; set; }
    public int? MonthOfYear { get; set; }
    public int? MonthOfPeriod { get; set; }
    public DateOnly? EndDate { get; set; }
    public DateTimeOffset? NextRunAt { get; set; }
    public string? BaseUrl { get; set; }

    public Guid? CreatedByUserId { get; set; }
    public string? CreatedByName { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
    public string? UpdatedByName { get; set; }

    // System-managed mailing: a stable key; null for editor-created mailings.
    public string? SystemKey { get; set; }

    /// <summary>
    /// Stays null until an approval is recorded, together with ApprovedByName.
    /// </summary>
    public DateTimeOffset? ApprovedAt { get; set; }
    public string? ApprovedByName { get; set; }
}
