namespace CustomerPortal.Services.Persons;

/// <summary>The audit event names for a contact's roles at a company.</summary>
public static class ContactRoles
{
    /// <summary>A contact was given their roles at a company.</summary>
    public const string Set = "contact.roles_set";
}
