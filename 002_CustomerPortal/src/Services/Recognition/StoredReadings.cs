using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using CustomerPortal.Data;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.Recognition;

/// <summary>
/// The reading a job arrived with, kept for one more look at it. The stored bytes are the
/// extracted text as JSON, gzip'd and sealed with the application's data protection.
/// Sensitive jobs are neither kept nor read back.
/// </summary>
public class StoredReadings
{
    /// <summary>
    /// The data-protection purpose the readings are sealed under.
    /// </summary>
    private const string ProtectorPurpose = "CustomerPortal.StoredReading.v1";

    private readonly AppDbContext _db;
    private readonly IDataProtector _protector;
    private readonly TimeProvider _clock;
    private readonly ILogger<StoredReadings> _logger;

    public StoredReadings(AppDbContext db, IDataProtectionProvider protection, TimeProvider clock, ILogger<StoredReadings> logger)
    {
        _db = db;
        _protector = protection.CreateProtector(ProtectorPurpose);
        _clock = clock;
        _logger = logger;
    }

    /// <summary>
    /// Keeps a job's reading — without saving: the caller's save makes it durable.
    /// A sensitive job's reading is forgotten instead.
    /// </summary>
    public async Task KeepAsync(DocumentRecognition job, ExtractedText extracted, CancellationToken ct = default)
    {
        // A sensitive job drops any reading kept from an earlier run, so none outlives the flag.
        if (job.Sensitive)
        {
            await ForgetAsync(job.Id, ct);
            return;
        }
        using var buffer = new MemoryStream();
        // The gzip stream must be disposed before the buffer is read, since disposal writes the
        // final block; leaveOpen keeps the buffer usable afterwards.
        await using (var zip = new GZipStream(buffer, CompressionLevel.Fastest, leaveOpen: true))
            await JsonSerializer.SerializeAsync(zip, extracted, cancellationToken: ct);
        var data = _protector.Protect(buffer.ToArray());
        // A row added or loaded earlier in this unsaved context is checked first, so a second keep
        // in the same unit of work updates it instead of adding a duplicate.
        var row = _db.DocumentReadings.Local.FirstOrDefault(r => r.RecognitionId == job.Id)
            ?? await _db.DocumentReadings.SingleOrDefaultAsync(r => r.RecognitionId == job.Id, ct);
        if (row == null)
            _db.DocumentReadings.Add(new DocumentReading
            {
                RecognitionId = job.Id, Data = data, ReadAt = _clock.GetUtcNow(),
            });
        else
        {
            row.Data = data;
            row.ReadAt = _clock.GetUtcNow();
        }
    }

    /// <summary>
    /// Forgets a job's reading — without saving: the caller's save makes it durable.
    /// </summary>
    public async Task ForgetAsync(Guid recognitionId, CancellationToken ct = default)
    {
        // The tracked entities are checked first so that a row added but not yet saved is removed
        // as well.
        var row = _db.DocumentReadings.Local.FirstOrDefault(r => r.RecognitionId == recognitionId)
            ?? await _db.DocumentReadings.SingleOrDefaultAsync(r => r.RecognitionId == recognitionId, ct);
        if (row != null) _db.DocumentReadings.Remove(row);
    }

    /// <summary>
    /// The kept reading of a recognition — null when none was kept, or when it can no
    /// longer be read back (logged as a warning).
    /// </summary>
    public async Task<ExtractedText?> LoadAsync(Guid recognitionId, CancellationToken ct = default)
    {
        var data = await _db.DocumentReadings.AsNoTracking()
            .Where(r => r.RecognitionId == recognitionId).Select(r => r.Data).SingleOrDefaultAsync(ct);
        if (data == null) return null;
        // Bytes sealed under another key ring or purpose, or damaged data, end up here as a logged
        // null rather than an error for the caller.
        try
        {
            await using var zip = new GZipStream(
                new MemoryStream(_protector.Unprotect(data)), CompressionMode.Decompress);
            return await JsonSerializer.DeserializeAsync<ExtractedText>(zip, cancellationToken: ct);
        }
        catch (Exception ex) when (ex is JsonException or CryptographicException
            or InvalidDataException or NotSupportedException)
        {
            _logger.LogWarning(
                "The kept reading of recognition {Id} can't be read back: {Message}",
                recognitionId, ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Drops the readings read before <paramref name="before"/>. Returns the number removed.
    /// </summary>
    public async Task<int> RemoveOlderThanAsync(DateTimeOffset before, CancellationToken ct = default)
        => await _db.DocumentReadings.Where(r => r.ReadAt < before).ExecuteDeleteAsync(ct);
}
