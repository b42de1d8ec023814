using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace CustomerPortal.Services.Pdf;

/// <summary>
/// A rectangle on a PDF page, in points, with <see cref="Height"/> as <c>Top - Bottom</c>.
/// </summary>
public sealed record PdfArea(double Left, double Bottom, double Right, double Top)
{
    public double Width => Right - Left;

    /// <summary>
    /// A positive height requires Top to be above Bottom, since PDF y grows upward.
    /// </summary>
    public double Height => Top - Bottom;
}
