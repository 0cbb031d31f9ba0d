/*
 * Turns SVG bytes into a frozen WPF DrawingImage in two passes over the parsed tree. The first
 * pass collects every linearGradient into a dictionary of frozen brushes keyed by id. The second
 * pass walks the elements recursively and carries a Style record of inherited paint settings,
 * merged again at each element. Shapes become WPF geometries and text becomes FormattedText, with
 * all colours and url(#id) references resolved through BrushFor. The finished drawing is clipped
 * to the viewBox and frozen, and any handled parse failure returns null.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Xml;
using System.Xml.Linq;
using Color = System.Windows.Media.Color;
using FontStyles = System.Windows.FontStyles;

namespace CyroLin.Kiosk.Services;

/// <summary>
/// Minimal native SVG rasterizer: renders the shape/gradient/text subset of SVG that simple
/// designs (badge card) use into a WPF DrawingImage, so the kiosk can show the customer's
/// artwork without a browser/WebView dependency. Handles rect/circle/ellipse/line/polygon/
/// polyline/path + linearGradient + text (absolutely positioned). Raster <image>, filters,
/// masks and textPath degrade to nothing rather than crashing. Returns null on unparseable input.
/// </summary>
public static class SvgRenderer
{
    /// <summary>
    /// Invariant culture makes "0.5" parse as one half whatever the machine's locale is, so numbers
    /// written with a decimal comma fall back to defaults.
    /// </summary>
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    public static ImageSource? TryRender(byte[] bytes)
    {
        try
        {
            var text = Encoding.UTF8.GetString(bytes);
            // This cheap text check rejects non-SVG payloads before any XML parsing.
            if (!text.Contains("<svg", StringComparison.OrdinalIgnoreCase)) return null;

            // A DTD in the input raises XmlException, which the catch below turns into null, and
            // so does a document longer than five million characters.
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 5_000_000 };
            using var reader = XmlReader.Create(new StringReader(text), settings);
            var svg = XDocument.Load(reader).Root;
            if (svg == null || svg.Name.LocalName != "svg") return null;

            // When the viewBox has exactly four numbers it sets both origin and size and
            // width/height are ignored; for example "0 0 300 200" gives a 300×200 canvas at 0,0.
            // Otherwise width/height are used with origin 0,0, and an absent or non-px value such
            // as "50mm" falls back to 100.
            var vb = Attr(svg, "viewBox")?.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(v => D(v)).ToArray();
            double w = vb is { Length: 4 } ? vb[2] : D(Attr(svg, "width"), 100);
            double h = vb is { Length: 4 } ? vb[3] : D(Attr(svg, "height"), 100);
            double vx = vb is { Length: 4 } ? vb[0] : 0, vy = vb is { Length: 4 } ? vb[1] : 0;

            // Defs first (gradients can be referenced before definition).
            var grads = new Dictionary<string, Brush>();
            foreach (var g in svg.Descendants().Where(e => e.Name.LocalName == "linearGradient"))
            {
                // Gradients without an id can never be referenced, so they are skipped; a repeated
                // id keeps the last definition.
                var id = Attr(g, "id"); if (id == null) continue;
                var stops = new GradientStopCollection();
                foreach (var s in g.Elements().Where(e => e.Name.LocalName == "stop"))
                {
                    // Only stops that are direct children count, a stop with no colour is black,
                    // and a colour that cannot be parsed drops the stop.
                    var col = ParseColor(Attr(s, "stop-color") ?? StyleProp(s, "stop-color") ?? "#000");
                    if (col == null) continue;
                    var co = col.Value;
                    var so = D(Attr(s, "stop-opacity") ?? StyleProp(s, "stop-opacity"), 1);
                    // Stop opacity scales the colour's own alpha, so an opaque stop at 0.5 gets A
                    // = 127.
                    co.A = (byte)(co.A * Math.Clamp(so, 0, 1));
                    stops.Add(new GradientStop(co, Pct(Attr(s, "offset"))));
                }
                var x1 = Pct(Attr(g, "x1")); var y1 = Pct(Attr(g, "y1"));
                // x2 defaults to 1 and the others to 0, so a gradient without coordinates runs
                // left to right across the shape's bounding box; "50%" becomes 0.5.
                var x2 = Pct(Attr(g, "x2"), 1); var y2 = Pct(Attr(g, "y2"));
                var lb = new LinearGradientBrush(stops, new Point(x1, y1), new Point(x2, y2));
                // With gradientUnits="userSpaceOnUse" the coordinates are drawing units, not
                // fractions of the shape's bounding box.
                if (Attr(g, "gradientUnits") == "userSpaceOnUse") lb.MappingMode = BrushMappingMode.Absolute;
                // Frozen so one instance can be shared by every shape that references it; BrushFor
                // clones it when it needs a different opacity.
                lb.Freeze();
                grads[id] = lb;
            }

            var group = new DrawingGroup();
            using (var dc = group.Open())
            {
                // The clip hides anything outside the viewBox, and the transparent rectangle makes
                // the drawing's bounds, and so the image size, cover the whole viewBox even when
                // the shapes are smaller.
                dc.PushClip(new RectangleGeometry(new Rect(vx, vy, w, h)));
                dc.DrawRectangle(Brushes.Transparent, null, new Rect(vx, vy, w, h));
                // Root defaults: black fill, no stroke, stroke width 1, every opacity 1.
                var root = new Style("#000000", null, 1, 1, 1, 1);
                DrawChildren(dc, svg, root, grads);
                dc.Pop();
            }
            group.Freeze();
            var img = new DrawingImage(group);
            img.Freeze();
            return img;
        }
        catch (Exception ex) when (ex is XmlException or FormatException or InvalidOperationException or ArgumentException or OverflowException)
        {
            return null;
        }
    }

    private static void DrawChildren(DrawingContext dc, XElement parent, Style inherited, Dictionary<string, Brush> grads)
    {
        foreach (var el in parent.Elements())
        {
            var kind = el.Name.LocalName;
            // Gradient definitions were already read above, so defs content is never drawn
            // directly.
            if (kind is "defs" or "desc" or "script" or "style" or "title" or "image" or "metadata" or "foreignObject" or "use") continue;
            var s = Merge(inherited, el);
            if (kind == "g")
            {
                // Group opacity is applied once to the composed group with PushOpacity, not
                // multiplied into the children (Merge leaves it out for g), and every push is
                // paired with the Pop below.
                double op = D(Attr(el, "opacity") ?? StyleProp(el, "opacity"), 1);
                if (op < 1) dc.PushOpacity(op);
                DrawChildren(dc, el, s, grads);
                if (op < 1) dc.Pop();
                continue;
            }
            if (kind == "text") { DrawText(dc, el, s, grads); continue; }
            // rx and ry stand in for each other when only one is given, and negative rectangle
            // sizes are clamped to 0.
            Geometry? geom = kind switch
            {
                "rect" => new RectangleGeometry(new Rect(D(Attr(el, "x")), D(Attr(el, "y")), Math.Max(0, D(Attr(el, "width"))), Math.Max(0, D(Attr(el, "height")))),
                    D(Attr(el, "rx") ?? Attr(el, "ry")), D(Attr(el, "ry") ?? Attr(el, "rx"))),
                "circle" => new EllipseGeometry(new Point(D(Attr(el, "cx")), D(Attr(el, "cy"))), D(Attr(el, "r")), D(Attr(el, "r"))),
                "ellipse" => new EllipseGeometry(new Point(D(Attr(el, "cx")), D(Attr(el, "cy"))), D(Attr(el, "rx")), D(Attr(el, "ry"))),
                "line" => new LineGeometry(new Point(D(Attr(el, "x1")), D(Attr(el, "y1"))), new Point(D(Attr(el, "x2")), D(Attr(el, "y2")))),
                "path" => SafePath(Attr(el, "d")),
                "polygon" => SafePath(Poly(Attr(el, "points"), true)),
                "polyline" => SafePath(Poly(Attr(el, "points"), false)),
                _ => null,
            };
            // Unknown elements and path data that cannot be parsed are skipped without drawing.
            if (geom == null) continue;
            // A line never gets a fill; fill and stroke alpha are each multiplied by the
            // accumulated element opacity.
            var fill = (kind == "line" || (kind == "polyline" && s.Fill == null)) ? null : BrushFor(s.Fill, s.FillOpacity * s.Opacity, grads);
            var stroke = BrushFor(s.Stroke, s.StrokeOpacity * s.Opacity, grads);
            // A pen exists only when the stroke resolves to a brush, so shapes without a stroke
            // are drawn fill-only.
            Pen? pen = stroke != null ? new Pen(stroke, s.StrokeWidth) { LineJoin = PenLineJoin.Round, StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round } : null;
            dc.DrawGeometry(fill, pen, geom);
        }
    }

    private static void DrawText(DrawingContext dc, XElement el, Style st, Dictionary<string, Brush> grads)
    {
        // The position comes only from the text element itself; x/y on tspans are not read.
        var txt = el.Value; // concatenated text of all runs (tspans included via Value)
        if (string.IsNullOrWhiteSpace(txt)) return;
        // A size given in any unit other than px falls back to 16.
        double size = D(Attr(el, "font-size") ?? StyleProp(el, "font-size"), 16);
        var weightRaw = Attr(el, "font-weight") ?? StyleProp(el, "font-weight") ?? "400";
        // "bold" and numeric weights are honoured, clamped to 1–999; "normal", "bolder" and other
        // keywords give Normal.
        FontWeight weight = weightRaw == "bold" ? FontWeights.Bold : int.TryParse(weightRaw, out var wn) ? FontWeight.FromOpenTypeWeight(Math.Clamp(wn, 1, 999)) : FontWeights.Normal;
        // The first family in the list is used with its quotes stripped, and Segoe UI is appended
        // as the font fallback.
        var family = (Attr(el, "font-family") ?? "Segoe UI").Split(',')[0].Trim('\'', '"', ' ');
        // When the fill resolves to nothing, for example "none", the text is still drawn in black.
        var brush = BrushFor(st.Fill ?? "#000", st.FillOpacity * st.Opacity, grads) ?? Brushes.Black;
        var ft = new FormattedText(txt.Trim(), Invariant, System.Windows.FlowDirection.LeftToRight,
            new Typeface(new System.Windows.Media.FontFamily(family + ", Segoe UI"), FontStyles.Normal, weight, FontStretches.Normal),
            size, brush, 1.0);
        double x = D(Attr(el, "x")), y = D(Attr(el, "y"));
        var anchor = Attr(el, "text-anchor") ?? StyleProp(el, "text-anchor");
        // Example: with a width of 80, "middle" at x = 100 moves the left edge to 60.
        if (anchor == "middle") x -= ft.Width / 2; else if (anchor == "end") x -= ft.Width;
        // SVG y marks the baseline while FormattedText is drawn from its top, so the baseline
        // height is subtracted; with y = 50 and a baseline of 12 the top is 38.
        dc.DrawText(ft, new Point(x, y - ft.Baseline));
    }

    private sealed record Style(string? Fill, string? Stroke, double StrokeWidth, double Opacity, double FillOpacity, double StrokeOpacity);

    /// <summary>
    /// Precedence is attribute, then style declaration, then the inherited value; fill- and
    /// stroke-opacity replace the inherited value, while element opacity multiplies into it (except
    /// for g).
    /// </summary>
    private static Style Merge(Style s, XElement el) => new(
        Attr(el, "fill") ?? StyleProp(el, "fill") ?? s.Fill,
        Attr(el, "stroke") ?? StyleProp(el, "stroke") ?? s.Stroke,
        D(Attr(el, "stroke-width") ?? StyleProp(el, "stroke-width"), s.StrokeWidth),
        el.Name.LocalName == "g" ? s.Opacity : s.Opacity * D(Attr(el, "opacity") ?? StyleProp(el, "opacity"), 1),
        D(Attr(el, "fill-opacity") ?? StyleProp(el, "fill-opacity"), s.FillOpacity),
        D(Attr(el, "stroke-opacity") ?? StyleProp(el, "stroke-opacity"), s.StrokeOpacity));

    /// <summary>
    /// Returns null for none, transparent, an unknown gradient id or an unparseable colour, and
    /// that part of the shape is then not painted.
    /// </summary>
    private static Brush? BrushFor(string? spec, double opacity, Dictionary<string, Brush> grads)
    {
        if (string.IsNullOrWhiteSpace(spec) || spec == "none" || spec == "transparent") return null;
        if (spec.StartsWith("url(#"))
        {
            // "url(#g1)" gives "g1".
            var id = spec[5..].TrimEnd(')', ' ');
            if (!grads.TryGetValue(id, out var g)) return null;
            if (opacity >= 1) return g;
            // The shared gradient is frozen and cannot be changed, so a copy carries the reduced
            // opacity.
            var clone = g.Clone(); clone.Opacity = opacity; clone.Freeze(); return clone;
        }
        var col = ParseColor(spec);
        if (col == null) return null;
        // Example: opacity 0.5 on an opaque colour gives A = 127.
        var c = col.Value; c.A = (byte)(c.A * Math.Clamp(opacity, 0, 1));
        var sb = new SolidColorBrush(c); sb.Freeze(); return sb;
    }

    /// <summary>#rgb/#rrggbb/rgb()/named → colour (WPF ColorConverter handles named + hex + rgb()).</summary>
    public static Color? ParseColor(string s)
    {
        s = s.Trim();
        try
        {
            if (s.StartsWith("rgb", StringComparison.OrdinalIgnoreCase))
            {
                // "rgba(255,0,0,0.5)" splits into four parts, and its alpha 0.5 becomes 127. Fewer
                // than three parts or a missing parenthesis throws inside the try, which returns
                // null.
                var parts = s[(s.IndexOf('(') + 1)..s.IndexOf(')')].Split(',').Select(x => x.Trim()).ToArray();
                return Color.FromArgb(parts.Length > 3 ? (byte)(D(parts[3], 1) * 255) : (byte)255, (byte)D(parts[0]), (byte)D(parts[1]), (byte)D(parts[2]));
            }
            // Short hex is expanded first, so "#f0a" becomes "#ff00aa".
            if (s.StartsWith('#') && s.Length == 4) s = "#" + s[1] + s[1] + s[2] + s[2] + s[3] + s[3];
            return (Color?)System.Windows.Media.ColorConverter.ConvertFromString(s);
        }
        catch (Exception ex) when (ex is FormatException or NotSupportedException or IndexOutOfRangeException or ArgumentException) { return null; }
    }

    private static Geometry? SafePath(string? d)
    {
        if (string.IsNullOrWhiteSpace(d)) return null;
        // Geometry.Parse reads WPF path markup, which shares its move/line/curve syntax with SVG
        // path data; a rejected string means the shape is skipped.
        try { return Geometry.Parse(d); } catch (FormatException) { return null; } catch (InvalidOperationException) { return null; }
    }

    /// <summary>
    /// "10,20 30,40 50,60" becomes "M10,20 L30,40 L50,60", with " Z" added for polygons. Fewer than
    /// two points gives null, and an odd trailing number is dropped.
    /// </summary>
    private static string? Poly(string? pts, bool close)
    {
        if (pts == null) return null;
        var nums = pts.Split(new[] { ' ', ',', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        if (nums.Length < 4) return null;
        var sb = new StringBuilder("M" + nums[0] + "," + nums[1]);
        for (int i = 2; i + 1 < nums.Length; i += 2) sb.Append(" L" + nums[i] + "," + nums[i + 1]);
        if (close) sb.Append(" Z");
        return sb.ToString();
    }

    private static string? Attr(XElement e, string name) => e.Attribute(name)?.Value;
    /// <summary>
    /// Each declaration is split at its first colon only, so "fill:red; stroke:blue" gives "blue"
    /// for stroke.
    /// </summary>
    private static string? StyleProp(XElement e, string name)
    {
        var st = e.Attribute("style")?.Value;
        if (st == null) return null;
        foreach (var decl in st.Split(';'))
        {
            var kv = decl.Split(':', 2);
            if (kv.Length == 2 && kv[0].Trim() == name) return kv[1].Trim();
        }
        return null;
    }
    /// <summary>
    /// A trailing "px" is removed before parsing; other units, and text that does not parse, return
    /// the fallback.
    /// </summary>
    private static double D(string? s, double fallback = 0)
    {
        if (string.IsNullOrWhiteSpace(s)) return fallback;
        s = s.Trim();
        if (s.EndsWith("px")) s = s[..^2];
        return double.TryParse(s, NumberStyles.Float, Invariant, out var v) ? v : fallback;
    }
    /// <summary>
    /// "50%" gives 0.5 and a plain number passes through unchanged; a percent value that does not
    /// parse gives 0, not the fallback.
    /// </summary>
    private static double Pct(string? s, double fallback = 0)
    {
        if (string.IsNullOrWhiteSpace(s)) return fallback;
        return s.EndsWith('%') ? D(s[..^1]) / 100.0 : D(s, fallback);
    }
}
