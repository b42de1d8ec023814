namespace CustomerPortal.Services.Signing;

/// <summary>Who is looking at the signing/certificate: a customer or a staff member.</summary>
public record SigningViewer(Guid UserId, bool IsStaff, Guid? CustomerId);
