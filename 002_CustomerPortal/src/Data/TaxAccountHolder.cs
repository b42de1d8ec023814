/*
 * How one account is held in a customer's tax year: the kind of holding, an optional co-holder and
 * the share as a decimal.
 */
namespace CustomerPortal.Data;

public class TaxAccountHolder
{
    public Guid Id { get; set; }
    public Guid CustomerId { get; set; }
    public int Year { get; set; }
    public string Account { get; set; } = "";
    public AccountHolding Holding { get; set; }
    public string? CoHolder { get; set; }
    public decimal Share { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public string? CreatedByName { get; set; }
}
