namespace CustomerPortal.Data;

/// <summary>One name on a sanctions list as last loaded (EU list or the national terrorism list).</summary>
public class WwftSanctionsEntry
{
    public Guid Id { get; set; }
    public string LogicalId { get; set; } = "";
    public string Name { get; set; } = "";
    public string NormalizedName { get; set; } = "";
    public bool IsPerson { get; set; }
    public string? BirthDates { get; set; }
    public string? Programme { get; set; }
    public string? Citizenships { get; set; }
    public string? Countries { get; set; }
    public string? ListedOn { get; set; }
    public string Source { get; set; } = "eu";
}
