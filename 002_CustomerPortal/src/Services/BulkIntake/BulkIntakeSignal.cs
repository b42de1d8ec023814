namespace CustomerPortal.Services.BulkIntake;

/// <summary>
/// A knock that starts the bulk intake processor before its next round is due.
/// </summary>
public sealed class BulkIntakeSignal
{
    private readonly SemaphoreSlim _signal = new(0, 1);

    public void Wake()
    {
        try { if (_signal.CurrentCount == 0) _signal.Release(); }
        catch (SemaphoreFullException) { }
    }

    public Task<bool> WaitAsync(TimeSpan timeout, CancellationToken ct) => _signal.WaitAsync(timeout, ct);
}
