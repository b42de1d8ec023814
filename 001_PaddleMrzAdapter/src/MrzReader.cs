/*
 * Runs PaddleOCR on PNG-encoded bytes decoded by OpenCV as a color image, and returns the
 * recognized text either as lines joined top to bottom or as a tab-separated table of image size
 * and region boxes. Both entry points take the same lock and share one lazily built OCR engine.
 */
using OpenCvSharp;
using Sdcb.PaddleOCR;
using Sdcb.PaddleOCR.Models.Local;
using Sdcb.PaddleInference;
using System.Linq;

namespace PaddleMrzAdapter;

public static class MrzReader
{
    private static readonly object Gate = new();
    private static PaddleOcrAll? all;

    public static string Read(byte[] png)
    {
        lock (Gate)
        {
            using var m = Cv2.ImDecode(png, ImreadModes.Color);
            var r = All().Run(m);
            // Regions are ordered by the vertical center of their rectangle, so lines come out top
            // to bottom.
            return string.Join("\n", r.Regions.OrderBy(r => r.Rect.Center.Y).Select(r => r.Text));
        }
    }

    // Line'lerin piksel koordinati
    public static string ReadBoxes(byte[] png)
    {
        lock (Gate)
        {
            using var m = Cv2.ImDecode(png, ImreadModes.Color);
            var r = All().Run(m);
            var sb = new System.Text.StringBuilder();
            // The first row is the image width and height. Each later row holds X, Y, width and
            // height of the axis-aligned box around one region, then that region's text.
            sb.Append(m.Width).Append('\t').Append(m.Height).Append('\n');
            foreach (var l in r.Regions.OrderBy(r => r.Rect.Center.Y).ThenBy(r => r.Rect.Center.X))
            {
                var b = l.Rect.BoundingRect();
                // Tabs and line breaks in the text become spaces, so each region stays on one row.
                sb.Append(b.X).Append('\t').Append(b.Y).Append('\t').Append(b.Width).Append('\t').Append(b.Height).Append('\t')
                  .Append((l.Text ?? "").Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ')).Append('\n');
            }
            return sb.ToString();
        }
    }

    private static PaddleOcrAll All()
    {
        // This is reached only while Gate is held, so the engine is built once.
        if (all == null)
        {
            all = new PaddleOcrAll(LocalFullModels.EnglishV5, PaddleDevice.Mkldnn(10, 0, true, false))
            {
                AllowRotateDetection = false,
                Enable180Classification = false,
            };
        }
        return all;
    }
}
