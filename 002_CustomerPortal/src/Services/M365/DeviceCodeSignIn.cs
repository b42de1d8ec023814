using System.Text.Json;
using Microsoft.Extensions.Options;

namespace CustomerPortal.Services.M365;

/// <summary>The code and address Microsoft gave for signing in on another device.</summary>
public sealed record DeviceCodeStart(string DeviceCode, string UserCode, string VerificationUri,
    int IntervalSeconds, DateTimeOffset ExpiresAt, string? Message);

/// <summary>
/// One look whether the sign-in went through: still pending, a delegated access token, or the
/// error Microsoft gave.
/// </summary>
public sealed record DeviceCodePoll(bool Pending, string? AccessToken, DateTimeOffset? ExpiresAt,
    string? Error, string? ErrorDescription);

/// <summary>Microsoft refused to start a sign-in with a code.</summary>
public class DeviceCodeException(string error, string? description)
    : Exception(description ?? error)
{
    public string Error { get; } = error;
    public string? Description { get; } = description;
}

/// <summary>
/// An administrator's sign-in with a code (the OAuth device authorization grant) at the sign-in
/// authority of the settings, for the guided setup. The delegated token it gives is held by the
/// setup run only.
/// </summary>
public class DeviceCodeSignIn(IHttpClientFactory httpFactory, IOptions<Microsoft365Defaults> options, TimeProvider clock)
{
    /// <summary>Microsoft's public client for Graph command-line sign-ins, known in every tenant.</summary>
    public const string ClientId = "14d82eec-204b-4c2f-b7e8-296a70dab67e";

    /// <summary>What the setup does as the administrator.</summary>
    public static readonly string[] Scopes =
    [
        "Application.ReadWrite.All", "AppRoleAssignment.ReadWrite.All", "DelegatedPermissionGrant.ReadWrite.All",
        "Sites.FullControl.All", "User.Read.All", "openid", "profile"
    ];

    /// <summary>
    /// The directory roles (template ids, the token's <c>wids</c>) that may grant admin consent:
    /// Global, Privileged Role, Cloud Application and Application Administrator.
    /// </summary>
    public static readonly string[] ConsentRoles =
    [
        "62e90394-69f5-4237-9190-012177145e10", "e8611ab8-c189-46e8-94e1-60213ab1f814",
        "158c047a-c907-4556-b7ef-446551a6b5f7", "9b895d92-2cd3-44c7-9d02-a6ac2d5ea5c3"
    ];

    public async Task<DeviceCodeStart> StartAsync(string tenantId, CancellationToken ct)
    {
        var answer = await PostAsync(tenantId, "devicecode", new()
        {
            ["client_id"] = ClientId,
            ["scope"] = string.Join(' ', Scopes),
        }, ct);
        if (Str(answer, "error") is { } error)
            throw new DeviceCodeException(error, Str(answer, "error_description"));
        return new DeviceCodeStart(
            Str(answer, "device_code") ?? throw new DeviceCodeException("invalid_response", null),
            Str(answer, "user_code") ?? "",
            Str(answer, "verification_uri") ?? "",
            Int(answer, "interval") ?? 5,
            clock.GetUtcNow().AddSeconds(Int(answer, "expires_in") ?? 900),
            Str(answer, "message"));
    }

    public async Task<DeviceCodePoll> PollAsync(string tenantId, string deviceCode, CancellationToken ct)
    {
        var answer = await PostAsync(tenantId, "token", new()
        {
            ["grant_type"] = "urn:ietf:params:oauth:grant-type:device_code",
            ["client_id"] = ClientId,
            ["device_code"] = deviceCode,
        }, ct);
        if (Str(answer, "access_token") is { } token)
            return new DeviceCodePoll(false, token,
                Int(answer, "expires_in") is { } seconds ? clock.GetUtcNow().AddSeconds(seconds) : null, null, null);
        var error = Str(answer, "error");
        return new DeviceCodePoll(error is "authorization_pending" or "slow_down", null, null, error,
            Str(answer, "error_description"));
    }

    /// <summary>Who signed in, in which tenant, and with which directory roles; read from the token, not verified.</summary>
    public static (string? Name, string? Tenant, IReadOnlyList<string> Roles) ReadToken(string accessToken)
    {
        if (GraphClient.Claims(accessToken) is not { } claims)
            return (null, null, []);
        var roles = claims.TryGetProperty("wids", out var wids) && wids.ValueKind == JsonValueKind.Array
            ? wids.EnumerateArray().Where(r => r.ValueKind == JsonValueKind.String).Select(r => r.GetString()!).ToList()
            : [];
        return (Str(claims, "name") ?? Str(claims, "upn") ?? Str(claims, "preferred_username"), Str(claims, "tid"), roles);
    }

    private async Task<JsonElement> PostAsync(string tenantId, string endpoint, Dictionary<string, string> form, CancellationToken ct)
    {
        var address = $"{options.Value.Authority.TrimEnd('/')}/{Uri.EscapeDataString(tenantId)}/oauth2/v2.0/{endpoint}";
        using var response = await httpFactory.CreateClient().PostAsync(address, new FormUrlEncodedContent(form), ct);
        // Errors come back as JSON with a 400, like successes with a 200.
        var text = await response.Content.ReadAsStringAsync(ct);
        try
        {
            using var doc = JsonDocument.Parse(text);
            return doc.RootElement.Clone();
        }
        catch (JsonException)
        {
            throw new HttpRequestException($"Microsoft answered {(int)response.StatusCode} without JSON.");
        }
    }

    private static string? Str(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static int? Int(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.TryGetInt32(out var n) ? n : null;
}
