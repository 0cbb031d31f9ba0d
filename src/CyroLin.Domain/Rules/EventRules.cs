/*
 * Encodes the event status lifecycle and what each status allows. The transition table and
 * CanTransition gate status changes, and ReasonRequired says which moves need a reason. AccessFor,
 * KioskMayPrint and Describe map a status to console access, kiosk printing and a display
 * sentence. Statuses are plain, case-sensitive strings throughout.
 */
namespace CyroLin.Domain.Rules;

/// <summary>
/// The event lifecycle:
///   Draft  → Active, Disabled
///   Active → Disabled, Completed
///   Disabled → Active
///   Completed → Active
///
/// Disabled blocks access; Completed keeps history and reports but stops
/// changes and kiosk printing. Both are recoverable.
/// </summary>
public static class EventRules
{
    /// <summary>
    /// Keys and targets are exact strings; no transition leads back into Draft, and no status may
    /// transition to itself.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string[]> Transitions = new Dictionary<string, string[]>
    {
        ["Draft"] = ["Active", "Disabled"],
        ["Active"] = ["Disabled", "Completed"],
        ["Disabled"] = ["Active"],
        ["Completed"] = ["Active"],
    };

    /// <summary>
    /// An unknown source status returns false instead of throwing, as does any target not listed
    /// for it.
    /// </summary>
    public static bool CanTransition(string from, string to) =>
        Transitions.TryGetValue(from, out var targets) && targets.Contains(to);

    /// <summary>Disabling and completing carry consequences, so a reason is mandatory.</summary>
    public static bool ReasonRequired(string to) => to is "Disabled" or "Completed";

    /// <summary>What the whole console may do for an event, by status.</summary>
    public enum AdminAccess
    {
        Full,       // Active
        SetupOnly,  // Draft
        ReadOnly,   // Completed
        Blocked,    // Disabled
    }

    /// <summary>
    /// Any status other than the three named, including an unknown or differently cased one, falls
    /// to Blocked.
    /// </summary>
    public static AdminAccess AccessFor(string status) => status switch
    {
        "Active" => AdminAccess.Full,
        "Draft" => AdminAccess.SetupOnly,
        "Completed" => AdminAccess.ReadOnly,
        _ => AdminAccess.Blocked,
    };

    /// <summary>Printing is live at the door only while the event is Active.</summary>
    public static bool KioskMayPrint(string status) => status == "Active";

    /// <summary>
    /// An unrecognised status is returned unchanged as its own description.
    /// </summary>
    public static string Describe(string status) => status switch
    {
        "Draft" => "Setup only. Badge Admin can configure the event; kiosks cannot print.",
        "Active" => "Open for badge administration and kiosk printing.",
        "Completed" => "Read-only. History and reports stay available; changes and printing are off.",
        "Disabled" => "Blocked. Event users cannot open the event and kiosks stop working.",
        _ => status,
    };
}
