/*
 * Works out a participant's badge print state and the kiosk's next action from the event, the
 * participant, their print jobs and reprint authorizations, all passed in with the current UTC
 * time. DecideKioskAction first blocks on an inactive event, an inactive participant or a
 * submitted job, then uses DeriveStatus to choose between printing, using an authorization or
 * refusing. ActiveAuthorization and AuthorizationState decide which authorization is open, and
 * CanAuthorizeReprint reuses them to explain why an admin may not grant another. Test jobs never
 * count towards any state.
 */
using CyroLin.Domain.Entities;

namespace CyroLin.Domain.Rules;

/// <summary>
/// The badge print state machine, returned with participant data.
///
/// States:
///   Disabled             — participant not Active
///   Not Printed          — no completed Initial job yet
///   Printed              — Initial job Completed
///   Print Failed         — last job Failed, no successful print
///   Reprint Authorized   — active authorization with uses remaining
///   Reprint Used         — authorization consumed
/// </summary>
public static class PrintRules
{
    public enum KioskActionKind
    {
        Print,       // print a new badge now
        Reprint,     // active authorization — print one reprint
        AlreadyPrinted, // badge previously printed; no authorization requested
        Blocked,     // event/participant inactive or a print already in flight
    }

    /// <summary>
    /// Reason is "event", "participant" or "in-flight" for Blocked and the derived status string
    /// for AlreadyPrinted; Authorization is set only for Reprint.
    /// </summary>
    public sealed record KioskAction(KioskActionKind Kind, string? Reason = null,
                                     ReprintAuthorization? Authorization = null);

    /// <summary>
    /// Button label state for the delegate table.
    /// Pure function of the print jobs and authorizations.
    /// </summary>
    public static string DeriveStatus(
        string participantStatus,
        IReadOnlyCollection<PrintJob> jobs,
        IReadOnlyCollection<ReprintAuthorization> auths,
        DateTime nowUtc)
    {
        // An inactive participant short-circuits before any job or authorization is inspected.
        if (participantStatus != "Active") return "Disabled";

        // Jobs are ordered by creation time with Id breaking ties, so the "last job" below is
        // deterministic.
        var real = jobs.Where(j => j.JobType != "Test")
                       .OrderBy(j => j.CreatedAt).ThenBy(j => j.Id).ToList();
        var done = real.Where(j => j.Status == "Completed").ToList();

        // Without a completed Initial, only the latest real job matters: a Failed job reads Print
        // Failed, but a newer Submitted job reads Not Printed, and a completed Reprint alone also
        // reads Not Printed.
        if (!done.Any(j => j.JobType == "Initial"))
            return real.LastOrDefault() is { Status: "Failed" } ? "Print Failed" : "Not Printed";

        // An open authorization outranks a completed reprint, so granting another after one was
        // used shows Reprint Authorized again.
        if (ActiveAuthorization(auths, nowUtc) is not null) return "Reprint Authorized";
        // Failed jobs after a successful Initial do not change the state.
        if (done.Any(j => j.JobType == "Reprint")) return "Reprint Used";
        return "Printed";
    }

    /// <summary>Action the kiosk should take for a scanned participant.</summary>
    public static KioskAction DecideKioskAction(
        Event ev, Participant p, IReadOnlyCollection<PrintJob> jobs,
        IReadOnlyCollection<ReprintAuthorization> auths, DateTime nowUtc,
        bool kioskAllowsReprint = true)
    {
        if (ev.Status != "Active")
            return new(KioskActionKind.Blocked, "event");
        if (p.Status != "Active")
            return new(KioskActionKind.Blocked, "participant");
        // Any non-test job still in Submitted blocks the kiosk, whatever its type, so two prints
        // cannot start at once.
        if (jobs.Any(j => j.Status == "Submitted" && j.JobType != "Test"))
            return new(KioskActionKind.Blocked, "in-flight");

        // Cannot be "Disabled" here because the participant was checked above.
        var status = DeriveStatus(p.Status, jobs, auths, nowUtc);
        if (status is "Not Printed" or "Print Failed")
            return new(KioskActionKind.Print);

        // When kioskAllowsReprint is false, an open authorization falls through to AlreadyPrinted
        // with Reason "Reprint Authorized".
        var auth = ActiveAuthorization(auths, nowUtc);
        if (auth is not null && kioskAllowsReprint)
            return new(KioskActionKind.Reprint, Authorization: auth);

        return new(KioskActionKind.AlreadyPrinted, Reason: status);
    }

    /// <summary>May an admin grant a new reprint right now?</summary>
    public static string? CanAuthorizeReprint(
        Participant p, IReadOnlyCollection<PrintJob> jobs,
        IReadOnlyCollection<ReprintAuthorization> auths, DateTime nowUtc)
    {
        if (p.Status != "Active")
            return "This participant is deactivated. Reactivate the record before authorizing a reprint.";
        // Only a completed Initial counts; a failed or still-submitted Initial leaves the
        // participant free to print normally.
        if (!jobs.Any(j => j.JobType == "Initial" && j.Status == "Completed"))
            return "This participant has not printed a badge yet, so no authorization is needed — they can print normally at a kiosk.";
        // At most one open authorization per participant is allowed.
        if (ActiveAuthorization(auths, nowUtc) is not null)
            return "This participant already has an open reprint authorization. Revoke it before creating a new one.";
        return null;
    }

    /// <summary>The newest open authorization, if any.</summary>
    public static ReprintAuthorization? ActiveAuthorization(
        IEnumerable<ReprintAuthorization> auths, DateTime nowUtc) =>
        auths.Where(a => AuthorizationState(a, nowUtc) == "Active")
             .OrderByDescending(a => a.CreatedAt).FirstOrDefault();

    /// <summary>Expired is computed from expires_at; Used also follows from the use count.</summary>
    public static string AuthorizationState(ReprintAuthorization a, DateTime nowUtc)
    {
        // Revoked takes precedence over everything else; an authorization counts as Used once Used
        // reaches Allowed even if its Status still says Active, so an Allowed of zero or less is
        // Used from the start.
        if (a.Status == "Revoked") return "Revoked";
        if (a.Used >= a.Allowed || a.Status == "Used") return "Used";
        // Expiry is strict: at exactly ExpiresAt the authorization is still Active, and a null
        // ExpiresAt never expires.
        if (a.ExpiresAt is not null && a.ExpiresAt < nowUtc) return "Expired";
        return "Active";
    }
}
