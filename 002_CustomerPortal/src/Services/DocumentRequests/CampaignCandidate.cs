using CustomerPortal.Data;

namespace CustomerPortal.Services.DocumentRequests;

/// <summary>
/// One company in a campaign preview: what the queue and the campaign confirmation both show, and
/// what the campaign is created from. Self-standing, so the two stay comparable without recomputing.
/// </summary>
public record CampaignCandidate(
    Guid CustomerId, string Name, string? Manager, LegalForm LegalForm,
    int Contacts, bool AlreadyRequested, bool HasSchedule,
    Guid? PersonId = null, string? PersonName = null,
    // Where a company's own order goes: its partners', when it has any, else its own address (taken at prepare).
    IReadOnlyList<string>? To = null)
{
    /// <summary>
    /// A null list and an empty one both mean no address, so the company's own order has nowhere to
    /// go.
    /// </summary>
    public bool HasAddress => To is { Count: > 0 };

    /// <summary>The company on a company's own desk; the person on a little book's.</summary>
    public Guid Key => PersonId ?? CustomerId;
}
