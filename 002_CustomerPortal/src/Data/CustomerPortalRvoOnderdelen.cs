/*
 * Entities for subsidy schemes read from RVO and matched to customers. RvoScheme keeps its list
 * fields (sectors, targets, subjects, tags, countries) as single strings, along with its opening
 * and closing dates, first and last seen times and a content hash. RvoMatch links one scheme to
 * one customer with reasons text, first and last match times, an active flag, and a status with
 * who changed it.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Data;

public class RvoScheme
{
    public Guid Id { get; set; }

    public string RvoId { get; set; } = "";
    public string Title { get; set; } = "";

    public string Url { get; set; } = "";

    public string Type { get; set; } = "";
    public string? Intro { get; set; }
    public string Sectors { get; set; } = "";

    public string Targets { get; set; } = "";

    public string Subjects { get; set; } = "";

    public string Tags { get; set; } = "";
    public string Countries { get; set; } = "";
    public DateTimeOffset? CreatedAtRvo { get; set; }

    public DateTimeOffset? ChangedAtRvo { get; set; }
    public string? Status { get; set; }

    public DateOnly? OpensOn { get; set; }

    public DateOnly? ClosesOn { get; set; }

    public bool LooksClosed { get; set; }

    public DateTimeOffset FirstSeenAt { get; set; }
    public DateTimeOffset LastSeenAt { get; set; }
    public DateTimeOffset LastChangedAt { get; set; }

    public string ContentHash { get; set; } = "";
}

public class RvoMatch
{
    public Guid Id { get; set; }
    public Guid CustomerId { get; set; }
    public Guid SchemeId { get; set; }
    public RvoScheme Scheme { get; set; } = null!;

    public string Reasons { get; set; } = "";
    public DateTimeOffset FirstMatchedAt { get; set; }
    public DateTimeOffset LastMatchedAt { get; set; }
    /// <summary>
    /// A new match starts as active.
    /// </summary>
    public bool Active { get; set; } = true;
    public RvoMatchStatus Status { get; set; }
    public DateTimeOffset? StatusChangedAt { get; set; }

    public string? StatusChangedBy { get; set; }
}
