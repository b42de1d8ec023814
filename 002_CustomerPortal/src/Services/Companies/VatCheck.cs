using System.Text.Json;

namespace CustomerPortal.Services.Companies;

/// <summary>What we know about a VAT number, from the EU VAT register.</summary>
public sealed record VatCheck(
    /// <summary>True when the register knows the number.</summary>
    bool Valid,
    /// <summary>Registered name, if the country keeps it on reply.</summary>
    string? Name,
    /// <summary>Registered address, if the country keeps it on reply.</summary>
    string? Address,
    /// <summary>When we asked.</summary>
    DateTimeOffset CheckedAt,
    /// <summary>What got in the way of the answer, or null when there is one.</summary>
    string? Problem)
{
    /// <summary>True when the check got an answer.</summary>
    public bool Answered => Problem is null;
}

/// <summary>Checks VAT numbers against the EU VAT register, VIES.</summary>
public class ViesVatRegistry(
    IHttpClientFactory httpFactory,
    ILogger<ViesVatRegistry> logger,
    TimeProvider clock) : IVatRegistry
{
    /// <summary>The name of the HTTP client used for the register.</summary>
    public const string HttpClientName = "vies";

    /// <summary>The EU's own REST API. It takes one number at a time.</summary>
    public const string BaseAddress = "https://ec.europa.eu/taxation_customs/vies/rest-api/";

    public const string UnavailableMessage = """
        The EU VAT register (VIES) is not available at the moment. Try again later.
        """;

    public async Task<VatCheck> CheckAsync(string vatNumber, CancellationToken ct)
    {
        var now = clock.GetUtcNow();
        var number = DutchNumbers.NormalizeVat(vatNumber);
        // A number that does not normalize is reported as answered and invalid, without asking the
        // register.
        if (number is null) return new VatCheck(false, null, null, now, null);

        try
        {
            var http = httpFactory.CreateClient(HttpClientName);
            // The first two characters of the normalized number go in the path as the country code
            // and the rest as the number, so "NL123" asks for ms/NL/vat/123.
            using var response = await http.GetAsync(
                $"ms/{number[..2]}/vat/{Uri.EscapeDataString(number[2..])}", ct);
            // A non-success status gives no verdict, so it is reported as unavailable, not as an
            // invalid number.
            if (!response.IsSuccessStatusCode)
            {
                logger.LogInformation("VIES answered {Status} for a VAT check",
                    (int)response.StatusCode);
                return new VatCheck(false, null, null, now, UnavailableMessage);
            }
            // Invalid JSON throws JsonException, which is caught below and reported as
            // unavailable.
            using var body = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
            return Read(body.RootElement, now);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
                                        or JsonException)
        {
            // Only the type: the message may carry the number the user typed.
            logger.LogInformation("VAT check failed: {Error}", ex.GetType().Name);
            return new VatCheck(false, null, null, now, UnavailableMessage);
        }
    }

    /// <summary>Reads VIES's answer: valid outright, invalid outright, or neither.</summary>
    public static VatCheck Read(JsonElement root, DateTimeOffset now)
    {
        // TIMEOUT, THROTTLED, INVALID_INPUT, ... - no answer about the number.
        var error = root.TryGetProperty("userError", out var user)
                 && user.ValueKind == JsonValueKind.String ? user.GetString() : null;
        // Only a JSON true counts; a missing, null or string isValid reads as not valid.
        var valid = root.TryGetProperty("isValid", out var v)
                 && v.ValueKind == JsonValueKind.True;

        // A userError other than VALID or INVALID means the register gave no verdict on the
        // number, so this is reported as unanswered rather than as invalid.
        if (error is not null and not "VALID" and not "INVALID")
            return new VatCheck(false, null, null, now, UnavailableMessage);

        return new VatCheck(valid, Clean(root, "name"), Clean(root, "address"), now, null);
    }

    /// <summary>
    /// Blank or whitespace text and the "---" placeholder count as no value and give null; line
    /// breaks inside an address become ", ", so "Main St 1\nAmsterdam" reads "Main St 1,
    /// Amsterdam".
    /// </summary>
    private static string? Clean(JsonElement root, string name) =>
        root.TryGetProperty(name, out var element) && element.ValueKind == JsonValueKind.String
        ? element.GetString()?.Trim() is { Length: > 0 } text && text != "---" ? text.Replace("\n", ", ") : null
        : null;
}
