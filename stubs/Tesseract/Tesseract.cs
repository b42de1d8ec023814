// Stand-in for the "Tesseract" NuGet package, which is not served: only the members that
// TesseractMrzEngine calls. The reading itself is done by Debian's tesseract command line
// (package tesseract-ocr), with the data folder, language, page mode and variables given here.
using System.Diagnostics;

namespace Tesseract;

public enum EngineMode { Default = 3 }

public enum PageSegMode { Auto = 3, SingleBlock = 6 }

/// <summary>A picture to read: its bytes, as loaded.</summary>
public sealed class Pix : IDisposable
{
    private Pix(byte[] bytes) => Bytes = bytes;

    internal byte[] Bytes { get; }

    public static Pix LoadFromMemory(byte[] bytes) => new(bytes);

    public void Dispose() { }
}

/// <summary>One read page: the text tesseract printed.</summary>
public sealed class Page : IDisposable
{
    private readonly string text;

    internal Page(string text) => this.text = text;

    public string GetText() => text;

    public void Dispose() { }
}

/// <summary>The engine: a data folder and a language; every Process runs the tesseract program once.</summary>
public sealed class TesseractEngine : IDisposable
{
    private readonly string dataPath;
    private readonly string language;
    private readonly EngineMode mode;
    private readonly Dictionary<string, string> variables = new();

    public TesseractEngine(string datapath, string language, EngineMode engineMode)
    {
        if (!File.Exists(Path.Combine(datapath, language + ".traineddata")))
            throw new TesseractException($"{language}.traineddata is not in {datapath}.");
        dataPath = datapath;
        this.language = language;
        mode = engineMode;
    }

    public bool SetVariable(string name, string value)
    {
        variables[name] = value;
        return true;
    }

    public Page Process(Pix image, PageSegMode? pageSegMode = null)
    {
        var input = Path.Combine(Path.GetTempPath(), "tess-" + Guid.NewGuid().ToString("N") + ".png");
        File.WriteAllBytes(input, image.Bytes);
        try
        {
            var start = new ProcessStartInfo("tesseract")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            foreach (var a in new[] { input, "stdout", "--tessdata-dir", dataPath, "-l", language,
                         "--oem", ((int)mode).ToString(), "--psm", ((int)(pageSegMode ?? PageSegMode.Auto)).ToString() })
                start.ArgumentList.Add(a);
            foreach (var (name, value) in variables)
            {
                start.ArgumentList.Add("-c");
                start.ArgumentList.Add(name + "=" + value);
            }
            using var process = System.Diagnostics.Process.Start(start) ?? throw new TesseractException("tesseract did not start.");
            var error = process.StandardError.ReadToEndAsync();
            var text = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            if (process.ExitCode != 0) throw new TesseractException("tesseract failed: " + error.Result);
            return new Page(text);
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            throw new TesseractException("The tesseract program is not installed: " + ex.Message);
        }
        finally
        {
            File.Delete(input);
        }
    }

    public void Dispose() { }
}

public sealed class TesseractException(string message) : Exception(message);
