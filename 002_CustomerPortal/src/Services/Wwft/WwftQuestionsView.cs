using CustomerPortal.Data;

namespace CustomerPortal.Services.Wwft;

/// <summary>
/// Everything the core WWFT questions page needs to know about its questionnaire.
///
/// At this point we know who the respondent is, so the pre-filling has a real answer to work with instead of a guess: the purpose is a standard question rather than something invented per case, and a person already on record as a PEP means that part of the form is answered before the representative sees it.
/// </summary>
public sealed record WwftQuestionsView(
    WwftQuestionnaire Questionnaire,
    IReadOnlyList<(Guid PersonId, string Name)> People,
    IReadOnlyList<string> Countries,
    string? PurposeDefault = null,
    IReadOnlyDictionary<Guid, WwftPepStatus>? RecordedPeps = null,
    bool AskSourceOfFunds = true,
    bool PurposeRequired = true,
    /// <summary>People recognised as a PEP by name.</summary>
    IReadOnlyDictionary<Guid, KnownPep>? KnownPeps = null,
    /// <summary>The source of funds, worked out from the structures already recorded.</summary>
    string? SourceOfFundsDefault = null)
{
    /// <summary>The PEP answer to pre-check for a person: what is known by name, else what the file records; null when neither.</summary>
    public string? PepAnswer(Guid personId) =>
        (KnownPeps?.GetValueOrDefault(personId)?.Status ?? RecordedPeps?.GetValueOrDefault(personId)) switch
        {
            WwftPepStatus.NotPep => "no",
            WwftPepStatus.Pep => "yes",
            WwftPepStatus.FamilyOrAssociate => "family",
            _ => null,
        };
}

/// <summary>
/// Someone recognised as a PEP by name.
/// </summary>
public sealed record KnownPep(WwftPepStatus Status, bool Recorded, string Detail);
