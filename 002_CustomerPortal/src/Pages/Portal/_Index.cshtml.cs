using CustomerPortal.Data;
using CustomerPortal.Services;
using CustomerPortal.Services.Documents;
using CustomerPortal.Services.M365;
using CustomerPortal.Services.Recognition;
using CustomerPortal.Services.SelfService;
using CustomerPortal.Services.Uploads;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace CustomerPortal.Pages.Portal;

/// <summary>
/// Home van de portal: openstaande opdrachten en de eigen uploads.
/// </summary>
public class IndexModel : PageModel
{
    private readonly CurrentCustomer Current;
    private readonly UploadService UploadsService;
    private readonly MicrosoftSettingsStore Microsoft_;
    private readonly AppDbContext Db;
    private readonly TimeProvider Clock;
    private readonly PersonProposals Proposals;

    public IndexModel(CurrentCustomer currentCustomer, UploadService uploads,
        MicrosoftSettingsStore microsoft, AppDbContext db, TimeProvider clock,
        PersonProposals proposals)
    {
        (Current, UploadsService, Microsoft_, Db, Clock) = (currentCustomer, uploads, microsoft, db, clock);
        Proposals = proposals;
    }

    /// <summary>
    /// Naam, datum, grootte, eigenaarslabel, categorie — voor de rij in het "Mijn
    /// uploads"-overzicht. <paramref name="CategoryManual"/> = de cliënt heeft die
    /// categorie handmatig gekozen.
    /// </summary>
    public record UploadRow(
        Guid Id,
        string FileName,
        long SizeBytes,
        DateTimeOffset CompletedAt,
        string UploadedBy,
        string? Category = null,
        bool CategoryManual = false);

    /// <summary>
    /// Assigned by the page handler before rendering; default! only silences the null check until
    /// then.
    /// </summary>
    public Completeness Completeness { get; private set; } = default!;
    public Customer? Customer { get; private set; }
    /// <summary>
    /// Empty until loaded; together with MaxFileBytes this sets the upload limits shown to the
    /// client.
    /// </summary>
    public IReadOnlyList<string> AllowedExtensions { get; private set; } = [];
    public long MaxFileBytes { get; private set; }
    public List<UploadRow> Uploads { get; private set; } = [];

    /// <summary>Rij-id → herkenning van de upload.</summary>
    public Dictionary<Guid, RecognitionInfo> Recognition { get; private set; } = new();

    /// <summary>Rij-id → categorie die de cliënt zelf heeft gekozen.</summary>
    public Dictionary<Guid, DocumentCategory> KindByHand { get; } = new();

    /// <summary>Rij-id → notitie bij de upload.</summary>
    public Dictionary<Guid, UploadNoteView> Notes { get; private set; } = new();

    public bool UploadsAvailable { get; private set; }
    /// <summary>
    /// Grouped in the view by RequestTitles (batch) and RequestPersons (person); an id missing from
    /// those maps gets no heading.
    /// </summary>
    public List<DocumentRequest> Requested { get; private set; } = [];
    /// <summary>Batch-id → titel, voor de batch-kopjes in het overzicht.</summary>
    public Dictionary<Guid, string> RequestTitles { get; private set; } = new();
    /// <summary>Persoon-id → weergavenaam, voor de koppen per persoon.</summary>
    public Dictionary<Guid, string> RequestPersons { get; private set; } = new();
    /// <summary>Vandaag — voor de verlopen-markering van open opdrachten.</summary>
    public DateOnly Today { get; private set; }
    /// <summary>Het onboarding-traject van de cliënt, of <c>null</c> als er geen is.</summary>
    public ClientOnboarding? Onboarding { get; private set; }

    public bool IsPrivate { get; private set; }
}
