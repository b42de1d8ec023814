using CustomerPortal.Data;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.Recognition;

/// <summary>Adds uploads to the recognition queue (when the function is on), and lets an administrator retry the ones that did not get through.</summary>
public class RecognitionQueue
{
    private readonly AppDbContext _db;
    private readonly RecognitionSettingsStore _settings;
    private readonly AuditLog _audit;
    private readonly TimeProvider _clock;
    private readonly ILogger<RecognitionQueue> _logger;

    public RecognitionQueue(AppDbContext db, RecognitionSettingsStore settings, AuditLog audit, TimeProvider clock, ILogger<RecognitionQueue> logger)
    {
        _db = db;
        _settings = settings;
        _audit = audit;
        _clock = clock;
        _logger = logger;
    }

    /// <summary>
    /// Queues an upload for recognition, in the same save as the upload itself. Returns the queued job, or null when the function is off.
    /// A failure queuing must never fail the upload the customer made — so everything is guarded and swallowed.
    /// </summary>
    public async Task<DocumentRecognition?> EnqueueAsync(Upload upload, CancellationToken ct = default)
    {
        try
        {
            var settings = await _settings.GetAsync(ct);
            if (!settings.Enabled)
            {
                return null;
            }

            var now = _clock.GetUtcNow();
            var job = new DocumentRecognition
            {
                Id = Guid.NewGuid(),
                UploadId = upload.Id,
                CustomerId = upload.CustomerId,
                FileName = upload.FileName.Length <= 260 ? upload.FileName : upload.FileName.Substring(0, 260),
                SizeBytes = upload.SizeBytes,
                Status = RecognitionStatus.Waiting,
                QueuedAt = now,
                NextAttemptAt = now
            };
            // Only added to the context, never saved here; the caller's save writes the job
            // together with the upload, so nothing is queued for an upload that was not stored.
            _db.DocumentRecognitions.Add(job);
            return job;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Queuing upload {UploadId} for recognition failed; the upload itself is fine.", upload.Id);
            return null;
        }
    }

    /// <summary>Puts one job back at the front of the queue. False when the job does not exist or is being worked on right now.</summary>
    public async Task<bool> RetryAsync(Guid id, CancellationToken ct = default)
    {
        var job = await _db.DocumentRecognitions.SingleOrDefaultAsync(r => r.Id == id, ct);
        // A job in Reading is left alone so a retry cannot reset it while it is being worked on;
        // any other status, including Waiting, is requeued.
        if (job is null || job.Status == RecognitionStatus.Reading)
        {
            return false;
        }

        Requeue(job);
        _audit.Add("recognition.retried", job.CustomerId, "DocumentRecognition", job.Id.ToString(), new { job.FileName });
        await _db.SaveChangesAsync(ct);
        return true;
    }

    /// <summary>Puts everything that failed back in the queue, and reports how many there were.</summary>
    public async Task<int> RetryFailedAsync(CancellationToken ct = default)
    {
        // Loads every failed job at once; an empty result means nothing is audited and nothing is
        // saved.
        var failed = await _db.DocumentRecognitions.Where(r => r.Status == RecognitionStatus.Failed).ToListAsync(ct);
        foreach (var job in failed)
        {
            Requeue(job);
        }

        if (failed.Count > 0)
        {
            // One audit entry for the whole batch, carrying only the count, not one per job.
            _audit.Add("recognition.retried", null, null, null, new { count = failed.Count });
            await _db.SaveChangesAsync(ct);
        }

        return failed.Count;
    }

    /// <summary>Puts every file the review could not make anything of back in the queue, and
    /// reports how many there were.</summary>
    public Task<int> RetryNotRecognisedAsync(CancellationToken ct = default) =>
        RetryWhereAsync(r => r.Status == RecognitionStatus.NotRecognised, "not_recognised", ct);

    /// <summary>Puts every file that is not being read right now back in the queue, so that all
    /// are read again with the current rules; reports how many.</summary>
    public Task<int> RetryAllAsync(CancellationToken ct = default) =>
        RetryWhereAsync(r => r.Status != RecognitionStatus.Reading, "all", ct);

    private async Task<int> RetryWhereAsync(System.Linq.Expressions.Expression<Func<DocumentRecognition, bool>> which, string scope, CancellationToken ct)
    {
        var jobs = await _db.DocumentRecognitions.Where(which).ToListAsync(ct);
        foreach (var job in jobs)
        {
            Requeue(job);
        }
        if (jobs.Count > 0)
        {
            _audit.Add("recognition.retried", null, null, null, new { count = jobs.Count, scope });
            await _db.SaveChangesAsync(ct);
        }
        return jobs.Count;
    }

    /// <summary>Resets the retry counter and clears the reason, so the next read starts from zero.</summary>
    public void Requeue(DocumentRecognition job)
    {
        var now = _clock.GetUtcNow();
        job.Status = RecognitionStatus.Waiting;
        // Attempts goes back to zero, so a retried job gets the full number of attempts again
        // rather than what was left of them.
        job.Attempts = 0;
        job.NextAttemptAt = now;
        job.QueuedAt = now;
        job.StartedAt = null;
        job.FinishedAt = null;
        job.ReasonCode = null;
        job.ErrorDetail = null;
    }
}
