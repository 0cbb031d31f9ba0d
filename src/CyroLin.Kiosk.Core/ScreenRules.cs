/*
 * Supplies the kiosk's screen policy and all blocked-screen and print-failure wording.
 * HoldsParticipantData is a fixed allow-list of ScreenKind values, and InactivityTimer uses it to
 * decide which screens get the prompt-then-reset routine. FromCode turns a server abort string
 * into a BlockedReason and returns null for any code it does not know. The first Describe overload
 * turns a BlockedReason into an icon name, a tone, visitor text and a separate staff line. The
 * second overload does the same for a PrintFailure, without the staff line. Nothing is stored, so
 * every call depends only on its arguments.
 */
namespace CyroLin.Kiosk.Core;

/// <summary>Screen-level security policy and per-error copy.</summary>
public static class ScreenRules
{
    /// <summary>Which screens are allowed to hold participant data. "Data can only be used once" —
    /// anything outside this set is cleared on entry, so a stray navigation or a late response can
    /// still never show another person's details.</summary>
    public static bool HoldsParticipantData(ScreenKind k) => k is
        ScreenKind.Category or ScreenKind.Search or ScreenKind.Results or ScreenKind.NoResults
        or ScreenKind.TooMany or ScreenKind.SearchFailed or ScreenKind.DisabledParticipant
        or ScreenKind.Confirm or ScreenKind.PrintFailed or ScreenKind.Help;

    // ---- blocked-screen copy -------------------------------------------------------------

    public sealed record BlockedText(string Icon, string Tone, string Title, string Text, string Staff);

    /// <summary>
    /// Each arm reads only the nullable arguments it needs. When eventName is null, the draft text
    /// says "this event", and the ended text leaves the name out, so it reads "Thank you for
    /// attending." rather than "Thank you for attending Expo.". staffDetail is used in three ways:
    /// it replaces the whole Network staff line, it is placed before the ConfigMissing instruction
    /// (defaulting to "Configuration is incomplete."), and it appears in parentheses in the default
    /// arm (defaulting to "offline"). The discard arm covers PrinterUnavailable and any value not
    /// listed, so every reason gets some copy.
    /// </summary>
    public static BlockedText Describe(BlockedReason r, string? eventName, string? kioskCode,
                                       string? printerName, string? staffDetail) => r switch
    {
        BlockedReason.Network => new("wifi-off", "warn", "This kiosk is reconnecting",
            "We can’t reach the event system right now. Please use another kiosk or visit the " +
            "registration desk.",
            staffDetail ?? "No network connection to the CyroLin server. Check the venue network cable or Wi-Fi."),
        BlockedReason.KioskPending => new("clock", "info", "This kiosk is almost ready",
            "An event administrator needs to activate this station before badges can be printed. " +
            "Please use another kiosk.",
            $"Station {kioskCode} is registered but pending. Activate it in Badge Admin › Kiosk enabler › Kiosk stations."),
        BlockedReason.KioskInactive => new("power", "warn", "This kiosk is closed",
            "Please use another kiosk or visit the registration desk to collect your badge.",
            $"Station {kioskCode} is deactivated in Badge Admin. Reactivate it from Kiosk enabler › Kiosk stations."),
        BlockedReason.KioskUnknown => new("shield", "bad", "This kiosk is not set up",
            "Please use another kiosk or visit the registration desk.",
            "The station identity is not recognised or its credential expired. Activate the kiosk again."),
        BlockedReason.EventDisabled => new("calendar", "warn", "Badge printing is not available",
            "Badge collection for this event is currently unavailable. Please visit the registration desk.",
            "The event is disabled in Customer Enabler."),
        BlockedReason.EventDraft => new("calendar", "info", "Badge collection opens soon",
            $"Badge printing for {eventName ?? "this event"} has not opened yet. Please check back closer to the event.",
            "The event is in Draft. It must be Active in Customer Enabler before kiosks can print."),
        BlockedReason.EventEnded => new("calendar", "info", "This event has ended",
            $"Thank you for attending{(eventName is null ? "" : " " + eventName)}. Badge printing is now closed.",
            "The event is marked Completed."),
        BlockedReason.ConfigMissing => new("settings", "warn", "This kiosk is not ready yet",
            "Badge printing at this station is still being set up. Please visit the registration desk.",
            $"{staffDetail ?? "Configuration is incomplete."} Complete it in Badge Admin › Kiosk enabler."),
        BlockedReason.PrinterPaperOut => new("printer", "warn", "The printer is being refilled",
            "This kiosk will be ready again in a moment. You can also use another kiosk nearby.",
            $"{printerName ?? "The printer"} reports paper out. Load badge stock, then tap Retry now."),
        _ => new("printer", "warn", "The badge printer is not available",
            "Please use another kiosk or visit the registration desk while we fix it.",
            $"{printerName ?? "The printer"} is not available ({staffDetail ?? "offline"}). Check power and cable, then tap Retry now."),
    };

    // ---- print-failure copy (SCR-013) ------------------------------------------------------

    public sealed record FailureText(string Icon, string Tone, string Title, string Text);

    /// <summary>
    /// Failed and any unlisted value fall to the generic "could not be printed" copy. Only Network
    /// tells the visitor that the print was not counted and asks them to check whether a badge came
    /// out. That is because a lost connection leaves it unknown whether the printer ran.
    /// </summary>
    public static FailureText Describe(PrintFailure f) => f switch
    {
        PrintFailure.PrinterDisconnected => new("printer", "bad", "We couldn’t reach the badge printer",
            "Your badge has not been printed and is still available. Please try again in a moment, or ask a " +
            "member of staff for help."),
        PrintFailure.OutOfPaper => new("printer", "warn", "The printer has run out of badge stock",
            "Your badge has not been printed. A member of staff will refill the printer shortly — then tap Try again."),
        PrintFailure.Network => new("wifi-off", "warn", "Connection lost",
            "We couldn’t confirm your print, so it has not been counted. If no badge came out, tap Try again — " +
            "otherwise please show it to a member of staff."),
        _ => new("x-circle", "bad", "Your badge could not be printed",
            "Nothing was printed and your badge is still available. Please try again."),
    };

    /// <summary>Maps a server abort reason to the pre-flight screen (`spec/08` §8.1).</summary>
    public static BlockedReason? FromCode(string? code) => code switch
    {
        "network" => BlockedReason.Network,
        "kiosk-unknown" => BlockedReason.KioskUnknown,
        "kiosk-pending" => BlockedReason.KioskPending,
        "kiosk-inactive" => BlockedReason.KioskInactive,
        "event-disabled" => BlockedReason.EventDisabled,
        "event-draft" => BlockedReason.EventDraft,
        "event-completed" => BlockedReason.EventEnded,
        "config-missing" => BlockedReason.ConfigMissing,
        _ => null,
    };
}
