/*
 * One line of a customer's tax overview for a year, under a Section, with a kind, label and
 * optional note.
 */
namespace CustomerPortal.Data;

public class TaxOverviewEntry
{
    public Guid Id { get; set; }
    public Guid CustomerId { get; set; }
    public int Year { get; set; }
    public string Section { get; set; } = "";
    public TaxEntryKind Kind { get; set; }
    public string Label { get; set; } = "";
    /// <summary>
    /// Amount is nullable, so a line without an amount stays apart from one of 0.
    /// </summary>
    public decimal? Amount { get; set; }
    public string? Note { get; set; }
    public string? FactKey { get; set; }
    public Guid? RecognitionId { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public string? CreatedByName { get; set; }
}
