using System.Collections.Concurrent;

namespace CustomerPortal.Services.Uploads;

/// <summary>
/// One lock per upload id, shared by every request of the process, so two pieces, a cancel and
/// the idle sweep of the same upload never run at the same time.
/// </summary>
public sealed class UploadLocks
{
    private readonly ConcurrentDictionary<Guid, SemaphoreSlim> _locks = new();

    /// <summary>Waits for the upload's lock; disposing the result lets the next one in.</summary>
    public async Task<IDisposable> AcquireAsync(Guid id, CancellationToken ct = default)
    {
        var gate = _locks.GetOrAdd(id, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(ct);
        return new Held(gate);
    }

    private sealed class Held(SemaphoreSlim gate) : IDisposable
    {
        private int _released;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _released, 1) == 0) gate.Release();
        }
    }
}
