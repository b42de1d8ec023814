namespace CustomerPortal.Services.Onboarding;

/// <summary>
/// Where one checklist item stands.
/// </summary>
public enum ChecklistState
{
    /// <summary>There is nothing there to be put in — not asked and not held.</summary>
    Missing,
    /// <summary>Asked for, and not in yet.</summary>
    Waiting,
    /// <summary>There, and filed away somewhere the client cannot see.</summary>
    Known,
}
