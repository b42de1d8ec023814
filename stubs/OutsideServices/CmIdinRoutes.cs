// Stand-in for CM.com's iDIN API (directory, transaction, status) and for the bank the customer is sent to.
// <data>/cmidin/merchant-token.txt holds the token it accepts; <data>/cmidin/issuers.json the directory (CM.com's
// shape: countries with issuers); <data>/cmidin/identity.json what the bank confirms (name, date_of_birth, address,
// bin). Transactions are kept as files under <data>/cmidin/transactions/. The test environment lives under "test/".
using System.Text.Json;
using System.Text.Json.Nodes;

public static class CmIdinRoutes
{
    public static void Map(WebApplication app, string dataDirectory)
    {
        var folder = Path.Combine(dataDirectory, "cmidin");
        var transactions = Path.Combine(folder, "transactions");

        foreach (var prefix in new[] { "/cm/idin/v1.0", "/cm/idin/v1.0/test" })
        {
            app.MapPost(prefix + "/directory", (JsonObject body) =>
                Refused(folder, body) ?? Json(JsonNode.Parse(ReadOr(Path.Combine(folder, "issuers.json"), "[]"))));

            app.MapPost(prefix + "/transaction", (JsonObject body, HttpRequest request) =>
            {
                if (Refused(folder, body) is { } refused) return refused;
                var issuers = JsonNode.Parse(ReadOr(Path.Combine(folder, "issuers.json"), "[]"))!.AsArray();
                var issuer = body["issuer_id"]?.GetValue<string>();
                if (!issuers.Any(c => c?["issuers"]?.AsArray().Any(i => i?["issuer_id"]?.GetValue<string>() == issuer) == true))
                    return Results.Json(new { message = "Unknown issuer", code = 3 }, statusCode: 400);
                var id = Guid.NewGuid().ToString("N")[..16];
                var reference = Guid.NewGuid().ToString("N");
                var stored = new JsonObject
                {
                    ["transaction_id"] = id, ["merchant_reference"] = reference, ["status"] = "open",
                    ["entrance_code"] = body["entrance_code"]?.DeepClone(), ["merchant_return_url"] = body["merchant_return_url"]?.DeepClone(),
                };
                Directory.CreateDirectory(transactions);
                File.WriteAllText(Path.Combine(transactions, id + ".json"), stored.ToJsonString());
                // The bank page is https as CM.com's always is: the same host, on the next port.
                var bank = $"https://{request.Host.Host}:{(request.Host.Port ?? 80) + 1}/cm/bank/{id}";
                return Json(new JsonObject { ["transaction_id"] = id, ["merchant_reference"] = reference, ["issuer_authentication_url"] = bank });
            });

            app.MapPost(prefix + "/status", (JsonObject body) =>
            {
                if (Refused(folder, body) is { } refused) return refused;
                var path = Path.Combine(transactions, Path.GetFileName(body["transaction_id"]?.GetValue<string>() ?? "") + ".json");
                if (!File.Exists(path)) return Results.Json(new { message = "Unknown transaction", code = 4 }, statusCode: 404);
                var stored = JsonNode.Parse(File.ReadAllText(path))!.AsObject();
                if (stored["merchant_reference"]?.GetValue<string>() != body["merchant_reference"]?.GetValue<string>())
                    return Results.Json(new { message = "Reference does not match", code = 5 }, statusCode: 400);
                var answer = new JsonObject { ["transaction_id"] = stored["transaction_id"]!.DeepClone(), ["status"] = stored["status"]!.DeepClone() };
                // Every successful transaction gets the same identity fields, copied as they stand
                // from identity.json whatever the issuer. The real service returns what the bank
                // confirmed for that one customer.
                if (stored["status"]?.GetValue<string>() == "success" && JsonNode.Parse(ReadOr(Path.Combine(folder, "identity.json"), "{}")) is JsonObject identity)
                    foreach (var (key, value) in identity) answer[key] = value?.DeepClone();
                return Json(answer);
            });
        }

        // The bank: the customer confirms (or cancels) and is sent back with the transaction id and the entrance code.
        app.MapPost("/cm/bank/{id}", (string id, HttpRequest request) =>
        {
            var path = Path.Combine(transactions, Path.GetFileName(id) + ".json");
            if (!File.Exists(path)) return Results.NotFound();
            var stored = JsonNode.Parse(File.ReadAllText(path))!.AsObject();
            stored["status"] = request.Query["status"].FirstOrDefault() is { Length: > 0 } s ? s : "success";
            File.WriteAllText(path, stored.ToJsonString());
            var back = stored["merchant_return_url"]?.GetValue<string>() ?? "/";
            return Results.Redirect($"{back}{(back.Contains('?') ? '&' : '?')}trxid={id}&ec={Uri.EscapeDataString(stored["entrance_code"]?.GetValue<string>() ?? "")}");
        });
    }

    static IResult? Refused(string folder, JsonObject body) =>
        body["merchant_token"]?.GetValue<string>() is { } token && token == ReadOr(Path.Combine(folder, "merchant-token.txt"), "").Trim()
            ? null
            : Results.Json(new { message = "Invalid merchant token", code = 1 }, statusCode: 401);

    static string ReadOr(string path, string fallback) => File.Exists(path) ? File.ReadAllText(path) : fallback;

    static IResult Json(JsonNode? node) => Results.Content(node?.ToJsonString() ?? "null", "application/json");
}
