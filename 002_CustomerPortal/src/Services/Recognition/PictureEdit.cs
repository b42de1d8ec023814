using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CustomerPortal.Services.Recognition;

/// <summary>One way of looking at a picture: turned through quarter turns, then cut down to a
/// rectangle. Every figure is of the <em>turned</em> area, 0-1, so a cut survives a turn — a
/// rectangle turned 90° is the same rectangle seen differently, not a different rectangle.
///
/// <para>Immutable. <see cref="None"/> is "read the original".</para></summary>
public sealed record PictureEdit(int Turn, double X, double Y, double W, double H, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] double Angle = 0)
{
    /// <summary>
    /// Full rectangle, no turn, no angle: IsNone is true.
    /// </summary>
    public static readonly PictureEdit None = new(0, 0, 0, 1, 1);
    public static PictureEdit Turned(int turn) => new(NormaliseTurn(turn), 0, 0, 1, 1);
    public static PictureEdit Turned(int turn, double angle) => new(NormaliseTurn(turn), 0, 0, 1, 1, NormaliseAngle(angle));
    public bool IsNone => Turn == 0 && !IsCut && !IsStraightened;

    /// <summary>Rotating the image bilinear-interpolates every pixel, so a true zero must mean a
    /// zero rotation and not a tiny one left behind by arithmetic.</summary>
    public bool IsStraightened => Math.Abs(Angle) >= 0.05;
    /// <summary>±45°, the width of the dial. An angle is clamped to it, so nothing asks what
    /// rotating by 4789 or by −1336 is.</summary>
    public const double MaxAngle = 45;

    /// <summary>A rotation a person could have chosen, 0.1° steps.</summary>
    public static double NormaliseAngle(double degrees)
    {
        if (!double.IsFinite(degrees)) return 0;
        // Example: 47.26 clamps to 45; 3.14 rounds to 3.1; 0.04 becomes 0.
        var value = Math.Round(Math.Clamp(degrees, -MaxAngle, MaxAngle), 1);
        return Math.Abs(value) < 0.05 ? 0 : value;
    }
    /// <summary>
    /// Tolerances match four-decimal rounding, so a rectangle within about 0.0005 of the edges
    /// counts as uncut.
    /// </summary>
    public bool IsCut => X > 0.0005 || Y > 0.0005 || W < 0.9995 || H < 0.9995;

    public static int NormaliseTurn(int degrees)
    {
        // Brings any integer into 0-359 first, so −90 becomes 270; then rounds to the nearest
        // quarter, so 100 becomes 90 and 350 becomes 0 via the final modulo.
        var quarters = ((degrees % 360) + 360) % 360;
        return (int)(Math.Round(quarters / 90.0) * 90) % 360;
    }

    /// <summary>Reads a form someone filled in. Whatever they send is checked rather than trusted: a
    /// negative width, an edge off the page, a turn that is not a turn. Null says "read
    /// the picture unchanged" and is what clearing the rectangle must mean — otherwise the only way
    /// to give a picture's rotation back is to draw one around the whole of it. 2% is the narrowest
    /// that could matter; a press behind this is not trying to be precise.</summary>
    public static PictureEdit? From(int turn, double x, double y, double w, double h, double angle = 0)
    {
        // Any bad figure discards the whole rectangle rather than part of it.
        if (!double.IsFinite(x) || !double.IsFinite(y) || !double.IsFinite(w) || !double.IsFinite(h) || w <= 0 || h <= 0) (x, y, w, h) = (0, 0, 1, 1);
        x = Math.Clamp(x, 0, .98); y = Math.Clamp(y, 0, .98);
        // Width is capped by what is left after x, so the cut never runs off the page: x 0.9 gives
        // w at most 0.1.
        w = Math.Clamp(w, .02, 1 - x); h = Math.Clamp(h, .02, 1 - y);
        var value = new PictureEdit(NormaliseTurn(turn), Round(x), Round(y), Round(w), Round(h), NormaliseAngle(angle));
        // An edit that changes nothing is stored as null, not as None.
        return value.IsNone ? null : value;
    }

    /// <summary>A rectangle drawn over this one has to be said in the rectangle of <em>this</em> one:
    /// a second press is over the published picture, and {0,0,1,1} of that is not {0,0,1,1} of what
    /// was cut before, so reading it as the original would cut the inside of the first cut.</summary>
    public PictureEdit Inner(double x, double y, double w, double h)
    {
        x = Math.Clamp(x, 0, .999); y = Math.Clamp(y, 0, .999);
        // The new rectangle is scaled into this one: inner (0.5,0,0.5,1) of a cut at X 0.2 W 0.4
        // is X 0.4 W 0.2.
        w = Math.Clamp(w, .001, 1 - x); h = Math.Clamp(h, .001, 1 - y);
        return new PictureEdit(Turn, X + x * W, Y + y * H, w * W, h * H, Angle);
    }

    /// <summary>A further turn on something already being shown sideways is <em>on top of</em> that
    /// picture, not off the source. The cut is carried round with the picture, so a region stays
    /// where it was said, and the angle survives.</summary>
    public PictureEdit ThenTurn(int degrees)
    {
        var by = NormaliseTurn(degrees);
        var (nx, ny, nw, nh) = (X, Y, W, H);
        // Applied once per quarter, so 270 is three 90° steps; example (0.1,0.2,0.3,0.4) becomes
        // (0.4,0.1,0.4,0.3).
        for (var i = 0; i < by / 90; i++)
            // Looking <em>at</em> the turned picture by a further 90°: each viewpoint is the one before
            // rotated 90° about the centre, and — both frames having their own y downwards — a cut
            // goes (left, top, w, h) -> (1-top-h, left, h, w).
            { (nx, ny, nw, nh) = (1 - ny - nh, nx, nh, nw); }
        return new PictureEdit(NormaliseTurn(Turn + by), nx, ny, nw, nh, Angle);
    }

    /// <summary>Straightening is what turning cannot express — the rotation that never happened in
    /// the photo, a page laid slightly askew — and it is a fact about the picture, so it survives
    /// the next quarter turn.</summary>
    public PictureEdit WithAngle(double angle) => this with { Angle = NormaliseAngle(angle) };

    /// <summary>How far a rotated box reaches. The crop operates on the <em>turned</em> picture, so
    /// moving it by degrees has to be done in that picture and not in the one decoded first.</summary>
    public static (double width, double height) RotatedSize(double width, double height, double degrees)
    {
        var r = degrees * Math.PI / 180;
        var cos = Math.Abs(Math.Cos(r)); var sin = Math.Abs(Math.Sin(r));
        // A 4×2 box at 90° reaches 2×4; at 45° both sides reach about 4.24.
        return (width * cos + height * sin, width * sin + height * cos);
    }

    /// <summary>Where a point of the <em>turned</em> picture comes from in the picture that was
    /// decoded, 0-1 either way.</summary>
    public (double x, double y) ToSource(double x, double y, double sourceRatio)
    {
        // Aspect is taken as width per unit height; a quarter or three-quarter turn swaps the
        // sides.
        var (viewW, viewH) = Turn % 180 == 0 ? (sourceRatio, 1d) : (1d, sourceRatio);
        // The crop lives in the expanded view's own coordinates; ToSource has to
        // undo that expansion too, or the bounding box it derives is wider than
        // the rotated picture.
        var (w, h) = RotatedSize(viewW, viewH, Angle);
        var px = (X + x * W) * w - w / 2; var py = (Y + y * H) * h - h / 2;
        var r = Angle * Math.PI / 180; var cos = Math.Cos(r); var sin = Math.Sin(r);
        // Undoes the straightening rotation about the centre, then rescales into the unturned
        // view's 0-1.
        var ux = (px * cos + py * sin + viewW / 2) / viewW; var uy = (-px * sin + py * cos + viewH / 2) / viewH;
        return NormaliseTurn(Turn) switch
        {
            90 => (uy, 1 - ux),
            180 => (1 - ux, 1 - uy),
            270 => (1 - uy, ux),
            _ => (ux, uy),
        };
    }

    /// <summary>Maps a rectangle of the <em>turned</em> picture to the source rectangle that fills
    /// it: the bounding box of where its four corners come from.</summary>
    public (double x, double y, double w, double h) SourceBounds(double x, double y, double w, double h, double sourceRatio)
    {
        // All four corners are needed: under a straightening angle any of them can be the extreme
        // one.
        var corners = new[] { ToSource(x, y, sourceRatio), ToSource(x + w, y, sourceRatio), ToSource(x, y + h, sourceRatio), ToSource(x + w, y + h, sourceRatio) };
        var left = Math.Clamp(corners.Min(p => p.x), 0, 1); var top = Math.Clamp(corners.Min(p => p.y), 0, 1);
        var right = Math.Clamp(corners.Max(p => p.x), 0, 1); var bottom = Math.Clamp(corners.Max(p => p.y), 0, 1);
        return (left, top, Math.Max(0, right - left), Math.Max(0, bottom - top));
    }

    /// <summary>
    /// Reads what a client posted. A fraction that does not parse is reported as
    /// <see cref="double.NaN"/>, which <see cref="From"/> reads as no cut; an angle that does not
    /// parse is no straightening.
    /// </summary>
    public static PictureEdit? Posted(int turn, string? angle, string? x, string? y, string? w, string? h, bool reset = false)
        => reset ? null : From(turn, Number(x), Number(y), Number(w), Number(h), Number(angle));

    /// <summary>
    /// A comma is accepted as the decimal mark; with the invariant culture a comma would otherwise
    /// be a group separator, so "0,25" would not read as a quarter.
    /// </summary>
    private static double Number(string? text) => double.TryParse((text ?? "").Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : double.NaN;

    /// <summary>Round-trip safe by construction: these fractions come from <see cref="From"/> and its
    /// four-decimal rounding, so a stored value reads back into the same picture.</summary>
    public string ToJson() => JsonSerializer.Serialize(this);

    public static PictureEdit? Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        // A stored value goes back through From so it gets the same checks as a posted one, and an
        // unchanged picture reads as null.
        try { var value = JsonSerializer.Deserialize<PictureEdit>(json); return value is null ? null : From(value.Turn, value.X, value.Y, value.W, value.H, value.Angle); }
        catch (JsonException) { return null; }
    }

    public override string ToString() => IsStraightened
        ? string.Create(CultureInfo.InvariantCulture, $"turn {Turn}, straightened {Angle:0.0}, cut {X:0.###},{Y:0.###} {W:0.###}x{H:0.###}")
        : string.Create(CultureInfo.InvariantCulture, $"turn {Turn}, cut {X:0.###},{Y:0.###} {W:0.###}x{H:0.###}");

    private static double Round(double v) => Math.Round(v, 4);
}
