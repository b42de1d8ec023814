namespace CustomerPortal.Data;

public class WwftSanctionsEntry
{
    public Guid Id { get; set; }
    public string? Citizenships { get; set; }
    public string? Countries { get; set; }
    public string? ListedOn { get; set; }
    public string Source { get; set; } = "";
    public string? BirthDates { get; set; }
    public Guid? LogicalId { get; set; }
    public string? Name { get; set; }
    public string? NormalizedName { get; set; }
    public string? Programme { get; set; }
}
