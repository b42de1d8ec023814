namespace CustomerPortal.Services.Backup;

/// <summary>The service's process-wide state: is a move under way. Read on every request (Middleware/MoveGate), so it lives in memory, not the
/// database - the database value is only the backing so the marking survives a restart.</summary>
public sealed class MaintenanceState
{
    public static readonly TimeSpan PausedRecheck = TimeSpan.FromMinutes(1);

    /// <summary>
    /// Volatile so every request thread reads the latest marking without a lock; each read sees
    /// either the whole record or null.
    /// </summary>
    private volatile MoveInProgress? _current;

    public MoveInProgress? Current => _current;

    public bool Active => _current != null;

    internal void Set(MoveInProgress? value) => _current = value;
}
