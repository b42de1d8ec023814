/*
 * Turns a review's snapshot structure of boxes and lines into a drawn organogram on one pdf page,
 * with a title, the boxes, arrowed routes, role labels and a legend. Draw drops duplicate boxes
 * and broken lines, gets rows from StructureGraph.Rows, reorders each row with Order and merges
 * parallel lines into Connections. Layout is then run for a portrait and a landscape width, and
 * the better-scoring Plan picks the page orientation. The chosen Plan works in unscaled units with
 * y growing downwards, and Draw maps those units onto the page through one scale and origin.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CustomerPortal.Data;
using CustomerPortal.Services.Companies;
using CustomerPortal.Services.Localization;
using CustomerPortal.Services.Pdf;

namespace CustomerPortal.Services.Wwft;

/// <summary>
/// Draws the WWFT organogram of a review's snapshot structure on a pdf page.
/// </summary>
public static class WwftOrganogramPdf
{
    /// <summary>
    /// Pitch is the distance between the left edges of neighbouring boxes in a line.
    /// </summary>
    const double BoxW = 150, BoxH = 52, HGap = 22, Pitch = BoxW + HGap;
    const double NameSize = 8.5, KindSize = 7, KvkSize = 6.5, LabelSize = 6.5, LabelLine = 8;
    /// <summary>
    /// Channel is the gap between bands of different rows, and LineGap the gap between wrapped
    /// lines within one row.
    /// </summary>
    const double PillSize = 7, Channel = 26, LineGap = 14;
    /// <summary>
    /// Only used to work out how many boxes may share a line, assuming the drawing may shrink to
    /// this scale.
    /// </summary>
    const double MinScale = 0.62;
    const string LineColor = "#5f6b7a";
    const string BoxLine = "#9aa3ad", PersonFill = "#f1f3f5";
    const string Amber = "#ffc107", OnAmber = "#212529";

    /// <summary>
    /// A drawing needs at least two boxes and at least one line.
    /// </summary>
    public static bool HasDrawing(WwftSnapshot.SnapshotStructure structure) =>
        structure is { Boxes.Count: > 1, Lines.Count: > 0 };

    public static void Draw(PdfLayout w, WwftSnapshot.SnapshotStructure structure,
                            string companyName, string subtitle, Microsoft.Extensions.Localization.IStringLocalizer L)
    {
        var culture = LocalizerCulture.FormatCulture(L);
        // Boxes with the same key are merged by keeping the first, so later lookups by key cannot
        // fail on duplicates.
        var boxes = structure.Boxes.GroupBy(b => b.Key, StringComparer.Ordinal)
            .Select(g => g.First()).ToDictionary(b => b.Key, StringComparer.Ordinal);
        // Self-links and lines to unknown keys are dropped before anything is laid out.
        var lines = structure.Lines
            .Where(l => l.From != l.To && boxes.ContainsKey(l.From) && boxes.ContainsKey(l.To)).ToList();
        var rows = new StructureGraph
        {
            Anchor = boxes.Values.FirstOrDefault(b => b.IsThisCompany)?.Key ?? "",
            Nodes = boxes.Values.Select(b => new StructureNode(b.Key, b.IsPerson, false,
                b.Name ?? "", Parse<LegalForm>(b.LegalForm), Parse<StructureKind>(b.Kind), null)).ToList(),
            Edges = lines.Select(l => new StructureEdge(l.From, l.To,
                Parse<CompanyRole>(l.Role), l.Percent, default, Guid.Empty)).ToList()
        }.Rows();
        // Rows come from StructureGraph as nodes, but Order works on keys only.
        var order = Order(rows.Select(r => r.Select(n => n.Key).ToList()).ToList(), lines);
        // Several lines between the same pair become one connection; ownership roles sort first,
        // then by role text, and identical label texts appear once.
        var connections = lines.GroupBy(l => (l.From, l.To)).Select(g => new Connection(
            g.Key.From, g.Key.To,
            g.OrderBy(l => StructureRoles.IsOwnership(Parse<CompanyRole>(l.Role)) ? 0 : 1).ThenBy(l => l.Role, StringComparer.Ordinal)
             .Select(l => RoleText(l, boxes[l.To], L, culture)).Distinct().ToList())).ToList();
        // The fit is capped at 1, so a plan that already fits gains nothing more from a roomier
        // page, and each wrapped line costs 0.05.
        static double Score(Plan p, double width, double height) =>
            Math.Min(1, Math.Min(width / p.Width, height / p.Height)) - 0.05 * p.Wrapped;
        var portrait = Layout(order, connections, 495.28);
        var landscape = Layout(order, connections, 741.89);
        // Landscape is chosen only when it scores more than 0.01 above portrait, so near ties stay
        // portrait.
        var turned = Score(landscape, 741.89, 347.28)
               > Score(portrait, 495.28, 593.89) + 0.01;
        var plan = turned ? landscape : portrait;
        var area = w.DrawingPage(turned);

        var top = area.Top - 16;
        // The title keeps at most two wrapped lines, 19 points apart.
        foreach (var line in PdfLayout.WrapText(L["Structure of {0}", companyName], true, 16, area.Width).Take(2))
        { w.DrawText(area.Left, top, line, true, 16, w.PrimaryHex); top -= 19; }
        w.DrawText(area.Left, top + 3, subtitle, false, 9, "#6b737f"); top -= 11;
        if (structure.Partial)
        { w.DrawText(area.Left, top + 3, L["Large structure: only the part closest to {0} is drawn.", companyName], true, NameSize, "#21262e"); top -= 11; }

        var drawTop = top - 10;
        var bottom = area.Bottom + 30;
        // The scale never exceeds 1, so a small structure keeps its natural size rather than being
        // blown up.
        var scale = Math.Min(1, Math.Min(area.Width / plan.Width, (drawTop - bottom) / plan.Height));
        // Centres the drawing horizontally; vertically it hangs from drawTop.
        var originX = area.Left + (area.Width - plan.Width * scale) / 2;
        // U and V map plan units to page points; V flips the axis because plan y grows downwards
        // and page y grows upwards.
        double U(double u) => originX + u * scale;
        double V(double v) => drawTop - v * scale;

        // Routes are drawn before boxes so the boxes paint over the line starts at their bottom
        // edges.
        foreach (var route in plan.Routes)
        {
            w.DrawPolyline(route.Points.Select(p => (U(p.X), V(p.Y))).ToList(), LineColor, Math.Max(0.6, 0.9 * scale));
            var (ex, ey) = route.Points[^1]; var head = 3.2 * scale;
            // The arrowhead is a triangle whose tip sits on the route's last point, with its base
            // 1.8 heads above it, so it points down into the child box.
            w.DrawPolygon([(U(ex), V(ey)), (U(ex) - head, V(ey) + 1.8 * head), (U(ex) + head, V(ey) + 1.8 * head)], LineColor);
        }
        // Places hold each box's top-left corner, so y + BoxH is passed to get the bottom edge on
        // the page.
        foreach (var (key, (x, y)) in plan.Places) DrawBox(w, boxes[key], U(x), V(y + BoxH), scale, L);

        foreach (var label in plan.Labels)
        {
            var size = LabelSize * scale;
            var width = label.Lines.Max(t => PdfLayout.TextWidth(t, false, size)) + 4 * scale;
            var height = label.Lines.Count * LabelLine * scale + 1.5 * scale;
            var x = U(label.X) - width / 2;
            // Label.Bottom becomes the page y of the label's lower edge, and the white rectangle
            // grows upwards from there, covering the route underneath.
            var y = V(label.Bottom);
            w.DrawRect(x, y, width, height, 1.5 * scale, "#ffffff", null, 0.8);
            // Text starts one font size below the label's top edge and each further line steps
            // down by LabelLine.
            var lineY = y + height - size - 0.5 * scale;
            foreach (var text in label.Lines)
            { w.DrawText(U(label.X) - PdfLayout.TextWidth(text, false, size) / 2, lineY, text, false, size, "#21262e"); lineY -= LabelLine * scale; }
        }

        var legendY = area.Bottom + 8;
        var cursor = area.Left;
        // Legend swatch repeats the tinted fill and primary stroke used for this company's box.
        w.DrawRect(cursor, legendY - 2, 16, 10, 2, Tint(w.PrimaryHex), w.PrimaryHex, 1.6);
        cursor += HGap;
        var legend = L["The company of this dossier"].Value;
        w.DrawText(cursor, legendY, legend, false, 7.5, "#6b737f");
        cursor += PdfLayout.TextWidth(legend, false, 7.5) + 16;
        // The UBO entry only appears when some box is a UBO.
        if (boxes.Values.Any(b => b.IsUbo))
        {
            cursor += Pill(w, cursor, legendY - 2.5, "UBO", 1) + 6;
            var uboText = L["UBO at the time of the review"].Value;
            w.DrawText(cursor, legendY, uboText, false, 7.5, "#6b737f");
            cursor += PdfLayout.TextWidth(uboText, false, 7.5) + 16;
        }
        var arrows = L["A line runs from the owner or director down to the company, with the role and the share."].Value;
        // If the arrow explanation would run past the right edge, it starts again at the left
        // margin one pill height plus 4 points higher.
        if (cursor + PdfLayout.TextWidth(arrows, false, 7.5) > area.Right) { cursor = area.Left; legendY += PillSize + 4; }
        w.DrawText(cursor, legendY, arrows, false, 7.5, "#6b737f");
    }

    /// <summary>
    /// The role and the share as one line.
    /// </summary>
    static string RoleText(WwftSnapshot.SnapshotLine line, WwftSnapshot.SnapshotBox to,
                           Microsoft.Extensions.Localization.IStringLocalizer L,
                           System.Globalization.CultureInfo culture)
    {
        // The role name depends on both the role and the legal form of the box the line points to.
        var name = L[StructureRoles.Name(Parse<CompanyRole>(line.Role), Parse<LegalForm>(to.LegalForm))].Value;
        // Percent uses at most two decimals in the localizer's culture, so 33.333 prints as 33.33
        // with that culture's decimal separator.
        return line.Percent is { } percent ? $"{name} {percent.ToString("0.##", culture)} %" : name;
    }

    /// <summary>
    /// Four sweeps, alternately down and up, that sort each row by the average
    /// place of the boxes it is linked to.
    /// </summary>
    static List<List<string>> Order(List<List<string>> rows, List<WwftSnapshot.SnapshotLine> lines)
    {
        // Lookups are keyed so that a downward sweep asks for a box's From ends and an upward
        // sweep for its To ends.
        var childOf = lines.ToLookup(l => l.To, l => l.From);
        var parentsOf = lines.ToLookup(l => l.From, l => l.To);
        var place = new Dictionary<string, double>(StringComparer.Ordinal);
        // Spread gives each box the middle of its equal share of the row: four boxes get 0.125,
        // 0.375, 0.625 and 0.875.
        void Spread(List<string> row) { for (var i = 0; i < row.Count; i++) place[row[i]] = (i + 0.5) / row.Count; }
        rows.ForEach(Spread);
        for (var sweep = 0; sweep < 4; sweep++)
        {
            var downwards = sweep % 2 == 0;
            var links = downwards ? childOf : parentsOf;
            // Downward sweeps reorder rows 1 to the last, using the row above as already fixed;
            // upward sweeps run from the second-to-last row back to row 0.
            var order = downwards ? Enumerable.Range(1, rows.Count - 1)
                                  : Enumerable.Range(0, Math.Max(0, rows.Count - 1)).Reverse();
            foreach (var i in order)
            {
                var row = rows[i];
                // A box's desired place is the average place of its linked boxes, or its own place
                // when it has none; equal desires keep their current order because of the index
                // tie-break.
                rows[i] = row.Select((k, index) => (k, index, Desire: links[k].Where(place.ContainsKey).Select(o => place[o]).DefaultIfEmpty(place[k]).Average()))
                    .OrderBy(x => x.Desire).ThenBy(x => x.index).Select(x => x.k).ToList();
                // Places are spread again at once so the next row in the sweep sees the new order.
                Spread(rows[i]);
            }
        }
        return rows;
    }

    /// <summary>
    /// Places the rows on a page of the given width, wrapping long rows, and
    /// routes the lines and their labels between them.
    /// </summary>
    static Plan Layout(List<List<string>> rows, List<Connection> connections, double pageWidth)
    {
        // Portrait width 495.28 gives floor((798.84 + 22) / 172) = 4 boxes per line, and landscape
        // 741.89 gives 7; never fewer than 2.
        var perLine = Math.Max(2, (int)Math.Floor((pageWidth / MinScale + HGap) / Pitch));
        var incoming = connections.ToLookup(c => c.To);
        // Each non-empty row becomes a band of one or more lines, chunked evenly by Wrap.
        var wrapped = Enumerable.Where(rows, r => r.Count > 0)
            .Select(r => r.Chunk(Wrap(r.Count, perLine)).Select(c => c.ToList()).ToList()).ToList();
        // A wrapped band needs half a pitch extra because odd lines are shifted right by Pitch /
        // 2; three boxes per line wrapped gives 3 × 172 − 22 + 86 = 580.
        var width = wrapped.Select(band => band.Max(l => l.Count) * Pitch - HGap + (band.Count > 1 ? Pitch / 2 : 0)).DefaultIfEmpty(BoxW).Max();
        var places = new Dictionary<string, (double X, double Y)>(StringComparer.Ordinal);
        var band = new Dictionary<string, int>(StringComparer.Ordinal);
        var bandBottom = new List<double>();
        double y = 0;
        for (var i = 0; i < wrapped.Count; i++)
        {
            var sub = wrapped[i];
            var subWidth = sub.Max(l => l.Count) * Pitch - HGap + (sub.Count > 1 ? Pitch / 2 : 0);
            var offset = (width - subWidth) / 2;
            for (var s = 0; s < sub.Count; s++)
            {
                // Before each line, room is made for the tallest stack of incoming labels among
                // its boxes, plus 11 points except above the very first line.
                y += sub[s].Select(k => incoming[k].Sum(c => Roles(c))).DefaultIfEmpty(0).Max() + (i == 0 && s == 0 ? 0 : 11);
                if (s > 0) y += LineGap;
                var start = s % 2 == 1 ? Pitch / 2 : 0;
                var span = sub[s].Count * Pitch - HGap;
                // Wrapped lines share the band's left offset so the stagger stays aligned, while a
                // single line is centred on its own span.
                var x = sub.Count > 1 ? offset + start : (width - span) / 2;
                for (var p = 0; p < sub[s].Count; p += 1) { places[sub[s][p]] = (x + p * Pitch, y); band[sub[s][p]] = i; }
                y += BoxH;
            }
            bandBottom.Add(y);
            // bandBottom is recorded before the Channel gap is added, so routes can turn just
            // under a band's lowest box.
            y += i < wrapped.Count - 1 ? Channel : 0;
        }

        // The sources of connections are grouped by band and sorted left to right, so each source
        // gets a stable rank within its band.
        var depth = Enumerable.Distinct(connections.Select(c => c.From))
            .GroupBy(k => band[k]).ToDictionary(g => g.Key, g => g.OrderBy(k => places[k].X).ToList());
        var routes = new List<Route>();
        var labels = new List<Label>();
        foreach (var group in incoming)
        {
            var (x, y0) = places[group.Key];
            // Incoming connections are ordered by source x so their routes do not cross above the
            // child.
            var into = group.OrderBy(c => places[c.From].X).ToList();
            var lineY = y0 - 8;
            for (var position = 0; position < into.Count; position += 1)
            {
                var c = into[position];
                var (px, py) = places[c.From];
                var start = px + BoxW / 2;
                // Entry points split the box top evenly: two incoming lines end at 50 and 100 of
                // the 150-wide box.
                var end = x + BoxW * (position + 1) / (into.Count + 1);
                var parentRow = band[c.From];
                var order = depth[parentRow];
                // The horizontal run sits 6, 12 or 18 below the band bottom depending on the
                // source's rank modulo 3, so runs from neighbouring sources do not overlap.
                var parentBottom = bandBottom[parentRow] + 6 + order.IndexOf(c.From) % 3 * 6;
                // When the target sits too close below that level, such as in the next wrapped
                // line of the same band, the run moves to halfway between parent bottom and child
                // top.
                if (parentBottom >= y0 - 4) parentBottom = (py + BoxH + y0) / 2;
                // Ends within half a unit of each other get a straight vertical segment instead of
                // a four-point elbow.
                routes.Add(Math.Abs(start - end) < .5
                    ? new Route([(start, py + BoxH), (end, y0)])
                    : new Route([(start, py + BoxH), (start, parentBottom), (end, parentBottom), (end, y0)]));
                var height = Roles(c);
                // Labels centre on the entry point, the first one's bottom 8 above the box top,
                // and each further label stacks upwards by its own height.
                labels.Add(new Label(end, lineY, c.Roles));
                lineY -= height;
            }
        }
        // Width and height never drop below one box, and Wrapped counts the extra lines all bands
        // needed.
        return new Plan(places, routes, labels, Math.Max(width, BoxW), Math.Max(y, BoxH),
                        wrapped.Sum(b => b.Count - 1));
    }

    /// <summary>
    /// What this connection's label costs outside the card: lines times the line height plus
    /// a rule's worth of clearance.
    /// </summary>
    static double Roles(Connection c) => c.Roles.Count * LabelLine + 3;

    static void DrawBox(PdfLayout w, WwftSnapshot.SnapshotBox box, double x, double y, double scale, Microsoft.Extensions.Localization.IStringLocalizer L)
    {
        double width = BoxW * scale, height = BoxH * scale;
        // People get strongly rounded corners; this company gets the tinted fill with a thick
        // brand stroke; other companies get a plain white box.
        if (box.IsPerson) w.DrawRect(x, y, width, height, 14 * scale, PersonFill, BoxLine, 0.8 * scale);
        else if (box.IsThisCompany) w.DrawRect(x, y, width, height, 4 * scale, Tint(w.PrimaryHex), w.PrimaryHex, 2 * scale);
        else w.DrawRect(x, y, width, height, 4 * scale, "#ffffff", BoxLine, 0.8 * scale);

        var name = PdfLayout.WrapText(box.Name ?? "-", true, NameSize * scale, width - 12 * scale);
        if (name.Count > 2)
        {
            // The name wraps, and only a name longer than two full lines is cut.
            var second = name[1];
            while (second.Length > 1 && PdfLayout.TextWidth(second + '…', true, NameSize * scale) > width - 12 * scale) second = second[..^1];
            name = [name[0], second.TrimEnd() + '…'];
        }
        var lines = new List<(string Text, double Size)> { (Kind(box, L), KindSize) };
        if (!string.IsNullOrWhiteSpace(box.KvkNumber)) lines.Add(("KvK " + box.KvkNumber, KvkSize));
        // The text block height is worked out in unscaled units: one name line plus a kind line is
        // 11 + 9.5 − 2.5 = 18, leaving 17 above and below in a 52-high box.
        var totalHeight = name.Count * 11 + lines.Sum(d => d.Size + 2.5) - 2.5;
        var textTop = y + height - (BoxH - totalHeight) / 2 * scale;
        foreach (var line in name)
        {
            var size = NameSize * scale;
            // 0.78 of the font size below the line top is used as the text baseline.
            w.DrawText(x + width / 2 - PdfLayout.TextWidth(line, true, size) / 2, textTop - 0.78 * size, line, true, size, "#21262e");
            textTop -= 11 * scale;
        }
        foreach (var (text, rawSize) in lines)
        {
            var size = rawSize * scale;
            // Kind and KvK lines show only their first wrapped line, so they never take more than
            // one line each.
            var shown = PdfLayout.WrapText(text, false, size, width - 10 * scale).FirstOrDefault() ?? "";
            w.DrawText(x + width / 2 - PdfLayout.TextWidth(shown, false, size) / 2, textTop - 0.78 * size, shown, false, size, "#6b737f");
            textTop -= (rawSize + 2.5) * scale;
        }
        if (box.IsUbo)
        {
            var label = L[box.UboLabel ?? "UBO"].Value;
            var pillWidth = PillWidth(label, scale);
            // The pill is 11 high and starts 5.5 below the box top, so it straddles the top edge
            // near the right corner.
            Pill(w, x + width - 8 * scale - pillWidth, y + height - 5.5 * scale, label, scale);
        }
    }

    /// <summary>
    /// Five units of padding on each side of the bold label.
    /// </summary>
    static double PillWidth(string text, double scale) => PdfLayout.TextWidth(text, true, PillSize * scale) + 10 * scale;

    /// <summary>
    /// The amber UBO pill; returns its width.
    /// </summary>
    static double Pill(PdfLayout w, double x, double y, string text, double scale)
    {
        var pillWidth = PillWidth(text, scale);
        // A corner radius of half the height gives fully rounded ends.
        w.DrawRect(x, y, pillWidth, 11 * scale, 5.5 * scale, Amber, OnAmber, 0.5 * scale);
        w.DrawText(x + 5 * scale, y + 3 * scale, text, true, PillSize * scale, OnAmber);
        return pillWidth;
    }

    static string Kind(WwftSnapshot.SnapshotBox box, Microsoft.Extensions.Localization.IStringLocalizer L)
    {
        if (box.IsPerson) return L["Person"].Value;
        var form = Parse<LegalForm>(box.LegalForm);
        // A default legal form shows no legal text; when the short name equals the full name, the
        // full name is run through the localizer.
        var legal = form != default(LegalForm) ? LegalStructureRules.ShortName(form) : null;
        var legalText = legal is null ? null : legal != LegalForms.Name(form) ? legal : L[LegalForms.Name(form)].Value;
        var kind = Parse<StructureKind>(box.Kind);
        // The kind is only named for foundation kinds.
        var kindText = CompanyStructure.IsFoundationKind(kind)
            ? L[CompanyStructure.KindName(kind)].Value : null;
        // Legal text and kind are joined with a middle dot, and a box with neither is labelled as
        // a company.
        return string.Join(" · ", new[] { legalText, kindText }.Where(t => t is not null)) is { Length: > 0 } text ? text : L["Company"].Value;
    }

    /// <summary>The company's brand colour pulled towards white, so the box stays light and the stroke readable.</summary>
    static string Tint(string hex)
    {
        // Each channel v is moved to 0.88 + 0.12·v of 255, so 0 becomes 224 and 1 stays 255.
        int C(double v) => (int)Math.Round((0.88 + .12 * v) * 255);
        var (r, g, b) = PdfLayout.Rgb(hex);
        return $"#{C(r):x2}{C(g):x2}{C(b):x2}";
    }

    /// <summary>
    /// Null, unknown names and numbers with no defined member all fall back to the enum's default
    /// value.
    /// </summary>
    static T Parse<T>(string? value) where T : struct, Enum => Enum.TryParse<T>(value, out var parsed) && Enum.IsDefined(parsed) ? parsed : default;

    /// <summary>The chunk size that spreads count boxes evenly over lines of at most most boxes.</summary>
    internal static int Wrap(int count, int most) => Math.Max(1, (int)Math.Ceiling(count / Math.Ceiling((double)count / most)));

    sealed record Connection(string From, string To, List<string> Roles);

    sealed record Route(List<(double X, double Y)> Points);

    /// <summary>
    /// X is the label's centre, and Bottom its lower edge, both in plan units.
    /// </summary>
    sealed record Label(double X, double Bottom, List<string> Lines);

    sealed record Plan(Dictionary<string, (double X, double Y)> Places, List<Route> Routes,
                       List<Label> Labels, double Width, double Height, int Wrapped);
}
