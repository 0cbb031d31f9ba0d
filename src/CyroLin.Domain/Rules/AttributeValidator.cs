/*
 * Turns one raw attribute value into either a normalised stored value or a user-facing error,
 * using the attribute's data type, required flag, maximum length and the rules parsed from its
 * validation JSON. Validate trims and cleans the input, handles emptiness, checks length, runs the
 * type-specific check, then the option allow-list and finally the configured pattern, so each
 * later stage sees the already normalised value. TryParseDate and IsImageReference are the helpers
 * Validate uses for dates and images; they are public so other code can apply the same rules.
 * IsValidKey and KeyFromName define and produce the snake-case keys for attributes.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using CyroLin.Domain.Entities;

namespace CyroLin.Domain.Rules;

/// <summary>
/// Pure, deterministic validation of a single attribute value. No I/O,
/// no clock access except the explicit <c>today</c> parameter.
///
/// Dates are returned in ISO yyyy-MM-dd format no matter how they were
/// entered, which keeps storage consistent and makes duplicate matching
/// reliable.
/// </summary>
public static class AttributeValidator
{
    /// <summary>
    /// Requires exactly one @, with no whitespace, angle brackets or parentheses anywhere, at least
    /// one dot after the @, and a final label of two or more ASCII letters; matching time is
    /// bounded to 200 ms.
    /// </summary>
    private static readonly Regex EmailRx = new(@"^[^\s@<>()]+@[^\s@<>()]+\.[A-Za-z]{2,}$",
        RegexOptions.Compiled, TimeSpan.FromMilliseconds(200));
    /// <summary>
    /// An optional leading + followed by 7 to 20 characters drawn from digits, spaces, parentheses
    /// and hyphens; separators count towards the length, so "(12) 3-4" (8 characters, only 4
    /// digits) passes.
    /// </summary>
    private static readonly Regex PhoneRx = new(@"^\+?[0-9 ()\-]{7,20}$",
        RegexOptions.Compiled, TimeSpan.FromMilliseconds(200));

    /// <summary>
    /// On success Ok is true and Value holds the normalised text (null only for an empty optional
    /// input); on failure Value is null, Error holds the message and ErrorType a short category
    /// such as "Missing value" or "Out of range".
    /// </summary>
    public sealed record Result(bool Ok, string? Value, string? Error, string? ErrorType);

    private static Result Ok(string? value) => new(true, value, null, null);
    /// <summary>
    /// Callers that pass no category get "Invalid format".
    /// </summary>
    private static Result Fail(string message, string type = "Invalid format") =>
        new(false, null, message, type);

    // Accepted date input formats, tried before the fallbacks in TryParseDate.
    private static readonly string[] DateFormats =
    [
        "yyyy-MM-dd", "dd/MM/yyyy", "d/M/yyyy", "dd-MM-yyyy", "dd.MM.yyyy",
        "yyyy/MM/dd", "d MMM yyyy", "dd MMM yyyy", "MMM d, yyyy",
    ];

    /// <summary>
    /// The invariant culture with a day-first short date, so the date-time fallback in
    /// TryParseDate reads a slash date day first, as the exact formats do.
    /// </summary>
    private static readonly CultureInfo DayFirst = new("") { DateTimeFormat = { ShortDatePattern = "dd/MM/yyyy" } };

    /// <summary>
    /// Both lists are compared after lowercasing, so "YES", "Y" and "True" all map to "Yes".
    /// </summary>
    private static readonly string[] Trues = ["yes", "true", "1", "y"];
    private static readonly string[] Falses = ["no", "false", "0", "n"];

    /// <summary>
    /// Returns at the first failing check, so only one error is reported per value; today is
    /// consulted only by the Date of Birth checks.
    /// </summary>
    public static Result Validate(AttributeDef a, string? raw, DateOnly today)
    {
        var v = (raw ?? "").Trim();
        // Whenever the value holds a control character, all of them are removed except newlines.
        if (v.Any(char.IsControl))
            v = new string(v.Where(c => !char.IsControl(c) || c == '\n').ToArray());

        // Emptiness is judged after trimming, so whitespace-only input counts as empty; an
        // optional empty value succeeds with a null Value and skips every other check.
        if (v.Length == 0)
            return a.IsRequired ? Fail($"{a.Label} is required.", "Missing value")
                                : Ok(null);

        // These rules are reused by the type checks, the options stage and the pattern stage
        // below.
        var rules = AttributeValidation.Parse(a.ValidationJson);
        // Images are stored as an internal "asset:<id>" reference, so the
        // raw length check is meaningless for them. Booleans are "No"/"Yes"
        // which is fine either way.
        if (v.Length > a.MaxLength && a.DataType != "Image" && a.DataType != "Boolean")
            return Fail($"{a.Label} is longer than {a.MaxLength} characters.", "Too long");

        // Types without a case here, such as String or Text, get no type-specific check but still
        // pass through the options and pattern stages.
        switch (a.DataType)
        {
            case "Email":
                if (!EmailRx.IsMatch(v))
                    return Fail($"{a.Label} is not a valid email address.");
                // Lowercased before the domain check and stored lowercased, so addresses differing
                // only in case are stored identically.
                v = v.ToLowerInvariant();
                if (rules.Domains is { Count: > 0 } &&
                    !rules.Domains.Any(d => v.EndsWith("@" + d.TrimStart('@').ToLowerInvariant())))
                    return Fail($"{a.Label} must use one of these domains: {string.Join(", ", rules.Domains)}.");
                break;

            case "Phone":
                if (!PhoneRx.IsMatch(v))
                    return Fail($"{a.Label} is not a valid phone number.");
                break;

            case "URL":
                // Only absolute http or https addresses pass; relative paths and other schemes
                // such as ftp or mailto are rejected.
                if (!Uri.TryCreate(v, UriKind.Absolute, out var uri) ||
                    (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
                    return Fail($"{a.Label} must be a full web address starting with https://.");
                break;

            case "Character":
                // Length is counted in UTF-16 code units, so a character stored as a surrogate
                // pair counts as two.
                if (v.Length != 1)
                    return Fail($"{a.Label} must be a single character.");
                break;

            case "Integer":
                // NumberStyles.Integer allows surrounding whitespace and a leading sign but no
                // thousands separators or decimals; a value outside the long range also fails as
                // not a whole number.
                if (!long.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n))
                    return Fail($"{a.Label} must be a whole number.");
                // Both bounds are inclusive: with Min 1 and Max 10, 10 passes and 11 fails.
                if (rules.Min.HasValue && n < rules.Min) return Fail($"{a.Label} must be {rules.Min} or more.", "Out of range");
                if (rules.Max.HasValue && n > rules.Max) return Fail($"{a.Label} must be {rules.Max} or less.", "Out of range");
                // Re-serialised in invariant form, so "+007" is stored as "7".
                v = n.ToString(CultureInfo.InvariantCulture);
                break;

            case "Decimal":
                // NumberStyles.Number accepts a sign, '.' as the decimal point and ',' as a
                // thousands separator, so "1,234.50" parses; exponent notation is rejected.
                if (!decimal.TryParse(v, NumberStyles.Number, CultureInfo.InvariantCulture, out var d))
                    return Fail($"{a.Label} must be a number.");
                if (rules.Min.HasValue && d < rules.Min) return Fail($"{a.Label} must be {rules.Min} or more.", "Out of range");
                if (rules.Max.HasValue && d > rules.Max) return Fail($"{a.Label} must be {rules.Max} or less.", "Out of range");
                // decimal keeps the scale it was parsed with, so "1,234.50" is stored as
                // "1234.50", not "1234.5".
                v = d.ToString(CultureInfo.InvariantCulture);
                break;

            case "Date":
            case "Date of Birth":
                if (!TryParseDate(v, out var date))
                    return Fail($"{a.Label} is not a valid date. Use YYYY-MM-DD or DD/MM/YYYY.", "Invalid date");

                if (a.DataType == "Date of Birth")
                {
                    // A birth date equal to today is rejected as well as future ones.
                    if (date >= today) return Fail($"{a.Label} must be in the past.", "Invalid date");
                    // A birth date exactly MinAge years before today passes; one day later fails.
                    if (rules.MinAge.HasValue && date > today.AddYears(-rules.MinAge.Value))
                        return Fail($"Participant must be at least {rules.MinAge} years old.", "Out of range");
                }
                // Both bounds are inclusive and parsed with the invariant culture on every call; a
                // bound that does not parse is skipped rather than reported.
                if (rules.MinDate != null && DateOnly.TryParse(rules.MinDate, CultureInfo.InvariantCulture, out var lo) && date < lo)
                    return Fail($"{a.Label} must be on or after {lo:yyyy-MM-dd}.", "Out of range");
                if (rules.MaxDate != null && DateOnly.TryParse(rules.MaxDate, CultureInfo.InvariantCulture, out var hi) && date > hi)
                    return Fail($"{a.Label} must be on or before {hi:yyyy-MM-dd}.", "Out of range");

                // Whatever format was accepted, the stored value is ISO, so every entry format of
                // the same day is stored the same way.
                v = date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                break;

            case "Boolean":
                // Accept the configured labels ("Arrived"/"Came") as well as
                // yes/no, y/n, true/false and 1/0.
                var s = v.ToLowerInvariant();
                // Configured labels are matched case-insensitively and mapped to yes/no before the
                // fixed lists are checked, so the stored value is always "Yes" or "No", whichever
                // label was typed.
                if (rules.TrueLabel != null && s == rules.TrueLabel.ToLowerInvariant()) s = "yes";
                if (rules.FalseLabel != null && s == rules.FalseLabel.ToLowerInvariant()) s = "no";
                if (Trues.Contains(s)) v = "Yes";
                else if (Falses.Contains(s)) v = "No";
                else return Fail($"{a.Label} must be Yes or No.");
                break;

            case "Image":
                // Image values are stored as "asset:<id>" references, so a
                // bare image value is never acceptable.
                if (!IsImageReference(v))
                    return Fail($"{a.Label} must be an image uploaded in Badge Admin.", "Invalid image");
                break;
        }

        // Option allow-list (case-insensitive; the canonical spelling from
        // the list is what we store).
        if (rules.Options is { Count: > 0 })
        {
            // This runs after type normalisation, so options are compared with the normalised
            // form: a Boolean's options must contain "Yes"/"No", and a Date's options must be ISO
            // dates.
            var match = rules.Options.FirstOrDefault(o => string.Equals(o, v, StringComparison.OrdinalIgnoreCase));
            if (match is null)
                return Fail($"{a.Label} must be one of: {string.Join(", ", rules.Options)}.", "Not allowed");
            // Stores the list's spelling, so "vip" checked against the option "VIP" is stored as
            // "VIP".
            v = match;
        }

        // The pattern applies only to these four types; for every other type a configured Pattern
        // has no effect.
        if (!string.IsNullOrEmpty(rules.Pattern) &&
            a.DataType is "String" or "Text" or "Character" or "Phone")
        {
            // A match running past 200 ms fails the value with "could not be checked" instead of
            // letting it through.
            try
            {
                // The pattern is not anchored automatically, so a pattern written without ^ and $
                // passes whenever any substring matches.
                if (!Regex.IsMatch(v, rules.Pattern, RegexOptions.None, TimeSpan.FromMilliseconds(200)))
                    return Fail(rules.PatternHint != null
                        ? $"{a.Label}: {rules.PatternHint}"
                        : $"{a.Label} is not in the expected format.");
            }
            catch (RegexMatchTimeoutException) { return Fail($"{a.Label} could not be checked.", "Invalid format"); }
            catch (ArgumentException) { /* bad configured pattern: ignore rather than block imports */ }
        }

        // Returns the trimmed, type-normalised and option-canonicalised value.
        return Ok(v);
    }

    /// <summary>An image cell value must already be an asset:&lt;id&gt; reference.</summary>
    public static bool IsImageReference(string v) =>
        v.StartsWith("asset:", StringComparison.Ordinal)
        && int.TryParse(v.AsSpan(6), out _);

    /// <summary>
    /// Accepts the listed formats first (ISO, then day-month-year), then
    /// Excel's date serial number, then an ISO date-time. DD/MM is preferred
    /// over MM/DD.
    /// </summary>
    public static bool TryParseDate(string v, out DateOnly d)
    {
        // Exact formats are tried with the invariant culture, so month names must be English
        // abbreviations; no month-first numeric format exists, so slash dates are read day first.
        if (DateOnly.TryParseExact(v, DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out d))
            return true;

        // Excel serial number
        if (double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var serial) && serial > 1 && serial < 80000)
        {
            // A number strictly between 1 and 80000 is read as an OLE Automation date serial; any
            // fractional time part is dropped.
            d = DateOnly.FromDateTime(DateTime.FromOADate(serial));
            return true;
        }

        // ISO datetime ("2026-03-10T14:05:00Z") → date part; any other slash date, such as
        // "05/03/26", is read day first.
        if (DateTime.TryParse(v, DayFirst, DateTimeStyles.AdjustToUniversal, out var dt))
        {
            // AdjustToUniversal converts any offset to UTC first, so "…T02:00:00+05:00" yields the
            // previous day's date.
            d = DateOnly.FromDateTime(dt);
            return true;
        }

        // On failure d is left as default, which callers must not use.
        d = default;
        return false;
    }

    /// <summary>Snake-case key used in exports and merge tokens.</summary>
    public static bool IsValidKey(string key) =>
        Regex.IsMatch(key ?? "", @"^[a-z][a-z0-9_]{0,59}$");

    /// <summary>
    /// Always yields a key that IsValidKey accepts. Runs of characters other than a-z and 0-9
    /// become one underscore, edge underscores are trimmed, a result that is empty or starts with a
    /// digit gets "a_" prepended, and the result is cut to 60 characters. For example, "2nd Email!"
    /// becomes "a_2nd_email".
    /// </summary>
    public static string KeyFromName(string name)
    {
        var k = Regex.Replace((name ?? "").ToLowerInvariant(), "[^a-z0-9]+", "_").Trim('_');
        if (k.Length == 0 || !char.IsLetter(k[0])) k = "a_" + k;
        return k.Length <= 60 ? k : k[..60];
    }
}
