/*
 * Models kiosk idleness with two timestamps: the last touch and the time the "still there?" prompt
 * appeared. The UI calls Touch on every interaction and calls Check periodically with the current
 * screen and settings. Check returns an action and, when it asks the visitor if they are still
 * there, records the prompt time itself. PromptSecondsLeft counts down from that recorded time.
 */
namespace CyroLin.Kiosk.Core;

/// <summary>Resettable inactivity clock for the kiosk (`spec/02` §2.2.14, `spec/08` §8.6).
/// Holds a pure timing model so the behaviour is independent of any UI timer.</summary>
public sealed class InactivityTimer
{
    /// <summary>Seconds the idle prompt stays up before the session (and data) is cleared.</summary>
    public const int PromptSeconds = 10;

    /// <summary>
    /// On Home the idle threshold is never below PromptSeconds, so an idleSeconds of 5 still waits
    /// 10 s before ShowIdle.
    /// </summary>
    public DateTime LastTouch { get; private set; }
    /// <summary>
    /// Null while no prompt is up. Only Check sets it and only Touch clears it, so Check keeps
    /// returning ResetSession on every later call until a Touch. PromptSecondsLeft truncates the
    /// elapsed time: 3.7 s after the prompt appears it shows 7.
    /// </summary>
    public DateTime? PromptShownAt { get; private set; }

    public InactivityTimer(DateTime now) => LastTouch = now;

    /// <summary>Any user interaction. Resets both the clock and any outstanding prompt.</summary>
    public void Touch(DateTime now)
    {
        LastTouch = now;
        PromptShownAt = null;
    }

    /// <summary>
    /// Evaluates idleness against the current screen and returns the action the UI should take.
    /// </summary>
    public InactivityAction Check(DateTime now, ScreenKind screen, bool idleEnabled,
                                   int idleSeconds, int sessionResetSeconds)
    {
        // Seconds since the visitor last touched the screen. One clock drives every branch below, so the
        // prompt and the reset can never disagree about how long it has been.
        double since = (now - LastTouch).TotalSeconds;

        // The home screen is a resting place, so it does not "time out" as if someone typed part of their
        // name and walked away. Instead, when idle content is enabled, the machine goes back to its rest
        // state. There is no second step and nothing to confirm: returning to rest is not a loss of
        // participant data.
        if (screen == ScreenKind.Home)
            return idleEnabled && since >= Math.Max(PromptSeconds, idleSeconds)
                ? InactivityAction.ShowIdle : InactivityAction.None;

        // Only participant-data screens start the prompt-then-reset routine. Other screens are left alone.
        if (!ScreenRules.HoldsParticipantData(screen)) return InactivityAction.None;

        // Once the prompt is up, only the grace window counts. For example, a prompt shown at 30 s
        // idle leads to a reset at 40 s.
        if (PromptShownAt is { } shown)
        {
            // Prompt has been up the whole grace window -> clear the personal data.
            return (now - shown).TotalSeconds >= PromptSeconds
                ? InactivityAction.ResetSession
                : InactivityAction.None;
        }

        // The prompt shows at whichever is longer: the documented 20s, or the session reset clock. An
        // operator who sets the reset to two minutes must not have the "still there?" rehearsal cut to 20
        // seconds, because the two together are how long a distracted visitor keeps their data.
        if (since >= Math.Max(20, sessionResetSeconds))
        {
            // With sessionResetSeconds 15, the prompt appears at 20 s and the reset at 30 s. With
            // 120, the prompt appears at 120 s and the reset at 130 s.
            PromptShownAt = now;
            return InactivityAction.AskStillThere;
        }
        return InactivityAction.None;
    }

    /// <summary>Seconds left on the active prompt, for the countdown label.</summary>
    public int PromptSecondsLeft(DateTime now) => PromptShownAt is { } shown
        ? Math.Max(0, PromptSeconds - (int)(now - shown).TotalSeconds)
        : PromptSeconds;
}
