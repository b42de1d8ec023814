using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;
using CustomerPortal.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace CustomerPortal.Services.Updates;

/// <summary>
/// The daily look at the list of published versions (<see cref="UpdateOptions.ListUrl"/>) and the advice
/// drawn from it. It only reads the list: nothing is downloaded or installed, and nothing about the office
/// is sent. Whether it looks is the owner's switch (<c>Updates:Enabled</c>, on unless switched off); what it
/// found is kept under <c>Updates:State</c>.
/// </summary>
public class UpdateCheck(
    IServiceScopeFactory scopes,
    IHttpClientFactory http,
    IOptions<UpdateOptions> options,
    TimeProvider clock,
    ILogger<UpdateCheck> logger) : BackgroundService
{
    public const string EnabledKey = "Updates:Enabled";
    public const string StateKey = "Updates:State";

    /// <summary>How long checks may fail before the dashboards mention it.</summary>
    public static readonly TimeSpan FailureShownAfter = TimeSpan.FromDays(3);

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public UpdateOptions Options => options.Value;

    /// <summary>The .NET runtime this process runs on.</summary>
    public static Version Runtime() => Environment.Version;

    /// <summary>The portal's version, without the build metadata.</summary>
    public static string ProgramVersion() =>
        Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion.Split('+')[0]
        ?? Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "?";

    /// <summary>The switch is on unless it was stored as off.</summary>
    public static bool IsEnabled(string? stored) => stored != "false";

    public static UpdateState? ReadState(string? stored)
    {
        try
        {
            return string.IsNullOrEmpty(stored) ? null : JsonSerializer.Deserialize<UpdateState>(stored, Json);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>The status of the check, with the advice the last list read gives for this version and runtime.</summary>
    public static UpdateStatus Evaluate(bool enabled, UpdateState? state, string version, Version runtime, DateTimeOffset now)
    {
        var failingSince = state?.LastSuccessUtc ?? state?.FailingSinceUtc;
        return new UpdateStatus
        {
            Enabled = enabled,
            Advice = state?.List is { } list ? Advise(list, version, runtime) : null,
            PortalVersion = version,
            RuntimeVersion = runtime.ToString(),
            LastAttemptUtc = state?.LastAttemptUtc,
            LastSuccessUtc = state?.LastSuccessUtc,
            LastFailed = state?.LastFailed ?? false,
            LastError = state?.LastError,
            ShowFailureOnDashboard = enabled && state is { LastFailed: true } && failingSince is { } since && now - since > FailureShownAfter,
        };
    }

    /// <summary>The newer versions on the list; a security fix among them, or a .NET that is behind while
    /// a newer version exists, makes it a security update.</summary>
    public static UpdateAdvice Advise(UpdateList list, string version, Version runtime)
    {
        var current = Parse(version);
        var newer = list.Releases
            .Where(r => Parse(r.Version) is { } v && (current is null || v > current))
            .OrderByDescending(r => Parse(r.Version))
            .ToList();
        var latest = list.Releases.Select(r => r.Version).MaxBy(Parse) ?? version;
        var dotnetBehind = Parse(list.Dotnet) is { } dotnet && dotnet.Major == runtime.Major && dotnet > runtime;
        var level = newer.Count == 0
            ? UpdateLevel.UpToDate
            : newer.Any(r => r.Security) || dotnetBehind ? UpdateLevel.SecurityUpdate : UpdateLevel.UpdateAvailable;
        return new UpdateAdvice(level, newer.Count == 0 ? version : latest, newer, dotnetBehind, list.Dotnet, list.DownloadUrl);
    }

    private static Version? Parse(string? version) =>
        Version.TryParse(version?.Split('-', '+')[0], out var parsed) ? parsed : null;

    public async Task<UpdateStatus> StatusAsync(CancellationToken ct = default)
    {
        var (enabled, state) = await ReadAsync(ct);
        return Evaluate(enabled, state, ProgramVersion(), Runtime(), clock.GetUtcNow());
    }

    /// <summary>Reads the version list now and keeps what was found; a failure is kept as well.</summary>
    public async Task<UpdateState> RunAsync(CancellationToken ct = default)
    {
        var (_, previous) = await ReadAsync(ct);
        previous ??= new UpdateState();
        var now = clock.GetUtcNow();
        UpdateState state;
        try
        {
            if (Options.EffectiveListUrl.Length == 0)
                throw new InvalidOperationException("No address of the version list is set (Updates:ListUrl).");
            var list = await http.CreateClient(nameof(UpdateCheck)).GetFromJsonAsync<UpdateList>(Options.EffectiveListUrl, Json, ct)
                ?? throw new JsonException("The version list is empty.");
            state = new UpdateState { List = list with { Releases = list.Releases ?? [] }, LastAttemptUtc = now, LastSuccessUtc = now };
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or InvalidOperationException or NotSupportedException
                                       or TaskCanceledException && !ct.IsCancellationRequested)
        {
            logger.LogWarning("The update check failed: {Message}", ex.Message);
            state = previous with
            {
                LastAttemptUtc = now,
                LastFailed = true,
                LastError = ex.Message,
                FailingSinceUtc = previous.LastFailed ? previous.FailingSinceUtc ?? now : now,
            };
        }

        await using var scope = scopes.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        await SetAsync(db, StateKey, JsonSerializer.Serialize(state, Json), null, ct);
        await db.SaveChangesAsync(ct);
        return state;
    }

    public async Task SetEnabledAsync(bool enabled, Guid userId, CancellationToken ct = default)
    {
        await using var scope = scopes.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        await SetAsync(db, EnabledKey, enabled ? "true" : "false", userId, ct);
        scope.ServiceProvider.GetRequiredService<AuditLog>().Add("updates.settings_changed", targetType: "Updates",
            details: new { Enabled = enabled }, actorUserId: userId);
        await db.SaveChangesAsync(ct);
    }

    /// <summary>Once a day while the switch is on, a few minutes after the start and then every 24 hours.</summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        await Task.Delay(TimeSpan.FromMinutes(5), clock, stoppingToken);
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                var (enabled, state) = await ReadAsync(stoppingToken);
                if (enabled && (state?.LastAttemptUtc is not { } last || clock.GetUtcNow() - last >= TimeSpan.FromDays(1)))
                    await RunAsync(stoppingToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                logger.LogError(ex, "The daily update check failed.");
            }

            await Task.Delay(TimeSpan.FromHours(1), clock, stoppingToken);
        }
    }

    private async Task<(bool Enabled, UpdateState? State)> ReadAsync(CancellationToken ct)
    {
        await using var scope = scopes.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        var values = await db.Settings.AsNoTracking().Where(s => s.Key == EnabledKey || s.Key == StateKey)
            .ToDictionaryAsync(s => s.Key, s => s.Value, ct);
        return (IsEnabled(values.GetValueOrDefault(EnabledKey)), ReadState(values.GetValueOrDefault(StateKey)));
    }

    private async Task SetAsync(AppDbContext db, string key, string value, Guid? userId, CancellationToken ct)
    {
        var setting = await db.Settings.SingleOrDefaultAsync(s => s.Key == key, ct);
        if (setting is null)
            db.Settings.Add(setting = new Setting { Key = key });
        setting.Value = value;
        setting.UpdatedAt = clock.GetUtcNow();
        setting.UpdatedByUserId = userId;
    }
}
