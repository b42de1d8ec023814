namespace CustomerPortal.Data;

public class Person
{
    public Guid Id { get; set; }
    public string? CallName { get; set; }
    public int Gender { get; set; }
    public AccountManager? AccountManager { get; set; }
    public string? City { get; set; }
    public Customer? ClientCustomer { get; set; }
    public Guid? ClientCustomerId { get; set; }
    public string? Country { get; set; }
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
}
