/*
 * Entities holding Chamber of Commerce (KVK) data for customers: SBI activity codes in order,
 * suggested holding companies awaiting a decision, a log of data-service fetches with price,
 * outcome and raw response, and a query counter. Customers are referenced by CustomerId only, and
 * a fetch may have no customer at all.
 */
namespace CustomerPortal.Data;

public class CompanySbiActivity
{
    public Guid Id { get; set; }
    public Guid CustomerId { get; set; }
    public string Code { get; set; } = "";
    public string? Description { get; set; }
    public bool IsMain { get; set; }
    /// <summary>
    /// Position orders the activities within one customer, and IsMain marks the main activity.
    /// </summary>
    public int Position { get; set; }
}

/// <summary>
/// There is no Id property, so the key is configured outside this class; Month, Api and Environment
/// are its only identifying fields, and Count holds the tally.
/// </summary>
public class KvkQueryCount
{
    public string Month { get; set; } = "";
    public string Api { get; set; } = "";
    public string Environment { get; set; } = "";
    public int Count { get; set; }
}

public class KvkHoldingSuggestion
{
    public Guid Id { get; set; }
    public Guid CustomerId { get; set; }
    public string KvkNumber { get; set; } = "";
    public string Name { get; set; } = "";
    public LegalForm LegalForm { get; set; }
    public string? AddressText { get; set; }
    public KvkHoldingSource Source { get; set; }
    public KvkHoldingStatus Status { get; set; }
    public bool SoleShareholder { get; set; }
    public bool AlsoDirector { get; set; }
    public DateTimeOffset? FetchedAt { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset? DecidedAt { get; set; }
    public string? DecidedByName { get; set; }
}

public class KvkDataserviceFetch
{
    public Guid Id { get; set; }
    public Guid? CustomerId { get; set; }
    public string KvkNumber { get; set; } = "";
    public string? Rsin { get; set; }
    public string Environment { get; set; } = "";
    public string Product { get; set; } = "";
    public string Purpose { get; set; } = "";
    public DateTimeOffset FetchedAt { get; set; }
    public Guid? ByUserId { get; set; }
    public string? ByName { get; set; }
    public decimal Price { get; set; }
    public bool Success { get; set; }
    /// <summary>
    /// Success and ReachedKvk are separate flags, so a failed fetch still records whether the KVK
    /// was reached, with Code and Message giving the detail.
    /// </summary>
    public bool ReachedKvk { get; set; }
    public string? Code { get; set; }
    public string? Message { get; set; }
    public string? Peilmoment { get; set; }
    public string? SignatureCheck { get; set; }
    public string? ResponseXml { get; set; }
    public byte[]? ResponseCompressed { get; set; }
}
