namespace CustomerPortal.Services.M365;

/// <summary>One page of tenant users; <c>NextPage</c> is null on the last page, <c>Total</c> when Graph gave no count.</summary>
public sealed record TenantUserPage(IReadOnlyList<TenantUser> Users, string? NextPage, int? Total);
