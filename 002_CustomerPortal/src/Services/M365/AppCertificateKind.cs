/*
 * How an app certificate is classed: this portal's own, retired, expired, unknown or foreign.
 */
namespace CustomerPortal.Services.M365;

public enum AppCertificateKind
{
    ThisPortal,
    Retired,
    Expired,
    Unknown,
    Foreign,
}
