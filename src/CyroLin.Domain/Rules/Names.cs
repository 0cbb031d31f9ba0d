/*
 * Builds English display plurals by looking only at the end of the trimmed name. Uncountable last
 * words, trailing digits or symbols, and names already ending in a single s are returned as typed.
 * Otherwise sibilant endings get "es", consonant plus y in the last word becomes "ies", and
 * everything else gets "s". The "es" and "ies" suffixes are uppercased when the final letter is,
 * and "s" when the name has no lowercase letter, so all-caps names stay all caps.
 */
namespace CyroLin.Domain.Rules;

/// <summary>
/// Grammatically sensible plural for managed resource names, so the
/// console reads "Badge Templates" rather than a naive "&lt;name&gt;s".
/// </summary>
public static class Names
{
    /// <summary>Words that stay the same in the plural.</summary>
    private static readonly HashSet<string> Uncountable = new(StringComparer.OrdinalIgnoreCase)
        { "media", "press", "staff", "personnel", "crew", "faculty", "security", "police", "management", "sheep", "aircraft" };

    /// <summary>
    /// English plural of a display name. Only the last word is adjusted, so
    /// "Staff Badge" → "Staff Badges", "Access Class" → "Access Classes",
    /// "Category" → "Categories". Words that already end in a single "s"
    /// are returned unchanged.
    /// </summary>
    public static string Plural(string? name)
    {
        // Null or whitespace-only input returns an empty string.
        var n = (name ?? "").Trim();
        if (n.Length == 0) return n;

        // Adjust only the final word, as people write and say it.
        var words = n.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Only the last word is looked up in Uncountable, so "Event Staff" stays unchanged; the
        // ending checks below read the whole string, which gives the same result because they look
        // only at its tail.
        var last = words[^1];

        // Leave numbers, symbols and uncountables alone.
        if (char.IsDigit(n[^1]) || Uncountable.Contains(last) || !char.IsLetter(n[^1])) return n;

        // Already plural-looking (ends in s that isn't "ss") — don't double it.
        if (n.EndsWith("s", StringComparison.OrdinalIgnoreCase) &&
            !n.EndsWith("ss", StringComparison.OrdinalIgnoreCase)) return n;

        // Reached only after the single-s return, so any s ending here is "ss": "Access Class"
        // becomes "Access Classes" and "BOX" becomes "BOXES".
        if (n.EndsWith("ss", StringComparison.OrdinalIgnoreCase) ||
            n.EndsWith("x", StringComparison.OrdinalIgnoreCase) ||
            n.EndsWith("z", StringComparison.OrdinalIgnoreCase) ||
            n.EndsWith("ch", StringComparison.OrdinalIgnoreCase) ||
            n.EndsWith("sh", StringComparison.OrdinalIgnoreCase))
            return n + (char.IsUpper(n[^1]) ? "ES" : "es");

        // A consonant before y gives "Category" → "Categories"; a vowel before it, as in "Key",
        // falls through to "Keys", and a last word that is a lone "Y" gives "Zone Ys".
        if (last.Length > 1 && (last[^1] is 'Y' or 'y') && "aeiouAEIOU".IndexOf(last[^2]) < 0)
            return n[..^1] + (char.IsUpper(n[^1]) ? "IES" : "ies");

        return n + (n.Any(char.IsLower) ? "s" : "S");
    }
}
