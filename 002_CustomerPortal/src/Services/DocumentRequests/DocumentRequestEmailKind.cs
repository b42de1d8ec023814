namespace CustomerPortal.Services.DocumentRequests;

/// <summary>
/// The three things worth saying about an outstanding request — asking for the
/// first time, a due date coming up, and the due date having passed.
/// </summary>
public enum DocumentRequestEmailKind { Requested, DueSoon, Overdue }
