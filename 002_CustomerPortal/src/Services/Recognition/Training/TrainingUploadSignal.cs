using CustomerPortal.Data;
using CustomerPortal.Services.Recognition.Training;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace CustomerPortal.Services.Recognition.Training;

/// <summary>
/// Wakes the training worker when a chunked upload completes. The wait also has a timeout, so a
/// run still goes ahead if a wake is ever missed.
/// </summary>
public sealed class TrainingUploadSignal
{
    /// <summary>
    /// Initial count 0, maximum 1: wakes arriving before the worker waits collapse into one pending
    /// run.
    /// </summary>
    readonly SemaphoreSlim _signal = new(0, 1);

    public void Wake()
    {
        // The count check and the catch both cover a second wake while one is already pending,
        // which would otherwise throw.
        try { if (_signal.CurrentCount == 0) _signal.Release(); }
        catch (SemaphoreFullException) { }
    }

    /// <summary>
    /// Also returns after the timeout, so a missed wake only delays a run.
    /// </summary>
    public Task WaitAsync(TimeSpan timeout, CancellationToken ct) => _signal.WaitAsync(timeout, ct);
}
