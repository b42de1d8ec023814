using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace CustomerPortal.Services.Recognition;

/// <summary>One separate reader, bounded by a Job Object.</summary>
internal sealed class ReadHelperProcess : IDisposable
{
    private readonly Process process;
    private readonly JobObject? job;
    private readonly Queue<string> errors = new();
    private int disposed;

    private ReadHelperProcess(Process process, JobObject? job)
    {
        this.process = process;
        this.job = job;
    }

    /// <summary>How many requests it has been sent. The services process retires it past a limit, so
    /// the reader that meets every new format is the one a crafted file has touched least.</summary>
    public int Requests { get; private set; }

    /// <summary>When it went idle; only meaningful while not leased.</summary>
    public DateTimeOffset IdleSince { get; set; }

    /// <summary>Whether the reader is still there to answer.</summary>
    public bool Alive
    {
        get
        {
            // HasExited throws when the process was never started or its handle has been released,
            // so that counts as gone.
            try { return disposed == 0 && !process.HasExited; }
            catch (InvalidOperationException) { return false; }
        }
    }

    public int? ExitCode
    {
        get
        {
            // Waits up to 2 seconds for the exit; null means it is still running or no longer
            // reachable.
            try { return process.WaitForExit(2000) ? process.ExitCode : null; }
            catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception) { return null; }
        }
    }

    /// <summary>A few of the reader's last stderr lines, each cut short, for the log.</summary>
    public string LastErrors
    {
        get { lock (errors) { return string.Join(" | ", errors); } }
    }

    /// <summary>The executable to spawn and the arguments in front of the request's own.</summary>
    /// <remarks>
    /// Beside the services process the reader is its own program; in a development checkout it is the
    /// same assembly, which is how the existing setup already runs.
    /// </remarks>
    public static (string Executable, List<string> Arguments) Command(string dataDirectory)
    {
        var directory = AppContext.BaseDirectory;
        var extension = OperatingSystem.IsWindows() ? ".exe" : "";
        var tail = new List<string> { "read-helper", "--data-dir", dataDirectory };
        var own = Path.Combine(directory, "CustomerPortal.ReadHelper" + extension);
        if (File.Exists(own))
        {
            return (own, tail);
        }
        // The current process is reused only when it is the `dotnet` host; any other host (a test
        // runner, for one) is not the reader and must not be started as it.
        var current = Environment.ProcessPath;
        var assembly = Path.Combine(directory, "CustomerPortal.dll");
        // Environment.ProcessPath is the host executable, so a `dotnet` host runs the assembly
        // path given in front of the arguments.
        if (current != null && Path.GetFileNameWithoutExtension(current).Equals("dotnet", StringComparison.OrdinalIgnoreCase))
        {
            return (current, [assembly, .. tail]);
        }
        var singleFile = Path.Combine(directory, "CustomerPortal" + extension);
        if (File.Exists(singleFile))
        {
            return (singleFile, tail);
        }
        // Last resort: relies on `dotnet` being on PATH.
        return ("dotnet", [assembly, .. tail]);
    }

    /// <summary>
    /// Starts one reader with redirected pipes; jobWarning is null unless the job object could not
    /// be set up, in which case the reader runs without its limits.
    /// </summary>
    public static ReadHelperProcess Start(ReadHelperOptions options, string dataDirectory, ILogger logger, out string? jobWarning)
    {
        var (executable, arguments) = Command(dataDirectory);
        var startInfo = new ProcessStartInfo(executable)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = AppContext.BaseDirectory,
        };
        arguments.ForEach(startInfo.ArgumentList.Add);
        // MemoryMb is in mebibytes: the default 1536 gives 1536 * 1024 * 1024 = 1610612736 bytes,
        // passed as hex 0x60000000.
        var memory = options.MemoryMb * 1024L * 1024L;
        // The same byte count bounds the reader's managed heap here and its whole process through
        // the job, so one cap is enforced twice.
        startInfo.Environment["DOTNET_GCHeapHardLimit"] = "0x" + memory.ToString("X");
        // Workstation GC keeps the heap within the hard limit instead of spreading it over
        // per-core server heaps.
        startInfo.Environment["DOTNET_gcServer"] = "0";
        if (options.TestHooks)
        {
            startInfo.Environment["PORTAL_READ_HELPER_TEST_HOOKS"] = "1";
        }
        var process = Process.Start(startInfo) ?? throw new InvalidOperationException("Process.Start returned nothing.");
        jobWarning = null;
        JobObject? job = null;
        try
        {
            job = JobObject.TryCreate(process, memory);
        }
        catch (InvalidOperationException exception)
        {
            // The reader still runs, only without the job's limits.
            jobWarning = exception.Message;
            logger.LogWarning("The separate reader runs without its job object: {Message}", exception.Message);
        }
        // Priority is lowered only on Windows; failing to set it is ignored because the reader
        // still works at normal priority.
        if (OperatingSystem.IsWindows())
        {
            try { process.PriorityClass = ProcessPriorityClass.BelowNormal; }
            catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception) { }
        }
        var helper = new ReadHelperProcess(process, job);
        // stderr is drained continuously so a chatty reader never blocks on a full pipe; only the
        // last 10 lines, each at most 300 characters, are kept.
        process.ErrorDataReceived += (_, eventArgs) =>
        {
            if (string.IsNullOrWhiteSpace(eventArgs.Data))
            {
                return;
            }
            // The handler runs on a pool thread while LastErrors may read concurrently, so both
            // lock the same queue.
            lock (helper.errors)
            {
                helper.errors.Enqueue(eventArgs.Data.Length > 300 ? eventArgs.Data[..300] : eventArgs.Data);
                while (helper.errors.Count > 10)
                {
                    helper.errors.Dequeue();
                }
            }
        };
        process.BeginErrorReadLine();
        return helper;
    }

    /// <summary>
    /// One call at a time per reader: frames on stdin and stdout are not tagged, so overlapping
    /// calls would read each other's replies.
    /// </summary>
    public async Task<(ReadReply Reply, byte[] Payload)> CallAsync(ReadRequest request, ReadOnlyMemory<byte> payload, CancellationToken ct)
    {
        // Counted before sending, so a request that kills the reader still counts toward
        // retirement.
        Requests++;
        // Cancelling the token kills the reader, which is what ends a read that takes too long.
        using var registration = ct.Register(Kill);
        // The pipe operations ignore the token; cancellation works only by killing the reader,
        // which ends the read with an exception or end of stream.
        await ReadFrames.WriteAsync(process.StandardInput.BaseStream, request, payload, CancellationToken.None);
        var response = await ReadFrames.ReadAsync<ReadReply>(process.StandardOutput.BaseStream, CancellationToken.None)
            ?? throw new EndOfStreamException("The separate reader ended without an answer.");
        // An answer that arrived just as the token fired is still reported as cancelled.
        ct.ThrowIfCancellationRequested();
        return response;
    }

    public void Kill()
    {
        try
        {
            // The job is terminated before the tree kill so that children outside the tree still
            // end with it.
            job?.Terminate();
            process.Kill(entireProcessTree: true);
        }
        catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException)
        {
            // Already gone, or not supported here.
        }
    }

    public void Dispose()
    {
        // Only the first Dispose does the work, even when called from several threads.
        if (Interlocked.Exchange(ref disposed, 1) != 0)
        {
            return;
        }
        // Closing stdin first lets a reader waiting for a request see end of input before it is
        // killed.
        try { process.StandardInput.Close(); }
        catch (Exception exception) when (exception is IOException or InvalidOperationException) { }
        Kill();
        job?.Dispose();
        process.Dispose();
    }
}
