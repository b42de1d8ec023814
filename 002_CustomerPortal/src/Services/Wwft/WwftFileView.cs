using CustomerPortal.Data;

namespace CustomerPortal.Services.Wwft;

/// <summary>
/// Everything the CDD file needs to render, loaded and scored in one pass. Built by
/// <see cref="WwftService.BuildViewAsync"/>; the page only displays it and handles actions.
/// </summary>
public class WwftFileView
{
    public required Customer Customer { get; init; }
    public required CompanyProfile? Profile { get; init; }
    /// <summary>
    /// With no profile the legal form reads as Unknown.
    /// </summary>
    public LegalForm LegalForm => Profile?.LegalForm ?? LegalForm.Unknown;
    public required WwftFile? File { get; init; }
    public required WwftStatus Status { get; init; }
    public required DateOnly Today { get; init; }
    public required WwftQuestionnaire? Questionnaire { get; init; }

    /// <summary>Score computed from the current data (firm + client). Shown even before a risk is stored.</summary>
    public required WwftRiskLevel SuggestedRisk { get; init; }

    /// <summary>The risk the file is graded at — the firm's choice if it set one, otherwise the suggestion.</summary>
    public WwftRiskLevel Risk => File?.RiskOverride ?? SuggestedRisk;

    /// <summary>
    /// Whether any sanctions list is available to screen against.
    /// </summary>
    public required bool SanctionsListLoaded { get; init; }

    /// <summary>Every required checklist item is done.</summary>
    public bool CanComplete => Checklist.All(i => i.Done || !i.Required);

    public List<WwftPersonRow> People { get; init; } = [];
    public List<UboCandidate> Ubos { get; init; } = [];
    public List<UboCandidate> UbosShareUnknown { get; init; } = [];
    public List<UboSignal> UboSignals { get; init; } = [];
    /// <summary>
    /// Keyed by person id; a person with no entry has no stored check.
    /// </summary>
    public Dictionary<Guid, WwftPersonCheck> PersonChecks { get; init; } = [];
    public List<WwftSanctionsHit> Hits { get; init; } = [];
    public List<WwftIdentityVerification> Verifications { get; init; } = [];
    public List<WwftReview> Reviews { get; init; } = [];
    public List<string> RiskReasons { get; init; } = [];
    public List<string> HighRiskCountries { get; init; } = [];
    public List<string> SanctionsLists { get; init; } = [];
    public List<WwftCheckItem> Checklist { get; init; } = [];
    public List<CddGap> PersonGaps { get; init; } = [];
    public List<string> EntityGaps { get; init; } = [];

    /// <summary>The completion snapshot's regime — what the suggestion panel locks to once a CDD review is recorded, as the screening already is.</summary>
    public ComplianceRegime? CompletedRegime =>
        File?.CompletedAt is not null ? ComplianceRegimes.Parse(File.CompletedRegime) : null;

    public required RepresentativeSuggestion RepresentativeSuggestion { get; init; }

    /// <summary>The regime the suggestion panel targets — the firm's view choice, independent of the checklist's enforcement toggle — kept on the view so the action forms carry it back when a preview changed it.</summary>
    public required ComplianceRegime Regime { get; init; }

    /// <summary>True once any person is confirmed or probable PEP.</summary>
    public bool AnyPep => PersonChecks.Values.Any(c => c.PepStatus is WwftPepStatus.Pep or WwftPepStatus.FamilyOrAssociate);
}
