using System.Reflection;
using System.Runtime;
using System.Runtime.Versioning;
using System.Runtime.Loader;

namespace CustomerPortal.Services.Recognition;

/// <summary>The machine-readable text of a picture, by PaddleOCR.
///
/// The adapter is loaded at run time from the portal's <c>paddle</c> folder, into a load
/// context of its own that takes PaddleOCR's modules and native libraries from the install
/// folder.
///
/// PaddleOCR is not reentrant, so the calls are serialised.</summary>
[SupportedOSPlatform("windows")]
public sealed class PaddleMrzEngine : IMrzLineEngine
{
    private readonly PaddleOcrInstall install;
    /// <summary>
    /// gate guards loading and the failure message; use serialises the calls into PaddleOCR, so a
    /// slow read never blocks Unavailable.
    /// </summary>
    private readonly object gate = new(), use = new();
    private Func<byte[], string>? read;
    private Func<byte[], string>? readBoxes;
    /// <summary>
    /// Once set, loading is never tried again until the process restarts.
    /// </summary>
    private string? failed;

    public PaddleMrzEngine(PaddleOcrInstall install) => this.install = install;

    public string Name => "PaddleOCR";
    public bool Primary => install.Enabled;
    public bool WholePages => install.Enabled;

    /// <summary>Whole pages of every document.</summary>
    public bool WholePagesAll => install.AllDocuments;
    public string? Unavailable
    {
        get
        {
            if (!install.Installed)
                return "not installed (Settings > Document recognition)";
            if (!install.Enabled)
                return "switched off";
            lock (gate)
                return failed;
        }
    }

    public string Read(byte[] png, CancellationToken ct)
    {
        if (!install.Enabled)
            return "";
        Func<byte[], string>? run;
        lock (gate)
        {
            // Loading is tried at most once; after a failure, read stays null and the call returns
            // an empty text.
            if (read is null && failed is null)
                Load();
            run = read;
        }
        ct.ThrowIfCancellationRequested();
        if (run is null)
            return "";
        // The read runs outside gate, so Unavailable can still be asked while a page is being
        // read.
        lock (use)
            return run(png);
    }

    public OcrLines? ReadLines(byte[] png, CancellationToken ct)
    {
        if (!install.Enabled)
            return null;
        Func<byte[], string>? run;
        string text;
        lock (gate)
        {
            // The check is on read, not readBoxes, because ReadBoxes is optional and may stay null
            // after a good load.
            if (read is null && failed is null)
                Load();
            run = readBoxes;
        }
        ct.ThrowIfCancellationRequested();
        // An adapter without ReadBoxes gives null here, while Read still works.
        if (run is null)
            return null;
        lock (use)
            text = run(png);
        return OcrLines.Parse(text);
    }

    private void Load()
    {
        try
        {
            var assemblyFile = Path.Combine(AppContext.BaseDirectory, "paddle", "PaddleMrzAdapter.dll");
            // A missing adapter is recorded as a failure, not thrown, so the engine just reports
            // itself unavailable.
            if (!File.Exists(assemblyFile))
            {
                failed = "PaddleMrzAdapter.dll is missing next to the portal";
                return;
            }
            // Its own load context, so PaddleOCR's modules and native libraries are taken
            // from the install folder.
            var context = new FolderLoadContext(install.Folder);
            var assembly = context.LoadFromAssemblyPath(assemblyFile);
            var reader = assembly.GetType("PaddleMrzAdapter.MrzReader", throwOnError: true)!;
            // The method is looked up with its full signature.
            var method = reader.GetMethod(
                "Read", BindingFlags.Public | BindingFlags.Static, [typeof(byte[])])
                ?? throw new MissingMethodException("PaddleMrzAdapter.MrzReader.Read(byte[])");
            read = method.CreateDelegate<Func<byte[], string>>();
            // ReadBoxes is optional; when it is absent readBoxes stays null and no failure is
            // recorded.
            readBoxes = assembly.GetType("PaddleMrzAdapter.MrzReader")!.GetMethod(
                    "ReadBoxes", BindingFlags.Public | BindingFlags.Static, [typeof(byte[])])
                ?.CreateDelegate<Func<byte[], string>>();
        }
        catch (Exception ex)
        {
            failed = "could not start: " + ex.Message;
        }
    }

    /// <summary>Reads the modules and the native libraries from the install folder by their
    /// file names.</summary>
    private sealed class FolderLoadContext(string folder) : AssemblyLoadContext("PaddleOCR")
    {
        protected override Assembly? Load(AssemblyName name)
        {
            var file = Path.Combine(folder, name.Name + ".dll");
            // Returning null leaves the module to the default context, so shared framework modules
            // are not loaded twice.
            return File.Exists(file) ? LoadFromAssemblyPath(file) : null;
        }

        protected override IntPtr LoadUnmanagedDll(string unmanagedDllName)
        {
            // The name is given a .dll ending if it lacks one, since native names are asked for
            // with or without it.
            var file = unmanagedDllName.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)
                ? unmanagedDllName : unmanagedDllName + ".dll";
            var path = Path.Combine(folder, file);
            // Elsewhere than on Windows a native library is named lib<name>.so.
            if (!File.Exists(path) && !OperatingSystem.IsWindows()) path = Path.Combine(folder, "lib" + unmanagedDllName + ".so");
            // IntPtr.Zero hands the search back to the runtime's default probing.
            return File.Exists(path) ? LoadUnmanagedDllFromPath(path) : IntPtr.Zero;
        }
    }
}
