namespace CustomerPortal.Services.M365;

/// <summary>The tenant refuses the portal the list of its users (User.Read.All is not granted).</summary>
public class TenantUsersDeniedException() : Exception("The tenant does not let the portal read its users.");
