/*
 * Entities for asking customers for documents: reusable templates, per-customer batches, campaigns
 * that apply one template to a selection of customers, recurring schedules, and a log of schedule
 * runs. They refer to each other through plain Guid keys such as TemplateId, CampaignId,
 * ScheduleId and BatchId. Navigation properties exist only from batches and schedules to Customer,
 * and from a schedule to its Template and optional Person. Template items and client types are
 * kept as JSON text, not as rows.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Data;

public class DocumentRequestTemplate
{
    public Guid Id { get; set; }

    public string Name { get; set; } = "";
    public string? Description { get; set; }

    /// <summary>
    /// Defaults to an empty JSON array, and ClientTypesJson to an empty object, so a new template
    /// holds valid JSON with no items.
    /// </summary>
    public string ItemsJson { get; set; } = "[]";

    public string ClientTypesJson { get; set; } = "{}";
    public int? DefaultDueDays { get; set; }
    public RequestPeriodKind PeriodKind { get; set; }
    public string? BuiltInKey { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }

    public string? UpdatedByName { get; set; }
}

public class DocumentRequestBatch
{
    public Guid Id { get; set; }
    public Guid CustomerId { get; set; }
    public Customer Customer { get; set; } = null!;

    public string? Title { get; set; }

    public Guid? TemplateId { get; set; }

    public string? PeriodKey { get; set; }

    public int? Year { get; set; }

    public Guid? CampaignId { get; set; }

    public Guid? ScheduleId { get; set; }

    public DateTimeOffset CreatedAt { get; set; }

    public string? CreatedByName { get; set; }

    public DateTimeOffset? CompletedAt { get; set; }

    public DateTimeOffset? CompletionEmailAt { get; set; }

    public DocumentRequestEmailState EmailState { get; set; }
    public DateTimeOffset? EmailedAt { get; set; }
}

public class DocumentRequestCampaign
{
    public Guid Id { get; set; }

    public string Name { get; set; } = "";

    public string TemplateName { get; set; } = "";
    /// <summary>
    /// The template name is its own text next to TemplateId; the campaign has no navigation to
    /// DocumentRequestTemplate.
    /// </summary>
    public Guid TemplateId { get; set; }
    public string SelectionJson { get; set; } = "{}";

    public string? PeriodKey { get; set; }

    public DateOnly? DueDate { get; set; }
    public Guid? ScopeAccountManagerId { get; set; }

    /// <summary>
    /// These are stored totals, kept apart from the batches that carry this CampaignId.
    /// </summary>
    public int CreatedCount { get; set; }
    public int SkippedCount { get; set; }

    public DateTimeOffset CreatedAt { get; set; }
    public Guid? CreatedByUserId { get; set; }

    public string? CreatedByName { get; set; }
}

public class DocumentRequestSchedule
{
    public Guid Id { get; set; }

    public Guid CustomerId { get; set; }
    public Customer Customer { get; set; } = null!;

    public Guid TemplateId { get; set; }
    public DocumentRequestTemplate Template { get; set; } = null!;
    public ScheduleFrequency Frequency { get; set; }
    public ScheduleSendRule SendRule { get; set; }

    public int SendMonthOffset { get; set; }

    /// <summary>
    /// A new schedule defaults to send day 1, a due period of 14 days and SendEmail true.
    /// </summary>
    public int SendDay { get; set; } = 1;

    public int DueDays { get; set; } = 14;

    public ScheduleStatus Status { get; set; }

    public string NextPeriodKey { get; set; } = "";
    public string? SkipPeriodKey { get; set; }

    public bool SendEmail { get; set; } = true;

    public Guid? CampaignId { get; set; }
    public Guid? PersonId { get; set; }
    public Person? Person { get; set; }

    public string? BaseUrl { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public Guid? CreatedByUserId { get; set; }

    public string? CreatedByName { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
    public DateTimeOffset? LastRunAt { get; set; }
}

public class DocumentRequestScheduleRun
{
    public Guid Id { get; set; }
    public Guid ScheduleId { get; set; }

    public string PeriodKey { get; set; } = "";

    /// <summary>
    /// Outcome is free text and BatchId is optional, so a run can be logged without any batch.
    /// </summary>
    public string Outcome { get; set; } = "";
    public Guid? BatchId { get; set; }
    public DateTimeOffset At { get; set; }
}
