/*
 * Kinds of tax rule and levels of rate check; Official is member zero of RateCheck.
 */
namespace CustomerPortal.Services.Tax;

public enum TaxRuleKind { Amount, Percentage, Brackets, ForfaitTable, CareThreshold, LabourCreditTable, Box3BracketTable }

public enum RateCheck { Official, Secondary, Unverified }
