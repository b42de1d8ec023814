using System.Net;

namespace CustomerPortal.Tests.Kvk;

/// <summary>The KVK jobs, through the program as a signed-in owner, against the KVK stand-in.</summary>
public class KvkJobTests
{
    // The stand-in program for outside services reads its answers from this folder (see README).
    private static readonly string StubData = Environment.GetEnvironmentVariable("STUB_DATA") ?? "/tmp/stubdata";

    [Fact]
    public async Task Kvk_api_key_is_saved_and_tested_and_a_refused_key_is_reported()
    {
        Directory.CreateDirectory(Path.Combine(StubData, "kvk"));
        await File.WriteAllTextAsync(Path.Combine(StubData, "kvk", "apikey.txt"), "kvk-test-key");
        using var portal = new PortalFactory();
        var owner = await portal.CreateOwnerAsync();

        Assert.Equal(HttpStatusCode.OK, (await PortalFactory.PostFormAsync(owner, "/Admin/Kvk",
            new Dictionary<string, string> { ["Input.Environment"] = "0", ["Input.ApiKey"] = "kvk-test key" })).StatusCode);

        foreach (var (key, expected) in new[] { ("kvk-test-key", "KVK accepted the API key"), ("wrong-key", "alert-danger") })
        {
            Assert.Equal(HttpStatusCode.Redirect, (await PortalFactory.PostFormAsync(owner, "/Admin/Kvk",
                new Dictionary<string, string> { ["Input.Environment"] = "0", ["Input.ApiKey"] = key })).StatusCode);
            await PortalFactory.PostFormAsync(owner, "/Admin/Kvk", new Dictionary<string, string>(), "Test");
            Assert.Contains(expected, await owner.GetStringAsync("/Admin/Kvk"));
        }
    }
}
