namespace CustomerPortal.Services;

// What a staff member may see, applied in the queries themselves.
public sealed record StaffScope(Guid? UserId, bool SeesAll, Guid? AccountManagerId, bool IsAdministrator)
{
    // No one: for a caller holding no staff identity.
    public static readonly StaffScope None = new(null, false, null, false);

    // The account-scoped operations: allowed to a member who sees everything, or to the
    // customer's own account manager.
    public bool MayManage(Guid customerAccountManagerId) =>
        SeesAll ? true : AccountManagerId is { } id && id == customerAccountManagerId;

    // Seeing everything without the administrator role.
    public bool SeesAllByRight => SeesAll && !IsAdministrator;
}
