/*
 * Reads the price file at most once per 23 hours, parses it into a PriceSheet and merges it into
 * the state kept as JSON under SettingKey. A failed read records only the attempt and the error,
 * so the stored prices stay as they were.
 */
using CustomerPortal.Data;
using Microsoft.Extensions.Options;

namespace CustomerPortal.Services.Licensing;

/// <summary>
/// Reads the supplier's price file (<see cref="PriceFileOptions"/>) once a day and keeps the
/// prices in the settings table for the monthly usage report.
/// </summary>
public class PriceFileCheck(
    AppDbContext db,
    IHttpClientFactory httpFactory,
    IOptions<PriceFileOptions> options,
    TimeProvider clock,
    ILogger<PriceFileCheck> logger)
{
    public const string SettingKey = "Licensing:PriceFile";

    public static Task<PriceFileState> LoadAsync(AppDbContext db, CancellationToken ct = default) =>
        StatusFileCheck.LoadJsonAsync(db, SettingKey, PriceFileState.None, ct);

    public async Task RunIfDueAsync(CancellationToken ct = default)
    {
        var state = await LoadAsync(db, ct);
        // A failed attempt counts as an attempt too, so after an error the next try also waits 23
        // hours.
        if (state.LastAttemptUtc is { } last && clock.GetUtcNow() - last < TimeSpan.FromHours(23))
            return;

        var now = clock.GetUtcNow();
        try
        {
            using var client = httpFactory.CreateClient("StatusFile");
            var content = await client.GetStringAsync(options.Value.EffectiveUrl, ct);
            var sheet = PriceSheet.Parse(content);
            // A sheet with the same start day replaces the stored one. At most the newest 24 are
            // kept, and a sheet without a start day sorts last.
            state = state with
            {
                LastAttemptUtc = now, LastSuccessUtc = now, LastError = null,
                Prices = state.Prices.Where(p => p.From != sheet.From).Append(sheet)
                    .OrderByDescending(p => p.From ?? DateOnly.MinValue).Take(24).ToList(),
            };
        }
        catch (Exception e) when (e is HttpRequestException or FormatException or TaskCanceledException && !ct.IsCancellationRequested)
        {
            // Errors are handled only while the caller has not cancelled; on the caller's
            // cancellation the exception propagates and nothing is saved.
            logger.LogWarning("The price file could not be read: {Error}", e.Message);
            state = state with { LastAttemptUtc = now, LastError = e.Message.Length > 300 ? e.Message[..300] : e.Message };
        }

        // The state is saved on success and on failure, so LastAttemptUtc gates the next run.
        await StatusFileCheck.SaveJsonAsync(db, SettingKey, state, now, ct);
    }
}
