/*
 * Cleans what a visitor typed into a search box before it is checked or sent: edges trimmed, runs
 * of white space made one space, control characters dropped.
 */
using System.Text.RegularExpressions;

namespace CyroLin.Domain.Rules;

/// <summary>Normalises typed search text. Pure.</summary>
public static class SearchText
{
    /// <summary>The cleaned text; null gives "". "  Ann\t\tLee\u0001 " gives "Ann Lee".</summary>
    public static string Clean(string? text)
    {
        var noControl = new string((text ?? "").Where(c => !char.IsControl(c) || char.IsWhiteSpace(c)).ToArray());
        return Regex.Replace(noControl, @"\s+", " ").Trim();
    }
}
