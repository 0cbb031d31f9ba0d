/*
 * Checks a kiosk search string and builds the invitation shown before one is typed. Validate
 * cleans the input with SearchText.Clean, then returns the first failing message in the order
 * empty, too long, too short, or null when usable. PromptFor builds a phrase from the category's
 * field labels and falls back to the same default that Validate's promptText uses.
 */
using CyroLin.Domain.Rules;

namespace CyroLin.Kiosk.Core;

/// <summary>Kiosk search validation (template data-rules, `spec/02` §2.10.2). Pure.</summary>
public static class SearchValidator
{
    /// <summary>Returns a user-facing message, or <c>null</c> when the input is usable.</summary>
    public static string? Validate(string? query, int minChars, string promptText = "your name or registration ID")
    {
        string q = SearchText.Clean(query);
        // Empty is tested first, so blank input asks for the prompt rather than quoting a
        // character count.
        if (q.Length == 0) return $"Type {promptText} first.";
        if (q.Length > 60) return "Please type a shorter search.";
        // Math.Max makes a minChars of 0 or below behave as 1. With minChars 3, "ab" fails and
        // "abc" passes.
        if (q.Length < Math.Max(1, minChars)) return $"Type at least {minChars} characters.";
        return null;
    }

    /// <summary>Builds the home screen's invitation from the active category's searchable columns, so the
    /// wording is never hard-coded (`spec/02` §2.10, §2.18.5). The field names are read out to the user, so
    /// a stored all-caps code such as <c>SPEAKER</c> is shown as <c>speaker</c>; multi-word names keep their
    /// known abbreviations (<c>ID</c>) and otherwise lowercase. Duplicates collapse and the list reads
    /// grammatically — “name or registration ID”, “your name or id”, “your speaker code, name or id”. With
    /// nothing searchable there is nothing to reveal, so it falls back to the generic prompt. This is
    /// display only; the value the user types is still looked up server-side.</summary>
    public static string PromptFor(IReadOnlyList<SearchField> fields)
    {
        // Each label is split on spaces. In a multi-word label, a word longer than one character
        // that is already all upper case is kept as is; any other word is lowercased, so
        // "Registration ID" becomes "registration ID" and "SPEAKER" becomes "speaker". Distinct
        // runs after this, so "Name" and "name" collapse to one entry.
        var labels = fields.Select(f => string.Join(' ', f.Label.Split(' ').Select(w =>
                         // Keep acronyms (ID) in multi-word names as the owner configured them; otherwise read
                         // the name out in lower case, so a stored all-caps code (SPEAKER) reads as an ordinary word.
                         f.Label.Contains(' ') && w.Length > 1 && w == w.ToUpperInvariant() ? w : w.ToLowerInvariant())))
                     .Distinct().ToList();
        if (labels.Count == 0) return "your name or registration ID";
        // The last label is joined with "or" and the earlier ones with commas: ["name", "email",
        // "registration ID"] gives "name, email or registration ID".
        var list = labels.Count == 1 ? labels[0]
            : string.Join(", ", labels.Take(labels.Count - 1)) + " or " + labels[^1];
        return "your " + list;
    }
}
