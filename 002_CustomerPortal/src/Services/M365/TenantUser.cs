namespace CustomerPortal.Services.M365;

/// <summary>One member of the tenant, as the user list shows it.</summary>
public sealed record TenantUser(string Id, string DisplayName, string? Mail, string UserPrincipalName,
    string? JobTitle, string? Department)
{
    /// <summary>The address to invite: the mailbox address, else the sign-in name.</summary>
    public string Email => string.IsNullOrWhiteSpace(Mail) ? UserPrincipalName : Mail;
}
