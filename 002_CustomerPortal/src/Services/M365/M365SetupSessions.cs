using System.Collections.Concurrent;

namespace CustomerPortal.Services.M365;

// One run of the guided setup, as the wizard sees it. The token stays here and never
// reaches the browser; the page only sees codes and messages.
public sealed class SetupRun
{
    /// <summary>
    /// Private, so the only way to read the token is through Token, which applies the expiry
    /// margin.
    /// </summary>
    private string? _token;
    private DateTimeOffset _tokenExpiresAt;

    public Guid UserId { get; init; }

    // Where the run works. Domain and tenant are fixed when the run starts.
    public string? SiteUrl { get; set; }
    /// <summary>
    /// Fixed at start, so a run never switches tenant halfway through the steps.
    /// </summary>
    public string Domain { get; init; } = "";
    public string TenantId { get; init; } = "";

    /// <summary>
    /// Sessions measures the two-hour lifetime from this value, not from the last activity.
    /// </summary>
    public DateTimeOffset StartedAt { get; init; }

    public SetupStage Stage { get; set; }

    public DeviceCodeStart? Code { get; set; }
    /// <summary>
    /// The earliest time the device-code sign-in may be polled again.
    /// </summary>
    public DateTimeOffset NextPollAt { get; set; }

    // The account the tenant confirmed, shown next to the steps so a wrong sign-in is obvious.
    public string? Account { get; set; }

    public SetupPlan? Plan { get; set; }

    public string Mailbox { get; set; } = "";

    // Whether the signed-in account may grant consent.
    public bool MayConsent { get; set; } = true;

    // Why the run failed, if it did.
    public string? Error { get; set; }
    /// <summary>
    /// The outcome of the setup steps, as distinct from the entry checks below.
    /// </summary>
    public List<CheckResult> Results { get; set; } = [];

    // What the checks found on the way in.
    public List<CheckResult> Checks { get; set; } = [];

    // Guards the one-time use of the token, so two requests cannot spend it at once.
    public SemaphoreSlim Gate { get; } = new(1, 1);

    // The app registration the run works with.
    public string? ClientId { get; set; }
    public string? ServicePrincipalId { get; set; }

    public void SetToken(string token, DateTimeOffset expiresAt)
    {
        _token = token;
        _tokenExpiresAt = expiresAt;
    }

    /// <summary>
    /// Returns null once less than a minute of lifetime remains, so a call never starts with a
    /// token that runs out mid-request. With expiry at 10:00, a call at 09:59:30 already gets null.
    /// </summary>
    public string? Token(DateTimeOffset now) =>
        _token is not null && _tokenExpiresAt > now.AddMinutes(1) ? _token : null;

    /// <summary>
    /// True even when the token has expired, so it cannot stand in for Token(now) before a call is
    /// made.
    /// </summary>
    public bool HasToken => _token is not null;

    // Forget the token and the code it belongs to, together, so the page can never show
    // "take a code" next to a token that is still waiting to be spent.
    public void ForgetToken()
    {
        // Expiry is left as it is; with the token null, Token() returns null whatever the expiry
        // says.
        _token = null;
        Code = null;
    }
}

// The wizard remembers where the run stands across page loads, without leaving the token
// behind it. Per user: a second administrator must not inherit someone else's consent.
public class M365SetupSessions
{
    // Long enough to finish the sign-in without being asked again, short enough that an
    // abandoned run is forgotten.
    public static readonly TimeSpan MaxAge = TimeSpan.FromHours(2);

    // Injected rather than read from the system clock.
    public M365SetupSessions(TimeProvider clock) => _clock = clock;

    private readonly TimeProvider _clock;
    /// <summary>
    /// Keyed by user id, so each administrator holds at most one run.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, SetupRun> _runs = new();

    public SetupRun? Get(Guid userId)
    {
        if (!_runs.TryGetValue(userId, out var run))
        {
            return null;
        }

        // Once the window has passed the run is gone entirely, not kept around for its
        // status text: the next page load starts clean.
        if (_clock.GetUtcNow() - run.StartedAt > MaxAge)
        {
            // Remove also forgets the token, so an expired run leaves nothing usable in memory.
            Remove(userId);
            return null;
        }

        return run;
    }

    public void Set(SetupRun run)
    {
        // Replacing a run drops the old one's token too: starting over deliberately
        // forgets what the previous attempt was holding.
        if (_runs.TryGetValue(run.UserId, out var previous))
        {
            // Keeps the old SetupRun object from still holding a token if a request in flight has
            // a reference to it.
            previous.ForgetToken();
        }

        _runs[run.UserId] = run;
    }

    public void Remove(Guid userId)
    {
        if (_runs.TryRemove(userId, out var run))
        {
            run.ForgetToken();
        }
    }
}
