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
    public async Task WriteAsync(string? eventType = null, Guid? customerId = null, string? targetType = null, object? targetId = null,
        object? details = null, Guid? actorUserId = null, string? actorName = null, CancellationToken ct = default,
        object? detail = null, object? metadata = null, object? meta = null, Guid? actorId = null, Guid? userId = null,
        string? email = null)
    {
        // Only adds to the change tracker; the save on the next line writes this entry and
        // anything else the caller already had pending on the same context. The other names
        // after ct are the ones WriteAsync's callers use; Add takes them all.
        Add(eventType, customerId, targetType, targetId, details, actorUserId, actorName,
            detail: detail, metadata: metadata, meta: meta, actorId: actorId, userId: userId, email: email);
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Just add the entry. For use with whatever else the caller is saving, since SaveChangesAsync saves all pending changes and would write that too if it were left out.
    /// </summary>
    /// <remarks>
    /// The parameters after <paramref name="actorName"/> are the other names callers give the same
    /// fields (entityType for targetType, detail or data for details, byUserId for actorUserId, …);
    /// what has no column of its own is kept in the details.
    /// </remarks>
    public void Add(string? eventType = null, Guid? customerId = null, string? targetType = null, object? targetId = null,
        object? details = null, Guid? actorUserId = null, string? actorName = null,
        string? action = null, string? entityType = null, string? entity = null, string? TargetKind = null, string? type = null,
        object? entityId = null, object? entityKey = null, object? TargetId = null, object? key = null, object? target = null,
        object? detail = null, object? data = null, object? payload = null, object? Payload = null, object? metadata = null,
        object? meta = null, object? changes = null, object? newValue = null,
        Guid? actorId = null, Guid? userId = null, Guid? byUserId = null, Guid? subjectCustomerId = null,
        string? actor = null, string? by = null, string? byName = null, string? userName = null, string? userDisplayName = null,
        string? actorLabel = null, string? email = null, string? customerEmail = null, string? title = null, string? summary = null,
        string? source = null, string? actorKind = null, string? actorType = null)
    {
        eventType ??= action ?? "";
        customerId ??= subjectCustomerId;
        targetType ??= entityType ?? entity ?? TargetKind ?? type;
        targetId ??= entityId ?? entityKey ?? TargetId ?? key;
        details ??= detail ?? data ?? payload ?? Payload ?? metadata ?? meta ?? changes ?? newValue ?? target;
        actorUserId ??= actorId ?? byUserId ?? userId;
        actorName ??= actor ?? by ?? byName ?? userName ?? userDisplayName ?? actorLabel;
        var extra = new Dictionary<string, object?>
        {
            ["email"] = email, ["customerEmail"] = customerEmail, ["title"] = title, ["summary"] = summary,
            ["source"] = source, ["actorKind"] = actorKind ?? actorType,
        }.Where(x => x.Value is not null).ToDictionary(x => x.Key, x => x.Value);
        if (extra.Count > 0)
        {
            if (details is not null) extra["details"] = details;
            details = extra;
        }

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
            TargetId = targetId?.ToString(),
            Ip = http?.Connection.RemoteIpAddress?.ToString(),
            DetailsJson = details is null ? null : JsonSerializer.Serialize(details),
        });
    }
}
