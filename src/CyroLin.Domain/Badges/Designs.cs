/*
 * Turns a badge design and a badge size in mm into the physical sheets to print, each sheet
 * listing where page 1 and page 2 of the badge land. A one-page design gives one badge-sized
 * sheet. A two-page design is laid out by Fold as one double-width sheet, two badge-sized sheets,
 * or one double-height sheet with page 2 upside down. MirrorBack only ever affects the page 2
 * placement.
 */
namespace CyroLin.Domain.Badges;

/// <summary>
/// Where a badge sits on a sheet. X,Y are the top-left of the badge in sheet mm.
/// Rotate180 means the badge is printed upside down (page 2 in flip-on-short-edge);
/// Mirror means it is drawn as its own mirror image.
/// </summary>
public sealed record SheetPlacement(int Page, decimal X, decimal Y, bool Rotate180, bool Mirror);

/// <summary>A physical sheet and the badge placements on it.</summary>
public sealed record BadgeSheet(decimal WidthMm, decimal HeightMm, IReadOnlyList<SheetPlacement> Placements);

/// <summary>Lays a design out on physical sheets (one entry per physical sheet/file).</summary>
public static class BadgeSheets
{
    /// <summary>
    /// The sheet sizes come from w and h, the badge width and height in mm. For an A6 badge (105 ×
    /// 148), "side" gives one 210 × 148 sheet with page 2 at X 105, and the default gives one 105 ×
    /// 296 sheet with page 2 at Y 148.
    /// </summary>
    public static List<BadgeSheet> For(BadgeDesign d, decimal w, decimal h)
    {
        // Page 1 badge (and the upright badge in "separate" / single-page mode).
        var p1 = new SheetPlacement(1, 0, 0, false, false);

        if (!d.TwoPages)
            return new() { new BadgeSheet(w, h, new[] { p1 }) };

        // Any Fold other than exactly "side" or "separate" falls to the flip layout, null
        // included, because the discard also matches null.
        return d.Fold switch
        {
            // Badges side by side on one double-width sheet, both upright.
            "side" => new()
            {
                new BadgeSheet(w * 2, h, new[]
                {
                    p1,
                    new SheetPlacement(2, X: w, Y: 0, Rotate180: false, Mirror: d.MirrorBack),
                })
            },

            // Front and back on their own sheets.
            "separate" => new()
            {
                new BadgeSheet(w, h, new[] { p1 }),
                new BadgeSheet(w, h, new[] { new SheetPlacement(2, 0, 0, false, d.MirrorBack) }),
            },

            // Default: flip on the short edge — page 2 is upside down below page 1.
            _ => new()
            {
                new BadgeSheet(w, h * 2, new[]
                {
                    p1,
                    new SheetPlacement(2, X: 0, Y: h, Rotate180: true, Mirror: d.MirrorBack),
                })
            },
        };
    }
}
