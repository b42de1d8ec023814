/*
 * Health levels; Info sits after Critical, so numeric order does not rank severity.
 */
namespace CustomerPortal.Services.M365;

public enum HealthLevel
{
    Ok,
    Warning,
    Critical,
    Info,
}
