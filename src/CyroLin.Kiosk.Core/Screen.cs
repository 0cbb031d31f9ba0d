/*
 * Describes one kiosk screen as an immutable record: Kind selects the screen, and the init-only
 * properties carry that screen's details, staying null or zero when unused.
 */
namespace CyroLin.Kiosk.Core;

/// The current screen content of the kiosk window — a pure view-model the
/// WPF host renders.
public sealed record Screen(ScreenKind Kind)
{
    public BlockedReason? Blocked { get; init; }
    public ConfirmKind? Confirm { get; init; }
    public PrintStage Stage { get; init; }
    public PrintFailure? Failure { get; init; }
    public string? Message { get; init; }
    public string? StaffDetail { get; init; }
    public int Countdown { get; init; }
    public int Step { get; init; }
}
