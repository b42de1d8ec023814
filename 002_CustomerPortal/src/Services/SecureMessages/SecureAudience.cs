/*
 * Audiences a secure message can go to; Contacts is the default value.
 */
namespace CustomerPortal.Services.SecureMessages;

public enum SecureAudience { Contacts, External, OneOff }
