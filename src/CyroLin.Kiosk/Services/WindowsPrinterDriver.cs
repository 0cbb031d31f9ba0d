/*
 * Sends a badge print request to a local Windows print queue and reports a PrintOutcome.
 * PrintAsync preloads assets, finds the queue, and refuses to print when the printer already
 * reports paper-out, offline or error. It then builds one WPF page per badge sheet with BuildPage
 * and writes them through an XPS writer, using a ticket sized to the first page. After sending, it
 * polls the queue every half second and matches the job by its name until the job completes or
 * fails or the timeout passes.
 */
using System.Linq;
using CyroLin.Domain;
using CyroLin.Domain.Badges;
using CyroLin.Kiosk.Core;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Xps;
using System.Windows.Xps.Serialization;

namespace CyroLin.Kiosk.Services;

public sealed class WindowsPrinterDriver : IPrinterDriver
{
    /// <summary>
    /// Asset cache shared by the preload step in PrintAsync and by BadgeRenderer inside BuildPage,
    /// so rendering finds the badge's assets already loaded.
    /// </summary>
    private readonly AssetCache _assets;

    public WindowsPrinterDriver(AssetCache assets) => _assets = assets;

    public async Task<PrintOutcome> PrintAsync(BadgePrintRequest r, IProgress<PrintStage> progress, CancellationToken ct)
    {
        progress.Report(PrintStage.Preparing);
        // Asset ids are widened to int? to match PreloadAsync's parameter.
        await _assets.PreloadAsync(BadgeLayout.AssetIds(r.Template, r.Values, r.Event).Select(i => (int?)i), ct);
        System.Printing.PrintQueue queue;
        System.Printing.LocalPrintServer? server = null;
        try
        {
            server = new System.Printing.LocalPrintServer();
            queue = WindowsPrinterStatus.Find(server, r.Printer.WindowsName)!;
        }
        catch (System.Printing.PrintSystemException ex)
        {
            // A spooler exception while opening the server or finding the queue is reported as a
            // disconnected printer, and a server that did open is disposed.
            server?.Dispose();
            return PrintOutcome.Fail(PrintFailure.PrinterDisconnected, "Printer disconnected", ex.Message);
        }

        if (queue is null)
        {
            // Disposed by hand here because the using block that owns the server only starts after
            // this null check.
            server.Dispose();
            return PrintOutcome.Fail(PrintFailure.PrinterDisconnected, "Printer disconnected", $"Print queue “{r.Printer.WindowsName}” was not found on this PC.");
        }
        using (server)
        using (queue)
        {
            // The printer state is checked before rendering, so no job is sent to a printer that
            // already reports a problem.
            var state = WindowsPrinterStatus.StateOf(queue);
            if (state == PrinterState.PaperOut)
                return PrintOutcome.Fail(PrintFailure.OutOfPaper, "Out of paper", "Printer reports media out.");
            if (state == PrinterState.Offline)
                return PrintOutcome.Fail(PrintFailure.PrinterDisconnected, "Printer disconnected", "Printer is offline.");
            if (state == PrinterState.Error)
                return PrintOutcome.Fail(PrintFailure.Failed, "Print job failed", "Printer reports an error (jam, door open or needs attention).");

            // Every sheet becomes one page, but media size and orientation below come only from
            // the first page and are shared by all of them.
            var pages = BadgeLayout.Sheets(r.Template).Select(sheet => BuildPage(r, sheet)).ToList();
            var page = pages[0];
            // The queue's default ticket is cloned so that the edits below do not change the
            // queue's own ticket.
            var ticket = queue.DefaultPrintTicket?.Clone() ?? new System.Printing.PrintTicket();
            ticket.PageMediaSize = new System.Printing.PageMediaSize(page.Width, page.Height);
            ticket.PageOrientation = page.Width > page.Height ? System.Printing.PageOrientation.Landscape : System.Printing.PageOrientation.Portrait;
            // Copies are kept between 1 and 5, so a request for 0 prints 1 and a request for 9
            // prints 5.
            ticket.CopyCount = Math.Clamp(r.Copies, 1, 5);
            ticket.OutputColor = r.Printer.Settings.Preferences.Color ? System.Printing.OutputColor.Color : System.Printing.OutputColor.Monochrome;
            try
            {
                // The custom ticket is merged onto the user ticket, or the default one when there
                // is none, and the driver's validated result replaces it when present.
                var merged = queue.MergeAndValidatePrintTicket(queue.UserPrintTicket ?? queue.DefaultPrintTicket, ticket);
                if (merged.ValidatedPrintTicket is not null) ticket = merged.ValidatedPrintTicket;
            }
            catch (System.Printing.PrintQueueException)
            {
                // Driver lacks the custom-media capability — the ticket stays, the driver applies its own page setup.
            }

            progress.Report(PrintStage.Sending);
            // The clock starts before the job is sent, so the timeout also covers the time spent
            // spooling.
            var started = DateTime.UtcNow;
            try
            {
                // The description set here is the name that the polling loop later matches, with
                // an ordinal comparison, to find this job.
                queue.CurrentJobSettings.Description = r.JobName;
                var writer = System.Printing.PrintQueue.CreateXpsDocumentWriter(queue);
                if (pages.Count == 1)
                    writer.Write(page, ticket);
                else
                {
                    // Multi-sheet badges go through a collator so that all pages go out in one
                    // batch.
                    var collator = writer.CreateVisualsCollator(ticket, ticket);
                    collator.BeginBatchWrite();
                    foreach (var visual in pages) collator.Write(visual, ticket);
                    collator.EndBatchWrite();
                }
            }
            catch (System.Printing.PrintSystemException ex)
            {
                return PrintOutcome.Fail(PrintFailure.PrinterDisconnected, "Printer disconnected", ex.Message);
            }
            catch (InvalidOperationException ex)
            {
                return PrintOutcome.Fail(PrintFailure.Failed, "Print job failed", ex.Message);
            }

            progress.Report(PrintStage.Waiting);
            // A TimeoutSec of zero or less becomes 30 s, and the result is clamped to 5–180 s, so
            // 2 gives 5 s and 400 gives 180 s.
            var timeout = TimeSpan.FromSeconds(Math.Clamp(r.Printer.Settings.Preferences.TimeoutSec <= 0 ? 30 : r.Printer.Settings.Preferences.TimeoutSec, 5, 180));
            var seen = false;
            while (DateTime.UtcNow - started < timeout)
            {
                ct.ThrowIfCancellationRequested();
                await Task.Delay(500, ct);
                System.Printing.PrintSystemJobInfo? info = null;
                try
                {
                    queue.Refresh();
                    // Every listed job but the match is disposed at once, and the match at the end of
                    // this poll, so no spooler handle outlives the half-second step.
                    using var jobs = queue.GetPrintJobInfoCollection();
                    foreach (var job in jobs)
                        if (info is null && string.Equals(job.Name, r.JobName, StringComparison.Ordinal)) info = job; else job.Dispose();
                }
                catch (System.Printing.PrintSystemException) { }
                using var polled = info;

                var st = WindowsPrinterStatus.StateOf(queue);
                if (info is not null)
                {
                    seen = true;
                    info.Refresh();
                    if (info.IsPaperOut || st == PrinterState.PaperOut) { TryCancel(info); return PrintOutcome.Fail(PrintFailure.OutOfPaper, "Out of paper", "Printer reported media out during the job."); }
                    if (info.IsOffline || st == PrinterState.Offline) { TryCancel(info); return PrintOutcome.Fail(PrintFailure.PrinterDisconnected, "Printer disconnected", "Printer went offline during the job."); }
                    // A job that was deleted without being printed also counts as a failure.
                    if (info.IsInError || info.IsBlocked || info.IsUserInterventionRequired || (info.IsDeleted && !info.IsPrinted))
                    { TryCancel(info); return PrintOutcome.Fail(PrintFailure.Failed, "Print job failed", "The spooler reported an error for the job."); }
                    if (info.IsPrinted || info.IsCompleted) return PrintOutcome.Ok();
                    // The job is still queued with no problem reported, so polling continues.
                    continue;
                }
                // Job already left the queue. If printer-level state shows a problem, report it; otherwise treat as printed.
                if (st == PrinterState.PaperOut) return PrintOutcome.Fail(PrintFailure.OutOfPaper, "Out of paper", "Printer reported media out.");
                if (st == PrinterState.Offline) return PrintOutcome.Fail(PrintFailure.PrinterDisconnected, "Printer disconnected", "Printer is offline.");
                if (st == PrinterState.Error) return PrintOutcome.Fail(PrintFailure.Failed, "Print job failed", "Printer reports an error.");
                // A job that was never seen is treated as printed only after 3 s, giving the
                // spooler time to list it first.
                if (seen || (DateTime.UtcNow - started) > TimeSpan.FromSeconds(3)) return PrintOutcome.Ok();
            }
            return PrintOutcome.Fail(PrintFailure.Failed, "No confirmation", $"The printer did not confirm the job within {timeout.TotalSeconds:0} seconds.");
        }
    }

    private static void TryCancel(System.Printing.PrintSystemJobInfo job)
    {
        // Spooler errors are swallowed, so the failure outcome already chosen is still returned.
        try { job.Cancel(); } catch (System.Printing.PrintSystemException) { }
    }

    /// <summary>
    /// Builds a white page canvas of the template's page size with the rendered sheet placed at
    /// margin plus calibration offset, optionally centred, mirrored or rotated.
    /// </summary>
    private Canvas BuildPage(BadgePrintRequest r, BadgeSheet sheet)
    {
        var settings = r.Printer.Settings;
        var content = BadgeRenderer.RenderSheet(r.Template, sheet, r.Values, r.Event, _assets);
        var (pageWidth, pageHeight) = BadgeLayout.PageSizeDip(r.Template, settings);

        var page = new Canvas { Width = pageWidth, Height = pageHeight, Background = Brushes.White };
        double leftDip = BadgeLayout.MmToDip(settings.Margins.Left + settings.Calibration.OffsetX);
        double topDip = BadgeLayout.MmToDip(settings.Margins.Top + settings.Calibration.OffsetY);
        if (settings.PageSize == "badge" || settings.Layout.Mode != "grid")
        {
            if (settings.Layout.AutoCenter)
            {
                // The margin is subtracted because it is already in leftDip: a 100 DIP page, 60
                // DIP content and a 10 DIP margin add 10, which puts the content at 20 DIP plus
                // the offset, centred. Math.Max stops oversized content from moving left.
                leftDip += Math.Max(0, (pageWidth - content.Width) / 2 - BadgeLayout.MmToDip(settings.Margins.Left));
                topDip += Math.Max(0, (pageHeight - content.Height) / 2 - BadgeLayout.MmToDip(settings.Margins.Top));
            }
        }
        var flip = new TransformGroup();
        if (settings.Preferences.Mirror) flip.Children.Add(new ScaleTransform(-1, 1));
        if (settings.Preferences.Rotate180) flip.Children.Add(new RotateTransform(180));
        // The centre origin makes mirroring and rotation turn the content in place, and a render
        // transform leaves its canvas position unchanged.
        if (flip.Children.Count > 0) { content.RenderTransformOrigin = new Point(0.5, 0.5); content.RenderTransform = flip; }
        Canvas.SetLeft(content, leftDip);
        Canvas.SetTop(content, topDip);
        page.Children.Add(content);
        // The canvas is never shown in a window, so layout is forced here so that the XPS writer
        // gets measured and arranged visuals.
        page.Measure(new Size(pageWidth, pageHeight));
        page.Arrange(new Rect(0, 0, pageWidth, pageHeight));
        page.UpdateLayout();
        return page;
    }
}
