namespace CustomerPortal.Data;

/// <summary>Who wrote a message in a secure thread.</summary>
public enum SecureAuthorKind
{
    /// <summary>
    /// Staff is zero, so an author kind left unset counts as staff.
    /// </summary>
    Staff = 0,
    Client = 1,
    External = 2,
}
