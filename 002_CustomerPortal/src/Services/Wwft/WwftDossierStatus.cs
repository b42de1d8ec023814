namespace CustomerPortal.Services.Wwft;

/// <summary>Where a review's dossier PDF stands: put in SharePoint, failed (and retried daily) or not configured.</summary>
public class WwftDossierStatus
{
    public WwftDossierState State { get; set; } = WwftDossierState.Failed;
    public string? FileName { get; set; }
    public string? ItemId { get; set; }
    public string? WebUrl { get; set; }
    /// <summary>The reason of the last failure, as a localizer key.</summary>
    public string? Error { get; set; }
    public DateTimeOffset? At { get; set; }
    public int Attempts { get; set; }
}
