/*
 * Writes the whole manual into a folder as files that link to each other with static-style links.
 * Chapters and assets go to the folder root, the search script goes alongside them, and
 * screenshots go into an images subfolder. The return value is the total number of files written.
 */
namespace CustomerPortal.Services.Manual;

/// <summary>
/// manual-export &lt;dir&gt;: the whole manual as a static site that opens
/// from a file path.
/// </summary>
public static class ManualExport
{
    /// <summary>
    /// Only the first argument is checked, and the match is exact and case-sensitive.
    /// </summary>
    public static bool IsCommand(string[] args) => args.Length > 0 && args[0] == "manual-export";

    public static int Write(ManualLibrary library, string folder)
    {
        Directory.CreateDirectory(folder);
        string images = Path.Combine(folder, "afbeeldingen");
        Directory.CreateDirectory(images);
        int written = 0;
        foreach (ManualChapter chapter in library.Chapters)
        {
            // In static style the first chapter becomes index.html and every other chapter becomes
            // slug.html.
            File.WriteAllText(Path.Combine(folder, library.Href(chapter, null, ManualLinkStyle.Static)),
                ManualPage.Render(library, chapter, ManualLinkStyle.Static, signedIn: true));
            written++;
        }
        foreach (string asset in library.AssetNames)
        {
            File.WriteAllBytes(Path.Combine(folder, asset), library.Asset(asset)!);
            written++;
        }
        File.WriteAllText(Path.Combine(folder, "zoekindex.js"),
            ManualPage.SearchIndexScript(library, ManualLinkStyle.Static));
        written++;
        foreach (string image in library.ImageNames)
        {
            File.WriteAllBytes(Path.Combine(images, image), library.Image(image)!);
            written++;
        }
        // For example, 5 chapters, 2 assets and 10 images give 5 + 2 + 1 + 10 = 18.
        return written;
    }
}
