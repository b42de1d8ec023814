
namespace CustomerPortal.Services.Tax;

/// <summary>
/// What a page needs about an entitlement: the check, and whose it is.
/// </summary>
public sealed record AllowanceView(
    AllowanceCheck Check,
    Guid CustomerId,   // the figures are THIS customer's - not whichever the URL says
    bool Full,
    string? Who = null);
