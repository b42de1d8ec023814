using System.Text.Json;
using CustomerPortal.Data;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.Backup;

/// <summary>Moving this data to another machine: the ledger of what has gone out that has not come back yet, and what the restore reports
/// afterwards. The ledger is plain settings - it must survive a restart, and the restore notice is found on the first start afterwards.</summary>
public class MoveService
{
    public const string InProgressKey = "Move:InProgress";
    public const string RestoredKey = "Move:Restored";

    private readonly AppDbContext _db;
    private readonly MaintenanceState _state;
    private readonly BackupJobs _jobs;
    private readonly OffsiteBackup _backup;
    private readonly AuditLog _audit;
    private readonly DataPaths _paths;
    private readonly TimeProvider _clock;
    private readonly ILogger<MoveService> _logger;

    public MoveService(
        AppDbContext db,
        MaintenanceState state,
        BackupJobs jobs,
        OffsiteBackup backup,
        AuditLog audit,
        DataPaths paths,
        TimeProvider clock,
        ILogger<MoveService> logger)
    {
        _db = db;
        _state = state;
        _jobs = jobs;
        _backup = backup;
        _audit = audit;
        _paths = paths;
        _clock = clock;
        _logger = logger;
    }

    /// <summary>Loads the in-memory state from the ledger (start-up).</summary>
    public async Task LoadAsync(CancellationToken ct = default)
        => _state.Set(Read<MoveInProgress>(await GetAsync(InProgressKey, ct)));

    public async Task<MoveRestored?> RestoredAsync(CancellationToken ct = default)
        => Read<MoveRestored>(await GetAsync(RestoredKey, ct));

    /// <summary>Starts the move package: records the ownership, switches on the restriction and writes the package. True when the package run
    /// actually started.</summary>
    public async Task<bool> StartAsync(Guid userId, string userName, CancellationToken ct = default)
    {
        if (_jobs.State.Running)
        {
            return false;
        }

        // A move already under way keeps its first start time and owner; calling again only starts
        // another package run.
        var move = _state.Current ?? new MoveInProgress(_clock.GetUtcNow(), userId, userName);
        var wasActive = _state.Active;

        // The ledger is saved before the in-memory switch, so a restart mid-run still comes up
        // blocking changes.
        await SetAsync(InProgressKey, JsonSerializer.Serialize(move), ct);
        await _db.SaveChangesAsync(ct);
        _state.Set(move);

        if (!_jobs.TryStart(BackupJobKind.MovePackage, userId, userName))
        {
            // The package run did not start after all - back to where this call found it: a move that was already under way keeps its ownership.
            if (!wasActive)
            {
                await SetAsync(InProgressKey, null, ct);
                await _db.SaveChangesAsync(ct);
                _state.Set(null);
            }

            return false;
        }

        return true;
    }

    /// <summary>Cancels an unfinished move. Keeps a finished restore report - that remains true about the machine.</summary>
    public async Task<bool> CancelAsync(Guid userId, CancellationToken ct = default)
    {
        // Falls back to the ledger so a marking that is stored but was never loaded into memory
        // can still be cancelled.
        var move = _state.Current ?? Read<MoveInProgress>(await GetAsync(InProgressKey, ct));
        if (move is null)
        {
            return false;
        }

        await SetAsync(InProgressKey, null, ct);
        _audit.Add("move.cancelled", entity: "Backup", data: new { move.StartedUtc, move.ByName });
        await _db.SaveChangesAsync(ct);
        _state.Set(null);

        // Packages are deleted only when no job is running, so files a running job may still be
        // writing are left alone.
        if (!_jobs.State.Running)
        {
            _backup.DeleteMovePackages();
        }

        return true;
    }

    /// <summary>Takes the restore report away - the closing of the checklist. Returns whether there was one.</summary>
    public async Task<bool> CloseChecklistAsync(CancellationToken ct = default)
    {
        if (await GetAsync(RestoredKey, ct) is null)
        {
            return false;
        }

        await SetAsync(RestoredKey, null, ct);
        _audit.Add("move.checklist_closed", entity: "Backup");
        await _db.SaveChangesAsync(ct);
        return true;
    }

    /// <summary>Start-up: a restore wrote a sidecar file; the program records it in the ledger and lifts an unfinished move on this machine.</summary>
    public async Task ApplyRestoreMarkerAsync(CancellationToken ct = default)
    {
        var path = Path.Combine(_paths.DataDirectory, "restore-done.json");
        if (!File.Exists(path))
        {
            return;
        }

        RestoreMarker? marker = null;
        try
        {
            marker = JsonSerializer.Deserialize<RestoreMarker>(await File.ReadAllTextAsync(path, ct));
        }
        catch (JsonException ex)
        {
            _logger.LogWarning("The restore note {Path} could not be read: {Message}", path, ex.Message);
        }

        // Read before the clearing below, so the audit entry records whether this machine had a
        // move open when the restore arrived.
        var wasMoving = await GetAsync(InProgressKey, ct) is not null;
        // Cleared even when the note could not be read: the file's presence alone shows a restore
        // happened.
        await SetAsync(InProgressKey, null, ct);

        // An unreadable note (marker null) counts as a plain backup restore, and no restore report
        // is written.
        var moved = marker?.Purpose == "move";
        if (moved)
        {
            await SetAsync(RestoredKey, JsonSerializer.Serialize(new MoveRestored(
                marker!.RestoredUtc, marker.FileName, marker.MachineName, marker.CreatedUtc)), ct);
        }

        _audit.Add(
            moved ? "move.restored" : "backup.restored",
            null,
            "Backup",
            marker?.FileName,
            data: new
            {
                marker?.FileName,
                marker?.RestoredUtc,
                marker?.CreatedUtc,
                marker?.MachineName,
                marker?.Format,
                marker?.KeysPortable,
                wasMoving,
                ToMachine = Environment.MachineName,
            },
            source: "restore");
        // Saved before the note is deleted; if saving throws, the note stays and is handled again
        // on the next start.
        await _db.SaveChangesAsync(ct);
        _state.Set(null);

        File.Delete(path);
        _logger.LogInformation("Restore of {File} recorded{Moved}.", marker?.FileName, moved ? " (moving package)" : "");
    }

    private async Task<string?> GetAsync(string key, CancellationToken ct)
        => await _db.Settings.AsNoTracking().Where(s => s.Key == key).Select(s => s.Value).SingleOrDefaultAsync(ct);

    /// <summary>A null value removes the setting (the ledger is settings, but a removed entry must not remain as an empty row).</summary>
    private async Task SetAsync(string key, string? value, CancellationToken ct)
    {
        // Checks tracked entries first, so two calls for one key before a save change the same row
        // instead of adding a second.
        var setting = _db.Settings.Local.SingleOrDefault(s => s.Key == key)
            ?? await _db.Settings.SingleOrDefaultAsync(s => s.Key == key, ct);
        if (value is null)
        {
            if (setting is not null)
            {
                _db.Settings.Remove(setting);
            }

            return;
        }

        if (setting is null)
        {
            _db.Settings.Add(setting = new Setting { Key = key });
        }

        setting.Value = value;
        setting.UpdatedAt = _clock.GetUtcNow();
    }

    private static T? Read<T>(string? json) where T : class
    {
        try
        {
            // Empty or malformed JSON reads as "nothing recorded" rather than failing start-up or
            // the page.
            return string.IsNullOrEmpty(json) ? null : JsonSerializer.Deserialize<T>(json);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
