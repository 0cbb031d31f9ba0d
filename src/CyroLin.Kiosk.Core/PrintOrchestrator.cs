/*
 * Runs one badge print for a participant. An interlocked flag blocks overlapping runs. Each run
 * checks the device state, registers a job with the cloud API, spools the label through the
 * printer driver, then either reports the failure or confirms completion. Confirmations that keep
 * failing with network errors go into a list shared by PrintAsync and FlushPendingAsync. That list
 * is guarded by locking on itself and mirrored to a text file with one job ID per line. The
 * constructor reloads that file so FlushPendingAsync can retry IDs left over from an earlier run.
 */
using System.Globalization;
using CyroLin.Domain;

namespace CyroLin.Kiosk.Core;

/// <summary>Everything that can make a print attempt fail, with the message the participant sees.</summary>
public sealed record PrintOutcome(bool Success, PrintFailure? Failure = null, string? Error = null, string? Detail = null)
{
    public static PrintOutcome Ok() => new(true);
    public static PrintOutcome Fail(PrintFailure f, string error, string? detail = null) => new(false, f, error, detail);
}

/// <summary>
/// End-to-end badge print for one participant. Order matters:
///
/// 1. <b>Register the attempt at the cloud first.</b> We ask the API for a job and its scan
///    token, and only then touch the printer. If the next step fails the participant can retry
///    (a new job) and nobody can scan anything that never printed.
/// 2. Render and spool the label.
/// 3. Report the outcome: <c>complete</c> on success (which marks the badge printed), so the
///    operator and dashboard reflect reality; <c>fail</c> otherwise, so a stuck "Processing"
///    row is never left behind.
///
/// Only one print runs at a time — the printer serves one job — and a failure never
/// permanently blocks the kiosk.
/// </summary>
public sealed class PrintOrchestrator
{
    private readonly KioskApiClient _api;
    private readonly IPrinterDriver _driver;
    private readonly IPrinterStatusProvider _status;
    /// <summary>
    /// 0 when idle, 1 while a PrintAsync call holds the printer; it is an int so Interlocked can
    /// swap it atomically.
    /// </summary>
    private int _inFlight;

    /// <summary>Confirmations the cloud has not accepted yet. Persisted to <see cref="_pendingPath"/>
    /// so a kiosk that restarts with no network still completes the job on its next startup.</summary>
    private readonly string? _pendingPath;
    /// <summary>
    /// The list also serves as its own lock object. Every access after construction takes that
    /// lock, since PrintAsync and FlushPendingAsync may run at the same time.
    /// </summary>
    private readonly List<long> _pendingConfirmations = new();

    public PrintOrchestrator(KioskApiClient api, IPrinterDriver driver, IPrinterStatusProvider status, string? pendingPath = null)
    {
        _api = api; _driver = driver; _status = status; _pendingPath = pendingPath;
        // Recover confirmations written by a previous run that ended with the cloud unreachable.
        try
        {
            if (_pendingPath is not null && File.Exists(_pendingPath))
            {
                foreach (var line in File.ReadAllLines(_pendingPath))
                {
                    // Lines that do not parse as a long, such as blank or corrupt ones, are
                    // skipped and duplicates are dropped, so a file holding "12", "12", "x" yields
                    // the single entry 12.
                    if (long.TryParse(line.Trim(), out var id) && !_pendingConfirmations.Contains(id)) _pendingConfirmations.Add(id);
                }
            }
        }
        catch (IOException) { /* unreadable file → start clean */ }
        catch (UnauthorizedAccessException) { }
    }

    private void SavePending()
    {
        if (_pendingPath is null) return;
        try
        {
            // The list is written under its lock, so two saves never overlap and an older state of
            // the list cannot overwrite or delete a newer one.
            lock (_pendingConfirmations)
            {
                var dir = Path.GetDirectoryName(_pendingPath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                // An empty queue deletes the file instead of writing an empty one, so the next
                // startup reloads nothing.
                if (_pendingConfirmations.Count == 0) { if (File.Exists(_pendingPath)) File.Delete(_pendingPath); }
                else File.WriteAllLines(_pendingPath, _pendingConfirmations.Select(i => i.ToString(CultureInfo.InvariantCulture)));
            }
        }
        catch (IOException) { /* persistence is a convenience; the in-memory queue still holds */ }
        catch (UnauthorizedAccessException) { }
    }

    public bool IsBusy => Volatile.Read(ref _inFlight) == 1;

    public IReadOnlyList<long> PendingConfirmations
    {
        // Returns a copy, so callers can iterate it while IDs are added or removed concurrently.
        get { lock (_pendingConfirmations) return _pendingConfirmations.ToList(); }
    }

    /// <summary>Map a device state to a participant-safe failure; null when printable.</summary>
    public static PrintFailure? FailureFromState(PrinterState s) => s switch
    {
        PrinterState.PaperOut => PrintFailure.OutOfPaper,
        PrinterState.Error => PrintFailure.Failed,
        PrinterState.Ready or PrinterState.Busy => null,
        _ => PrintFailure.PrinterDisconnected,
    };

    public async Task<Result> PrintAsync(
        ParticipantDetail participant, ObjectInfo obj, EventInfo ev,
        IProgress<PrintStage> progress, CancellationToken ct = default)
    {
        // Atomically changes 0 to 1. A second caller sees 1 and returns "in-flight" before the try
        // block, so it never resets the flag held by the running print.
        if (Interlocked.CompareExchange(ref _inFlight, 1, 0) != 0)
            return new Result(false, null, "in-flight", "Your badge is already printing.", null);
        try
        {
            progress.Report(PrintStage.Preparing);
            // Busy counts as printable; any state not listed in FailureFromState is treated as
            // PrinterDisconnected.
            var device = FailureFromState(_status.GetState(obj.Printer.WindowsName));
            if (device is not null) return new Result(false, device, null, null, null);

            // 1. Register with the cloud and get a scan token. If we cannot, do not
            //    print — an unregistered badge could never be verified (fail closed).
            var submit = await _api.SubmitPrintAsync(
                participant.Id, Guid.NewGuid().ToString("N"), ct);
            // Only a network failure gets a failure kind here; other refusals carry just the
            // server code and message, and nothing is printed.
            if (!submit.Ok || submit.Data is null)
                return new Result(false, submit.IsNetwork ? PrintFailure.Network : null, submit.Code, submit.Message, null);
            var job = submit.Data;

            // 2. Render and spool. One attempt: retrying a walk-up jams the queue.
            progress.Report(PrintStage.Sending);
            // The copy uses case-insensitive keys, so badge values match template fields
            // regardless of case.
            var values = new Dictionary<string, string>(participant.BadgeValues, StringComparer.OrdinalIgnoreCase);
            PrintOutcome outcome;
            try
            {
                // Out-of-range settings are pulled into 1..5, so Copies 0 prints 1 and Copies 8
                // prints 5.
                var copies = Math.Clamp(obj.Printer.Settings.Copies, 1, 5);
                outcome = await _driver.PrintAsync(new BadgePrintRequest(
                    obj.Template, values, ev, obj.Printer, $"CyroLin badge {job.JobId}", copies), progress, ct);
            }
            catch (OperationCanceledException) { outcome = PrintOutcome.Fail(PrintFailure.Failed, "Print job failed", "The print was cancelled."); }
            catch (Exception ex) { outcome = PrintOutcome.Fail(PrintFailure.Failed, "Print job failed", $"{ex.GetType().Name}: {ex.Message}"); }

            // Driver exceptions, cancellation included, were turned into outcomes above, so every
            // failed spool reaches this reporting path.
            if (!outcome.Success)
            {
                // A failed outcome without a kind counts as a generic Failed.
                var failure = outcome.Failure ?? PrintFailure.Failed;
                var msg = failure switch
                {
                    PrintFailure.OutOfPaper => "Out of paper",
                    PrintFailure.PrinterDisconnected => "Printer disconnected",
                    _ => outcome.Error ?? "Print job failed",
                };
                // Report the failure so the cloud sees it.
                await _api.FailPrintAsync(job.JobId, msg, outcome.Detail, CancellationToken.None);
                // The job is returned so the caller knows which registered job failed.
                return new Result(false, failure, null, msg, job);
            }

            // 3. The label came out. Confirm completion so the row shows Printed, not
            //    "Processing" forever. This is worth retrying: a completion the cloud never
            //    hears about leaves a confusing row and an inconsistent ledger.
            for (var attempt = 0; attempt < 3; attempt++)
            {
                // CancellationToken.None is used because the label is already printed, so
                // cancelling must not stop the confirmation.
                var done = await _api.CompletePrintAsync(job.JobId, CancellationToken.None);
                if (done.Ok) return new Result(true, null, null, null, job);
                // A definitive refusal ends the loop at once and is not queued; only network
                // errors are retried.
                if (!done.IsNetwork)
                    return new Result(false, null, done.Code, done.Message, job);
                // The waits are 1, 3 and 5 seconds after attempts 0, 1 and 2. That includes a wait
                // after the final attempt, so queuing happens about 9 seconds after the first try.
                await Task.Delay(TimeSpan.FromSeconds(1 + attempt * 2), CancellationToken.None);
            }
            // Confirmation is owed, not lost: queue it and flush it later.
            // The label is already on paper, so the visitor still gets their badge now.
            lock (_pendingConfirmations) _pendingConfirmations.Add(job.JobId);
            // Writing the queue to disk lets a restart still complete this job through
            // FlushPendingAsync.
            SavePending();
            // Success is false even though the label printed; the job is returned so the caller
            // can tell this case apart.
            return new Result(false, PrintFailure.Network, "network", "The print could not be confirmed.", job);
        }
        finally { Volatile.Write(ref _inFlight, 0); }
    }

    /// <summary>
    /// Retry confirmations owed from earlier prints. Network problems keep the ID queued;
    /// any definitive cloud answer retires it.
    /// </summary>
    public async Task FlushPendingAsync(CancellationToken ct = default)
    {
        var changed = false;
        // This loops over a snapshot, so removing IDs inside the loop does not disturb the
        // enumeration.
        foreach (var id in PendingConfirmations)
        {
            var done = await _api.CompletePrintAsync(id, ct);
            // Any definitive answer, refusal included, retires the ID; only network errors keep it
            // queued.
            if (done.Ok || !done.IsNetwork)
            {
                lock (_pendingConfirmations) _pendingConfirmations.Remove(id);
                changed = true;
            }
        }
        // The file is rewritten only when at least one ID was retired.
        if (changed) SavePending();
    }

    /// <summary>
    /// A false Success with a null Failure means the server refused; ServerCode and Message then
    /// come from the API, or are "in-flight" for an overlapping call.
    /// </summary>
    public sealed record Result(bool Success, PrintFailure? Failure, string? ServerCode, string? Message, JobInfo? Job);
}
