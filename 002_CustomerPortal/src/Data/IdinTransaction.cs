namespace CustomerPortal.Data;

/// <summary>One iDIN transaction at CM.com: the bank chosen, the entrance code's hash and the status CM.com gave.</summary>
public class IdinTransaction
{
    public Guid Id { get; set; }
    public Guid CustomerId { get; set; }
    public Guid? UserId { get; set; }
    public Guid? PersonId { get; set; }
    public bool TestMode { get; set; }
    public string IssuerId { get; set; } = "";
    public string? TransactionId { get; set; }
    public string EntranceCodeHash { get; set; } = "";
    /// <summary>CM.com's reference, kept protected until the status is final.</summary>
    public string? MerchantReference { get; set; }
    public string Status { get; set; } = "open";
    public string? Bin { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset? CheckedAt { get; set; }
}
