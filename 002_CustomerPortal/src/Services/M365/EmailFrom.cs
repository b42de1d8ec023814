/*
 * Which mailbox an email goes out from: the portal's or the advisor's.
 */
namespace CustomerPortal.Services.M365;

public enum EmailFrom
{
    PortalMailbox,
    AdvisorMailbox,
}
