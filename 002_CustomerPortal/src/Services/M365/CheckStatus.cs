/*
 * The outcome of one check: passed, warning, failed, or skipped.
 */
namespace CustomerPortal.Services.M365;

public enum CheckStatus
{
    Passed,
    Warning,
    Failed,
    Skipped,
}
