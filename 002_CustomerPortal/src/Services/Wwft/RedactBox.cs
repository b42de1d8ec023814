using CustomerPortal.Services.Recognition;

namespace CustomerPortal.Services.Wwft;

/// <summary>
/// Where to paint a box over scanned pages, as fractions of each page:
/// left, top, width, height, and the reason written on it.
/// </summary>
public sealed record RedactBox(double X, double Y, double W, double H, string Reason)
{
    public double Right => X + W;
    public double Bottom => Y + H;


    /// <summary>
    /// The same box on the page before it was turned that many quarter turns
    /// clockwise.
    /// </summary>
    public RedactBox Unturned(int turn) => PictureEdit.NormaliseTurn(turn) switch
    {
        90 => new RedactBox(Y, 1 - X - W, H, W, Reason),
        180 => new RedactBox(1 - X - W, 1 - Y - H, W, H, Reason),
        270 => new RedactBox(1 - Y - H, X, H, W, Reason),
        _ => this
    };


    /// <summary>
    /// The same box on the source page before the edit, given the ratio of
    /// the source page.
    /// </summary>
    public RedactBox Unedited(PictureEdit edit, double sourceRatio)
    {
        var (x, y, w, h) = edit.SourceBounds(X, Y, W, H, sourceRatio);
        return new RedactBox(x, y, w, h, Reason);
    }


    /// <summary>
    /// The same box a touch larger for the paint: the given part of its
    /// height on top and bottom, that times the ratio on the sides, kept
    /// within the page.
    /// </summary>
    public RedactBox Grown(double part, double ratio)
    {
        var dh = H * part;
        // The ratio is held to at least 0.05 so the sides still grow on very narrow pages.
        var dw = dh * Math.Max(0.05, ratio);
        var x = Math.Clamp(X - dw, 0, 1);
        var y = Math.Clamp(Y - dh, 0, 1);
        // Width and height come from the clamped edges, so a box grown past the page edge is cut
        // back, never shifted inward.
        return new RedactBox(x, y, Math.Clamp(Right + dw, 0, 1) - x, Math.Clamp(Bottom + dh, 0, 1) - y, Reason);
    }
}
