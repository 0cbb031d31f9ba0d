/*
 * Holds the optional constraints for one attribute as nullable fields grouped by the type they
 * serve. It round-trips them through JSON with Web defaults, and a null field means that
 * constraint is absent.
 */
using System.Text.Json;

namespace CyroLin.Domain.Rules;

/// <summary>
/// Per-attribute validation constraints, stored as JSON on Attribute.ValidationJson.
/// Only the properties relevant to the attribute's type are used; the rest are ignored.
/// </summary>
public sealed class AttributeValidation
{
    // String / Text
    public string? Pattern { get; set; }       // regex
    public string? PatternHint { get; set; }   // e.g. "numbers only", "uppercase only"

    // Select
    public List<string>? Options { get; set; }

    // Numeric / Date range
    public decimal? Min { get; set; }
    public decimal? Max { get; set; }
    public string? MinDate { get; set; }       // yyyy-MM-dd
    public string? MaxDate { get; set; }       // yyyy-MM-dd
    public int? MinAge { get; set; }           // for Date of Birth

    // Email: domain whitelist
    public List<string>? Domains { get; set; }

    // Boolean labels
    public string? TrueLabel { get; set; }
    public string? FalseLabel { get; set; }

    // Image: allowed formats and size
    public List<string>? Formats { get; set; }
    public int? MaxSizeKb { get; set; }

    /// <summary>
    /// Never throws on bad JSON: blank input, the null literal and malformed text all yield an
    /// instance with every constraint null.
    /// </summary>
    public static AttributeValidation Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return new();
        try { return JsonSerializer.Deserialize<AttributeValidation>(json, Opts) ?? new(); }
        catch (JsonException) { return new(); }
    }

    public string ToJson() => JsonSerializer.Serialize(this, Opts);

    /// <summary>
    /// Same Web defaults as the other domain settings classes. Because it is static, it is
    /// initialized before Parse or ToJson first uses it, even though it is declared below them.
    /// </summary>
    private static readonly JsonSerializerOptions Opts = new(JsonSerializerDefaults.Web);
}
