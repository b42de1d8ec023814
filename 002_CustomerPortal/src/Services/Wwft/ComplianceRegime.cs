/*
 * The two compliance regimes, Wwft and Amlr; Wwft is the default value.
 */
namespace CustomerPortal.Services.Wwft;

public enum ComplianceRegime { Wwft, Amlr }
