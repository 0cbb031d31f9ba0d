/*
 * Declares the enums shared across the kiosk core. ScreenRules classifies ScreenKind values and
 * maps BlockedReason and PrintFailure to copy. InactivityTimer returns InactivityAction values.
 */
namespace CyroLin.Kiosk.Core;

/// <summary>
/// The kiosk screens plus the boot/blocked states (`spec/08` §8.2).
/// </summary>
public enum ScreenKind
{
    Boot,
    Activate,
    Loading,
    PrinterCheck,
    Blocked,
    Idle,
    /// <summary>
    /// Home is the only screen InactivityTimer sends to ShowIdle instead of the prompt routine.
    /// </summary>
    Home,
    Category,
    Search,
    /// <summary>
    /// Searching and Printing are outside HoldsParticipantData, so inactivity checks return None
    /// while they are shown.
    /// </summary>
    Searching,
    Results,
    NoResults,
    TooMany,
    SearchFailed,
    DisabledParticipant,
    Confirm,
    Printing,
    Success,
    PrintFailed,
    Help,
}

/// <summary>Why the station is stopped at a screen rather than offering search (`spec/08` §8.2).</summary>
public enum BlockedReason
{
    Network,
    KioskUnknown,
    KioskPending,
    KioskInactive,
    EventDisabled,
    EventDraft,
    EventEnded,
    ConfigMissing,
    /// <summary>
    /// FromCode never returns the two printer reasons. PrinterUnavailable has no arm of its own in
    /// Describe and uses the default printer copy.
    /// </summary>
    PrinterUnavailable,
    PrinterPaperOut,
}

/// <summary>Which warning the registrant sees before the print is released (`spec/08` §8.8).</summary>
public enum ConfirmKind
{
    New,
    AlreadyPrinted,
    Reprint,
    InProgress,
}

/// <summary>What the UI should do after an inactivity check.</summary>
public enum InactivityAction
{
    None,
    ShowIdle,
    AskStillThere,
    ResetSession,
}

/// <summary>State of the badge printer queue.</summary>
public enum PrinterState
{
    Ready,
    Offline,
    PaperOut,
    Error,
    NotFound,
    Busy,
}
