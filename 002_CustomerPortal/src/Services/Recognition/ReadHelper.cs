using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Extensions.Options;

namespace CustomerPortal.Services.Recognition;

/// <summary>
/// Where the current file-reading step takes place - inside the portal's own process or in its own
/// process, so a file that hangs or crashes the step cannot take the portal down with it - and
/// how the separate readers have fared so far.
/// </summary>
public sealed record ReadHelperStats(bool Separate, int Helpers, int TimeoutSeconds,
    int MemoryMb, long Started, long Requests, long Stopped, long TimedOut, long OutOfMemory,
    long AverageMs, DateTimeOffset? LastStopAt, string? LastStop, string? Warning);

/// <summary>
/// The pool of helper processes for file reading (<see cref="ReadHelperOptions"/>): a file
/// recognition step takes a free helper for as long as it takes to read the file, and a helper
/// that hangs, crashes or uses more memory than its limit is stopped and replaced - the request
/// never hangs and the portal's own process is not at risk.
/// </summary>
public sealed class ReadHelperPool : IDisposable
{
    private readonly object gate = new();
    private readonly ReadHelperOptions options;
    private readonly string dataDirectory;
    private readonly ILogger<ReadHelperPool> logger;
    private readonly SemaphoreSlim slots;        // one slot per helper - concurrent file reads wait
    private readonly List<ReadHelperProcess> idle = new();
    private readonly Timer reaper;
    private long started, requests, stopped, timedOut, outOfMemory, totalMs;
    private DateTimeOffset? lastStopAt;
    private string? lastStop, warning;
    private bool disposed;

    public ReadHelperPool(IOptions<ReadHelperOptions> options, DataPaths paths,
        ILogger<ReadHelperPool> logger)
    {
        this.options = options.Value;
        // The settings are clamped in place, so Options and Stats report the clamped values: for
        // example Helpers = 20 becomes 8 and TimeoutSeconds = 2 becomes 5.
        this.options.Helpers = Math.Clamp(this.options.Helpers, 1, 8);
        this.options.TimeoutSeconds = Math.Clamp(this.options.TimeoutSeconds, 5, 3600);
        this.options.MemoryMb = Math.Clamp(this.options.MemoryMb, 128, 16384);
        this.options.RequestsPerHelper = Math.Max(1, this.options.RequestsPerHelper);
        this.dataDirectory = paths.DataDirectory;
        this.logger = logger;
        // The initial and maximum counts both equal Helpers, so concurrent reads and live helpers
        // never exceed it.
        this.slots = new SemaphoreSlim(this.options.Helpers, this.options.Helpers);
        this.reaper = new Timer(_ => ReapIdle(), null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
    }

    public bool Enabled => options.Separate;
    public ReadHelperOptions Options => options;

    public ReadHelperStats Stats()
    {
        lock (gate)
        {
            return new ReadHelperStats(Enabled, options.Helpers, options.TimeoutSeconds,
                options.MemoryMb, started, requests, stopped, timedOut, outOfMemory,
                requests == 0 ? 0 : totalMs / requests, lastStopAt, lastStop, warning);
        }
    }

    /// <summary>Runs the difficult file step in a helper process and returns its answer. Throws
    /// <see cref="ReaderStoppedException"/> when the helper hangs (timeout), crashes or uses more
    /// memory than allowed.</summary>
    public async Task<(T Result, byte[] Document)> CallAsync<T>(ReadRequest request,
        ReadOnlyMemory<byte> payload, CancellationToken ct)
    {
        // Every path after this wait reaches the finally that releases the slot, so at most
        // Helpers reads run at once and no slot leaks when a read throws.
        await slots.WaitAsync(ct);
        ReadHelperProcess? helper = null;
        try
        {
            helper = TakeIdle() ?? await StartAsync(ct);
            var watch = Stopwatch.StartNew();
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(options.TimeoutSeconds));
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, timeout.Token);
            ReadReply reply;
            byte[] document;
            try
            {
                (reply, document) = await helper.CallAsync(request, payload, linked.Token);
            }
            catch (Exception ex)
            {
                // The helper hung, crashed, or the reply could not be read - the helper is not to
                // be reused. Retrying the same file would hang the portal again, so there is no
                // retry.
                var failed = helper;
                // Cleared before anything can throw, so the finally neither returns this helper to
                // the idle list nor disposes it twice.
                helper = null;
                failed.Kill();
                // Exit code and recent errors are taken after Kill but before Dispose, while the
                // process object can still report them.
                var exitCode = failed.ExitCode;
                var errors = failed.LastErrors;
                failed.Dispose();
                // A cancelled caller gets a plain cancellation, so no stop is counted and no
                // warning is logged for a request the user abandoned.
                if (ct.IsCancellationRequested) throw new OperationCanceledException(ct);
                // Only the timeout token is checked here, because the linked token also fires on
                // caller cancellation, which was handled just above.
                if (timeout.IsCancellationRequested)
                    throw Stop("timeout", request, $"Reading took longer than {options.TimeoutSeconds} seconds; the separate reader was stopped.", null);
                throw Stop("crash", request, "The separate reader stopped while reading the file (exit code " + (exitCode?.ToString() ?? "?") + ").", errors + " " + ex.GetType().Name + ": " + ex.Message);
            }

            // Checked before Count, so a read that ran out of memory is counted as a stop and does
            // not enter the average time.
            if (reply.Error == "out-of-memory")
            {
                helper.Dispose();
                helper = null;
                throw Stop("memory", request, $"The separate reader ran out of memory (limit {options.MemoryMb} MB) on this file.", null);
            }
            // Only replies that came back in time reach this point, so every later outcome,
            // including unreadable files, counts as a request and adds to the average.
            Count(watch.ElapsedMilliseconds);
            switch (reply.Error)
            {
                case null:
                    try
                    {
                        var result = reply.Result is { } element
                            ? JsonSerializer.Deserialize<T>(element, ReadFrames.Json) : default;
                        return (result!, document);
                    }
                    catch (JsonException ex)
                    {
                        // The helper answered with something this portal version does not
                        // understand - stop using it and treat it like a crash.
                        helper.Dispose();
                        helper = null;
                        throw Stop("crash", request, "The separate reader gave an answer that is not valid.", ex.Message);
                    }
                // These errors are answers about the file, not failures of the helper, so the
                // helper stays in helper and the finally returns it to the pool.
                case "unreadable":
                    throw new UnreadableFileException(reply.Code ?? "unreadable", reply.Message ?? "The file could not be read.");
                case "ocr-unavailable":
                    throw new OcrUnavailableException(reply.Message ?? "Not available: the portal runs without Windows OCR on this computer.");
                default:
                    throw new InvalidOperationException("The separate reader failed: " + reply.Message);
            }
        }
        finally
        {
            // Return decides whether the helper is reused or disposed, so every path that keeps a
            // helper ends up either idle or stopped.
            if (helper != null) Return(helper);
            slots.Release();
        }
    }

    /// <summary>Stops every idle helper.</summary>
    public void Recycle()
    {
        List<ReadHelperProcess> stop;
        lock (gate)
        {
            stop = idle.ToList();
            idle.Clear();
        }
        stop.ForEach(h => h.Dispose());
    }

    public void Dispose()
    {
        // Set under the lock, so a helper returned by a running call afterwards is disposed
        // instead of being added to the emptied idle list.
        lock (gate) disposed = true;
        reaper.Dispose();
        Recycle();
    }

    private ReaderStoppedException Stop(string kind, ReadRequest request, string message, string? detail)
    {
        lock (gate)
        {
            stopped++;
            if (kind == "timeout") timedOut++;
            if (kind == "memory") outOfMemory++;
            lastStopAt = DateTimeOffset.UtcNow;
            lastStop = kind;
        }
        logger.LogWarning("The separate reader stopped ({Kind}) on {Op} of {File}: {Message} {Detail}",
            kind, request.Op, request.FileName ?? "-", message, detail ?? "");
        return new ReaderStoppedException(kind, message);
    }

    private void Count(long ms)
    {
        lock (gate)
        {
            requests++;
            totalMs += ms;
        }
    }

    private ReadHelperProcess? TakeIdle()
    {
        while (true)
        {
            ReadHelperProcess? helper;
            lock (gate)
            {
                if (idle.Count == 0) return null;
                // Taking the most recently used helper lets the older ones age out through
                // ReapIdle.
                helper = idle[^1];
                idle.RemoveAt(idle.Count - 1);
            }
            // A helper can exit while idle, and a dead one is disposed rather than handed out. The
            // loop keeps going until a live helper is found or the list is empty.
            if (helper.Alive) return helper;
            helper.Dispose();
        }
    }

    private void Return(ReadHelperProcess helper)
    {
        // A helper retires once it reaches RequestsPerHelper, which Math.Max keeps at 1 or more;
        // for example, a limit of 50 means a fresh process after 50 reads.
        if (!helper.Alive || helper.Requests >= options.RequestsPerHelper)
        {
            helper.Dispose();
            return;
        }
        lock (gate)
        {
            if (!disposed)
            {
                helper.IdleSince = DateTimeOffset.UtcNow;
                idle.Add(helper);
                return;
            }
        }
        helper.Dispose();
    }

    private void ReapIdle()
    {
        // IdleMinutes is floored at 1 here because it is not clamped in the constructor.
        var limit = DateTimeOffset.UtcNow - TimeSpan.FromMinutes(Math.Max(1, options.IdleMinutes));
        List<ReadHelperProcess> expired;
        lock (gate)
        {
            expired = idle.Where(h => h.IdleSince < limit || !h.Alive).ToList();
            // Dead helpers are removed as well as expired ones, so the idle list does not keep
            // processes that have exited.
            idle.RemoveAll(expired.Contains);
        }
        expired.ForEach(h => h.Dispose());
    }

    private async Task<ReadHelperProcess> StartAsync(CancellationToken ct)
    {
        ReadHelperProcess helper;
        try
        {
            helper = ReadHelperProcess.Start(options, dataDirectory, logger, out var note);
            // A start note replaces the last warning, and only the latest one is kept.
            if (note != null) lock (gate) warning = note;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            lock (gate) warning = "The separate reader could not start: " + ex.Message;
            logger.LogError(ex, "The separate reader could not start.");
            throw new InvalidOperationException("The separate reader could not start: " + ex.Message, ex);
        }
        try
        {
            // A ping confirms the helper process answers.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The ping waits at most 60 seconds, or less when TimeoutSeconds is shorter.
            timeout.CancelAfter(TimeSpan.FromSeconds(Math.Min(60, options.TimeoutSeconds)));
            var reply = (await helper.CallAsync(new ReadRequest("ping", null, false, 0, null, null, false, 0, 1d, 0), ReadOnlyMemory<byte>.Empty, timeout.Token)).Item1;
            if (reply.Error != null) throw new InvalidOperationException(reply.Message);
        }
        catch (Exception ex)
        {
            var errors = helper.LastErrors;
            helper.Dispose();
            // Dispose comes before the cancellation check, so a helper that was started is never
            // left running when the caller gives up.
            ct.ThrowIfCancellationRequested();
            lock (gate) warning = "The separate reader could not start: " + ex.Message + " " + errors;
            logger.LogError(ex, "The separate reader did not answer after starting: {Errors}", errors);
            throw new InvalidOperationException("The separate reader did not answer after starting.", ex);
        }
        lock (gate) started++;
        return helper;
    }
}
