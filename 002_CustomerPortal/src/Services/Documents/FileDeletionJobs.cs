using System.Collections.Concurrent;

namespace CustomerPortal.Services.Documents;

/// <summary>
/// Progress of a deletion of all files of a customer (spec §16) that runs in the background.
/// The controller polls the status; <see cref="Running"/> turns off and <see cref="Error"/>
/// may be set when the deleting stopped because of an error.
/// Mutated only by a single background thread - the number is enough in practice.
/// </summary>
public sealed class FileDeletionProgress
{
    public int Total { get; set; }
    public int Done { get; set; }
    public int Failed { get; set; }
    public int Recycled { get; set; }
    public int LeftOutside { get; set; }
    public int FolderItems { get; set; }
    public bool Running { get; set; } = true;
    public string? Error { get; set; }
    /// <summary>Why it failed - technical detail for the admin (may be in English).</summary>
    public string? ErrorDetail { get; set; }
    public DateTimeOffset StartedAt { get; init; }
    /// <summary>Ends when the background deleting is done and all results are saved. Set when the job starts.</summary>
    public Task Completion { get; set; } = Task.CompletedTask;
}

/// <summary>
/// Deleting a customer's whole set of files runs in the background, one deleting per customer.
/// Nothing is written down while deleting - the list of files comes from SharePoint
/// and the done status is then captured as each file is sent to the recycle bin.
/// </summary>
public class FileDeletionJobs(IServiceScopeFactory scopes, TimeProvider clock, ILogger<FileDeletionJobs> logger)
{
    private readonly ConcurrentDictionary<Guid, FileDeletionProgress> _jobs = new();

    public FileDeletionProgress? Get(Guid customerId) => _jobs.GetValueOrDefault(customerId);

    /// <summary>Starts deleting; <c>false</c> if the deleting of this customer is already going on.</summary>
    public bool Start(Guid customerId, Guid? actorUserId, string actorName)
    {
        var progress = new FileDeletionProgress { StartedAt = clock.GetUtcNow() };
        // Only a running job blocks a new start. A finished entry is overwritten, so its last
        // progress can be read until the next start.
        while (true)
        {
            if (_jobs.TryGetValue(customerId, out var existing))
            {
                if (existing.Running) return false;
                if (_jobs.TryUpdate(customerId, progress, existing)) break;
            }
            else if (_jobs.TryAdd(customerId, progress)) break;
        }

        // Completion is set after the entry is published, so a poller that reads it very early
        // still sees the completed default task.
        progress.Completion = Task.Run(async () =>
        {
            try
            {
                // This is its own scope because the request's scope ends as soon as Start returns,
                // while the deleting goes on.
                using var scope = scopes.CreateScope();
                await scope.ServiceProvider.GetRequiredService<DocumentDeletion>()
                    .DeleteAllAsync(customerId, actorUserId, actorName, progress);
            }
            catch (Exception ex)
            {
                // The remaining files deleted again - the list comes from SharePoint.
                logger.LogError(ex, "Deleting all files of customer {CustomerId} failed", customerId);
                // Error is set here, so the counters still show how far the deleting got before it
                // stopped.
                progress.Error = "Deleting stopped because of an error. Start again to delete the rest.";
            }
            finally
            {
                // Running turns off in every case, so a failed job never blocks a later Start for
                // the same customer.
                progress.Running = false;
            }
        });
        return true;
    }
}
