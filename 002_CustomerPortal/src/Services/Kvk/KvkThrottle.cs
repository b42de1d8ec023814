using System.Threading;

namespace CustomerPortal.Services.Kvk;

/// <summary>
/// Shared state for KVK rate-limit coordination across parallel batch runners.
///
/// Two complementary guards live here:
///
///   * <see cref="Gate"/>: a SemaphoreSlim limiting the number of concurrent KVK calls
///     across one consumer (NOT per-key).
///
///   * <see cref="WaitUntil"/>: a global pause instant honored by any caller after a 429 /
///     timeout. Every runner waits until that timestamp before issuing another KVK call.
///
/// One instance is meant to be shared by all runners in the process.
/// </summary>
public sealed class KvkThrottle
{
    /// <summary>
    ///   Concurrency gate. Pooled across all keys: a SemaphoreSlim permit count of 4 means
    ///   the runner can only have 4 simultaneous KVK calls open, regardless of how many keys
    ///   it rotates.
    /// </summary>
    public SemaphoreSlim Gate { get; } = new SemaphoreSlim(initialCount: 4, maxCount: 4);

    /// <summary>
    ///   UTC instant before which no fresh call should be started.
    /// </summary>
    public DateTimeOffset WaitUntil { get; set; } = DateTimeOffset.MinValue;
}
