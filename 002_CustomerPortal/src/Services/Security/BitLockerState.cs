/*
 * Drive encryption states for BitLocker; On is member zero and the default value.
 */
namespace CustomerPortal.Services.Security;

public enum BitLockerState { On, Off, Encrypting, Decrypting, Suspended, Unknown, Locked }
