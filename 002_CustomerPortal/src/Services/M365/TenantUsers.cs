/*
 * Reads member accounts from a customer's Microsoft Graph tenant, either one page or one user at a
 * time. ListAsync builds a users query limited to enabled members. It adds either a sanitized
 * search or ordering by display name, plus an optional skip token. When Graph refuses access, it
 * retries once after forgetting the cached token. Read drops entries lacking an id or principal
 * name, and SkipToken extracts the next page's token for the caller to send back. A refusal that
 * survives the retry, or any refusal in GetAsync, surfaces as TenantUsersDeniedException.
 */
using System.Net;
using System.Text.Json;

namespace CustomerPortal.Services.M365;

/// <summary>
/// Lees users uit de tenant van de klant.
/// </summary>
public class TenantUsers
{
    public const int PageSize = 12;
    public const int MaxSearchLength = 100;
    public const string Permission = "User.Read.All";

    /// <summary>
    /// Sent with listing requests only. Graph requires ConsistencyLevel eventual for $count and
    /// $search on users.
    /// </summary>
    private static readonly Dictionary<string, string> Advanced = new()
    {
        ["ConsistencyLevel"] = "eventual"
    };

    /// <summary>
    /// Shared by list and single lookups. Read and GetAsync inspect these fields, so dropping
    /// userType would make every GetAsync return null.
    /// </summary>
    private const string Select =
        "id,displayName,mail,userPrincipalName,jobTitle,department,accountEnabled,userType";

    /// <summary>
    /// Used only to check that a nextLink points at this endpoint before its token is trusted.
    /// </summary>
    private const string UsersUrl = "https://graph.microsoft.com/v1.0/users";

    private readonly GraphConnector _connector;
    private readonly IGraphTokenSource _tokens;

    public TenantUsers(GraphConnector connector, IGraphTokenSource tokens)
    {
        _connector = connector;
        _tokens = tokens;
    }

    /// <summary>Eén pagina van de tenant users.</summary>
    public async Task<TenantUserPage> ListAsync(
        string? search, string? page, CancellationToken ct = default)
    {
        var graph = (await _connector.ConnectAsync(ct)).Graph;

        var p = new List<string>
        {
            $"$select={Select}",
            $"$top={PageSize}",
            "$count=true",
            $"$filter={Uri.EscapeDataString("userType eq 'Member' and accountEnabled eq true")}"
        };

        // CleanSearch strips quotes and backslashes, so the term can sit inside the quoted
        // clauses. For example, "an" becomes "displayName:an" OR "mail:an" before escaping.
        // Ordering is added only when no search is given.
        var clean = CleanSearch(search);
        if (clean.Length > 0)
            p.Add($"$search={Uri.EscapeDataString($"\"displayName:{clean}\" OR \"mail:{clean}\"")}");
        else
            p.Add("$orderby=displayName");

        // page is the decoded token returned by SkipToken, so it is escaped again here.
        if (!string.IsNullOrEmpty(page))
            p.Add($"$skiptoken={Uri.EscapeDataString(page)}");

        var url = "users?" + string.Join('&', p);

        JsonElement result;
        try
        {
            result = await graph.GetAsync(url, Advanced, ct);
        }
        catch (GraphException ex) when (IsDenied(ex))
        {
            // Verse token (consent ingetrokken): GraphClient cachet het — eerst
            // vergeten. Haalt het de retry niet, dan weigert de *tenant* zelf: dat
            // is de grens van deze feature.
            _tokens.Forget();
            // Only one retry is made, with a connection rebuilt after Forget.
            try
            {
                graph = (await _connector.ConnectAsync(ct)).Graph;
                result = await graph.GetAsync(url, Advanced, ct);
            }
            catch (GraphException ex2) when (IsDenied(ex2))
            {
                throw new TenantUsersDeniedException();
            }
        }

        // A missing or non-array value yields an empty list. Items that Read rejects come back as
        // null and are removed by OfType.
        var value = result.TryGetProperty("value", out var v) && v.ValueKind == JsonValueKind.Array
            ? v.EnumerateArray().Select(Read).OfType<TenantUser>().ToList()
            : new List<TenantUser>();

        // total is null when @odata.count is absent or does not fit an int.
        int? total = result.TryGetProperty("@odata.count", out var c) && c.TryGetInt32(out var n) ? n : null;
        // Without a nextLink this is the last page, and next stays null.
        var next = result.TryGetProperty("@odata.nextLink", out var nx) ? SkipToken(nx.GetString()) : null;

        return new TenantUserPage(value, next, total);
    }

    /// <summary>Eén user op ID. <c>null</c> als hij niet bestaat, niet actief is of geen member is.</summary>
    public async Task<TenantUser?> GetAsync(Guid id, CancellationToken ct = default)
    {
        var graph = (await _connector.ConnectAsync(ct)).Graph;

        try
        {
            var u = await graph.GetAsync($"users/{id:D}?$select={Select}", ct);

            // Only a literal JSON true counts as active. A missing, null or false accountEnabled
            // makes the result null.
            var active = u.TryGetProperty("accountEnabled", out var a)
                         && a.ValueKind == JsonValueKind.True;
            var member = u.TryGetProperty("userType", out var t) && t.GetString() == "Member";
            return active && member ? Read(u) : null;
        }
        catch (GraphException ex) when (ex.Status == HttpStatusCode.NotFound)
        {
            // A nonexistent id returns null, the same as an inactive user or a guest.
            return null;
        }
        catch (GraphException ex) when (IsDenied(ex))
        {
            throw new TenantUsersDeniedException();
        }
    }

    /// <summary>
    /// Het zoekveld is vrije invoer naar een query-parameter: sluit karakters
    /// die de search-syntax breken uit en kap op de toegestane lengte.
    /// </summary>
    public static string CleanSearch(string? search) =>
        new string((search ?? "").Where(c => !char.IsControl(c) && c != '"' && c != '\\').ToArray()).Trim()
        is var s && s.Length > MaxSearchLength ? s[..MaxSearchLength].Trim() : s;

    /// <summary>
    /// De <c>@odata.nextLink</c> bevat het skiptoken URL-encoded. Teruggegeven
    /// wordt het gedecodeerde token; de aanroeper encodeert hem zelf weer.
    /// </summary>
    public static string? SkipToken(string? nextLink)
    {
        // Links not starting with the exact v1.0 users URL plus '?' give no token.
        if (string.IsNullOrEmpty(nextLink)
            || !nextLink.StartsWith(UsersUrl + "?", StringComparison.Ordinal))
            return null;

        foreach (var pair in nextLink[(nextLink.IndexOf('?') + 1)..].Split('&'))
        {
            // Splitting into at most two parts keeps any '=' inside the token value.
            var kv = pair.Split('=', 2);
            if (kv.Length == 2 && Uri.UnescapeDataString(kv[0]) == "$skiptoken")
            {
                var token = Uri.UnescapeDataString(kv[1]);
                // After decoding, an empty token or one longer than 4096 characters is discarded.
                return token.Length is > 0 and <= 4096 ? token : null;
            }
        }
        return null;
    }

    /// <summary>
    /// A 403 status or the Authorization_RequestDenied code, in any letter case, counts as a
    /// denial.
    /// </summary>
    private static bool IsDenied(GraphException ex) =>
        ex.Status == HttpStatusCode.Forbidden
        || string.Equals(ex.Code, "Authorization_RequestDenied", StringComparison.OrdinalIgnoreCase);

    private static TenantUser? Read(JsonElement u)
    {
        static string? Str(JsonElement e, string name) =>
            e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
                ? v.GetString()
                : null;

        // Str gives null for missing or non-string properties. An entry without an id or principal
        // name is skipped.
        var id = Str(u, "id");
        var upn = Str(u, "userPrincipalName");
        if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(upn))
            return null;

        // displayName falls back to the principal name, so every user has a name to show.
        return new TenantUser(id, Str(u, "displayName") ?? upn, Str(u, "mail"), upn,
            Str(u, "jobTitle"), Str(u, "department"));
    }
}
