/*
 * Holds the kiosk's shared palette as frozen brushes, two font fallback chains, and a lookup that
 * turns a tone name into a strong/soft brush pair. The brushes are created once through B during
 * static initialization. The helpers in Ui read them both directly and through Tone.
 */
using System.Windows;
using System.Windows.Media;

namespace CyroLin.Kiosk.Views;

/// <summary>
/// "Search tone" design system for the operator kiosk.
/// Navy/blue + violet only; Sora display, Instrument Sans body (bundled or fallback).
/// </summary>
public static class Theme
{
    /// <summary>
    /// ColorConverter throws on a string it can't parse, which would fail the class's static
    /// initialization. Freezing lets every element and thread share the single instance.
    /// </summary>
    private static SolidColorBrush B(string hex)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        brush.Freeze();
        return brush;
    }

    public static readonly SolidColorBrush Ink      = B("#0A1733");
    public static readonly SolidColorBrush Navy     = B("#0C1A3D");
    public static readonly SolidColorBrush Navy2    = B("#13244F");

    public static readonly SolidColorBrush Blue     = B("#1E4FD8");
    public static readonly SolidColorBrush BlueDark = B("#163DAE");
    public static readonly SolidColorBrush Blue50   = B("#EAF0FF");

    public static readonly SolidColorBrush Violet   = B("#6A2BD9");
    public static readonly SolidColorBrush Violet50 = B("#F2ECFF");

    public static readonly SolidColorBrush Cyan     = B("#18B4E6");

    public static readonly SolidColorBrush Bg       = B("#F2F5FB");
    public static readonly SolidColorBrush Card     = B("#FFFFFF");
    public static readonly SolidColorBrush Line     = B("#D9E0EC");
    public static readonly SolidColorBrush Text     = B("#0A1733");
    public static readonly SolidColorBrush Text2    = B("#3D4B68");
    public static readonly SolidColorBrush Text3    = B("#6B7A98");

    public static readonly SolidColorBrush Ok       = B("#0E7A55");
    public static readonly SolidColorBrush Ok50     = B("#E3F6EE");
    public static readonly SolidColorBrush Warn     = B("#8A4B00");
    public static readonly SolidColorBrush Warn50   = B("#FFF2DC");
    public static readonly SolidColorBrush Bad      = B("#B42335");
    public static readonly SolidColorBrush Bad50    = B("#FDE9EC");

    public static readonly SolidColorBrush White    = B("#FFFFFF");
    public static readonly SolidColorBrush OnNavy   = B("#D6DEF2");
    public static readonly SolidColorBrush OnNavy2  = B("#B9C5E2");
    /// <summary>
    /// Eight hex digits are read with alpha first, so this brush is translucent, unlike the
    /// six-digit ones.
    /// </summary>
    public static readonly SolidColorBrush Overlay  = B("#B30A1733");
    public static readonly SolidColorBrush Stage    = B("#040915");

    /// <summary>
    /// WPF tries the comma-separated families in order and uses the first one available, so a
    /// missing bundled font falls back to the system fonts.
    /// </summary>
    public static readonly FontFamily Display = new("Sora, Segoe UI Variable Display, Segoe UI");
    public static readonly FontFamily Body    = new("Instrument Sans, Segoe UI Variable Text, Segoe UI");

    /// <summary>
    /// Any unlisted tone, including null, falls through to the blue pair. Ink is the stronger brush
    /// for icons and text, and Soft is the light backdrop.
    /// </summary>
    public static (SolidColorBrush Ink, SolidColorBrush Soft) Tone(string tone) => tone switch
    {
        "ok"     => (Ok,     Ok50),
        "warn"   => (Warn,   Warn50),
        "bad"    => (Bad,    Bad50),
        "violet" => (Violet, Violet50),
        _        => (Blue,   Blue50)
    };

    /// <summary>True when the OS asks for reduced motion (optional settle animations).</summary>
    public static bool ReduceMotion => !SystemParameters.ClientAreaAnimation;
}
