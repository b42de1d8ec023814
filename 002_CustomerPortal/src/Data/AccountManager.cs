/*
 * Holds an account manager record that Customer.AccountManagerId and CustomerShieldAdvisor refer
 * to, with an optional link to an AppUser login through UserId and User.
 */
namespace CustomerPortal.Data;

public class AccountManager
{
    public Guid Id { get; set; }
    public string DisplayName { get; set; } = "";
    public string Email { get; set; } = "";
    public string? Language { get; set; } // "nl" | "en"
    public bool IsActive { get; set; } = true;
    public Guid? UserId { get; set; }
    public AppUser? User { get; set; }
    // Sees all customers regardless of assignment
    public bool SeesAllCustomers { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}
