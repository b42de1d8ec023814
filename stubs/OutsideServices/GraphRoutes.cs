// Stand-in for Microsoft Graph v1.0, the routes the portal calls: SharePoint sites, libraries
// (drives), items, children, content, upload sessions with ranged PUTs, move, rename and delete;
// users and their photos; the portal mailbox's folders, messages and attachments; sendMail, which
// writes what was sent into m365/sent; and the application, service principal, permission and
// site-permission calls of the guided setup. State is on disk under <data>/m365 (see M365Store);
// a token from EntraRoutes is required, and an application token only reaches what its
// permissions (and, for Sites.Selected, the site's grant) allow.
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

public static partial class GraphRoutes
{
    sealed record Call(HttpContext Http, M365Store Store, JsonObject Token, Match M, JsonObject? Body)
    {
        public string G(string name) => Uri.UnescapeDataString(M.Groups[name].Value);
        public string Q(string name) => Http.Request.Query[name].ToString();
        public bool Delegated => Token["scp"] is not null;
        public bool Has(params string[] roles) => Delegated
            || (Token["roles"]?.AsArray().Any(r => roles.Contains(r?.GetValue<string>(), StringComparer.OrdinalIgnoreCase)) ?? false);
        public string Base => $"{Http.Request.Scheme}://{Http.Request.Host}";
    }

    sealed class GraphError(int status, string code, string message) : Exception(message)
    {
        public int Status { get; } = status;
        public string Code { get; } = code;
    }

    static readonly List<(string Method, Regex Pattern, Func<Call, Task<IResult>> Handle)> Routes = [];

    static void On(string method, string pattern, Func<Call, Task<IResult>> handle)
        => Routes.Add((method, new Regex("^" + pattern + "$", RegexOptions.IgnoreCase), handle));

    static void On(string method, string pattern, Func<Call, IResult> handle)
        => On(method, pattern, c => Task.FromResult(handle(c)));

    public static void Map(WebApplication app, string dataDirectory)
    {
        var store = new M365Store(dataDirectory);
        MapSites();
        MapDrives();
        MapUsers();
        MapMail();
        MapDirectory();

        app.Map("/v1.0/{**rest}", async (HttpContext http) =>
        {
            var token = store.ReadToken(http.Request.Headers.Authorization.ToString());
            if (token is null)
                return Fail(401, "InvalidAuthenticationToken", "Access token is empty or not valid.");
            var path = http.Request.Path.Value!["/v1.0/".Length..].TrimEnd('/');
            path = Regex.Replace(path, "^drives/([^/]+)/root(?=$|/|:)", "drives/$1/items/root");
            foreach (var (method, pattern, handle) in Routes)
            {
                var match = pattern.Match(path);
                if (!match.Success || !HttpMethods.Equals(method, http.Request.Method)) continue;
                JsonObject? body = null;
                if (http.Request.ContentType?.StartsWith("application/json") == true)
                    body = await JsonNode.ParseAsync(http.Request.Body) as JsonObject;
                try
                {
                    return await handle(new Call(http, store, token, match, body));
                }
                catch (GraphError e)
                {
                    return Fail(e.Status, e.Code, e.Message);
                }
            }
            return Fail(400, "BadRequest", $"Resource not found for the segment '{path}'.");
        });

        // Upload sessions: the chunks of a file (or of a mail attachment) in order, each with its Content-Range.
        app.MapPut("/upload/{id}", async (HttpContext http, string id) =>
        {
            var session = store.Read("uploads", id + ".json");
            if (session is null) return Fail(404, "itemNotFound", "The upload session does not exist.");
            var range = http.Request.Headers.ContentRange.ToString();
            var m = Regex.Match(range, @"^bytes (\d+)-(\d+)/(\d+)$");
            var part = store.PathOf("uploads", id + ".bin");
            var received = File.Exists(part) ? new FileInfo(part).Length : 0;
            if (!m.Success || long.Parse(m.Groups[1].Value) != received)
                return Fail(416, "invalidRange", $"The next expected range starts at {received}.");
            using (var buffer = new MemoryStream())
            {
                await http.Request.Body.CopyToAsync(buffer);
                if (buffer.Length != long.Parse(m.Groups[2].Value) - received + 1)
                    return Fail(400, "invalidRequest", "The body length does not match the Content-Range.");
                await using var file = new FileStream(part, FileMode.Append);
                buffer.Position = 0;
                await buffer.CopyToAsync(file);
            }
            var total = long.Parse(m.Groups[3].Value);
            var end = long.Parse(m.Groups[2].Value);
            if (end + 1 < total)
                return Results.Json(new { expirationDateTime = session["expirationDateTime"]?.GetValue<string>(),
                    nextExpectedRanges = new[] { $"{end + 1}-" } }, statusCode: 202);

            var content = await File.ReadAllBytesAsync(part);
            File.Delete(part);
            File.Delete(store.PathOf("uploads", id + ".json"));
            if (M365Store.Str(session, "kind") == "attachment")
            {
                AddAttachment(store, M365Store.Str(session, "user")!, M365Store.Str(session, "message")!,
                    M365Store.Str(session, "name")!, M365Store.Str(session, "contentType") ?? "application/octet-stream", content);
                return Results.Json(new { }, statusCode: 201);
            }
            var drive = M365Store.Str(session, "drive")!;
            var item = CreateItem(store, drive, M365Store.Str(session, "parent")!, M365Store.Str(session, "name")!,
                folder: false, M365Store.Str(session, "conflict") ?? "fail", content);
            return Results.Json(Render(store, drive, item, $"{http.Request.Scheme}://{http.Request.Host}"), statusCode: 201);
        });
        app.MapDelete("/upload/{id}", (string id) =>
        {
            foreach (var file in new[] { store.PathOf("uploads", id + ".json"), store.PathOf("uploads", id + ".bin") })
                if (File.Exists(file)) File.Delete(file);
            return Results.NoContent();
        });
    }

    static IResult Fail(int status, string code, string message)
        => Results.Json(new { error = new { code, message } }, statusCode: status);

    static GraphError NotFound(string what) => new(404, "itemNotFound", $"The {what} does not exist.");

    static JsonObject List(IEnumerable<JsonNode> values) => new() { ["value"] = new JsonArray(values.Select(v => v.DeepClone()).ToArray()) };

    static string Now => DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);

    // ---- $filter, $orderby, $top: the simple forms the portal sends ---------------------------

    static IEnumerable<JsonObject> Query(Call c, IEnumerable<JsonObject> items)
    {
        var filter = c.Q("$filter");
        if (filter.Length > 0)
        {
            var terms = Regex.Split(filter, " and ", RegexOptions.IgnoreCase)
                .Select(t => Regex.Match(t.Trim(), @"^(\w+) (eq|ge|gt) (?:'([^']*)'|(\S+))$")).ToList();
            if (terms.Any(t => !t.Success)) throw new GraphError(400, "BadRequest", $"Invalid filter clause: {filter}");
            items = items.Where(item => terms.All(t => Holds(item[t.Groups[1].Value], t.Groups[2].Value,
                t.Groups[3].Success ? t.Groups[3].Value : t.Groups[4].Value)));
        }
        var order = c.Q("$orderby");
        if (order.Length > 0)
            items = items.OrderBy(i => i[order.Split(' ')[0]]?.ToString() ?? "", StringComparer.OrdinalIgnoreCase);
        return items;
    }

    static bool Holds(JsonNode? value, string op, string operand)
    {
        var text = value?.ToString() ?? "";
        if (op == "eq") return string.Equals(text, operand, StringComparison.OrdinalIgnoreCase);
        if (!DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var left)
            || !DateTimeOffset.TryParse(operand, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var right))
            return false;
        // Graph compares received times to the second.
        left = left.AddTicks(-(left.Ticks % TimeSpan.TicksPerSecond));
        return op == "ge" ? left >= right : left > right;
    }

    static int Top(Call c, int fallback) => int.TryParse(c.Q("$top"), out var top) ? top : fallback;

    // ---- SharePoint sites ---------------------------------------------------------------------

    static JsonObject Site(Call c, string id) => c.Store.Read("sites", id + ".json") ?? throw NotFound("site");

    /// <summary>Application tokens reach a site through Sites.Selected and the site's own grant.</summary>
    static void Allow(Call c, string siteId, bool write)
    {
        if (c.Delegated || c.Has("Sites.ReadWrite.All", "Sites.FullControl.All", "Sites.Manage.All")) return;
        if (!write && c.Has("Sites.Read.All")) return;
        var appId = M365Store.Str(c.Token, "appid");
        var roles = (c.Has("Sites.Selected") ? c.Store.All("sitePermissions", siteId) : [])
            .Where(p => p["grantedToIdentities"]?.AsArray().Any(i => M365Store.Str(i?["application"], "id") == appId) == true)
            .SelectMany(p => p["roles"]?.AsArray().Select(r => r!.GetValue<string>()) ?? []).ToList();
        if (roles.Count == 0 || write && !roles.Any(r => r is "write" or "owner" or "fullcontrol"))
            throw new GraphError(403, "accessDenied", "Either scp or roles claim need to be present in the token, with access to this site.");
    }

    static void MapSites()
    {
        On("GET", "sites", c => Results.Json(List(c.Store.All("sites").Where(_ => c.Delegated)
            .Take(Top(c, 200)))));
        On("GET", @"sites/(?<host>[^/:]+):(?<path>/[^:]+)", c =>
        {
            var address = $"https://{c.G("host")}{c.G("path")}".TrimEnd('/');
            var site = c.Store.All("sites").FirstOrDefault(s => string.Equals(M365Store.Str(s, "webUrl")?.TrimEnd('/'), address,
                StringComparison.OrdinalIgnoreCase)) ?? throw NotFound("site");
            Allow(c, M365Store.Str(site, "id")!, write: false);
            return Results.Json(site);
        });
        On("GET", @"sites/(?<site>[^/:]+)", c =>
        {
            var site = Site(c, c.G("site"));
            Allow(c, c.G("site"), write: false);
            return Results.Json(site);
        });
        On("GET", @"sites/(?<site>[^/]+)/drives", c =>
        {
            Site(c, c.G("site"));
            Allow(c, c.G("site"), write: false);
            var drives = Drives(c.Store).Where(d => M365Store.Str(d, "siteId") == c.G("site")).ToList();
            // Every team site has its "Documents" library.
            if (drives.Count == 0) drives.Add(NewDrive(c.Store, c.G("site"), "Documents"));
            return Results.Json(List(drives.Select(d => new JsonObject { ["id"] = d["id"]!.DeepClone(), ["name"] = d["name"]!.DeepClone() })));
        });
        On("POST", @"sites/(?<site>[^/]+)/lists", c =>
        {
            Site(c, c.G("site"));
            Allow(c, c.G("site"), write: true);
            var name = M365Store.Str(c.Body, "displayName") ?? throw new GraphError(400, "invalidRequest", "displayName is required.");
            if (Drives(c.Store).Any(d => M365Store.Str(d, "siteId") == c.G("site") && string.Equals(M365Store.Str(d, "name"), name, StringComparison.OrdinalIgnoreCase)))
                throw new GraphError(409, "nameAlreadyExists", "A list with this name already exists.");
            var drive = NewDrive(c.Store, c.G("site"), name);
            return Results.Json(new JsonObject { ["id"] = M365Store.NewId(), ["displayName"] = name, ["drive"] = drive.DeepClone() }, statusCode: 201);
        });
        On("GET", @"sites/(?<site>[^/]+)/permissions", c =>
        {
            Site(c, c.G("site"));
            if (!c.Delegated) throw new GraphError(403, "accessDenied", "Only an administrator may read the site's permissions.");
            return Results.Json(List(c.Store.All("sitePermissions", c.G("site"))));
        });
        On("POST", @"sites/(?<site>[^/]+)/permissions", c =>
        {
            Site(c, c.G("site"));
            if (!c.Delegated) throw new GraphError(403, "accessDenied", "Only an administrator may grant access to the site.");
            var permission = c.Body!.DeepClone().AsObject();
            permission["id"] = M365Store.NewId();
            c.Store.Write(permission, "sitePermissions", c.G("site"), M365Store.Str(permission, "id") + ".json");
            return Results.Json(permission, statusCode: 201);
        });
        On("PATCH", @"sites/(?<site>[^/]+)/permissions/(?<id>[^/]+)", c =>
        {
            if (!c.Delegated) throw new GraphError(403, "accessDenied", "Only an administrator may change access to the site.");
            var permission = c.Store.Read("sitePermissions", c.G("site"), c.G("id") + ".json") ?? throw NotFound("permission");
            foreach (var (key, value) in c.Body!) permission[key] = value?.DeepClone();
            c.Store.Write(permission, "sitePermissions", c.G("site"), c.G("id") + ".json");
            return Results.Json(permission);
        });
    }

    static IEnumerable<JsonObject> Drives(M365Store store)
    {
        var root = store.PathOf("drives");
        if (!Directory.Exists(root)) yield break;
        foreach (var folder in Directory.EnumerateDirectories(root).Order())
            if (store.Read("drives", Path.GetFileName(folder), "drive.json") is { } drive) yield return drive;
    }

    static JsonObject NewDrive(M365Store store, string siteId, string name)
    {
        var drive = new JsonObject { ["id"] = "b!" + Guid.NewGuid().ToString("N"), ["name"] = name, ["siteId"] = siteId };
        store.Write(drive, "drives", M365Store.Str(drive, "id")!, "drive.json");
        store.Write(new JsonObject { ["id"] = "root", ["name"] = "root", ["folder"] = true, ["createdDateTime"] = Now },
            "drives", M365Store.Str(drive, "id")!, "items", "root.json");
        return drive;
    }

    // ---- drives and items ---------------------------------------------------------------------

    static JsonObject Drive(Call c, bool write)
    {
        var drive = c.Store.Read("drives", c.G("drive"), "drive.json") ?? throw NotFound("drive");
        Allow(c, M365Store.Str(drive, "siteId")!, write);
        return drive;
    }

    static JsonObject Item(M365Store store, string drive, string id)
        => store.Read("drives", drive, "items", id + ".json") ?? throw NotFound("item");

    static IEnumerable<JsonObject> Children(M365Store store, string drive, string parent)
        => store.All("drives", drive, "items").Where(i => M365Store.Str(i, "parentId") == parent);

    static JsonObject ByPath(M365Store store, string drive, string from, string path)
    {
        var item = Item(store, drive, from);
        foreach (var name in path.Split('/', StringSplitOptions.RemoveEmptyEntries))
            item = Children(store, drive, M365Store.Str(item, "id")!)
                .FirstOrDefault(i => string.Equals(M365Store.Str(i, "name"), name, StringComparison.OrdinalIgnoreCase))
                ?? throw NotFound("item");
        return item;
    }

    /// <summary>A free name in the folder: "report.pdf", else "report 1.pdf", "report 2.pdf", …</summary>
    static string FreeName(M365Store store, string drive, string parent, string name, string? except = null)
    {
        var taken = Children(store, drive, parent).Where(i => M365Store.Str(i, "id") != except)
            .Select(i => M365Store.Str(i, "name")!).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var stem = Path.GetFileNameWithoutExtension(name);
        var extension = Path.GetExtension(name);
        var candidate = name;
        for (var n = 1; taken.Contains(candidate); n++) candidate = $"{stem} {n}{extension}";
        return candidate;
    }

    static JsonObject CreateItem(M365Store store, string drive, string parent, string name, bool folder, string conflict, byte[]? content)
    {
        lock (store.Gate)
        {
            Item(store, drive, parent);
            var clash = Children(store, drive, parent).FirstOrDefault(i => string.Equals(M365Store.Str(i, "name"), name, StringComparison.OrdinalIgnoreCase));
            if (clash is not null)
            {
                if (conflict == "fail") throw new GraphError(409, "nameAlreadyExists", "An item with the same name already exists.");
                if (conflict == "replace") Remove(store, drive, M365Store.Str(clash, "id")!);
                else name = FreeName(store, drive, parent, name);
            }
            var item = new JsonObject
            {
                ["id"] = Guid.NewGuid().ToString("N").ToUpperInvariant(), ["name"] = name, ["parentId"] = parent,
                ["folder"] = folder, ["size"] = content?.Length ?? 0, ["createdDateTime"] = Now,
            };
            var id = M365Store.Str(item, "id")!;
            if (content is not null)
            {
                Directory.CreateDirectory(store.PathOf("drives", drive, "content"));
                File.WriteAllBytes(store.PathOf("drives", drive, "content", id), content);
            }
            store.Write(item, "drives", drive, "items", id + ".json");
            return item;
        }
    }

    static void Remove(M365Store store, string drive, string id)
    {
        foreach (var child in Children(store, drive, id).ToList()) Remove(store, drive, M365Store.Str(child, "id")!);
        foreach (var file in new[] { store.PathOf("drives", drive, "items", id + ".json"), store.PathOf("drives", drive, "content", id) })
            if (File.Exists(file)) File.Delete(file);
    }

    static JsonObject Render(M365Store store, string drive, JsonObject item, string baseAddress)
    {
        var d = store.Read("drives", drive, "drive.json")!;
        var site = store.Read("sites", M365Store.Str(d, "siteId")! + ".json");
        var names = new List<string>();
        for (var at = item; M365Store.Str(at, "id") != "root"; at = Item(store, drive, M365Store.Str(at, "parentId")!))
            names.Insert(0, M365Store.Str(at, "name")!);
        var id = M365Store.Str(item, "id")!;
        var result = new JsonObject
        {
            ["id"] = id, ["name"] = M365Store.Str(item, "name"), ["size"] = item["size"]?.DeepClone(),
            ["createdDateTime"] = item["createdDateTime"]?.DeepClone(),
            ["webUrl"] = $"{M365Store.Str(site, "webUrl")}/{Uri.EscapeDataString(M365Store.Str(d, "name")!)}"
                         + string.Concat(names.Select(n => "/" + Uri.EscapeDataString(n))),
        };
        if (M365Store.Str(item, "parentId") is { } parent)
            result["parentReference"] = new JsonObject { ["id"] = parent, ["driveId"] = drive };
        if (item["folder"]?.GetValue<bool>() == true)
            result["folder"] = new JsonObject { ["childCount"] = Children(store, drive, id).Count() };
        else
            result["file"] = new JsonObject { ["mimeType"] = MimeType(M365Store.Str(item, "name")!) };
        return result;
    }

    static string MimeType(string name) => Path.GetExtension(name).ToLowerInvariant() switch
    {
        ".pdf" => "application/pdf", ".jpg" or ".jpeg" => "image/jpeg", ".png" => "image/png", ".txt" => "text/plain",
        ".docx" => "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
        ".xlsx" => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
        _ => "application/octet-stream",
    };

    const string ItemAt = @"drives/(?<drive>[^/]+)/items/(?<item>[^/:]+)";

    static void MapDrives()
    {
        On("GET", ItemAt, c =>
        {
            Drive(c, write: false);
            return Results.Json(Render(c.Store, c.G("drive"), Item(c.Store, c.G("drive"), c.G("item")), c.Base));
        });
        On("GET", ItemAt + @":(?<path>/[^:]*):?", c =>
        {
            Drive(c, write: false);
            return Results.Json(Render(c.Store, c.G("drive"), ByPath(c.Store, c.G("drive"), c.G("item"), c.G("path")), c.Base));
        });
        On("GET", ItemAt + "/children", c =>
        {
            Drive(c, write: false);
            Item(c.Store, c.G("drive"), c.G("item"));
            return Results.Json(List(Children(c.Store, c.G("drive"), c.G("item")).Take(Top(c, 200))
                .Select(i => Render(c.Store, c.G("drive"), i, c.Base))));
        });
        On("POST", ItemAt + "/children", c =>
        {
            Drive(c, write: true);
            var name = M365Store.Str(c.Body, "name") ?? throw new GraphError(400, "invalidRequest", "A name is required.");
            if (c.Body!["folder"] is null) throw new GraphError(400, "invalidRequest", "Only folders are made this way.");
            var item = CreateItem(c.Store, c.G("drive"), c.G("item"), name, folder: true,
                M365Store.Str(c.Body, "@microsoft.graph.conflictBehavior") ?? "fail", null);
            return Results.Json(Render(c.Store, c.G("drive"), item, c.Base), statusCode: 201);
        });
        On("PATCH", ItemAt, c =>
        {
            Drive(c, write: true);
            var drive = c.G("drive");
            lock (c.Store.Gate)
            {
                var item = Item(c.Store, drive, c.G("item"));
                var parent = M365Store.Str(c.Body?["parentReference"], "id") ?? M365Store.Str(item, "parentId")!;
                var name = M365Store.Str(c.Body, "name") ?? M365Store.Str(item, "name")!;
                Item(c.Store, drive, parent);
                var free = FreeName(c.Store, drive, parent, name, except: M365Store.Str(item, "id"));
                if (free != name && c.Q("@microsoft.graph.conflictBehavior") != "rename")
                    throw new GraphError(409, "nameAlreadyExists", "An item with the same name already exists.");
                item["parentId"] = parent;
                item["name"] = free;
                c.Store.Write(item, "drives", drive, "items", c.G("item") + ".json");
                return Results.Json(Render(c.Store, drive, item, c.Base));
            }
        });
        On("DELETE", ItemAt, c =>
        {
            Drive(c, write: true);
            Item(c.Store, c.G("drive"), c.G("item"));
            lock (c.Store.Gate) Remove(c.Store, c.G("drive"), c.G("item"));
            return Results.NoContent();
        });
        // Deleted for good, without the recycle bin.
        On("POST", ItemAt + "/permanentDelete", c =>
        {
            Drive(c, write: true);
            Item(c.Store, c.G("drive"), c.G("item"));
            lock (c.Store.Gate) Remove(c.Store, c.G("drive"), c.G("item"));
            return Results.NoContent();
        });
        On("GET", ItemAt + "/content", c =>
        {
            Drive(c, write: false);
            var item = Item(c.Store, c.G("drive"), c.G("item"));
            var file = c.Store.PathOf("drives", c.G("drive"), "content", c.G("item"));
            if (!File.Exists(file)) throw NotFound("file content");
            return Results.File(File.ReadAllBytes(file), MimeType(M365Store.Str(item, "name")!));
        });
        On("POST", ItemAt + @":/(?<name>[^:/]+):/createUploadSession", c =>
        {
            Drive(c, write: true);
            Item(c.Store, c.G("drive"), c.G("item"));
            var id = Guid.NewGuid().ToString("N");
            var expires = DateTimeOffset.UtcNow.AddHours(1).ToString("o", CultureInfo.InvariantCulture);
            c.Store.Write(new JsonObject
            {
                ["kind"] = "drive", ["drive"] = c.G("drive"), ["parent"] = c.G("item"), ["name"] = c.G("name"),
                ["conflict"] = M365Store.Str(c.Body?["item"], "@microsoft.graph.conflictBehavior") ?? "fail",
                ["expirationDateTime"] = expires,
            }, "uploads", id + ".json");
            return Results.Json(new { uploadUrl = $"{c.Base}/upload/{id}", expirationDateTime = expires });
        });
    }

    // ---- users and photos ---------------------------------------------------------------------

    static JsonObject UserOf(Call c) => c.Store.User(c.G("user"))
        ?? throw new GraphError(404, "Request_ResourceNotFound", $"Resource '{c.G("user")}' does not exist.");

    static void MapUsers()
    {
        On("GET", "users", c =>
        {
            if (!c.Has("User.Read.All", "Directory.Read.All"))
                throw new GraphError(403, "Authorization_RequestDenied", "Insufficient privileges to complete the operation.");
            IEnumerable<JsonObject> users = Query(c, c.Store.All("users"));
            var search = Regex.Matches(c.Q("$search"), "\"(\\w+):([^\"]*)\"");
            if (search.Count > 0)
                users = users.Where(u => search.Any(s => (M365Store.Str(u, s.Groups[1].Value) ?? "")
                    .Contains(s.Groups[2].Value, StringComparison.OrdinalIgnoreCase)));
            var all = users.ToList();
            var skip = int.TryParse(c.Q("$skiptoken"), out var s) ? s : 0;
            var top = Top(c, 100);
            var result = List(all.Skip(skip).Take(top));
            if (c.Q("$count") == "true") result["@odata.count"] = all.Count;
            if (skip + top < all.Count)
            {
                // Graph's own next link, with the position as the skip token.
                var query = c.Http.Request.Query.Where(q => q.Key != "$skiptoken")
                    .Select(q => $"{Uri.EscapeDataString(q.Key)}={Uri.EscapeDataString(q.Value.ToString())}")
                    .Append($"$skiptoken={skip + top}");
                result["@odata.nextLink"] = "https://graph.microsoft.com/v1.0/users?" + string.Join('&', query);
            }
            return Results.Json(result);
        });
        On("GET", @"users/(?<user>[^/]+)", c =>
        {
            if (!c.Has("User.Read.All", "Directory.Read.All"))
                throw new GraphError(403, "Authorization_RequestDenied", "Insufficient privileges to complete the operation.");
            return Results.Json(UserOf(c));
        });
        On("GET", @"users/(?<user>[^/]+)/(photo|photos/[^/]+)/\$value", c =>
        {
            if (!c.Has("ProfilePhoto.Read.All", "User.Read.All"))
                throw new GraphError(403, "Authorization_RequestDenied", "Insufficient privileges to complete the operation.");
            var id = M365Store.Str(UserOf(c), "id")!;
            foreach (var (extension, type) in new[] { (".jpg", "image/jpeg"), (".png", "image/png"), (".gif", "image/gif") })
                if (File.Exists(c.Store.PathOf("users", id + extension)))
                    return Results.File(File.ReadAllBytes(c.Store.PathOf("users", id + extension)), type);
            throw new GraphError(404, "ImageNotFound", "The photo wasn't found.");
        });
    }

    // ---- mail ---------------------------------------------------------------------------------

    static readonly Dictionary<string, string> WellKnown = new(StringComparer.OrdinalIgnoreCase)
    {
        ["inbox"] = "Inbox", ["sentitems"] = "Sent Items", ["drafts"] = "Drafts",
    };

    static string Mailbox(Call c) => M365Store.Str(UserOf(c), "id")!;

    static string FolderOf(Call c, string box, string folder)
    {
        if (WellKnown.ContainsKey(folder)) return folder.ToLowerInvariant();
        return c.Store.Read("mail", box, "folders", folder + ".json") is not null ? folder
            : throw new GraphError(404, "ErrorItemNotFound", "The specified folder could not be found in the store.");
    }

    /// <summary>Every message of the mailbox, in its folder; a message's id is its file name.</summary>
    static IEnumerable<(string Folder, string Id, JsonObject Message)> Messages(M365Store store, string box)
    {
        var root = store.PathOf("mail", box);
        if (!Directory.Exists(root)) yield break;
        foreach (var folder in Directory.EnumerateDirectories(root).Select(Path.GetFileName).Where(f => f != "folders").Order())
            foreach (var file in Directory.EnumerateFiles(Path.Combine(root, folder!), "*.json").Order())
                if (JsonNode.Parse(File.ReadAllText(file)) is JsonObject message)
                    yield return (folder!, Path.GetFileNameWithoutExtension(file), message);
    }

    /// <summary>A stored message as Graph lists it: ids for its attachments, hasAttachments computed, without the bytes.</summary>
    static JsonObject Show(JsonObject message, string id)
    {
        var shown = message.DeepClone().AsObject();
        shown["id"] = id;
        var attachments = message["attachments"]?.AsArray() ?? [];
        shown["hasAttachments"] = attachments.Count > 0;
        shown.Remove("attachments");
        return shown;
    }

    static (string Folder, JsonObject Message) Message(Call c, string box)
        => Messages(c.Store, box).FirstOrDefault(m => m.Id == c.G("message")) is { Message: not null } found
            ? (found.Folder, found.Message)
            : throw new GraphError(404, "ErrorItemNotFound", "The specified object was not found in the store.");

    static void AddAttachment(M365Store store, string box, string message, string name, string contentType, byte[] content)
    {
        var (folder, _, stored) = Messages(store, box).First(m => m.Id == message);
        var list = stored["attachments"] as JsonArray ?? [];
        list.Add(new JsonObject { ["name"] = name, ["contentType"] = contentType, ["contentBytes"] = Convert.ToBase64String(content) });
        stored["attachments"] = list;
        store.Write(stored, "mail", box, folder, message + ".json");
    }

    static void Send(Call c, string box, JsonNode what)
    {
        var stamp = DateTimeOffset.UtcNow.ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture);
        c.Store.Write(new JsonObject { ["from"] = M365Store.Str(UserOf(c), "mail"), ["sentDateTime"] = Now, ["message"] = what.DeepClone() },
            "sent", $"{stamp}-{Guid.NewGuid():N}.json");
    }

    static void MapMail()
    {
        On("POST", @"users/(?<user>[^/]+)/sendMail", async c =>
        {
            var box = Mailbox(c);
            if (c.Body is { } body)
            {
                if (body["message"]?["toRecipients"] is not JsonArray { Count: > 0 } to
                    || to.Any(r => !Regex.IsMatch(M365Store.Str(r?["emailAddress"], "address") ?? "", @"^[^@\s]+@[^@\s]+\.[^@\s]+$")))
                    throw new GraphError(400, "ErrorInvalidRecipients", "At least one recipient is not valid.");
                Send(c, box, body["message"]!);
                if (body["saveToSentItems"]?.GetValue<bool>() != false)
                    c.Store.Write(body["message"]!.DeepClone(), "mail", box, "sentitems", Guid.NewGuid().ToString("N") + ".json");
            }
            else
            {
                // A whole MIME message, base64-encoded.
                var mime = Encoding.UTF8.GetString(Convert.FromBase64String(await new StreamReader(c.Http.Request.Body).ReadToEndAsync()));
                Send(c, box, new JsonObject { ["mime"] = mime });
            }
            return Results.Accepted();
        });
        On("GET", @"users/(?<user>[^/]+)/messages", c =>
        {
            var box = Mailbox(c);
            var found = Messages(c.Store, box).Where(m => m.Folder != "drafts");
            var search = c.Q("$search").Trim('"');
            if (search.Length > 0)
            {
                var words = Regex.Split(search, " OR ", RegexOptions.IgnoreCase).Select(w => w.Split(':').Last().Trim('"', ' '));
                found = found.Where(m => words.Any(w => m.Message.ToJsonString().Contains(w, StringComparison.OrdinalIgnoreCase)));
            }
            return Results.Json(List(found.OrderByDescending(m => M365Store.Str(m.Message, "receivedDateTime"))
                .Take(Top(c, 10)).Select(m => Show(m.Message, m.Id))));
        });
        On("POST", @"users/(?<user>[^/]+)/messages", async c =>
        {
            var box = Mailbox(c);
            var id = Guid.NewGuid().ToString("N");
            JsonObject draft = c.Body?.DeepClone().AsObject()
                ?? new JsonObject { ["mime"] = Encoding.UTF8.GetString(Convert.FromBase64String(await new StreamReader(c.Http.Request.Body).ReadToEndAsync())) };
            c.Store.Write(draft, "mail", box, "drafts", id + ".json");
            return Results.Json(Show(draft, id), statusCode: 201);
        });
        On("DELETE", @"users/(?<user>[^/]+)/messages/(?<message>[^/]+)", c =>
        {
            var box = Mailbox(c);
            var (folder, _) = Message(c, box);
            File.Delete(c.Store.PathOf("mail", box, folder, c.G("message") + ".json"));
            return Results.NoContent();
        });
        On("POST", @"users/(?<user>[^/]+)/messages/(?<message>[^/]+)/send", c =>
        {
            var box = Mailbox(c);
            var (folder, message) = Message(c, box);
            Send(c, box, message);
            File.Move(c.Store.PathOf("mail", box, folder, c.G("message") + ".json"), c.Store.PathOf("mail", box, "sentitems", c.G("message") + ".json"));
            return Results.Accepted();
        });
        On("POST", @"users/(?<user>[^/]+)/messages/(?<message>[^/]+)/move", c =>
        {
            var box = Mailbox(c);
            var (folder, message) = Message(c, box);
            var target = FolderOf(c, box, M365Store.Str(c.Body, "destinationId") ?? "");
            Directory.CreateDirectory(c.Store.PathOf("mail", box, target));
            File.Move(c.Store.PathOf("mail", box, folder, c.G("message") + ".json"), c.Store.PathOf("mail", box, target, c.G("message") + ".json"));
            return Results.Json(Show(message, c.G("message")), statusCode: 201);
        });
        On("GET", @"users/(?<user>[^/]+)/messages/(?<message>[^/]+)/attachments", c =>
        {
            var (_, message) = Message(c, Mailbox(c));
            return Results.Json(List((message["attachments"]?.AsArray() ?? []).Select((a, i) => (JsonNode)new JsonObject
            {
                ["@odata.type"] = "#microsoft.graph.fileAttachment", ["id"] = $"att{i}", ["name"] = M365Store.Str(a, "name"),
                ["contentType"] = M365Store.Str(a, "contentType"), ["isInline"] = a?["isInline"]?.GetValue<bool>() ?? false,
                ["size"] = Convert.FromBase64String(M365Store.Str(a, "contentBytes") ?? "").Length,
            })));
        });
        On("GET", @"users/(?<user>[^/]+)/messages/(?<message>[^/]+)/attachments/att(?<n>\d+)/\$value", c =>
        {
            var (_, message) = Message(c, Mailbox(c));
            var attachment = (message["attachments"]?.AsArray() ?? []).ElementAtOrDefault(int.Parse(c.G("n")))
                ?? throw new GraphError(404, "ErrorItemNotFound", "The attachment was not found.");
            return Results.File(Convert.FromBase64String(M365Store.Str(attachment, "contentBytes") ?? ""),
                M365Store.Str(attachment, "contentType") ?? "application/octet-stream");
        });
        On("POST", @"users/(?<user>[^/]+)/messages/(?<message>[^/]+)/attachments", c =>
        {
            var box = Mailbox(c);
            Message(c, box);
            AddAttachment(c.Store, box, c.G("message"), M365Store.Str(c.Body, "name") ?? "attachment",
                M365Store.Str(c.Body, "contentType") ?? "application/octet-stream", Convert.FromBase64String(M365Store.Str(c.Body, "contentBytes") ?? ""));
            return Results.Json(new { }, statusCode: 201);
        });
        On("POST", @"users/(?<user>[^/]+)/messages/(?<message>[^/]+)/attachments/createUploadSession", c =>
        {
            var box = Mailbox(c);
            Message(c, box);
            var item = c.Body?["AttachmentItem"] ?? c.Body?["attachmentItem"];
            var id = Guid.NewGuid().ToString("N");
            c.Store.Write(new JsonObject
            {
                ["kind"] = "attachment", ["user"] = box, ["message"] = c.G("message"), ["name"] = M365Store.Str(item, "name"),
                ["contentType"] = M365Store.Str(item, "contentType"),
            }, "uploads", id + ".json");
            return Results.Json(new { uploadUrl = $"{c.Base}/upload/{id}" }, statusCode: 201);
        });
        On("GET", @"users/(?<user>[^/]+)/mailFolders", c =>
        {
            var box = Mailbox(c);
            var folders = WellKnown.Select(w => new JsonObject { ["id"] = w.Key, ["displayName"] = w.Value })
                .Concat(c.Store.All("mail", box, "folders"));
            return Results.Json(List(Query(c, folders)));
        });
        On("POST", @"users/(?<user>[^/]+)/mailFolders", c =>
        {
            var box = Mailbox(c);
            var name = M365Store.Str(c.Body, "displayName") ?? "";
            if (c.Store.All("mail", box, "folders").Any(f => string.Equals(M365Store.Str(f, "displayName"), name, StringComparison.OrdinalIgnoreCase)))
                throw new GraphError(409, "ErrorFolderExists", "A folder with the specified name already exists.");
            var folder = new JsonObject { ["id"] = Guid.NewGuid().ToString("N"), ["displayName"] = name };
            c.Store.Write(folder, "mail", box, "folders", M365Store.Str(folder, "id") + ".json");
            return Results.Json(folder, statusCode: 201);
        });
        On("GET", @"users/(?<user>[^/]+)/mailFolders/(?<folder>[^/]+)", c =>
        {
            var box = Mailbox(c);
            var id = FolderOf(c, box, c.G("folder"));
            return Results.Json(new JsonObject { ["id"] = id, ["displayName"] = WellKnown.GetValueOrDefault(id) ?? M365Store.Str(c.Store.Read("mail", box, "folders", id + ".json"), "displayName") });
        });
        On("GET", @"users/(?<user>[^/]+)/mailFolders/(?<folder>[^/]+)/messages", c =>
        {
            var box = Mailbox(c);
            var folder = FolderOf(c, box, c.G("folder"));
            var found = Messages(c.Store, box).Where(m => m.Folder == folder).ToList();
            var ids = found.ToDictionary(m => m.Message, m => m.Id, ReferenceEqualityComparer.Instance);
            return Results.Json(List(Query(c, found.Select(m => m.Message)).Take(Top(c, 10)).Select(m => Show(m, ids[m]))));
        });
    }

    // ---- applications, service principals and grants (the guided setup) --------------------------

    static JsonObject AppByObjectId(Call c, string id) => c.Store.Read("applications", id + ".json")
        ?? throw new GraphError(404, "Request_ResourceNotFound", $"Resource '{id}' does not exist.");

    static JsonObject ShowApp(JsonObject app)
    {
        var shown = app.DeepClone().AsObject();
        // A certificate's thumbprint and end come from the certificate itself.
        foreach (var key in shown["keyCredentials"]?.AsArray() ?? [])
        {
            if (M365Store.Str(key, "key") is not { } der) continue;
            using var certificate = System.Security.Cryptography.X509Certificates.X509CertificateLoader.LoadCertificate(Convert.FromBase64String(der));
            key!["customKeyIdentifier"] = Convert.ToBase64String(Convert.FromHexString(certificate.Thumbprint));
            key["endDateTime"] = certificate.NotAfter.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);
            key["keyId"] ??= M365Store.NewId();
        }
        return shown;
    }

    static void NeedsAdmin(Call c)
    {
        if (!c.Delegated) throw new GraphError(403, "Authorization_RequestDenied", "Insufficient privileges to complete the operation.");
    }

    static void MapDirectory()
    {
        On("GET", "applications", c =>
        {
            if (!c.Has("Application.Read.All", "Application.ReadWrite.All"))
                throw new GraphError(403, "Authorization_RequestDenied", "Insufficient privileges to complete the operation.");
            return Results.Json(List(Query(c, c.Store.All("applications")).Select(ShowApp)));
        });
        On("POST", "applications", c =>
        {
            NeedsAdmin(c);
            var app = c.Body!.DeepClone().AsObject();
            app["id"] = M365Store.NewId();
            app["appId"] = M365Store.NewId();
            app["createdDateTime"] = Now;
            app["keyCredentials"] ??= new JsonArray();
            c.Store.Write(app, "applications", M365Store.Str(app, "id") + ".json");
            return Results.Json(ShowApp(app), statusCode: 201);
        });
        On("GET", @"applications\(appId='(?<appId>[^']+)'\)", c =>
        {
            if (!c.Has("Application.Read.All", "Application.ReadWrite.All"))
                throw new GraphError(403, "Authorization_RequestDenied", "Insufficient privileges to complete the operation.");
            return Results.Json(ShowApp(c.Store.App(c.G("appId"))
                ?? throw new GraphError(404, "Request_ResourceNotFound", $"Resource '{c.G("appId")}' does not exist.")));
        });
        On("GET", @"applications/(?<id>[^/(]+)", c =>
        {
            if (!c.Has("Application.Read.All", "Application.ReadWrite.All"))
                throw new GraphError(403, "Authorization_RequestDenied", "Insufficient privileges to complete the operation.");
            return Results.Json(ShowApp(AppByObjectId(c, c.G("id"))));
        });
        On("PATCH", @"applications/(?<id>[^/(]+)", c =>
        {
            NeedsAdmin(c);
            var app = AppByObjectId(c, c.G("id"));
            foreach (var (key, value) in c.Body!) app[key] = value?.DeepClone();
            c.Store.Write(app, "applications", c.G("id") + ".json");
            return Results.NoContent();
        });
        On("GET", @"servicePrincipals\(appId='(?<appId>[^']+)'\)", c => Results.Json(c.Store.ServicePrincipal(c.G("appId"))
            ?? throw new GraphError(404, "Request_ResourceNotFound", $"Resource '{c.G("appId")}' does not exist.")));
        On("POST", "servicePrincipals", c =>
        {
            NeedsAdmin(c);
            var appId = M365Store.Str(c.Body, "appId") ?? "";
            if (c.Store.App(appId) is null)
                throw new GraphError(400, "Request_BadRequest", $"The appId '{appId}' of the service principal does not reference a valid application object.");
            if (c.Store.ServicePrincipal(appId) is not null)
                throw new GraphError(409, "Request_MultipleObjectsWithSameKeyValue", "The service principal already exists.");
            var sp = new JsonObject { ["id"] = M365Store.NewId(), ["appId"] = appId };
            c.Store.Write(sp, "servicePrincipals", M365Store.Str(sp, "id") + ".json");
            return Results.Json(sp, statusCode: 201);
        });
        On("GET", @"servicePrincipals/(?<id>[^/(]+)/appRoleAssignments", c =>
            Results.Json(List(c.Store.All("appRoleAssignments", c.G("id")))));
        On("POST", @"servicePrincipals/(?<id>[^/(]+)/appRoleAssignments", c =>
        {
            NeedsAdmin(c);
            if (!File.Exists(c.Store.PathOf("servicePrincipals", c.G("id") + ".json")))
                throw new GraphError(400, "Request_BadRequest", "The principal does not reference a valid service principal.");
            var assignment = c.Body!.DeepClone().AsObject();
            assignment["id"] = Guid.NewGuid().ToString("N");
            assignment["createdDateTime"] = Now;
            c.Store.Write(assignment, "appRoleAssignments", c.G("id"), M365Store.Str(assignment, "id") + ".json");
            return Results.Json(assignment, statusCode: 201);
        });
        On("DELETE", @"servicePrincipals/(?<id>[^/(]+)/appRoleAssignments/(?<assignment>[^/]+)", c =>
        {
            NeedsAdmin(c);
            var file = c.Store.PathOf("appRoleAssignments", c.G("id"), c.G("assignment") + ".json");
            if (!File.Exists(file)) throw new GraphError(404, "Request_ResourceNotFound", "The assignment does not exist.");
            File.Delete(file);
            return Results.NoContent();
        });
        On("GET", "oauth2PermissionGrants", c => Results.Json(List(Query(c, c.Store.All("oauth2PermissionGrants")))));
        On("POST", "oauth2PermissionGrants", c =>
        {
            NeedsAdmin(c);
            var grant = c.Body!.DeepClone().AsObject();
            grant["id"] = Guid.NewGuid().ToString("N");
            c.Store.Write(grant, "oauth2PermissionGrants", M365Store.Str(grant, "id") + ".json");
            return Results.Json(grant, statusCode: 201);
        });
        On("PATCH", @"oauth2PermissionGrants/(?<id>[^/]+)", c =>
        {
            NeedsAdmin(c);
            var grant = c.Store.Read("oauth2PermissionGrants", c.G("id") + ".json")
                ?? throw new GraphError(404, "Request_ResourceNotFound", "The grant does not exist.");
            foreach (var (key, value) in c.Body!) grant[key] = value?.DeepClone();
            c.Store.Write(grant, "oauth2PermissionGrants", c.G("id") + ".json");
            return Results.NoContent();
        });
    }
}
