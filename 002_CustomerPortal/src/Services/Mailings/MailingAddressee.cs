namespace CustomerPortal.Services.Mailings;

/// <summary>
/// One reachable address of a campaign audience with the facts about it — account, person,
/// language, manager, partner provenance.
/// </summary>
/// <param name="Email">Normalised — the address the list sends to.</param>
/// <param name="CustomerId">Account the address is reachable through.</param>
/// <param name="UserId">Portal user when the address is that user's own.</param>
/// <param name="CompanyName">Account as entered.</param>
/// <param name="ContactName">Display name of the contact.</param>
/// <param name="AccountManagerName">Account's manager.</param>
/// <param name="Language">Language of the account.</param>
/// <param name="Kind">Whose address it is — contact or the company's own general mailbox.</param>
/// <param name="PersonId">Contact when the address is a person's.</param>
/// <param name="ViaPartner">True when a partner company's contact supplied the address.</param>
public record MailingAddressee(string Email, Guid CustomerId, Guid? UserId, string CompanyName,
    string? ContactName, string? AccountManagerName, string Language,
    string Kind = "other", Guid? PersonId = null, bool ViaPartner = false);

/// <summary>
/// An account of the audience the broadcast did not reach, and why it was out.
/// </summary>
/// <param name="Kind">Category of why the account was out.</param>
/// <param name="Email">Set only for a mailbox that holds an address yet missed the broadcast.</param>
public record MailingUnreached(Guid CustomerId, string Name, string Kind, string Reason, string? Email = null);

/// <summary>
/// What the broadcast is: the recipients, one element per address, with the count of opt-outs
/// removed and the accounts it did not reach.
/// </summary>
/// <param name="Unreached">The audience accounts the broadcast did not reach, each named with the reason; may be null.</param>
public record MailingAudienceResult(IReadOnlyList<MailingAddressee> Recipients, int Unsubscribed,
    IReadOnlyList<MailingUnreached>? Unreached = null)
{
    /// <summary>The accounts the broadcast did not reach — empty rather than null.</summary>
    public IReadOnlyList<MailingUnreached> Missed => Unreached ?? Array.Empty<MailingUnreached>();
}
