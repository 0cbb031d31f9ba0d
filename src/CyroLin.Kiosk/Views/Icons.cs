/*
 * Builds stroke-only vector icons on a 24-unit grid and renders them as scalable WPF elements. Get
 * maps an icon name to an array of simple geometries made by the Circle, Line, Rect, Poly and P
 * helpers, puts them in a fresh GeometryGroup and freezes it. Make draws that geometry as a
 * stroked 24×24 Path and wraps it in a Viewbox that scales it to the requested size. Unknown names
 * fall back to a circled mark instead of failing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CyroLin.Kiosk.Views;

/// <summary>Search-tone stroke icons (the set sampled from the advanced mockup).</summary>
public static class Icons
{
    private static Geometry Circle(double cx, double cy, double r) => new EllipseGeometry(new Point(cx, cy), r, r);
    private static Geometry Line(double x1, double y1, double x2, double y2) => new LineGeometry(new Point(x1, y1), new Point(x2, y2));
    /// <summary>
    /// The single r is used as both corner radii, so the default 0 gives square corners.
    /// </summary>
    private static Geometry Rect(double x, double y, double w, double h, double r = 0) => new RectangleGeometry(new Rect(x, y, w, h), r, r);
    /// <summary>
    /// Takes a flat list of x,y pairs. The first pair is the start point and each later pair adds a
    /// straight segment, so Poly(false, 20, 6, 9, 17, 4, 12) runs (20,6) → (9,17) → (4,12). It
    /// needs at least two values or p[0] and p[1] throw, and the loop condition i + 1 &lt; p.Length
    /// drops a trailing unpaired value.
    /// </summary>
    private static Geometry Poly(bool closed, params double[] p)
    {
        // IsFilled false keeps the figure an outline; closed only joins the last point back to the
        // start.
        var fig = new PathFigure { StartPoint = new Point(p[0], p[1]), IsClosed = closed, IsFilled = false };
        for (int i = 2; i + 1 < p.Length; i += 2)
            fig.Segments.Add(new LineSegment(new Point(p[i], p[i + 1]), true));
        return new PathGeometry(new[] { fig });
    }
    /// <summary>
    /// Uses WPF path markup, which accepts the M, H, a, v and z commands used in the table below.
    /// </summary>
    private static Geometry P(string d) => Geometry.Parse(d);

    /// <summary>
    /// Each call builds new geometry objects and nothing is cached, so repeated lookups of the same
    /// name allocate again.
    /// </summary>
    public static Geometry Get(string name)
    {
        var g = new GeometryGroup { FillRule = FillRule.Nonzero };
        // Near-zero segments such as Line(12, 17, 12.01, 17) draw as dots once Make gives them
        // round caps.
        Geometry[] parts = name switch
        {
            "search"       => new[] { Circle(11, 11, 7), Line(21, 21, 16.7, 16.7) },
            "printer"      => new[] { Poly(false, 6, 9, 6, 2, 18, 2, 18, 9), P("M6 18H4a2 2 0 0 1-2-2v-5a2 2 0 0 1 2-2h16a2 2 0 0 1 2 2v5a2 2 0 0 1-2 2h-2"), Rect(6, 14, 12, 8) },
            "check"        => new[] { Poly(false, 20, 6, 9, 17, 4, 12) },
            "check-circle" => new[] { Circle(12, 12, 10), Poly(false, 8, 12, 11, 15, 16, 9) },
            "alert"        => new[] { P("M10.29 3.86 1.82 18a2 2 0 0 0 1.71 3h16.94a2 2 0 0 0 1.71-3L13.71 3.86a2 2 0 0 0-3.42 0Z"), Line(12, 9, 12, 13), Line(12, 17, 12.01, 17) },
            "x-circle"     => new[] { Circle(12, 12, 10), Line(15, 9, 9, 15), Line(9, 9, 15, 15) },
            "x"            => new[] { Line(18, 6, 6, 18), Line(6, 6, 18, 18) },
            "wifi-off"     => new[] { Line(1, 1, 23, 23), P("M16.72 11.06A10.94 10.94 0 0 1 19 12.55"), P("M5 12.55a10.94 10.94 0 0 1 5.17-2.39"), P("M10.71 5.05A16 16 0 0 1 22.58 9"), Line(12, 20, 12.01, 20) },
            "clock"        => new[] { Circle(12, 12, 10), Poly(false, 12, 6, 12, 12, 16, 14) },
            "power"        => new[] { P("M18.36 6.64a9 9 0 1 1-12.73 0"), Line(12, 2, 12, 12) },
            "shield"       => new[] { P("M12 22s8-4 8-10V5l-8-3-8 3v7c0 6 8 10 8 10z") },
            "calendar"     => new[] { Rect(3, 4, 18, 18, 2), Line(16, 2, 16, 6), Line(8, 2, 8, 6), Line(3, 10, 21, 10) },
            "settings"     => new[] { Circle(12, 12, 3), Circle(12, 12, 8), Line(12, 1, 12, 4), Line(12, 20, 12, 23), Line(1, 12, 4, 12), Line(20, 12, 23, 12) },
            "arrow-left"   => new[] { Line(19, 12, 5, 12), Poly(false, 12, 19, 5, 12, 12, 5) },
            "pin"          => new[] { P("M21 10c0 7-9 13-9 13s-9-6-9-13a9 9 0 0 1 18 0z"), Circle(12, 10, 3) },
            "user"         => new[] { P("M20 21v-2a4 4 0 0 0-4-4H8a4 4 0 0 0-4 4v2"), Circle(12, 7, 4) },
            "key"          => new[] { Circle(7.5, 15.5, 5.5), Line(21, 2, 11.4, 11.6), Poly(false, 15.5, 7.5, 18.5, 10.5, 22, 7, 19, 4) },
            "backspace"    => new[] { P("M21 4H8l-7 8 7 8h13a2 2 0 0 0 2-2V6a2 2 0 0 0-2-2z"), Line(18, 9, 12, 15), Line(12, 9, 18, 15) },
            "idcard"       => new[] { Rect(3, 4, 18, 16, 2), Circle(9, 11, 2.2), Line(14, 10, 18, 10), Line(14, 14, 17, 14) },
            "qr"           => new[] { Rect(3, 3, 7, 7, 1), Rect(14, 3, 7, 7, 1), Rect(3, 14, 7, 7, 1), Rect(5.5, 5.5, 2, 2), Rect(16.5, 5.5, 2, 2), Rect(5.5, 16.5, 2, 2), Rect(14, 14, 3, 3), Rect(18, 18, 3, 3), Line(18, 14, 21, 14), Line(14, 21, 16, 21) },
            "camera"       => new[] { P("M23 19a2 2 0 0 1-2 2H3a2 2 0 0 1-2-2V8a2 2 0 0 1 2-2h4l2-3h6l2 3h4a2 2 0 0 1 2 2z"), Circle(12, 13, 4) },
            "refresh"      => new[] { Poly(false, 23, 4, 23, 10, 17, 10), P("M20.49 15a9 9 0 1 1-2.12-9.36L23 10") },
            _              => new[] { Circle(12, 12, 10), Line(12, 16, 12, 12), Line(12, 8, 12.01, 8) }
        };
        foreach (var part in parts)
            g.Children.Add(part);
        // Freezing makes the group immutable so it can be shared across elements and threads; no
        // children can be added after this.
        g.Freeze();
        return g;
    }

    /// <summary>Render an icon at a logical size, stroke-colored. Icons are 24-unit paths.</summary>
    public static FrameworkElement Make(string name, double size, Brush stroke, double thickness = 2.0)
    {
        // Stretch.None inside a fixed 24×24 box keeps the geometry in its own coordinates, so the
        // 0–24 design grid maps one-to-one.
        var path = new System.Windows.Shapes.Path
        {
            Data = Get(name),
            Stroke = stroke,
            StrokeThickness = thickness,
            StrokeLineJoin = PenLineJoin.Round,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            Stretch = Stretch.None,
            Width = 24,
            Height = 24,
            SnapsToDevicePixels = true
        };
        // The Viewbox scales the whole path, stroke included: at size 48 the factor is 2, so a
        // thickness of 2 draws 4 units wide.
        return new Viewbox { Width = size, Height = size, Child = path, Stretch = Stretch.Uniform };
    }
}
