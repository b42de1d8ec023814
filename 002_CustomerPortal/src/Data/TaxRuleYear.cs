/*
 * A year of tax rules; CopiedFromYear holds the year it came from, or null.
 */
namespace CustomerPortal.Data;

public class TaxRuleYear
{
    public Guid Id { get; set; }
    public int Year { get; set; }
    public int? CopiedFromYear { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public string? CreatedByName { get; set; }
}
