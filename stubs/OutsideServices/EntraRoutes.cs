// Stand-in for Microsoft Entra ID, the sign-in service of Microsoft 365: a tenant's OpenID
// configuration (found by domain or tenant id from m365/tenant.json), the token endpoint for the
// client-credentials grant with a certificate assertion (checked against the app's certificates)
// and for the device-code grant, the device-code endpoint, and a plain page where a user of
// m365/users "signs in" with the code. Tokens are signed by the stand-in and only it reads them.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;

public static class EntraRoutes
{
    public static void Map(WebApplication app, string dataDirectory)
    {
        var store = new M365Store(dataDirectory);

        app.MapGet("/{tenant}/v2.0/.well-known/openid-configuration", (HttpContext ctx, string tenant) =>
        {
            var id = store.TenantOf(tenant);
            if (id is null)
                return Error(400, "invalid_tenant", $"AADSTS90002: Tenant '{tenant}' not found.");
            var authority = $"{ctx.Request.Scheme}://{ctx.Request.Host}/{id}";
            return Results.Json(new
            {
                issuer = $"{authority}/v2.0",
                authorization_endpoint = $"{authority}/oauth2/v2.0/authorize",
                token_endpoint = $"{authority}/oauth2/v2.0/token",
                device_authorization_endpoint = $"{authority}/oauth2/v2.0/devicecode",
                jwks_uri = $"{ctx.Request.Scheme}://{ctx.Request.Host}/{id}/discovery/v2.0/keys",
                response_types_supported = new[] { "code" },
                subject_types_supported = new[] { "pairwise" },
                id_token_signing_alg_values_supported = new[] { "RS256" },
            });
        });

        app.MapPost("/{tenant}/oauth2/v2.0/devicecode", async (HttpContext ctx, string tenant) =>
        {
            var form = await ctx.Request.ReadFormAsync();
            var id = store.TenantOf(tenant);
            if (id is null)
                return Error(400, "invalid_tenant", $"AADSTS90002: Tenant '{tenant}' not found.");
            var deviceCode = M365Store.B64(RandomNumberGenerator.GetBytes(24));
            var userCode = RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 9);
            store.Write(new JsonObject
            {
                ["tenant"] = id, ["userCode"] = userCode, ["scope"] = form["scope"].ToString(),
                ["clientId"] = form["client_id"].ToString(),
                ["expires"] = DateTimeOffset.UtcNow.AddMinutes(15).ToUnixTimeSeconds(),
            }, "devicecodes", deviceCode + ".json");
            var verification = $"{ctx.Request.Scheme}://{ctx.Request.Host}/devicelogin";
            return Results.Json(new
            {
                device_code = deviceCode, user_code = userCode, verification_uri = verification,
                expires_in = 900, interval = 5,
                message = $"To sign in, use a web browser to open the page {verification} and enter the code {userCode} to authenticate.",
            });
        });

        // The page where the administrator signs in with the code, as a user of m365/users.
        app.MapGet("/devicelogin", () => Results.Content(
            "<form method=post><label>Code <input name=code></label> <label>Account <input name=account></label> <button>Sign in</button></form>",
            "text/html"));
        app.MapPost("/devicelogin", async (HttpContext ctx) =>
        {
            var form = await ctx.Request.ReadFormAsync();
            // The account is taken as named, with no password or other sign-in. Entra has the user
            // authenticate before the code counts.
            var user = store.User(form["account"].ToString());
            var folder = store.PathOf("devicecodes");
            var code = form["code"].ToString().Trim().ToUpperInvariant();
            var file = Directory.Exists(folder)
                ? Directory.EnumerateFiles(folder, "*.json")
                    .FirstOrDefault(f => M365Store.Str(JsonNode.Parse(File.ReadAllText(f)), "userCode") == code)
                : null;
            if (user is null || file is null)
                return Results.Content("Unknown code or account.", "text/plain", Encoding.UTF8, 400);
            var entry = JsonNode.Parse(File.ReadAllText(file))!.AsObject();
            entry["account"] = M365Store.Str(user, "id");
            entry["declined"] = form["decline"].Count > 0;
            File.WriteAllText(file, entry.ToJsonString());
            return Results.Content("You are signed in. You can close this page.", "text/plain");
        });

        app.MapPost("/{tenant}/oauth2/v2.0/token", async (HttpContext ctx, string tenant) =>
        {
            var form = await ctx.Request.ReadFormAsync();
            var id = store.TenantOf(tenant);
            if (id is null)
                return Error(400, "invalid_tenant", $"AADSTS90002: Tenant '{tenant}' not found.");
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            switch (form["grant_type"].ToString())
            {
                case "urn:ietf:params:oauth:grant-type:device_code":
                {
                    var code = store.Read("devicecodes", form["device_code"].ToString() + ".json");
                    if (code is null || M365Store.Str(code, "tenant") != id)
                        return Error(400, "bad_verification_code", "AADSTS70019: The device code is not known.");
                    if (code["expires"]!.GetValue<long>() < now)
                        return Error(400, "expired_token", "AADSTS70020: The device code has expired.");
                    if (code["declined"]?.GetValue<bool>() == true)
                        return Error(400, "authorization_declined", "AADSTS70000: The user declined the sign-in.");
                    if (M365Store.Str(code, "account") is not { } account || store.User(account) is not { } user)
                        return Error(400, "authorization_pending", "AADSTS70016: The user has not signed in yet.");
                    File.Delete(store.PathOf("devicecodes", form["device_code"].ToString() + ".json"));
                    var claims = new JsonObject
                    {
                        ["tid"] = id, ["oid"] = M365Store.Str(user, "id"), ["name"] = M365Store.Str(user, "displayName"),
                        ["upn"] = M365Store.Str(user, "userPrincipalName"), ["scp"] = M365Store.Str(code, "scope"),
                        ["wids"] = user["wids"]?.DeepClone() ?? new JsonArray(),
                        ["iat"] = now, ["exp"] = now + 3600,
                    };
                    return Token(store.IssueToken(claims));
                }
                case "client_credentials":
                {
                    var clientId = form["client_id"].ToString();
                    var application = store.App(clientId);
                    if (application is null)
                        return Error(400, "unauthorized_client",
                            $"AADSTS700016: Application with identifier '{clientId}' was not found in the directory.");
                    if (!AssertionSignedByApp(form["client_assertion"].ToString(), application))
                        return Error(401, "invalid_client",
                            "AADSTS700027: The certificate with identifier used to sign the client assertion is not registered on application.");
                    // The scope field is ignored and the audience is always Microsoft Graph. Entra
                    // takes the resource from the scope, which must end in "/.default".
                    var claims = new JsonObject
                    {
                        ["tid"] = id, ["appid"] = clientId, ["aud"] = "https://graph.microsoft.com",
                        ["roles"] = new JsonArray(store.RolesOf(clientId).Select(r => (JsonNode)r!).ToArray()),
                        ["iat"] = now, ["exp"] = now + 3600,
                    };
                    return Token(store.IssueToken(claims));
                }
                default:
                    return Error(400, "unsupported_grant_type", "AADSTS70003: The grant type is not supported.");
            }
        });
    }

    static IResult Token(string token)
        => Results.Json(new { token_type = "Bearer", expires_in = 3599, ext_expires_in = 3599, access_token = token });

    static IResult Error(int status, string error, string description)
        => Results.Json(new { error, error_description = description, error_codes = Array.Empty<int>() }, statusCode: status);

    /// <summary>
    /// Whether the assertion (a JWT) is signed by one of the certificates on the app, and still valid.
    /// </summary>
    static bool AssertionSignedByApp(string assertion, JsonObject application)
    {
        var parts = assertion.Split('.');
        if (parts.Length != 3) return false;
        try
        {
            var header = JsonNode.Parse(M365Store.FromB64(parts[0]))!;
            var payload = JsonNode.Parse(M365Store.FromB64(parts[1]))!;
            // The expiry may be written as a number or as a string of digits.
            if (!long.TryParse(payload["exp"]?.ToString(), out var exp) || exp < DateTimeOffset.UtcNow.ToUnixTimeSeconds()) return false;
            var padding = M365Store.Str(header, "alg") == "PS256" ? RSASignaturePadding.Pss : RSASignaturePadding.Pkcs1;
            var data = Encoding.ASCII.GetBytes($"{parts[0]}.{parts[1]}");
            var signature = M365Store.FromB64(parts[2]);
            foreach (var key in application["keyCredentials"]?.AsArray() ?? [])
            {
                if (M365Store.Str(key, "key") is not { } der) continue;
                using var certificate = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(der));
                using var rsa = certificate.GetRSAPublicKey();
                if (rsa?.VerifyData(data, signature, HashAlgorithmName.SHA256, padding) == true) return true;
            }
        }
        catch (Exception e) when (e is FormatException or CryptographicException or System.Text.Json.JsonException
                                      or InvalidOperationException)
        {
        }
        return false;
    }
}
