using System.IO.Compression;

namespace CustomerPortal.Services.Recognition;

/// <summary>The one download that <em>adds</em> to the installation rather than to one user's data.
/// It downloads code that runs on the machine, so it is pinned, every package is SHA-256-checked
/// against its pin before anything is unpacked, and the person is told what it costs
/// <em>before</em> they say yes.
///
/// <para>The nine packages take ~180 MB <em>while</em> coming down and ~440 MB once unpacked.</para></summary>
public sealed class PaddleOcrInstall
{
    /// <summary>
    /// Each entry is fetched and checked in this order, and its Bytes is the size counted toward
    /// progress; DownloadBytes is their sum, so a changed pin needs its hash and size changed
    /// together.
    /// </summary>
    public static readonly IReadOnlyList<PaddlePackage> Packages =
    [
        // ── the engine ────────────────────────────────────────────────────────────────────────
        new PaddlePackage("Sdcb.PaddleOCR",                                "3.3.1",      "5e2af0163c97030a26fcabdb6d7af1ed85497458a7e8ea67f1179f45ceea47b6",  70_478, "Apache-2.0"),
        new PaddlePackage("Sdcb.PaddleInference",                          "3.3.1",      "b6b7d70cc18f4c9a17f13a66ad964991356103b3ce2815f96914afd741a84914", 170_083, "Apache-2.0"),
        new PaddlePackage("Sdcb.PaddleInference.runtime.win64.mkl",        "3.3.1.70",   "6fd398d8b59e9d244b0abe58969f9bd5d32bdbc64fadec64e902c7b1674bcad2", 81_510_856, "Apache-2.0"),
        // ── the models ────────────────────────────────────────────────────────────────────────
        new PaddlePackage("Sdcb.PaddleOCR.Models.Local",                   "3.3.1",      "182ea2abf9a19fc3d8c9f51f30300409d5bd45a06e3befbf27dca8585577cd71",  14_896_500, "Apache-2.0"),
        new PaddlePackage("Sdcb.PaddleOCR.Models.LocalV5",                 "3.0.0",      "1c11ee72f2fface29b5891befab4c95494af4411230a52908137af8587c8412d",  18_651_184, "Apache-2.0"),
        new PaddlePackage("Sdcb.PaddleOCR.Models.Shared",                  "2.7.0.1",    "b3284917387107ac6bdb4f187ffee228781722e60447ab53d18f35a4c7869612",      84_100, "Apache-2.0"),
        // ── the image library (Windows x64 build) ─────────────────────────────────────────────
        new PaddlePackage("OpenCvSharp4",                                  "4.11.0.20250507", "595fc5a24bf10ea958aeb8d51813c51320b87f055137a9afa7fa9f0c9ed59a32", 2_192_818, "Apache-2.0"),
        new PaddlePackage("OpenCvSharp4.runtime.win",                      "4.11.0.20250507", "91fcbaef0cad1ba8f2f0422644bb778e0610bda9a7d46026e77ed6388f56e9e1", 64_067_858, "Apache-2.0"),
        new PaddlePackage("YamlDotNet",                                    "16.3.0",     "e068bcc1243c46c8bfdfe2f27a026bfff03cde7c67d9f37c2cdd70bd24a9dfd4",     776_880, "MIT"),
    ];

    private DataPaths paths;
    private IHttpClientFactory http;
    private ILogger<PaddleOcrInstall> logger;
    public const string HttpClientName = "paddleocr-install";
    public const string Source = "https://api.nuget.org/v3-flatcontainer/";

    /// <summary>What the unpacked installation takes on disk.</summary>
    public const long DiskBytes = 440_401_920;

    public PaddleOcrInstall(DataPaths paths, IHttpClientFactory http, ILogger<PaddleOcrInstall> logger)
        => (this.paths, this.http, this.logger) = (paths, http, logger);

    public static long DownloadBytes => Packages.Sum(p => p.Bytes);
    public string Folder => Path.Combine(paths.DataDirectory, "ocr", "paddleocr");
    private string Marker => Path.Combine(Folder, "installed.txt");
    private string EnabledMarker => Path.Combine(Folder, "enabled.txt");
    /// <summary>Recognise every supported document, or only the ones the words cannot be read from.</summary>
    private string AllDocumentsMarker => Path.Combine(Folder, "all-documents.txt");

    public bool Installed => File.Exists(Marker);

    /// <summary>On, and pinned in, a file of its own beside the code so that updating the application
    /// replaces the code while what the person chose survives. True only when there is code to turn
    /// on: switching it on when nothing is installed asks the server to download, verify and unpack
    /// hundreds of megabytes for something that is not there. Together with <see cref="Downloading"/>
    /// this is what lets the recogniser's idle check know that nothing in the process will change.</summary>
    public bool Enabled => Installed && File.Exists(EnabledMarker);

    /// <summary>True while the pinned packages are coming down and being verified.</summary>
    public bool Downloading()
    {
        // A state of "downloading" counts even before the task is observed running, because Start
        // sets it under the same lock it starts the task in.
        lock (gate) { var s = progress?.Status; if (s == "downloading") return true; }
        return running is { IsCompleted: false };
    }

    /// <summary>True when the download and the switch have survived a restart.</summary>
    public bool AllDocuments => Enabled && File.Exists(AllDocumentsMarker);

    private readonly object gate = new();
    private Task? running;
    private PaddleOcrState? progress;

    /// <summary>Where an install stands. A progress figure in a string would have to be parsed back into
    /// numbers before it could be drawn, which is what a screen does wrongly.</summary>
    public PaddleOcrState State()
    {
        // Only an install in flight or a failure is remembered; otherwise the markers on disk
        // decide, so a restart reports the true state without any memory of the last run.
        lock (gate) { if (progress is { Status: "downloading" or "failed" } p) return p; }
        return new(Installed ? "installed" : "not-installed", 0, DownloadBytes, null, Enabled, AllDocuments);
    }

    /// <summary>Start one install here and now. Refused while one is already running or once the
    /// engine is in place — a second press of the button must not start the download again.</summary>
    public bool Start()
    {
        lock (gate)
        {
            // Checked and set under the lock so two presses at once cannot both start a download.
            if (Installed || running is { IsCompleted: false }) return false;
            progress = new("downloading", 0, DownloadBytes, null, Enabled, AllDocuments);
            // Not cancellable: the token is None, so once started the install runs to success or
            // failure.
            running = Task.Run(() => InstallAsync(CancellationToken.None));
            return true;
        }
    }

    public async Task InstallAsync(CancellationToken ct)
    {
        // Everything is built beside the live folder and moved into place only when complete, so a
        // failed or interrupted install never leaves a half-filled Folder that Installed would
        // report as present.
        var partial = Folder + ".partial";
        try
        {
            // A leftover from an earlier failed run would mix old files with new ones.
            if (Directory.Exists(partial)) Directory.Delete(partial, true);
            Directory.CreateDirectory(partial);
            var client = http.CreateClient(HttpClientName);
            long done = 0;
            foreach (var package in Packages)
            {
                var id = package.Id.ToLowerInvariant(); var version = package.Version.ToLowerInvariant();
                var bytes = await client.GetByteArrayAsync(new Uri(client.BaseAddress ?? new Uri(Source), $"{id}/{version}/{id}.{version}.nupkg"), ct);
                // The hash is checked on the whole package in memory before Extract runs, so
                // nothing from a mismatched package reaches the disk.
                if (!string.Equals(Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(bytes)), package.Sha256, StringComparison.Ordinal))
                    throw new InvalidDataException($"{package.Id} {package.Version} does not match its pinned SHA-256. Not used.");
                Extract(bytes, partial);
                done += package.Bytes;
                lock (gate) progress = new("downloading", done, DownloadBytes, null, Enabled, AllDocuments);
            }
            // Written last inside the partial folder, so the installed marker exists only when
            // every package passed its check.
            await File.WriteAllTextAsync(Path.Combine(partial, "installed.txt"),
                string.Join("\n", Packages.Select(p => $"{p.Id} {p.Version} sha256:{p.Sha256} {p.License}")) + "\n", ct);
            // It starts on: someone who asks for the recogniser asks for it to read documents, and a
            // second switch after the download would mean a second trip to find out that nothing
            // changed. What they get instead is told the cost first, and can switch it off again.
            SwitchedOnAtInstall(partial);
            // Any earlier folder is removed first because Directory.Move fails when the target
            // exists.
            if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
            Directory.Move(partial, Folder);
            // Clearing progress lets State fall through to the markers, which now say installed.
            lock (gate) progress = null;
            logger.LogInformation("PaddleOCR installed in {Folder}.", Folder);
        }
        catch (Exception ex)
        {
            logger.LogWarning("Installing PaddleOCR failed: {Error}", ex.Message);
            // Cleanup failing must not hide the original error, which is what gets reported.
            try { if (Directory.Exists(partial)) Directory.Delete(partial, true); } catch (IOException) { }
            // A failure keeps being reported until a new Start replaces it; Installed stays false,
            // so Start is allowed again.
            lock (gate) progress = new("failed", 0, DownloadBytes, ex.Message, Enabled, AllDocuments);
        }
    }

    /// <summary>Written with the other two markers, on a download someone asked for, and not on any
    /// other way of filling in the model files.</summary>
    internal static void SwitchedOnAtInstall(string folder)
    {
        File.WriteAllText(Path.Combine(folder, "enabled.txt"), "on\n");
        File.WriteAllText(Path.Combine(folder, "all-documents.txt"), "on\n");
    }

    public void SetAllDocuments(bool all)
    {
        // Without an installation there is no folder for the marker to live in.
        if (!Installed) return;
        if (all) File.WriteAllText(AllDocumentsMarker, "on\n");
        else if (File.Exists(AllDocumentsMarker)) File.Delete(AllDocumentsMarker);
    }

    /// <summary>Removes the installation, switches and all. Refused while a download runs; false
    /// when there was nothing to remove.</summary>
    public bool Uninstall()
    {
        lock (gate)
        {
            if (running is { IsCompleted: false } || !Directory.Exists(Folder)) return false;
            Directory.Delete(Folder, true);
            progress = null;
            return true;
        }
    }

    /// <summary>For tests that must see the file in place. Nothing else waits on an install.</summary>
    public Task WaitAsync() => running ?? Task.CompletedTask;

    /// <summary>A switch that lives with the files it switches off: losing the installation loses the
    /// switch, and updating the application (which replaces the code, not the data) keeps it.</summary>
    public void SetEnabled(bool enabled)
    {
        // Same rule as SetAllDocuments: the marker only exists inside an installed folder.
        if (!Installed) return;
        if (enabled) File.WriteAllText(EnabledMarker, "on\n");
        else if (File.Exists(EnabledMarker)) File.Delete(EnabledMarker);
    }

    /// <summary>A package is a ZIP. Besides the managed assemblies, what the Windows build needs are
    /// the native libraries under runtimes/win-x64.</summary>
    internal static void Extract(byte[] nupkg, string folder)
    {
        using var zip = new ZipArchive(new MemoryStream(nupkg), ZipArchiveMode.Read);
        // The first framework folder, in this order, that holds any DLL is the one used; a package
        // with none of them contributes only native files.
        var lib = new[] { "lib/net8.0/", "lib/net6.0/", "lib/netstandard2.1/", "lib/netstandard2.0/" }
            .FirstOrDefault(f => zip.Entries.Any(e => e.FullName.StartsWith(f, StringComparison.Ordinal) && e.FullName.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)));
        foreach (var entry in zip.Entries)
        {
            var name = entry.FullName;
            // Only files directly in that folder; the slash test drops satellite and nested
            // subfolders.
            var managed = lib is not null && name.StartsWith(lib, StringComparison.Ordinal)
                && name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) && !name[lib.Length..].Contains('/');
            var native = name.StartsWith("runtimes/win-x64/native/", StringComparison.Ordinal)
                && name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)
                && !Path.GetFileName(name).StartsWith("opencv_videoio_ffmpeg", StringComparison.OrdinalIgnoreCase);
            // Files are flattened by name into one folder, so a later package's DLL with the same
            // name replaces an earlier one.
            if (managed || native) entry.ExtractToFile(Path.Combine(folder, Path.GetFileName(name)), overwrite: true);
        }
    }
}
