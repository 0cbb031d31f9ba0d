/*
 * Factory methods that build the kiosk's WPF controls in code, taking colours and fonts from Theme
 * and glyphs from Icons. Buttons get their default template stripped, so all of their look comes
 * from the Border or content passed in. Layout helpers and styled containers return their element,
 * so a whole screen can be written as one nested expression. Every call creates new elements and
 * shares nothing except the frozen Theme brushes.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;

namespace CyroLin.Kiosk.Views;

/// <summary>Shared presentation helpers (Search-tone building blocks).</summary>
public static class Ui
{
    /// <summary>
    /// Light has no case of its own in Btn and gets the default white face with an outline.
    /// </summary>
    public enum BtnKind { Primary, Violet, Light, Ghost, Dark, Ok }

    /// <summary>
    /// width is applied as MaxWidth, so the default infinity means no cap. CharacterEllipsis only
    /// shows when text can't fit its space, which happens most readily with wrap false.
    /// </summary>
    public static TextBlock T(string text, double size, Brush? color = null, FontWeight? weight = null,
        bool display = false, TextAlignment align = TextAlignment.Left, double width = double.PositiveInfinity, bool wrap = true) =>
        new()
        {
            Text = text,
            FontSize = size,
            Foreground = color ?? Theme.Text,
            FontWeight = weight ?? FontWeights.Normal,
            FontFamily = display ? Theme.Display : Theme.Body,
            TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
            TextAlignment = align,
            MaxWidth = width,
            TextTrimming = TextTrimming.CharacterEllipsis
        };

    public static TextBlock H(string text, double size = 64, Brush? color = null,
        TextAlignment align = TextAlignment.Left, double width = double.PositiveInfinity, bool wrap = true) =>
        T(text, size, color, FontWeights.ExtraBold, display: true, align: align, width: width, wrap: wrap);

    /// <summary>Full-width rounded touch button with optional leading icon.</summary>
    public static Button Btn(string label, BtnKind kind, Func<Task>? onClick, string? icon = null,
        double height = 112, double fontSize = 36, double minWidth = 0)
    {
        Brush bg, fg;
        Brush? outline = null;
        // Dark builds its translucent white fill and outline fresh on each call. Ghost has no
        // fill. Light and any other value share the default white face with Theme.Line as the
        // outline.
        switch (kind)
        {
            case BtnKind.Primary: bg = Theme.Blue; fg = Theme.White; break;
            case BtnKind.Violet:  bg = Theme.Violet; fg = Theme.White; break;
            case BtnKind.Ok:      bg = Theme.Ok; fg = Theme.White; break;
            case BtnKind.Dark:
                bg = (Brush)new SolidColorBrush(Color.FromArgb(0x1f, 0xff, 0xff, 0xff)).GetAsFrozen();
                fg = Theme.White;
                outline = (Brush)new SolidColorBrush(Color.FromArgb(0x40, 0xff, 0xff, 0xff)).GetAsFrozen();
                break;
            case BtnKind.Ghost:   bg = Brushes.Transparent; fg = Theme.Text2; break;
            default:              bg = Theme.White; fg = Theme.Ink; outline = Theme.Line; break;
        }

        var stack = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        if (icon != null)
        {
            // The glyph is sized from the font size (36 → 39.6 units) and stroked with the label
            // colour.
            var glyph = Icons.Make(icon, fontSize * 1.1, fg, 2.2);
            glyph.Margin = new Thickness(0, 0, 16, 0);
            stack.Children.Add(glyph);
        }
        stack.Children.Add(new TextBlock
        {
            Text = label,
            FontSize = fontSize,
            FontWeight = FontWeights.Bold,
            FontFamily = Theme.Display,
            Foreground = fg,
            VerticalAlignment = VerticalAlignment.Center
        });

        // The corner radius is a quarter of the height (112 → 28). The 3-unit border only appears
        // when the chosen kind set an outline.
        var face = new Border
        {
            Background = bg,
            BorderBrush = outline,
            BorderThickness = new Thickness(outline == null ? 0 : 3),
            CornerRadius = new CornerRadius(height / 4),
            Padding = new Thickness(48, 0, 48, 0),
            Child = stack,
            MinHeight = height,
            MinWidth = minWidth
        };
        // PlainTemplate removes the stock Button chrome, so the Border is the only visible
        // surface.
        var button = new Button
        {
            Content = face,
            Template = PlainTemplate(),
            Cursor = Cursors.Hand,
            Focusable = true,
            Margin = new Thickness(0)
        };
        // The button is disabled while onClick runs, so repeated taps can't start overlapping
        // runs. The finally block restores it and full opacity even if onClick throws. With a null
        // onClick the button still renders, but clicks do nothing.
        button.Click += async (_, _) =>
        {
            if (onClick == null || !button.IsEnabled) return;
            button.IsEnabled = false;
            face.Opacity = 0.75;
            try { await onClick(); }
            finally { button.IsEnabled = true; face.Opacity = 1; }
        };
        // Press feedback shrinks the face by 2% around its centre. RenderTransform doesn't affect
        // layout, so neighbouring elements stay put. The scale is cleared on release, or when the
        // pointer leaves mid-press.
        button.PreviewMouseLeftButtonDown += (_, _) =>
            face.RenderTransform = new ScaleTransform(0.98, 0.98, face.ActualWidth / 2, face.ActualHeight / 2);
        button.PreviewMouseLeftButtonUp += (_, _) => face.RenderTransform = null;
        button.MouseLeave += (_, _) => face.RenderTransform = null;
        return button;
    }

    /// <summary>
    /// The template is only a ContentPresenter, so no default background, border or focus visuals
    /// are drawn. A new template is built on each call.
    /// </summary>
    public static ControlTemplate PlainTemplate()
    {
        var t = new ControlTemplate(typeof(Button));
        t.VisualTree = new FrameworkElementFactory(typeof(ContentPresenter));
        return t;
    }

    /// <summary>A bare tappable element (used for icon buttons).</summary>
    public static Button Tap(System.Windows.UIElement content, Action onClick)
    {
        // Unlike Btn, there is no busy guard: each click calls onClick synchronously.
        var b = new Button { Content = content, Template = PlainTemplate(), Cursor = Cursors.Hand };
        b.Click += (_, _) => onClick();
        return b;
    }

    /// <summary>Card shell: white surface, 36px radius, soft shadow.</summary>
    public static Border Card(System.Windows.UIElement child, double padding = 48, double radius = 36,
        Brush? bg = null) => new()
    {
        Background = bg ?? Theme.Card,
        CornerRadius = new CornerRadius(radius),
        Padding = new Thickness(padding),
        Child = child,
        Effect = new DropShadowEffect { BlurRadius = 40, ShadowDepth = 12, Opacity = 0.12, Color = Color.FromRgb(0x0a, 0x17, 0x33) }
    };

    /// <summary>Circular badge holding a colored icon (result + offline tones).</summary>
    public static FrameworkElement IconBadge(string icon, string tone, double size = 132)
    {
        // The tone's soft brush fills the badge and its strong brush strokes the icon. A corner
        // radius of half the size makes the square round, and the icon takes 48% of it (132 →
        // about 63).
        var (ink, soft) = Theme.Tone(tone);
        var badge = new Border
        {
            Width = size,
            Height = size,
            CornerRadius = new CornerRadius(size / 2),
            Background = soft,
            Child = Icons.Make(icon, size * 0.48, ink, 2.0),
            HorizontalAlignment = HorizontalAlignment.Center
        };
        return badge;
    }

    /// <summary>Vertically stacked children.</summary>
    public static StackPanel V(params System.Windows.UIElement?[] kids)
    {
        var p = new StackPanel();
        // Null entries are skipped, so callers can pass conditional children such as cond ? el :
        // null.
        foreach (var k in kids) if (k != null) p.Children.Add(k);
        return p;
    }

    /// <summary>Horizontally stacked children.</summary>
    public static StackPanel Hz(double gap, params System.Windows.UIElement?[] kids)
    {
        var p = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var k in kids)
        {
            if (k == null) continue;
            // The gap becomes the left margin of each FrameworkElement after the first, replacing
            // its left margin but keeping the others. With gap 16 and three children, the second
            // and third get Left = 16. Children that aren't FrameworkElements get no gap, and the
            // passed elements are changed in place.
            if (p.Children.Count > 0 && k is FrameworkElement f)
                f.Margin = new Thickness(gap, f.Margin.Top, f.Margin.Right, f.Margin.Bottom);
            p.Children.Add(k);
        }
        return p;
    }

    /// <summary>
    /// Replaces the whole margin and returns the same element, so it can be used inside a nested
    /// expression.
    /// </summary>
    public static T M<T>(T el, double l, double t, double r, double b) where T : FrameworkElement
    {
        el.Margin = new Thickness(l, t, r, b);
        return el;
    }

    /// <summary>Spinning arc (transient lookup state) — rotation animation, deliberate motion.</summary>
    public static FrameworkElement Spinner(double size, Brush color)
    {
        // A quarter-circle arc from (12,2) to (22,12) with radius 10, centred on the same point as
        // the ring.
        var arc = new System.Windows.Shapes.Path
        {
            Data = Geometry.Parse("M12,2 A10,10 0 0 1 22,12"),
            Stroke = color,
            StrokeThickness = 2.6,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            Width = 24,
            Height = 24
        };
        // The ring's diameter of 20 plus a 2-unit margin centres it in the 24-unit grid. Its
        // translucent stroke uses Theme.Blue's RGB whatever colour is passed.
        var ring = new System.Windows.Shapes.Ellipse
        {
            Width = 20,
            Height = 20,
            Stroke = new SolidColorBrush(Color.FromArgb(0x33, 0x1E, 0x4F, 0xD8)),
            StrokeThickness = 2.6,
            Margin = new Thickness(2)
        };
        var g = new Grid { Width = 24, Height = 24 };
        g.Children.Add(ring);
        g.Children.Add(arc);
        // Rotating about (12,12), the grid centre, makes the arc travel along the ring; the
        // Viewbox then scales everything to size.
        var rotate = new RotateTransform(0, 12, 12);
        g.RenderTransform = rotate;
        // Under reduced motion the arc stays still; otherwise one turn takes 0.9 s and repeats
        // forever.
        if (!Theme.ReduceMotion)
        {
            rotate.BeginAnimation(RotateTransform.AngleProperty,
                new DoubleAnimation(0, 360, TimeSpan.FromSeconds(0.9)) { RepeatBehavior = RepeatBehavior.Forever });
        }
        return new Viewbox { Width = size, Height = size, Child = g };
    }
}
