namespace CustomerPortal.Services
{
    /// <summary>
    /// Describes an account manager that disappeared from the uploaded bookings data
    /// since the previous import.
    /// </summary>
    /// <param name="DisplayName">Custom name if set, otherwise the email.</param>
    /// <param name="CustomersMoved">How many distinct customers they were handling.</param>
    /// <param name="MovedTo">Display name of the account manager the customers now point to.</param>
    /// <param name="HadSignIn">Whether the account manager themselves had a portal login.</param>
    public record RemovedAccountManager(
        string DisplayName,
        int CustomersMoved,
        string MovedTo,
        bool HadSignIn);
}
