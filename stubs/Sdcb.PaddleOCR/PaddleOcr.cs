// Stand-in for Sdcb.PaddleOCR, Sdcb.PaddleInference and Sdcb.PaddleOCR.Models.Local, which are
// not served: only the members that the PaddleMrzAdapter plug-in calls. The picture is handed to
// Debian's tesseract command line (package tesseract-ocr, English data); its TSV output gives the
// words with their boxes, and each printed line comes back as one region.
using System.Diagnostics;
using System.Globalization;
using OpenCvSharp;
using Sdcb.PaddleInference;
using Sdcb.PaddleOCR.Models;

namespace Sdcb.PaddleInference
{
    /// <summary>Where the model runs; the stand-in reads on the CPU whatever is chosen.</summary>
    public sealed record PaddleDevice(string Name)
    {
        public static PaddleDevice Mkldnn(int cacheCapacity = 10, int cpuMathThreadCount = 0, bool memoryOptimized = true, bool glogEnabled = false) => new("mkldnn");
    }
}

namespace Sdcb.PaddleOCR.Models
{
    /// <summary>A set of models, named by its language.</summary>
    public sealed record FullOcrModel(string Language);
}

namespace Sdcb.PaddleOCR.Models.Local
{
    public static class LocalFullModels
    {
        public static FullOcrModel EnglishV5 { get; } = new("eng");
    }
}

namespace Sdcb.PaddleOCR
{
    /// <summary>One printed line: where it stands and what it says.</summary>
    public readonly record struct PaddleOcrResultRegion(RotatedRect Rect, string Text);

    public sealed record PaddleOcrResult(PaddleOcrResultRegion[] Regions);

    /// <summary>Detection, classification and recognition in one: Run reads a picture.</summary>
    public sealed class PaddleOcrAll(FullOcrModel model, PaddleDevice device) : IDisposable
    {
        public bool AllowRotateDetection { get; set; } = true;
        public bool Enable180Classification { get; set; }

        public PaddleOcrResult Run(Mat src)
        {
            var input = Path.Combine(Path.GetTempPath(), "paddle-" + Guid.NewGuid().ToString("N") + ".png");
            Cv2.ImWrite(input, src);
            try
            {
                var start = new ProcessStartInfo("tesseract") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
                foreach (var a in new[] { input, "stdout", "-l", model.Language, "--psm", "3", "tsv" })
                    start.ArgumentList.Add(a);
                using var process = Process.Start(start) ?? throw new InvalidOperationException("tesseract did not start.");
                var error = process.StandardError.ReadToEndAsync();
                var tsv = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0) throw new InvalidOperationException("tesseract failed: " + error.Result);
                return new PaddleOcrResult(Lines(tsv));
            }
            finally
            {
                File.Delete(input);
            }
        }

        /// <summary>The words of the TSV (level 5) grouped by block, paragraph and line.</summary>
        private static PaddleOcrResultRegion[] Lines(string tsv)
        {
            var words = tsv.Split('\n').Skip(1).Select(l => l.TrimEnd('\r').Split('\t'))
                .Where(f => f.Length >= 12 && f[0] == "5" && f[11].Trim().Length > 0)
                .Select(f => (Key: (f[2], f[3], f[4]), X: I(f[6]), Y: I(f[7]), W: I(f[8]), H: I(f[9]), Text: f[11].Trim()));
            return words.GroupBy(w => w.Key).Select(g =>
            {
                int left = g.Min(w => w.X), top = g.Min(w => w.Y), right = g.Max(w => w.X + w.W), bottom = g.Max(w => w.Y + w.H);
                var rect = new RotatedRect(new Point2f((left + right) / 2f, (top + bottom) / 2f), new Size2f(right - left, bottom - top), 0);
                return new PaddleOcrResultRegion(rect, string.Join(" ", g.OrderBy(w => w.X).Select(w => w.Text)));
            }).ToArray();
        }

        private static int I(string s) => int.Parse(s, CultureInfo.InvariantCulture);

        public void Dispose() { }
    }
}
