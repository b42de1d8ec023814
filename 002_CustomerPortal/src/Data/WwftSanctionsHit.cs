namespace CustomerPortal.Data;

public class WwftSanctionsHit
{
    public Guid Id { get; set; }
    public string? MatchReasons { get; set; }
    public DateOnly? ListDate { get; set; }
    public string? ListListedOn { get; set; }
    public string ListSource { get; set; } = "";
    public string? DismissReason { get; set; }
    public string? MatchKind { get; set; }
    public string? MatchedName { get; set; }
    public Guid PersonId { get; set; }
    public string? ReviewedByName { get; set; }
    public string? Source { get; set; }
    public string? Status { get; set; }
    public Guid? WwftSanctionsCheckId { get; set; }
    public Guid? WwftSanctionsEntryId { get; set; }
}
