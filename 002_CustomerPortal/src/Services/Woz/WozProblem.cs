/*
 * Woz problems; None is member zero and the default value.
 */
namespace CustomerPortal.Services.Woz;

public enum WozProblem
{
    None, NotConfigured, InvalidAddress, InvalidKey, NoAccess, NotFound,
    NoCredits, BadRequest, RateLimited, TooManyLookups, Unavailable,
}
