/*
 * Allowance kinds and the outcomes an allowance check can give, with Likely as member zero.
 */
namespace CustomerPortal.Services.Tax;

public enum AllowanceKind { CombinationCredit, HealthCare, ChildBudget }

public enum AllowanceOutcome { Likely, Unlikely, Incomplete, NoRules }
