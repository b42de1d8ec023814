/*
 * One value of a tax rule for a year, stored under Key as JSON text, with its source, a
 * provisional flag and when and by whom it was changed.
 */
namespace CustomerPortal.Data;

public class TaxRuleValue
{
    public Guid Id { get; set; }
    public int Year { get; set; }
    public string Key { get; set; } = "";
    public string ValueJson { get; set; } = "";
    public int Check { get; set; }
    public string Source { get; set; } = "";
    public bool Provisional { get; set; }
    public string? Reason { get; set; }
    public DateTimeOffset ChangedAt { get; set; }
    public string? ChangedByName { get; set; }
}
