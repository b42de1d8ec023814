namespace CustomerPortal.Services.Audit;

/// <summary>The details object of an audit entry, narrowed to the reason alone.</summary>
public static class AuditDescriptions
{
    public static object Narrow(string reason) => new { reason };
}
