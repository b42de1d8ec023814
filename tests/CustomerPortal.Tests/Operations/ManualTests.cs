/*
 * Checks the built-in manual. Its pages answer requests that carry no sign-in, and an unknown
 * chapter slug gives 404. Exporting the embedded library writes more files than there are
 * chapters, including an index.html that links the back-up chapter.
 */
using CustomerPortal.Services.Manual;

namespace CustomerPortal.Tests.Operations;

public class ManualTests
{
    [Fact]
    public async Task Manual_pages_are_served_without_signing_in()
    {
        await using var portal = new PortalFactory();
        // No sign-in step comes before these requests.
        var client = portal.Browser();

        var home = await client.GetStringAsync("/handleiding");
        var backup = await client.GetStringAsync("/handleiding/back-up");
        var unknown = await client.GetAsync("/handleiding/geen-hoofdstuk");

        Assert.Contains("Handleiding voor adviseurs", home);
        Assert.Contains("Terugzettentest", backup);
        Assert.Equal(System.Net.HttpStatusCode.NotFound, unknown.StatusCode);
    }

    [Fact]
    public void Manual_export_writes_every_chapter_as_a_page()
    {
        var folder = Directory.CreateTempSubdirectory("manual-").FullName;

        var written = ManualExport.Write(ManualLibrary.Embedded, folder);

        // The count goes above the chapter count because index.html is written as well.
        Assert.True(written > ManualLibrary.Embedded.Chapters.Count);
        Assert.True(File.Exists(Path.Combine(folder, "index.html")));
        Assert.Contains("back-up.html", File.ReadAllText(Path.Combine(folder, "index.html")));
    }
}
