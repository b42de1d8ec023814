using System.Text.Json;
using CustomerPortal.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace CustomerPortal.Services.Licensing;

/// <summary>
/// Reads the licensor's status file once a day, checks its signature with the licence public
/// key, and keeps what it says (or that it could not be read) in the settings table, where
/// <see cref="StatusFileState"/> turns it into a restriction.
/// </summary>
public class StatusFileCheck(
    AppDbContext db,
    IHttpClientFactory httpFactory,
    IOptions<StatusFileOptions> options,
    LicenseVerifier verifier,
    TimeProvider clock,
    ILogger<StatusFileCheck> logger)
{
    /// <summary>The settings key under which the state is kept.</summary>
    public const string SettingKey = "Licensing:StatusFile";

    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

    /// <summary>How often the file is read.</summary>
    public static readonly TimeSpan Interval = TimeSpan.FromHours(23);

    public static Task<StatusFileState> LoadAsync(AppDbContext db, CancellationToken ct = default) =>
        LoadJsonAsync(db, SettingKey, StatusFileState.Empty, ct);

    /// <summary>A state kept as JSON under a settings key (the status file's and the price file's); unreadable is empty.</summary>
    internal static async Task<T> LoadJsonAsync<T>(AppDbContext db, string key, T empty, CancellationToken ct)
    {
        var json = await db.Settings.AsNoTracking().Where(s => s.Key == key).Select(s => s.Value).SingleOrDefaultAsync(ct);
        if (string.IsNullOrEmpty(json)) return empty;
        try { return JsonSerializer.Deserialize<T>(json) ?? empty; }
        catch (JsonException) { return empty; }
    }

    internal static async Task SaveJsonAsync<T>(AppDbContext db, string key, T state, DateTimeOffset now, CancellationToken ct)
    {
        var row = await db.Settings.SingleOrDefaultAsync(s => s.Key == key, ct);
        if (row is null)
        {
            row = new Setting { Key = key };
            db.Settings.Add(row);
        }
        row.Value = JsonSerializer.Serialize(state);
        row.UpdatedAt = now;
        await db.SaveChangesAsync(ct);
    }

    public async Task RunIfDueAsync(CancellationToken ct = default)
    {
        var state = await LoadAsync(db, ct);
        if (state.LastAttemptUtc is { } last && clock.GetUtcNow() - last < Interval)
            return;
        await RunAsync(ct);
    }

    /// <summary>Reads the file now and records the outcome.</summary>
    public async Task<StatusFileState> RunAsync(CancellationToken ct = default)
    {
        var url = options.Value.StatusFileUrl?.Trim();
        var state = await LoadAsync(db, ct);
        if (string.IsNullOrEmpty(url))
            return state;

        var now = clock.GetUtcNow();
        try
        {
            using var client = httpFactory.CreateClient("StatusFile");
            using var response = await client.GetAsync(url, ct);
            response.EnsureSuccessStatusCode();
            var content = await response.Content.ReadAsStringAsync(ct);
            // The signature decides; without the licence public key nothing verifies.
            var list = StatusFileFormat.Verify(content, verifier.PublicKey!);
            state = state with
            {
                LastAttemptUtc = now, LastSuccessUtc = now, LastError = null, Issued = list.Issued,
                Entries = list.Entries, LastGoodCheckUtc = now, OfflineClockStartUtc = null, RecordedOffline = false,
            };
        }
        catch (Exception e) when (e is HttpRequestException or FormatException or TaskCanceledException && !ct.IsCancellationRequested)
        {
            logger.LogWarning("The status file could not be read: {Error}", e.Message);
            state = state with
            {
                LastAttemptUtc = now, LastError = e.Message.Length > 300 ? e.Message[..300] : e.Message,
                OfflineClockStartUtc = state.OfflineClockStartUtc ?? now,
            };
        }

        await SaveJsonAsync(db, SettingKey, state, now, ct);
        return state;
    }
}
