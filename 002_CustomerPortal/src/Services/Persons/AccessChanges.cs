using CustomerPortal.Data;
using Microsoft.AspNetCore.Http;

namespace CustomerPortal.Services.Persons;

/// <summary>Who gained access somewhere during this request - so only <em>their</em> sessions are
/// refreshed. Notes are kept in the request's items and taken back down once used.</summary>
public static class AccessChanges
{
    private const string Key = "access-changes";

    public static void NoteRole(HttpContext http, Guid customerId, Guid personId,
        CompanyRole role, DateOnly? endDate, DateOnly today)
    {
        // A role that grants no access needs no refresh.
        if (!CompanyAccessRoles.Gives(role)) return;           // a role that signs in to nothing
        if (endDate is { } e && e < today) return;             // already ended
        (List(http))?.Add((customerId, personId));
    }

    /// <summary>Everyone of theirs, anywhere - the company id is unknown when a person's email is changed.</summary>
    public static void NoteEmail(HttpContext http, Guid personId)
        => List(http)?.Add((Guid.Empty, personId));

    public static List<(Guid CustomerId, Guid PersonId)> Take(HttpContext http)
    {
        var list = List(http) ?? [];
        // Taking the list clears it, so a second call in the same request returns an empty list.
        http.Items.Remove(Key);
        return list.Distinct().ToList();
    }

    private static List<(Guid, Guid)>? List(HttpContext? http)
    {
        // Without an HttpContext, notes are silently dropped and Take is never affected.
        if (http is null) return null;
        if (http.Items.TryGetValue(Key, out var v) && v is List<(Guid, Guid)> l) return l;
        l = [];
        http.Items[Key] = l;
        return l;
    }
}
