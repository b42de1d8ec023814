/*
 * Central customer entity carrying its users, memberships, shield advisors, optional profile and
 * required account manager, along with SharePoint folder references, a parent link for group
 * structure and several business flags.
 */
namespace CustomerPortal.Data;

public class Customer
{
    public Guid Id { get; set; }
    public string CustomerKey { get; set; } = ""; // K-0001
    public string DisplayName { get; set; } = "";
    public string? Reference { get; set; }
    public string? Notes { get; set; }
    public CustomerStatus Status { get; set; }
    public string? PreferredLanguage { get; set; } // "nl" | "en"
    /// <summary>
    /// Non-nullable, so every customer references an account manager; the navigation starts as
    /// null! until it is loaded.
    /// </summary>
    public Guid AccountManagerId { get; set; }
    public AccountManager AccountManager { get; set; } = null!;
    public string? SharePointDriveId { get; set; }
    public string? SharePointFolderItemId { get; set; }
    public string? SharePointFolderUrl { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
    /// <summary>
    /// The collections start empty rather than null, so callers can iterate over them or add to
    /// them without null checks.
    /// </summary>
    public List<AppUser> Users { get; set; } = new();
    public List<CustomerMembership> Memberships { get; set; } = new();
    public List<CustomerShieldAdvisor> ShieldAdvisors { get; set; } = new();
    public CompanyProfile? Profile { get; set; }

    // Group structure: parent company (null = root company)
    public Guid? ParentCustomerId { get; set; }
    public Customer? ParentCustomer { get; set; }
    /// <summary>
    /// ParentSharePercent and ParentIsDirector describe the link to ParentCustomer.
    /// </summary>
    public decimal? ParentSharePercent { get; set; }
    public bool ParentIsDirector { get; set; }
    public StructureKind StructureKind { get; set; }

    public bool IsEmployer { get; set; }
    public bool IsLandlord { get; set; }
    public bool IsZzp { get; set; }
    public DateOnly? ClientSince { get; set; }

    // Which bookkeeping system the client runs; free text
    public string? BookkeepingSoftware { get; set; }

    public string? StructureDraft { get; set; }

    public string? StructureLayout { get; set; }

    public bool IsShielded { get; set; }
}
