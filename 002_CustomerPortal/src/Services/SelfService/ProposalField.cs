using CustomerPortal.Services.Persons;

namespace CustomerPortal.Services.SelfService;

/// Нэг талбар — Label нь PortalText-ээр (ProposalEntry-ийн HumanLabel).
public sealed record ProposalField(string Name, string Label, bool AdultsOnly = false)
{
    /// <summary>
    /// Fields that PersonFormLayout marks optional never count toward completeness, so they are
    /// left out of both done and total.
    /// </summary>
    public bool CountsForCompleteness => !PersonFormLayout.IsOptional(Name);
}
