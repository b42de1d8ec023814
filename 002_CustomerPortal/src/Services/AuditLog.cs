using System.Security.Claims;
using System.Text.Json;
using CustomerPortal.Data;

namespace CustomerPortal.Services;

/// <summary>Writes entries to the audit log — one row per significant action, with who did it and to whom. Append-only.</summary>
public class AuditLog
{
    private readonly AppDbContext _db;
    private readonly IHttpContextAccessor _http;
    private readonly TimeProvider _clock;

    public AuditLog(AppDbContext db, IHttpContextAccessor http, TimeProvider clock)
    { _db = db; _http = http; _clock = clock; }

    /// <summary>
    /// Write one entry. The details object is stored as JSON; pass only what the event is about — never whole records, and never passwords or one-time codes.
    /// </summary>
    public async Task WriteAsync(string eventType, Guid? customerId = null, string? targetType = null, string? targetId = null,
        object? details = null, Guid? actorUserId = null, string? actorName = null, CancellationToken ct = default)
    {
        // Only adds to the change tracker; the save on the next line writes this entry and
        // anything else the caller already had pending on the same context.
        Add(eventType, customerId, targetType, targetId, details, actorUserId, actorName);
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Just add the entry. For use with whatever else the caller is saving, since SaveChangesAsync saves all pending changes and would write that too if it were left out.
    /// </summary>
    public void Add(string eventType, Guid? customerId = null, string? targetType = null, string? targetId = null,
        object? details = null, Guid? actorUserId = null, string? actorName = null)
    {
        // Outside a request there is no HttpContext, so actor, name and IP all stay null unless
        // the caller passes them.
        var http = _http.HttpContext;
        var user = http?.User;

        // If the caller said who did this (an admin, acting on a customer's contact), that wins. Otherwise it is whoever is signed in.
        if (actorUserId is null && user?.Identity?.IsAuthenticated == true
            && Guid.TryParse(user.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier), out var id))
            actorUserId = id;

        // A caller-supplied name is kept even when the actor id came from the signed-in user, so
        // id and name can describe different people.
        actorName ??= user?.Identity?.IsAuthenticated == true ? user.Identity.Name : null;

        // Nothing here writes the row; it appears only when the caller saves this context, and is
        // dropped if it never does.
        _db.AuditEvents.Add(new AuditEvent
        {
            At = _clock.GetUtcNow(),
            ActorUserId = actorUserId,
            ActorName = actorName,
            CustomerId = customerId,
            EventType = eventType,
            TargetType = targetType,
            TargetId = targetId,
            Ip = http?.Connection.RemoteIpAddress?.ToString(),
            DetailsJson = details is null ? null : JsonSerializer.Serialize(details),
        });
    }
}
