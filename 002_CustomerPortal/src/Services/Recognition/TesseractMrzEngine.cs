using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace CustomerPortal.Services.Recognition;

/// <summary>The characters of a photographed machine-readable zone, by Tesseract with the
/// traineddata of the font the zone is printed in.
///
/// The engine is started at the first use, and only in a 64-bit process on x64.</summary>
[SupportedOSPlatform("windows")]
public sealed class TesseractMrzEngine(string? dataPath = null) : IMrzLineEngine, IDisposable
{
    public const string Language = "ocrb";

    // By default the tessdata folder next to the portal.
    private readonly string dataPath = dataPath
        ?? Path.Combine(AppContext.BaseDirectory, "tessdata");

    private Tesseract.TesseractEngine? engine;
    private string? unavailable;
    private bool tried;
    private readonly object gate = new();

    public string Name => "Tesseract OCR-B";
    public string? Unavailable
    {
        get
        {
            lock (gate)
            {
                // Asking whether the engine is available starts it, so the first check pays the
                // start-up cost.
                Start();
                return unavailable;
            }
        }
    }

    public string Read(byte[] png, CancellationToken ct)
    {
        lock (gate)
        {
            // All reads share one engine under gate, so only one page is read at a time.
            Start();
            if (engine is null)
                return "";
            ct.ThrowIfCancellationRequested();
            using var pix = Tesseract.Pix.LoadFromMemory(png);
            // The zone is read as one block of text.
            using var page = engine.Process(pix, Tesseract.PageSegMode.SingleBlock);
            return page.GetText() ?? "";
        }
    }

    private void Start()
    {
        if (tried)
            return;
        // Set before any check, so a failed start is never retried and the reason stays the same.
        tried = true;
        // The native library is for x64 only.
        if (!Environment.Is64BitProcess || RuntimeInformation.ProcessArchitecture != Architecture.X64)
            unavailable = "only on Windows x64";
        else if (!File.Exists(Path.Combine(dataPath, Language + ".traineddata")))
            unavailable = Language + ".traineddata is missing in " + dataPath;
        else
        {
            try
            {
                engine = new(dataPath, Language, Tesseract.EngineMode.Default);
                // Only the characters of a machine-readable zone can come out, with < as the
                // filler.
                engine.SetVariable("tessedit_char_whitelist",
                    "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789<");
                // The dictionaries are off, so the zone's strings are not changed into real words.
                engine.SetVariable("load_system_dawg", "0");
                engine.SetVariable("load_freq_dawg", "0");
            }
            catch (Exception ex)
            {
                engine = null;
                unavailable = "could not start: " + ex.Message;
            }
        }
    }

    public void Dispose()
    {
        lock (gate)
        {
            // After Dispose, Read returns an empty text, because tried stays set and the engine is
            // not started again.
            engine?.Dispose();
            engine = null;
        }
    }
}
