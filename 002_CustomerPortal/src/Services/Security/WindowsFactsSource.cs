using CustomerPortal.Services;

namespace CustomerPortal.Services.Security;

/// <summary>The server picture the portal uses: the live read, and the probe-task file (see WindowsFacts).</summary>
public sealed record WindowsFactsSnapshot(bool IsWindows, WindowsFacts? Live, WindowsFacts? Probe, DateTimeOffset Now)
{
    /// <summary>How old the probe can be before it counts as stale.</summary>
    public static readonly TimeSpan ProbeStaleAfter = TimeSpan.FromHours(24);

    /// <summary>
    /// Stale only once the probe is more than 24 hours old; with no probe at all this is false, so
    /// a missing probe never reads as stale.
    /// </summary>
    public bool ProbeStale => Probe is not null && Now - Probe.CollectedAt > ProbeStaleAfter;

    /// <summary>
    /// The newest of the two reads that has something to say for this section, together with the read it came from.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Pick only chooses the source: callers must go on to check that the CHOSEN fact has nothing to say (<c>Problem</c>, most
    /// often) before they may report that something is absent. A refused read is indistinguishable, at the Value level, from
    /// "nothing running"; only the problem text and the collection the value came from tell them apart.
    /// </para>
    /// <para>
    /// Only non-null values and non-empty collections answer. A fact that answered nothing for this section drops out, and
    /// the other fact answers: a live read that could not see the tasks cannot say that no such task exists; the probe can.
    /// </para>
    /// </remarks>
    public (T Facts, WindowsFacts Fact)? Pick<T>(Func<WindowsFacts, T> select) where T : class
    {
        // Newest first, whichever source it is: a probe collected after the last live read beats
        // the cached live value.
        foreach (var fact in new[] { Live, Probe }.Where(f => f is not null).OrderByDescending(f => f!.CollectedAt))
        {
            var value = select(fact!);
            // Only collections are tested for emptiness, so an empty string still counts as an
            // answer; any other non-null value answers too.
            if (value is not null && (value is not System.Collections.ICollection c || c.Count > 0))
            {
                return (value, fact!);
            }
        }
        // Null means neither read had anything, including when both reads are absent.
        return null;
    }

    /// <summary>The problem text of the first fact carrying one.</summary>
    /// <remarks>Newest read wins, as <c>Pick</c> chooses.</remarks>
    public string? Problem(params string[] parts)
        => new[] { Live, Probe }.Where(f => f is not null).OrderByDescending(f => f!.CollectedAt)
            .SelectMany(f => parts.Select(p => f!.Errors.GetValueOrDefault(p))).FirstOrDefault(e => !string.IsNullOrEmpty(e));

    /// <summary>A fact read as SYSTEM is only as fresh as the last probe, however the portal produced it.</summary>
    public bool IsStale(WindowsFacts from) => from.Source == "probe" && Now - from.CollectedAt > ProbeStaleAfter;
}

/// <summary>
/// Collects the live Windows facts at most once per <see cref="LiveFor"/>, or when a caller asks for a fresh read, and reads
/// the probe file alongside.
/// </summary>
public sealed class WindowsFactsSource
{
    /// <summary>How long a collected read is reused before the next one takes a fresh snapshot.</summary>
    public static readonly TimeSpan LiveFor = TimeSpan.FromMinutes(15);

    public const string ProbeFileName = "security-probe.json";

    private readonly IWindowsFactsCollector collector;
    private readonly DataPaths paths;
    private readonly TimeProvider clock;
    private readonly SemaphoreSlim @lock = new(1, 1);
    private WindowsFacts? live;
    private DateTimeOffset liveAt = DateTimeOffset.MinValue;

    public WindowsFactsSource(IWindowsFactsCollector collector, DataPaths paths, TimeProvider clock)
    {
        this.collector = collector;
        this.paths = paths;
        this.clock = clock;
    }

    public string ProbePath => Path.Combine(paths.DataDirectory, ProbeFileName);

    /// <summary>
    /// Both reads, but only ever one live one: when two concurrent requests ask, the second waits and reuses the first's
    /// snapshot, instead of collecting again.
    /// </summary>
    public async Task<WindowsFactsSnapshot> GetAsync(bool refresh = false, CancellationToken ct = default)
    {
        var now = clock.GetUtcNow();
        if (!collector.IsWindows)
        {
            // Off Windows no live collection is attempted and the lock is not taken; the probe
            // file may still exist and be read.
            return new WindowsFactsSnapshot(false, null, ReadProbe(), now);
        }
        await @lock.WaitAsync(ct);
        try
        {
            // Example: a read taken at 10:00 is reused until a request after 10:15; liveAt starts
            // at MinValue so the first call always collects.
            if (refresh || now - liveAt > LiveFor)
            {
                live = await collector.CollectAsync(source: "service", ct);
                // now was read before waiting on the lock, so a request that queued behind a
                // collection sees the new liveAt as not older than itself and reuses that read.
                liveAt = now;
            }
            // The probe is reread on every call, cached or not, so a freshly written probe file
            // shows up without waiting for LiveFor.
            return new WindowsFactsSnapshot(true, live, ReadProbe(), now);
        }
        finally
        {
            @lock.Release();
        }
    }

    /// <summary>The probe file, read without state. A missing or unreadable file, or one that parses to nothing, is simply no probe.</summary>
    public WindowsFacts? ReadProbe()
    {
        try
        {
            // Marking the parsed read as "probe" is what IsStale relies on to apply the 24-hour
            // limit to it.
            return File.Exists(ProbePath) && WindowsFacts.Parse(File.ReadAllText(ProbePath)) is { } parsed
                ? parsed with { Source = "probe" }
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
