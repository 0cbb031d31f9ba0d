/*
 * Holds a badge template's design as the designer stores it and the kiosk receives it in the
 * bootstrap JSON: one or two pages of positioned elements in mm, a background per page and a cut
 * border. Every property has a default that renders, so a design missing a field still draws.
 * ResolveText fills the {key} placeholders of an element's text from a participant's values.
 */
using System.Text.RegularExpressions;

namespace CyroLin.Domain.Badges;

/// <summary>A badge design: its elements, backgrounds, border and two-page layout.</summary>
public sealed class BadgeDesign
{
    /// <summary>Elements of every page; each names its own page.</summary>
    public List<BadgeElement> Elements { get; set; } = new();
    /// <summary>Page 1's background.</summary>
    public BadgeBackground Background { get; set; } = new();
    /// <summary>Page 2's background.</summary>
    public BadgeBackground Background2 { get; set; } = new();
    public BadgeBorder Border { get; set; } = new();
    /// <summary>True for a front-and-back badge.</summary>
    public bool TwoPages { get; set; }
    /// <summary>side | separate | anything else: flip on the short edge (<see cref="BadgeSheets.For"/>).</summary>
    public string? Fold { get; set; }
    /// <summary>Draw page 2 as its mirror image.</summary>
    public bool MirrorBack { get; set; }

    /// <summary>The elements placed on one page.</summary>
    public IEnumerable<BadgeElement> ElementsOn(int page) => Elements.Where(e => e.Page == page);

    /// <summary>The background of one page: page 2 uses Background2, every other page Background.</summary>
    public BadgeBackground BackgroundFor(int page) => (page == 2 ? Background2 : Background) ?? new();
}

/// <summary>A page background: a colour, and an optional <c>asset:{id}</c> image over it.</summary>
public sealed class BadgeBackground
{
    public string? Color { get; set; }
    public string? Image { get; set; }
}

/// <summary>The cut line around the badge; Width in mm, none at 0.</summary>
public sealed class BadgeBorder
{
    public decimal Width { get; set; }
    public string? Color { get; set; }
}

/// <summary>The part of an image kept, in percent of its width and height.</summary>
public sealed class BadgeCrop
{
    public decimal X { get; set; }
    public decimal Y { get; set; }
    public decimal W { get; set; } = 100;
    public decimal H { get; set; } = 100;
}

/// <summary>
/// One element of a design. Type is text, field, image, qr or shape; geometry is in mm and Size
/// in points. Only the properties of its type are read.
/// </summary>
public sealed class BadgeElement
{
    public string Type { get; set; } = "text";
    public int Page { get; set; } = 1;
    public bool Visible { get; set; } = true;
    public int Z { get; set; }
    public decimal X { get; set; }
    public decimal Y { get; set; }
    public decimal W { get; set; }
    public decimal H { get; set; }
    public decimal Rotation { get; set; }
    public decimal? Opacity { get; set; }

    // text / field
    /// <summary>The text, with {key} placeholders for participant values.</summary>
    public string? Text { get; set; }
    /// <summary>"uppercase" or none.</summary>
    public string? Transform { get; set; }
    public string? Font { get; set; }
    public decimal Size { get; set; } = 12;
    public int Weight { get; set; } = 400;
    public bool Italic { get; set; }
    public bool Underline { get; set; }
    public string? Color { get; set; }
    /// <summary>left | center | right | justify.</summary>
    public string? Align { get; set; }
    /// <summary>top | middle | bottom.</summary>
    public string? Valign { get; set; }
    /// <summary>A multiple of the font size; 0 means 1.15.</summary>
    public decimal LineHeight { get; set; }
    public decimal LetterSpacing { get; set; }
    public decimal Padding { get; set; }
    public string? Bg { get; set; }
    public bool AutoShrink { get; set; }

    // image
    /// <summary><c>asset:{id}</c>, <c>attr:{key}</c>, <c>{key}</c>, <c>event:logo</c> or <c>event:banner</c>.</summary>
    public string? Src { get; set; }
    public string? ImageAttr { get; set; }
    /// <summary>contain | cover | fill.</summary>
    public string? Fit { get; set; }
    public BadgeCrop? Crop { get; set; }
    public bool FlipH { get; set; }
    public bool FlipV { get; set; }
    /// <summary>Corner radius in mm; 50 or more draws a circle.</summary>
    public decimal Radius { get; set; }

    // qr
    /// <summary>The attribute the QR encodes; registration_id when null.</summary>
    public string? Attr { get; set; }
    public string? Prefix { get; set; }
    /// <summary>L | M | Q | H.</summary>
    public string? Ecc { get; set; }
    public string? Fg { get; set; }
    public int? Quiet { get; set; }

    // shape
    public string? Fill { get; set; }
    public string? Stroke { get; set; }
    public decimal StrokeWidth { get; set; }

    /// <summary>The same key syntax the kiosk's sample values read: letters, digits, _, . and -.</summary>
    private static readonly Regex Placeholder = new(@"\{([A-Za-z0-9_.\-]+)\}", RegexOptions.Compiled);

    /// <summary>
    /// Replaces every {key} in text with its value, ignoring the key's case; a key with no value
    /// becomes empty, so a text of only missing fields resolves to "". Null text gives "".
    /// </summary>
    public static string ResolveText(string? text, IReadOnlyDictionary<string, string> values)
    {
        if (string.IsNullOrEmpty(text)) return "";
        return Placeholder.Replace(text, m => values.TryGetValue(m.Groups[1].Value, out var v) ? v
            : values.FirstOrDefault(kv => string.Equals(kv.Key, m.Groups[1].Value, StringComparison.OrdinalIgnoreCase)).Value ?? "");
    }
}
