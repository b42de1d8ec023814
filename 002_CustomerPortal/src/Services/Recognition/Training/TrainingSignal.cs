namespace CustomerPortal.Services.Recognition.Training;

/// <summary>Wakes the worker up when a training file has been uploaded, so it is read then rather than at the worker's next regular
/// look.</summary>
public sealed class TrainingSignal
{
    private readonly SemaphoreSlim _signal = new(0, 1);

    public void Wake()
    {
        try
        {
            // The count is kept at 0 or 1, so several uploads before the worker wakes lead to one
            // wake-up, not one per upload.
            if (_signal.CurrentCount == 0)
            {
                // Two callers can both see 0 at once; the second release then goes over the
                // maximum of 1 and is ignored.
                _signal.Release();
            }
        }
        catch (SemaphoreFullException)
        {
        }
    }

    public Task WaitAsync(TimeSpan timeout, CancellationToken ct) => _signal.WaitAsync(timeout, ct);
}
