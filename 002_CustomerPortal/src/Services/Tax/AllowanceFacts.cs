namespace CustomerPortal.Services.Tax;

/// <summary>
/// The editable facts on a tax overview.
/// </summary>
public static class AllowanceFacts
{
/// <summary>
/// Household is left out of All, so IsKnown returns false for it.
/// </summary>
public static readonly IReadOnlyList<string> All =
[Insured, Residence, ChildBenefit, ChildrenAtHome];

/// <summary>True if <paramref name="key"/> is one of <see cref="All"/>.</summary>
public static bool IsKnown(string? key) => key != null && All.Contains(key);

/// <summary>
/// These strings serve as keys, so changing one leaves any stored value under the old key unread.
/// </summary>
public const string Insured = "insured";

public const string Residence = "residence";

public const string ChildBenefit = "child-benefit";

public const string ChildrenAtHome = "children-at-home";

public const string Household = "household";
}
