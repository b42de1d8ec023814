namespace CustomerPortal.Services.Wwft;

using CustomerPortal.Data;

/// <summary>
/// The UBO's memory taken from the approved screening: which person, under what name, and at
/// what percentage. Two samples compare equal only when all fields do.
/// </summary>
public sealed record BaselineUbo(Guid PersonId, string Name, decimal? Percent);

/// <summary>
/// What the expert approved as the relationship's risk profile — the memory a change of
/// circumstances is judged against. What counts as a change per legal form is specified in
/// the WWFT factual framework ("Feitelijk kader: normenkader &amp; factual framework
/// toezichtsaanpak", sections 6 and 7).
/// </summary>
public sealed record WwftReviewBaseline(
    string? LegalForm,
    Guid? ParentCustomerId,
    string? ParentName,
    List<BaselineUbo> Ubos,
    List<Guid> PepPersonIds,
    List<string> PepNames,
    bool FromSnapshot = false);

/// <summary>
/// One reason for a file to come into review now. <see cref="At"/> is the point in time the
/// reason refers to, which decides when the review must be ready (WWFT art 8 lid 4 and 13 lid
/// 4, bel 9 lid 2 goed advies). Outcomes of answers (a flagged risk) have no moment of their
/// own and leave it empty.
/// </summary>
public sealed record WwftReviewReason(string Key, string Detail, DateTimeOffset? At = null);

/// <summary>
/// One file, for the list and for the due-date plan. The due date falls under the next review
/// — the one the earlier review was for. For a change of circumstances the system flags, the
/// circumstance is the answer date plus art 8 lid 4, and the review is due when that falls due
/// (art 13 lid 4 combined with bel 9 lid 2).
/// </summary>
public sealed record WwftReviewRow(
    Guid CustomerId,
    string Company,
    string Advisor,
    DateOnly Due,
    WwftRiskLevel? Risk,
    IReadOnlyList<WwftReviewReason> Reasons,
    DateTimeOffset? StartedAt,
    WwftQuestionnaireStatus? ClientCheck)
{
    /// <summary>
    /// The group is computed from Due against the caller's today rather than stored, so the same
    /// row can land in a different group on a later day; keep it derived so it never goes stale.
    /// How Due maps to a group is decided by WwftReviewPlanning.GroupOf, so any change to the
    /// grouping belongs there and applies to every row alike.
    /// </summary>
    public WwftReviewGroup Group(DateOnly today) => WwftReviewPlanning.GroupOf(Due, today);
}
