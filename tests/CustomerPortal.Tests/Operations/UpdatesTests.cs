/*
 * Tests the updates page by deleting or writing the version list file under the STUB_DATA folder,
 * posting the Check handler, and reading the result markers on the page. A second test checks that
 * the integrations overview shows a marker and a state for each integration.
 */
namespace CustomerPortal.Tests.Operations;

/// <summary>/Admin/Updates: the check against the version list (the stand-in serves the list a test writes).</summary>
public class UpdatesTests
{
    /// <summary>
    /// Falls back to a fixed temporary path when STUB_DATA is not set.
    /// </summary>
    private static readonly string List = Path.Combine(Environment.GetEnvironmentVariable("STUB_DATA") ?? "/tmp/stubdata", "updates", "list.json");

    [Fact]
    public async Task Check_now_gives_the_advice_of_the_version_list_and_says_so_when_it_cannot_be_read()
    {
        using var portal = new PortalFactory();
        var owner = await portal.CreateOwnerAsync();
        Directory.CreateDirectory(Path.GetDirectoryName(List)!);

        // With no list file the check fails, and the page carries data-update-failed.
        File.Delete(List);
        await PortalFactory.PostFormAsync(owner, "/Admin/Updates", new Dictionary<string, string>(), "Check");
        Assert.Contains("data-update-failed", await owner.GetStringAsync("/Admin/Updates"));

        // The only release in the list is flagged as a security release, so the page must report
        // SecurityUpdate together with that version.
        await File.WriteAllTextAsync(List, """{ "releases": [ { "version": "99.1.0", "date": "2026-12-01", "security": true, "notes": "Security fixes." } ], "downloadUrl": "http://127.0.0.1:5090/download" }""");
        await PortalFactory.PostFormAsync(owner, "/Admin/Updates", new Dictionary<string, string>(), "Check");
        var page = await owner.GetStringAsync("/Admin/Updates");
        Assert.Contains("data-update-status=\"SecurityUpdate\"", page);
        Assert.Contains("99.1.0", page);
    }

    [Fact]
    public async Task The_integrations_overview_shows_the_state_of_each_integration()
    {
        using var portal = new PortalFactory();
        var owner = await portal.CreateOwnerAsync();

        var overview = await owner.GetStringAsync("/admin/integraties");

        Assert.Contains("data-integration=\"updates\"", overview);
        Assert.Contains("data-integration=\"m365\"", overview);
        // No backup settings are saved in this test, and the backup integration is expected in the
        // Attention state.
        Assert.Contains("data-integration=\"backup\" data-state=\"Attention\"", overview);
    }
}
