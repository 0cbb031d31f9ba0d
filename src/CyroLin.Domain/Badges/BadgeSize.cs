/*
 * Lists the badge size presets, in mm, that a badge can be sized from.
 */
namespace CyroLin.Domain.Badges;

/// <summary>A badge size preset (width × height in mm).</summary>
public sealed record BadgeSize(string Id, string Label, decimal? W, decimal? H)
{
    /// <summary>
    /// The custom entry has null W and H, so code reading sizes from this list must handle nulls.
    /// The inch presets hold exact mm values at 25.4 mm per inch.
    /// </summary>
    public static readonly BadgeSize[] All =
    {
        new("A6", "A6 (105 × 148 mm)", 105, 148),
        new("4x6", "4 × 6 in (101.6 × 152.4 mm)", 101.6m, 152.4m),
        new("4x3", "4 × 3 in (101.6 × 76.2 mm)", 101.6m, 76.2m),
        new("3x4", "3 × 4 in (76.2 × 101.6 mm)", 76.2m, 101.6m),
        new("CR80", "CR80 card (85.6 × 54 mm)", 85.6m, 54m),
        new("A7", "A7 (74 × 105 mm)", 74, 105),
        new("custom", "Custom size", null, null),
    };
}
