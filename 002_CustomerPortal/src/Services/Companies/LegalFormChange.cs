namespace CustomerPortal.Services.Companies;

using CustomerPortal.Data;

/// <summary>
/// What changed when legal form changed: which form it was, which one it is now, who changed it and where the change came from.
/// </summary>
public sealed record LegalFormChange(Guid CustomerId, LegalForm Before, LegalForm After, string ByName, string Source);
