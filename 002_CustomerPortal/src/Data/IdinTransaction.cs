namespace CustomerPortal.Data;

public class IdinTransaction
{
    public Guid Id { get; set; }
    public string? Bin { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public Guid CustomerId { get; set; }
    public string? EntranceCodeHash { get; set; }
    public Guid? IssuerId { get; set; }
    public string? MerchantReference { get; set; }
    public Guid PersonId { get; set; }
    public string? Status { get; set; }
    public Guid? TransactionId { get; set; }
    public Guid UserId { get; set; }
}
