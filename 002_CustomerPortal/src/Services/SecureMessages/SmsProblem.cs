/*
 * SMS send problems; None is member zero and the default value.
 */
namespace CustomerPortal.Services.SecureMessages;

public enum SmsProblem { None, NotConfigured, BadToken, NoBalance, BadNumber, Refused, Failed }
