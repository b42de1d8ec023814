/*
 * Defines an exception for a signed-in user with no active customer, plus a record summarizing a
 * removed customer.
 */
namespace CustomerPortal.Services;

public class CustomerAccessDeniedException : Exception
{
    /// <summary>
    /// The message is fixed, so callers cannot pass their own text.
    /// </summary>
    public CustomerAccessDeniedException()
        : base("The signed-in user is not bound to an active customer.")
    {
    }
}

public record RemovedCustomer(string DisplayName, string CustomerKey, int Users, int Files, string SharePointFolderUrl);
