using CustomerPortal.Data;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.Companies;

/// <summary>
/// What swapping an upper and a lower entity would do, worked out before it is
/// allowed to happen.
/// </summary>
public sealed record SwapPlan(
    string UpperKey, string? Upper, string LowerKey, string? Lower,
    bool HoldingAndOperating, bool Allowed, string? Reason, List<string> After);

/// <summary>
/// What deleting an entity takes with it, worked out before anything is removed.
/// </summary>
public sealed record RemovalPlan(
    string Key, string? Name, bool IsPerson, bool IsDraft, bool IsClient,
    List<string> Lines, List<string> LeaveToo);
