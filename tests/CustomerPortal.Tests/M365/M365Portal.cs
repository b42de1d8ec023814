using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Hosting;

namespace CustomerPortal.Tests.M365;

/// <summary>
/// The portal with its Microsoft 365 settings pointed at the Graph and Entra stand-in
/// (stubs/OutsideServices), started for the test on a free https port with a data folder of its
/// own. The tenant, its users and the SharePoint site are written there as the stand-in reads them.
/// </summary>
public sealed class M365Portal : PortalFactory
{
    public const string Domain = "office.test";
    public const string Mailbox = "portal@office.test";
    public const string SiteUrl = "https://office.sharepoint.com/sites/Clients";
    public const string AdminAccount = "ada@office.test";

    public string TenantId { get; } = Guid.NewGuid().ToString();
    public string StubData { get; } = Path.Combine(Path.GetTempPath(), "m365-stub-" + Guid.NewGuid().ToString("N"));
    public string ColleagueId { get; } = Guid.NewGuid().ToString();
    public string Stub { get; }
    private readonly Process _stub;

    public M365Portal()
    {
        var port = FreePort();
        Stub = $"https://127.0.0.1:{port}";
        Write("tenant.json", new { id = TenantId, domains = new[] { Domain } });
        var portalId = Guid.NewGuid().ToString();
        var adminId = Guid.NewGuid().ToString();
        Write($"users/{portalId}.json", new { id = portalId, displayName = "Portal", mail = Mailbox, userPrincipalName = Mailbox, accountEnabled = false, userType = "Member" });
        Write($"users/{adminId}.json", new
        {
            id = adminId, displayName = "Ada Admin", mail = AdminAccount, userPrincipalName = AdminAccount, accountEnabled = true, userType = "Member",
            wids = new[] { "62e90394-69f5-4237-9190-012177145e10" },
        });
        Write($"users/{ColleagueId}.json", new { id = ColleagueId, displayName = "Bram Collega", mail = "bram@office.test", userPrincipalName = "bram@office.test", accountEnabled = true, userType = "Member", jobTitle = "Adviseur" });
        File.WriteAllBytes(Path.Combine(StubData, "m365", "users", ColleagueId + ".png"), [0x89, 0x50, 0x4E, 0x47, 1, 2, 3]);
        Write("sites/site1.json", new { id = "site1", displayName = "Clients", webUrl = SiteUrl });

        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "CustomerPortal.sln"))) root = Path.GetDirectoryName(root)!;
        // The built stand-in when the solution was built, else built and run here; its name server and KVK
        // Dataservice take free ports, beside the stand-in that tests/run.sh started.
        var dll = new[] { "Debug", "Release" }.Select(c => Path.Combine(root, "stubs", "OutsideServices", "bin", c, "net10.0", "OutsideServices.dll"))
            .Where(File.Exists).OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault();
        string[] start = dll is null ? ["run", "--project", Path.Combine(root, "stubs", "OutsideServices"), "--"] : [dll];
        _stub = Process.Start(new ProcessStartInfo("dotnet", [.. start, "--urls", Stub, "--data", StubData, "--dns-port", "0", "--KvkDataservicePort", "0"])
            { RedirectStandardOutput = true, RedirectStandardError = true })!;
        _stub.BeginOutputReadLine();
        _stub.BeginErrorReadLine();
        using var http = new HttpClient();
        for (var waited = 0; ; waited++)
        {
            try
            {
                http.GetAsync($"{Stub}/{Domain}/v2.0/.well-known/openid-configuration").GetAwaiter().GetResult();
                break;
            }
            catch (HttpRequestException) when (waited < 240 && !_stub.HasExited) { Thread.Sleep(500); }
        }
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        base.ConfigureWebHost(builder);
        builder.UseSetting("Microsoft365:GraphBaseAddress", Stub + "/v1.0/");
        builder.UseSetting("Microsoft365:Authority", Stub);
    }

    public void Write(string path, object content)
    {
        var file = Path.Combine(StubData, "m365", path);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, JsonSerializer.Serialize(content));
    }

    /// <summary>What the stand-in's sendMail wrote, newest last.</summary>
    public List<string> Sent()
        => Directory.Exists(Path.Combine(StubData, "m365", "sent"))
            ? Directory.GetFiles(Path.Combine(StubData, "m365", "sent")).Order().Select(File.ReadAllText).ToList()
            : [];

    /// <summary>
    /// The owner connects the portal as a user would: the organization's address on Settings >
    /// Microsoft 365, the code entered at the sign-in page, then the plan applied.
    /// </summary>
    public async Task<HttpClient> ConnectAsync()
    {
        var owner = await CreateOwnerAsync();
        var started = await PostAsync(owner, "/Admin/Microsoft365/Index", "/Admin/Microsoft365/Connect?handler=Start",
            new() { ["address"] = AdminAccount, ["mailbox"] = Mailbox, ["siteUrl"] = SiteUrl });
        if (!Location(started).Contains("Connect")) throw new InvalidOperationException("Connect did not start: " + Location(started));
        var code = Regex.Match(await owner.GetStringAsync("/Admin/Microsoft365/Connect"), "id=\"user-code\">([^<]+)<").Groups[1].Value;
        using (var http = new HttpClient())
            await http.PostAsync(Stub + "/devicelogin", new FormUrlEncodedContent(new Dictionary<string, string> { ["code"] = code, ["account"] = AdminAccount }));
        await PostAsync(owner, "/Admin/Microsoft365/Connect", "/Admin/Microsoft365/Connect?handler=Poll", new());
        await PostAsync(owner, "/Admin/Microsoft365/Connect", "/Admin/Microsoft365/Connect?handler=Apply", new());
        return owner;
    }

    /// <summary>Posts a form to <paramref name="target"/> with the antiforgery token of <paramref name="page"/>.</summary>
    public static async Task<HttpResponseMessage> PostAsync(HttpClient client, string page, string target, Dictionary<string, string> fields)
    {
        fields["__RequestVerificationToken"] = await TokenAsync(client, page);
        return await client.PostAsync(target, new FormUrlEncodedContent(fields));
    }

    private static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        if (!_stub.HasExited) _stub.Kill(entireProcessTree: true);
        try { Directory.Delete(StubData, true); } catch (IOException) { }
    }
}
