using CustomerPortal.Data;

namespace CustomerPortal.Services.BulkIntake;

/// <summary>One relationship drawn from a holding's own extract.</summary>
/// <param name="HolderKvk">
/// The entity holding the shares — always a current holding of the tenant, or already being
/// created by this batch. For a directive-4b decree the seller is the holder too, and the
/// purchaser the beneficial owner.
/// </param>
/// <param name="HolderName">The same entity, for the log line when it is only in this batch.</param>
/// <param name="OwnedKvk">The entity the shares are in.</param>
/// <param name="OwnedName">The same entity's name.</param>
/// <param name="Share">Shares held, <c>null</c> when the extract does not say how many.</param>
/// <param name="Linked">
/// Materialised here — a <see cref="CustomerPortal.Data.Legal.Statement"/> and a projected
/// <see cref="CustomerPortal.Data.Legal.Interest"/> put onto the holder. When the other end is
/// in the register, <c>OwnedId</c> on the statement.
/// </param>
/// <param name="Refused">
/// Why the Interest cannot be put once the statement is in — the HOLDER's directive-1a shares
/// restriction or residence. The statement exists either way, and "nothing
/// silently dropped" needs somewhere to put the <em>why</em>; the consequent duty-check hit
/// (<see cref="CustomerPortal.Data.Legal.MessageKind.RequiredInformationNotProvided"/>) riding
/// <em>on</em> that statement already carries it for the register. <c>null</c> when
/// <see cref="Linked"/>.
/// </param>
public sealed record BulkHoldingLink(
    string HolderKvk,
    string HolderName,
    string OwnedKvk,
    string OwnedName,
    decimal? Share,
    bool Linked,
    string? Refused = null);

/// <summary>
/// One extract, as far as this batch can take it. No review step: the extract is the basis for
/// entering the entity and the register this batch materialises is what the Screening check then
/// runs over — a hit there on any of these parties is what the register calls out, and the agent
/// handles it in Screening where the rest of the answers make sense of it.
/// </summary>
/// <param name="Form">
/// <see cref="LegalForm.B2B"/> when the spreadsheet's <c>Handelen als</c> cell said so (a last
/// column added on request), else guessed from the KvK type code and the name — see
/// <see cref="BulkIntake.LooksB2B"/>.
/// </param>
/// <param name="ExistingId">
/// The entity or management organisation this extract is about, when this tenant already has it —
/// by KvK number — or was created earlier in the same run (two extracts for two entities both
/// linking to one organisation does exactly that). <c>null</c> for a new one. A pre-existing
/// entity's own shareholders come back here too: the extract's shareholder list is the whole
/// structure, not just what needs creating.
/// </param>
/// <param name="Links">Everything the extract says about ownership, whether or not a link could be made.</param>
public sealed record BulkHolding(
    Guid ItemId,
    string FileName,
    string Name,
    string Kvk,
    LegalForm Form,
    Guid? ExistingId,
    IReadOnlyList<BulkHoldingLink> Links)
{
    /// <summary>
    /// An organisation that was already here before this run and every relationship in its own
    /// extract is accounted for — linked or explicitly refused — so opening it again would add
    /// nothing. Computed, not stored: a first run folds between accounting for links (where
    /// <em>it</em> was created here) and answering the question, and nothing on
    /// <see cref="Holding"/> moves while that happens.
    /// </summary>
    public bool Done => ExistingId is not null && Links.All(l => l.Linked || l.Refused is not null);
}
