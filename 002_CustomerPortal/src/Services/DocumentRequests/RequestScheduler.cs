using Microsoft.EntityFrameworkCore;
using CustomerPortal.Data;
using CustomerPortal.Services.Licensing;
using CustomerPortal.Services.Localization;

namespace CustomerPortal.Services.DocumentRequests;

/// <summary>
/// Sends recurring collection checklists. A <see cref="DocumentRequestSchedule"/> is a stored recipe;
/// this is what reads it and does the sending, so an annual or monthly order goes out before its visit
/// without anyone pressing anything.
///
/// Both ends are deliberately small. <see cref="RequestPeriod"/> names a run, and <see cref="ScheduleDates"/>
/// turns a frequency into the dates on either side of one — so the scheduler only ever has to ask "has
/// this period's request been sent?" and "is its send date today?". The customer chose both dates: the
/// in-house day and when the documents are due back.
///
/// The guarantees that matter:
///
///   * One send per period. A run is claimed by a row, and the request itself is marked with the
///     period too, so the scheduler runs on every instance and a start-up between two ticks cannot
///     send twice.
///   * A paused, skipped or inactive schedule sends nothing, and resuming picks up where it said it
///     would rather than back-sending the quiet months.
///   * Restricted mode is honored the same way one-off reminders are.
/// </summary>
public class RequestScheduler
{
    private readonly AppDbContext _db;
    private readonly DocumentRequestService _requests;
    private readonly LanguageSettings _languages;
    private readonly AuditLog _audit;
    private readonly TimeProvider _clock;
    private readonly ILogger<RequestScheduler> _logger;
    private readonly RestrictedMode _restricted;

    /// <summary>How many periods one schedule can send in a single pass. A schedule that was down for a
    /// long time catches up a few months at a time rather than all at once; the next tick finishes it.
    /// Generous on purpose — even weekly for a month is only four.</summary>
    public const int MaxCatchUp = 24;

    public RequestScheduler(AppDbContext db, DocumentRequestService requests, LanguageSettings languages,
        AuditLog audit, TimeProvider clock, ILogger<RequestScheduler> logger, RestrictedMode restricted)
    {
        _db = db;
        _requests = requests;
        _languages = languages;
        _audit = audit;
        _clock = clock;
        _logger = logger;
        _restricted = restricted;
    }

    /// <summary>
    /// Records a schedule. The first send goes out on <paramref name="firstPeriod"/> when the client
    /// named one (its date from the chosen send pattern); left to the app it is the first one still
    /// upcoming.
    /// </summary>
    public static DocumentRequestSchedule Add(AppDbContext db, AuditLog audit, TimeProvider clock,
        Guid customerId, DocumentRequestTemplate template, ScheduleSettings settings, string baseUrl,
        Guid? byUserId, string byName, DateOnly today, Guid? personId = null)
    {
        var kind = RequestPeriod.KindOf(settings.Frequency);
        // A chosen first period is used only when it is of the same kind as the frequency.
        // Otherwise the first period still upcoming is used.
        var first = RequestPeriod.TryParse(settings.FirstPeriodKey, out var chosen) && chosen.Kind == kind
            ? chosen
            : ScheduleDates.FirstUpcoming(settings.Frequency, settings.SendRule, settings.SendDay, settings.MonthOffset, today);
        var now = clock.GetUtcNow();

        var schedule = new DocumentRequestSchedule
        {
            Id = Guid.NewGuid(),
            CustomerId = customerId,
            TemplateId = template.Id,
            Frequency = settings.Frequency,
            SendRule = settings.SendRule,
            SendDay = Math.Clamp(settings.SendDay, 1, settings.SendRule == ScheduleSendRule.DayOfMonth ? 28 : 20),
            SendMonthOffset = Math.Clamp(settings.MonthOffset, 0, 11),
            DueDays = Math.Clamp(settings.DueDays, 0, 365),
            SendEmail = settings.SendEmail,
            Status = ScheduleStatus.Active,
            NextPeriodKey = first.Key,
            BaseUrl = baseUrl,
            CreatedAt = now,
            CreatedByUserId = byUserId,
            CreatedByName = byName,
            UpdatedAt = now,
            PersonId = personId,
        };
        db.DocumentRequestSchedules.Add(schedule);
        audit.Add("docrequest.schedule_created", customerId, "DocumentRequestSchedule", schedule.Id.ToString(),
            new { Template = template.Name, Frequency = schedule.Frequency.ToString(), SendRule = schedule.SendRule.ToString(),
                  schedule.SendDay, schedule.SendMonthOffset,
                  schedule.DueDays, schedule.NextPeriodKey,
                  FirstSendDate = ScheduleDates.SendDate(schedule, first).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                  PersonId = personId }, byUserId, byName);
        return schedule;
    }

    /// <summary>Schedules the viewer can see, by the same ownership rule as the customers beneath them.</summary>
    public IQueryable<DocumentRequestSchedule> Visible(DocumentRequestViewer viewer) =>
        viewer.SeesAll
            ? _db.DocumentRequestSchedules
            : _db.DocumentRequestSchedules.Where(s =>
                viewer.AccountManagerId != null && s.Customer.AccountManagerId == viewer.AccountManagerId);

    /// <summary>
    /// The next sends across the schedules given, soonest first — for the preview on the new-schedule
    /// page and for the top-right notification. A send already covered by a request in flight is still
    /// listed, marked <see cref="UpcomingSend.RequestInFlight"/>, because the person planning it needs to
    /// know what they already have.
    /// </summary>
    public async Task<List<UpcomingSend>> UpcomingAsync(IQueryable<DocumentRequestSchedule> schedules,
        DateOnly until, CancellationToken ct = default)
    {
        var today = _requests.Today();
        return (await schedules
                    .AsNoTracking()
                    .Include(s => s.Customer)
                    .Include(s => s.Template)
                    .Include(s => s.Person)
                    .Where(s => s.Status == ScheduleStatus.Active)
                    .ToListAsync(ct))
            .SelectMany(s => ScheduleDates.Upcoming(s, until, perSchedule: 12)
                .Select(u => new UpcomingSend(s, s.Customer.DisplayName, s.Template.Name, u.Period,
                    u.SendDate < today ? today : u.SendDate, s.SkipPeriodKey == u.Period.Key)))
            .OrderBy(u => u.SendOn).ThenBy(u => u.CustomerName, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    public void Pause(DocumentRequestSchedule s) => Change(s, ScheduleStatus.Paused, "paused");

    /// <summary>
    /// Turns a paused schedule back on. It does not back-send: the period it paused on is still next unless
    /// that period's send date has already passed, in which case it steps forward — otherwise resuming in
    /// April of a quarterly schedule would send three requests before the next one was meant to go out.
    /// </summary>
    public void Resume(DocumentRequestSchedule s)
    {
        // Only a paused schedule resumes. Active and stopped schedules are left as they are.
        if (s.Status != ScheduleStatus.Paused) return;

        var today = _requests.Today();
        var period = RequestPeriod.Parse(s.NextPeriodKey);
        // This steps past every period whose send date is already behind today, so the first
        // active send is today or later. The cap of 400 bounds the loop for a long-paused
        // schedule.
        for (var stepped = 0; stepped < 400 && ScheduleDates.SendDate(s, period) < today; period = period.Next(), stepped++) { }
        s.NextPeriodKey = period.Key;
        Change(s, ScheduleStatus.Active, "resumed");
    }

    public void Stop(DocumentRequestSchedule s) => Change(s, ScheduleStatus.Stopped, "stopped");

    /// <summary>Skip or un-skip the period that is next to send.</summary>
    public void ToggleSkip(DocumentRequestSchedule s)
    {
        // A stopped schedule keeps its skip state as it is.
        if (s.Status == ScheduleStatus.Stopped) return;
        var wasSkipped = s.SkipPeriodKey != null;
        // Skipping marks whatever period is next at this moment. A second toggle removes the mark
        // instead of moving it on.
        s.SkipPeriodKey = wasSkipped ? null : s.NextPeriodKey;
        s.UpdatedAt = _clock.GetUtcNow();
        _audit.Add("docrequest.schedule_changed", s.CustomerId, "DocumentRequestSchedule", s.Id.ToString(),
            new { Change = wasSkipped ? "skip_cancelled" : "skip_next", Period = s.SkipPeriodKey ?? s.NextPeriodKey });
    }

    private void Change(DocumentRequestSchedule s, ScheduleStatus status, string change)
    {
        // Stopped is final: no status change leaves it, and a repeat of the current status records
        // nothing.
        if (s.Status == status || s.Status == ScheduleStatus.Stopped) return;
        s.Status = status;
        s.UpdatedAt = _clock.GetUtcNow();
        _audit.Add("docrequest.schedule_changed", s.CustomerId, "DocumentRequestSchedule", s.Id.ToString(),
            new { Change = change });
    }

    /// <summary>
    /// One pass: every active schedule whose next period has come around.
    ///
    /// It counts the requests it made.
    /// </summary>
    public async Task<int> RunAsync(CancellationToken ct = default)
    {
        if (await _restricted.IsRestrictedAsync(ct))
        {
            // In restricted mode nothing is sent and no period advances, so the skipped periods
            // are sent on the first pass after it lifts.
            return 0;
        }

        var today = _requests.Today();
        // Only ids are read up front; each schedule is loaded fresh inside RunOneAsync.
        var ids = await _db.DocumentRequestSchedules.AsNoTracking()
            .Where(s => s.Status == ScheduleStatus.Active)
            .Select(s => s.Id)
            .ToListAsync(ct);

        var made = 0;
        foreach (var id in ids)
        {
            // Cancellation is let through so shutdown stops the pass; any other failure is logged
            // and the loop moves on.
            try { made += await RunOneAsync(id, today, ct); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // One schedule that will not send must not hold up the rest.
                _logger.LogError(ex, "Recurring document request {ScheduleId} failed.", id);
                // Clearing the tracker here keeps a half-made change from this schedule from being
                // saved along with the next one.
                _db.ChangeTracker.Clear();
            }
        }
        return made;
    }

    /// <summary>Sends the periods of one schedule that are due, up to <see cref="MaxCatchUp"/>. Returns
    /// how many requests it made.</summary>
    private async Task<int> RunOneAsync(Guid scheduleId, DateOnly today, CancellationToken ct)
    {
        var made = 0;
        for (var catchUp = 0; catchUp < MaxCatchUp; catchUp++)
        {
            // Each pass of the loop reloads the schedule from a clean tracker, so it sees changes
            // another instance has saved since the last period. It also drops anything a failed
            // save left tracked.
            _db.ChangeTracker.Clear();
            var s = await _db.DocumentRequestSchedules
                .Include(x => x.Customer)
                .Include(x => x.Template)
                .Include(x => x.Person)
                .SingleOrDefaultAsync(x => x.Id == scheduleId, ct);
            // Each schedule is rechecked on every loop. If it was deleted, paused or stopped
            // mid-pass, or its key does not parse, sending for it ends here.
            if (s == null || s.Status != ScheduleStatus.Active || !RequestPeriod.TryParse(s.NextPeriodKey, out var period))
                break;
            // A send date still in the future ends the catch-up; this is the normal way the loop
            // stops.
            if (ScheduleDates.SendDate(s, period) > today)
                break;

            var now = _clock.GetUtcNow();

            var run = new DocumentRequestScheduleRun { Id = Guid.NewGuid(), ScheduleId = s.Id, PeriodKey = period.Key, At = now };
            // When the run row for this period already exists, no run is added and nothing is
            // audited. NextPeriodKey still moves on below, so this instance catches up to where
            // the other one left it.
            if (await _db.DocumentRequestScheduleRuns.AnyAsync(r => r.ScheduleId == s.Id && r.PeriodKey == period.Key, ct))
            {
                // Already done (a second instance, or a start-up between two ticks). Just move on.
                run = null;
            }
            else if (s.SkipPeriodKey == period.Key)
            {
                run.Outcome = "skipped";
                // A skip covers exactly one period. It is cleared once that period is passed over,
                // so the next period sends normally.
                s.SkipPeriodKey = null;
            }
            else if (s.Customer.Status != CustomerStatus.Active || !s.Template.IsActive || s.Person?.DateOfDeath is not null)
            {
                run.Outcome = "inactive";
            }
            else if (await _requests.ExistsAsync(s.CustomerId, s.TemplateId, period.Key, s.PersonId, ct))
            {
                // Covered by a request already out — one made by hand, or by the schedule before a
                // restart. Do not send the customer the same list twice.
                run.Outcome = "duplicate";
            }
            else
            {
                var language = await _languages.ForAsync(ct, s.Person?.PreferredLanguage, s.Customer.PreferredLanguage);
                var send = ScheduleDates.SendDate(s, period);
                // A late send never backdates the request. For example, with a send date of 1
                // March, a run on 5 March and DueDays of 14, it starts on 5 March and is due on 19
                // March.
                var startedOn = send < today ? today : send;
                var dueOn = startedOn.AddDays(s.DueDays);

                var (batch, _) = await _requests.CreateRequestAsync(s.Customer,
                    RequestTemplates.Fill(RequestTemplates.Items(s.Template), period, language, today),
                    s.DueDays > 0 ? dueOn : null,
                    s.SendEmail, s.BaseUrl, createdByName: "system",
                    origin: new DocumentRequestOrigin(RequestTemplates.RequestTitle(s.Template, period, language, today),
                        s.TemplateId, period, ScheduleId: s.Id, PersonId: s.PersonId),
                    ct: ct);
                run.Outcome = "created";
                run.BatchId = batch.Id;
                made++;
            }

            // An already-claimed period adds no second run row and no second audit entry.
            if (run != null)
            {
                _db.DocumentRequestScheduleRuns.Add(run);
                _audit.Add("docrequest.schedule_run", s.CustomerId, "DocumentRequestSchedule", s.Id.ToString(),
                    new { Period = period.Key, run.Outcome, run.BatchId }, null, "system");
            }

            // The period advances whatever the outcome was: created, skipped, inactive, duplicate
            // or already claimed. No outcome leaves the schedule stuck on one period.
            s.NextPeriodKey = period.Next().Key;
            s.LastRunAt = now;

            try { await _db.SaveChangesAsync(ct); }
            catch (DbUpdateException)
            {
                // The run row is the claim — a second instance that got here first keeps its version.
                if (run?.Outcome == "created") made--;
                // Discards the schedule change as well as the run, so the next loop reloads the
                // version that was saved and decides again from it.
                _db.ChangeTracker.Clear();
            }
        }
        return made;
    }
}
