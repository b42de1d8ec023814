// Stand-in for CM.com's SMS gateway (the live and the trial route the portal's CmSms posts to).
// Accepted product tokens: one a line in <data>/cmcom/tokens.txt. Each message accepted is appended
// to <data>/cmcom/sent/<number>.txt, the text a phone would show; nothing leaves this machine.
using System.Text.Json;
using System.Text.RegularExpressions;

public static class CmComRoutes
{
    public static void Map(WebApplication app, string dataDirectory)
    {
        var folder = Path.Combine(dataDirectory, "cmcom");
        app.MapPost("/v1.0/message", (HttpRequest request) => SendAsync(request, folder));
        app.MapPost("/messaging/messagingtrial/gw/", (HttpRequest request) => SendAsync(request, folder));
    }

    private static async Task<IResult> SendAsync(HttpRequest request, string folder)
    {
        JsonElement body;
        try { body = await JsonSerializer.DeserializeAsync<JsonElement>(request.Body); }
        catch (JsonException) { return Answer(400, 999, 0, "The request is not JSON."); }
        var messages = body.GetProperty("messages");
        var token = messages.GetProperty("authentication").GetProperty("producttoken").GetString() ?? "";
        var tokens = File.Exists(Path.Combine(folder, "tokens.txt"))
            ? File.ReadAllLines(Path.Combine(folder, "tokens.txt")).Select(l => l.Trim()).Where(l => l.Length > 0).ToHashSet()
            : [];
        if (!tokens.Contains(token))
            return Answer(200, 101, 0, "Authentication of the request failed.");

        var sent = Path.Combine(folder, "sent");
        Directory.CreateDirectory(sent);
        foreach (var message in messages.GetProperty("msg").EnumerateArray())
        {
            var text = message.GetProperty("body").GetProperty("content").GetString() ?? "";
            foreach (var to in message.GetProperty("to").EnumerateArray())
            {
                // The gateway takes international numbers written with 00 in front.
                var number = to.GetProperty("number").GetString() ?? "";
                if (!Regex.IsMatch(number, "^00[1-9][0-9]{7,14}$"))
                    return Answer(200, 0, 303, $"The number {number} is not valid.");
                await File.AppendAllTextAsync(Path.Combine(sent, number + ".txt"), text + "\n");
            }
        }
        return Answer(200, 0, 0, "Created 1 message(s)");
    }

    private static IResult Answer(int status, int errorCode, int messageErrorCode, string details) => Results.Json(new
    {
        details,
        errorCode,
        messages = new[] { new { messageErrorCode, status = messageErrorCode == 0 && errorCode == 0 ? "Accepted" : "Rejected", messageDetails = messageErrorCode == 0 ? null : details } },
    }, statusCode: status);
}
