namespace CustomerPortal.Data;

public class Person
{
    public Guid Id { get; set; }
    public string? CallName { get; set; }
    public Gender Gender { get; set; }
    public AccountManager? AccountManager { get; set; }
    public string? City { get; set; }
    public Customer? ClientCustomer { get; set; }
    public Guid? ClientCustomerId { get; set; }
    public string? Country { get; set; } = "NL"; // required column; PersonService defaults it the same way
    public string? DisplayName { get; set; }
    public string? Email { get; set; }
    public string? FirstName { get; set; }
    public string? HouseNumber { get; set; }
    public string? Initials { get; set; }
    public string? LastName { get; set; }
    public string? NamePrefix { get; set; }
    public string? Nationality { get; set; }
    public string? Notes { get; set; }
    public string? Phone { get; set; }
    public string? PlaceOfBirth { get; set; }
    public string? Postcode { get; set; }
    public string? PreferredLanguage { get; set; }
    public string? Street { get; set; }
    public string? UpdatedByName { get; set; }
    public Guid? AccountManagerId { get; set; }
    public List<PersonCompanyRole> CompanyRoles { get; set; } = new();

    // ---- Added by the persons part (register, person card, proposals, fiscal partners) ----
    public DateOnly? DateOfBirth { get; set; }
    public DateOnly? DateOfDeath { get; set; }
    /// <summary>A minor child without an administration of their own, kept off the lists (MinorChildren).</summary>
    public bool HiddenFromLists { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
    public Guid? CaseId { get; set; }
    public string? Bsn { get; set; }
    // ---- end of the persons part's block ----
}
