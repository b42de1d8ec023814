/*
 * Who an email came from: the manager, the customer, or anyone else.
 */
namespace CustomerPortal.Services.M365;

public enum EmailDirection
{
    FromManager,
    FromCustomer,
    Other,
}
