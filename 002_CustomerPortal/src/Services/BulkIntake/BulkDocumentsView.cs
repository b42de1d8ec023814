using CustomerPortal.Data;

namespace CustomerPortal.Services.BulkIntake;

/// <summary>
/// Zweigeteilte Ansicht der Unterlagen: die Warteschlange je Eigentümer und die
/// zweifelhaften Unterlagen, über die noch entschieden werden muss.
/// </summary>
public sealed record BulkDocumentsView(
    /// <summary>Die Warteschlange, nach Eigentümer gruppiert.</summary>
    IReadOnlyList<BulkOwnerGroup> Groups,
    /// <summary>Die zweifelhaften Unterlagen der aktuellen Seite.</summary>
    IReadOnlyList<BulkIntakeItem> Doubtful,
    int DoubtfulTotal,
    int Page,
    int NotNeeded,
    /// <summary>Was aus der Sicht herausgefallen ist, nach Art.</summary>
    IReadOnlyList<BulkKindCount> NotNeededKinds,
    /// <summary>Eigentümer + <c>null</c> (= die Firma) für die Dropdowns.</summary>
    IReadOnlyList<(Guid? Id, string Label)> Owners,
    int StaffStatements,
    /// <summary>Einsender der zweifelhaften Unterlagen mit ihrer Anzahl.</summary>
    IReadOnlyList<(string Sender, int Count)> DoubtfulSenders);
