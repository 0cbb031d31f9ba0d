/*
 * Turns a badge template plus attendee values into a flat list of draw items in device-independent
 * pixels, and derives the page size, sheet list and referenced asset ids from the same template.
 * Build walks one page's visible elements in Z order, converts each mm rectangle with MmToDip and
 * fills in text, an asset id or a QR payload depending on the element's type string. ResolveAsset
 * is shared by Build and AssetIds, so the ids pre-warmed into the cache are the ids later drawn.
 * Every method is static and reads only its arguments, so calls can come in any order.
 */
using CyroLin.Domain;
using CyroLin.Domain.Badges;

namespace CyroLin.Kiosk.Core;

/// Resolve a template's elements into concrete draw items for the shared
/// badge renderer: mm geometry mapped to the host's DIP space, format
/// transforms applied, dynamic-image sources resolved to cached asset ids.
/// Pure (no IO) so the kiosk's preview and print paths can share it.
public static class BadgeLayout
{
    /// 1 mm in WPF device-independent pixels (96 per inch) — the badge's
    /// native space, matching the designer stage and the PNG/PDF render.
    public const double DipPerMm = 96.0 / 25.4;
    /// <summary>
    /// Points are 1/72 inch, so 12 pt maps to 16 DIP.
    /// </summary>
    public const double DipPerPt = 96.0 / 72.0;

    /// <summary>
    /// Example: 85.6 mm × 3.7795 ≈ 323.5 DIP.
    /// </summary>
    public static double MmToDip(decimal mm) => (double)mm * DipPerMm;
    public static double PtToDip(decimal pt) => (double)pt * DipPerPt;

    /// Page size in DIP for the print surface — the template's mm size, or
    /// the settings' override (printer settings "Page size" badge→WYSIWYG).
    /// Orientation is applied, swapping the long edge.
    public static (double W, double H) PageSizeDip(TemplateInfo t, PrinterSettings s)
    {
        // The default size is the first sheet's size, not WidthMm/HeightMm directly;
        // BadgeSheets.For must return at least one sheet, or the [0] index throws.
        double w = MmToDip(BadgeSheets.For(t.Design, t.WidthMm, t.HeightMm)[0].WidthMm);
        double h = MmToDip(BadgeSheets.For(t.Design, t.WidthMm, t.HeightMm)[0].HeightMm);
        // A null PageW or PageH compares as not greater than zero, so a half-filled override falls
        // back to the sheet size.
        if (s.PageSize != "badge" && s.PageW > 0 && s.PageH > 0)
        {
            w = MmToDip(s.PageW!.Value);
            h = MmToDip(s.PageH!.Value);
        }
        bool wantLandscape = string.Equals(s.Orientation, "Landscape", StringComparison.OrdinalIgnoreCase);
        // Any Orientation other than "Landscape" counts as portrait. Example: a 323.5 × 204 page
        // with portrait requested has wantLandscape false but w > h true, so it is returned
        // swapped as (204, 323.5).
        return wantLandscape == (w > h) ? (w, h) : (h, w);
    }

    /// <summary>
    /// Geometry is in DIP; Missing tells the renderer to draw a placeholder instead of the empty
    /// content.
    /// </summary>
    public sealed record Item(
        ItemKind Kind,
        BadgeElement Element,
        double X, double Y, double W, double H,
        string? Text,          // text/field: resolved + transformed
        int? AssetId,          // image: cached asset to draw
        string? QrData,        // qr: encoded payload
        bool Missing);         // empty resolved content → placeholder

    /// Renderer-independent resting layout. Print’s staff preview uses this exact
    /// geometry, then overlays animation offsets/opacity from the progress ring.
    public static List<Item> Build(TemplateInfo t, IReadOnlyDictionary<string, string> values, EventInfo ev, int page = 1)
    {
        var items = new List<Item>();
        // WYSIWYG: back renders behind front, exactly as the designer preview.
        // Only the page being printed draws — a single-side job resting on the
        // back must not show the front's headline/photo/QR (spec: side selection
        // shows and prints only that side).
        foreach (var e in t.Design.ElementsOn(page).Where(e => e.Visible).OrderBy(e => e.Z))
        {
            double x = MmToDip(e.X), y = MmToDip(e.Y), w = MmToDip(e.W), h = MmToDip(e.H);
            // Element types other than these four produce no item at all.
            switch (e.Type)
            {
                case "text":
                case "field":
                {
                    string text = BadgeElement.ResolveText(e.Text, values);
                    // Only the "uppercase" transform changes the text; any other value leaves it
                    // as resolved.
                    if (string.Equals(e.Transform, "uppercase", StringComparison.OrdinalIgnoreCase))
                        text = text.ToUpperInvariant();
                    // Missing is judged after the transform, so it is true only when the resolved
                    // text is empty.
                    items.Add(new Item(ItemKind.Text, e, x, y, w, h, Text: text, AssetId: null, QrData: null, Missing: text.Length == 0));
                    break;
                }
                case "image":
                    int? assetId = ResolveAsset(e, values, ev);
                    items.Add(new Item(ItemKind.Image, e, x, y, w, h, Text: null, AssetId: assetId, QrData: null, Missing: assetId is null));
                    break;
                case "qr":
                {
                    // The QR attribute is wrapped as a "{attr}" placeholder so it resolves the
                    // same way as text fields; with no Attr it encodes registration_id. Prefix is
                    // added only to a non-empty payload, otherwise QrData is null.
                    string data = BadgeElement.ResolveText("{" + (e.Attr ?? "registration_id") + "}", values);
                    items.Add(new Item(ItemKind.Qr, e, x, y, w, h, Text: null, AssetId: null,
                                       QrData: data.Length == 0 ? null : e.Prefix + data, Missing: data.Length == 0));
                    break;
                }
                case "shape":
                    items.Add(new Item(ItemKind.Shape, e, x, y, w, h, Text: null, AssetId: null, QrData: null, Missing: false));
                    break;
            }
        }
        return items;
    }

    public enum ItemKind { Text, Image, Qr, Shape }

    /// Image source resolution: literal `asset:{id}`, the attribute-path
    /// form (`Src="attr:photo_asset_id"` with `ImageAttr` carrying the
    /// attribute key — how the reference front resolves the attendee's
    /// /me/assets pointer), or an attribute-valued source (`{photo}` →
    /// attribute value, e.g. a raw upload pointer). `event:logo` /
    /// `event:banner` resolve from the event's model assets. Unresolved or
    /// non-image → null (shown as a missing placeholder, never a silent gap).
    public static int? ResolveAsset(BadgeElement e, IReadOnlyDictionary<string, string> values, EventInfo ev)
    {
        // A non-empty ImageAttr overrides Src entirely.
        var src = e.Src ?? "";
        if (!string.IsNullOrEmpty(e.ImageAttr)) src = "attr:" + e.ImageAttr;
        // The event sources are matched before the attribute lookup, so an attribute whose value
        // is "event:logo" does not resolve to the logo.
        if (src == "event:logo") return ev.LogoAssetId;
        if (src == "event:banner") return ev.BannerAssetId;
        if (src.StartsWith("attr:", StringComparison.Ordinal))
            src = values.TryGetValue(src[5..], out var v) ? v : "";
        else if (src.StartsWith('{'))
            src = BadgeElement.ResolveText(src, values);
        // Anything not in "asset:{integer}" form, such as "asset:abc", gives null.
        return src.StartsWith("asset:", StringComparison.Ordinal) && int.TryParse(src.AsSpan(6), out int id) ? id : null;
    }

    /// All asset ids referenced by the visible elements + backdrop/background
    /// (for pre-warming the kiosk's asset cache).
    public static IEnumerable<int> AssetIds(TemplateInfo t, IReadOnlyDictionary<string, string> values, EventInfo ev)
    {
        // Reads Design.Elements across all pages rather than one page, so both sides are
        // pre-warmed.
        var ids = t.Design.Elements.Where(e => e.Visible && e.Type == "image")
                                   .Select(e => ResolveAsset(e, values, ev))
                                   .Where(i => i.HasValue).Select(i => i!.Value).ToList();
        // Either background may be null; only an "asset:{integer}" image adds an id.
        foreach (var bg in new[] { t.Design.Background, t.Design.Background2 })
            if (!string.IsNullOrEmpty(bg?.Image) && bg.Image.StartsWith("asset:") && int.TryParse(bg.Image.AsSpan(6), out int id))
                ids.Add(id);
        // Duplicates across elements and backgrounds are returned once.
        return ids.Distinct();
    }

    /// Printable sheets for a job: one mm rectangle per cut card on a sheet
    /// (from the mm design's `sheet` section), else a single card of the
    /// template's own size. Shared by the print pipeline and the staff
    /// preview (so it flips through all cards of a sheet).
    public static List<BadgeSheet> Sheets(TemplateInfo t)
        => BadgeSheets.For(t.Design, t.WidthMm, t.HeightMm);
}
