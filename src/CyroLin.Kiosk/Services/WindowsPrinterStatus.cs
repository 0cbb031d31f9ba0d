/*
 * Reports printer state and installed queues from the local Windows spooler using System.Printing.
 * Find resolves a configured name by direct lookup first, then by case-insensitive enumeration,
 * and StateOf reduces a refreshed queue to one PrinterState. GetState and InstalledPrinters each
 * open and dispose their own LocalPrintServer, and both turn spooler failures into fallback values
 * instead of exceptions.
 */
using System.Printing;
using CyroLin.Kiosk.Core;

namespace CyroLin.Kiosk.Services;

/// <summary>
/// Maps the Windows spooler's live queue state to <see cref="PrinterState"/> and lists installed
/// queues on demand for the provisioning <c>printers_available</c> heartbeat payload. No polling —
/// the state you pass into a heartbeat is sampled at that moment.
/// </summary>
public sealed class WindowsPrinterStatus : IPrinterStatusProvider
{
    /// <summary>Resolves a configured queue name (short name, .NET FullName, or UNC path) to a queue on this host.</summary>
    public static PrintQueue? Find(LocalPrintServer server, string? name)
    {
        // A blank name resolves to no queue, which GetState reports as NotFound.
        if (string.IsNullOrWhiteSpace(name)) return null;
        try { return server.GetPrintQueue(name); }   // short name or FullName
        catch (PrintQueueException) { }
        catch (ArgumentException) { }
        try
        {
            // If the direct lookup throws, local and connected queues are matched by FullName or
            // short Name, ignoring case; the collection and every queue but the match are disposed.
            using var queues = server.GetPrintQueues(new[] { EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections });
            var found = queues.FirstOrDefault(q => string.Equals(q.FullName, name, StringComparison.OrdinalIgnoreCase)
                                            || string.Equals(q.Name, name, StringComparison.OrdinalIgnoreCase));
            foreach (var q in queues) if (q != found) q.Dispose();
            return found;
        }
        catch (PrintSystemException) { return null; }
    }

    public static PrinterState StateOf(PrintQueue q)
    {
        // Refresh comes first so the flags below are read live. The checks are in priority order,
        // so a queue that is both offline and out of paper reports Offline.
        q.Refresh();
        if (q.IsOffline || q.IsNotAvailable || q.IsPendingDeletion) return PrinterState.Offline;
        if (q.IsOutOfPaper) return PrinterState.PaperOut;
        if (q.IsPaperJammed || q.IsDoorOpened || q.IsInError || q.IsOutOfMemory || q.NeedUserIntervention) return PrinterState.Error;
        if (q.IsBusy || q.IsPrinting || q.IsProcessing || q.IsWaiting) return PrinterState.Busy;
        return PrinterState.Ready;
    }

    /// <summary>Live state of the configured queue, or <see cref="PrinterState.Offline"/>/<see cref="PrinterState.NotFound"/> if it can't be found/queried.</summary>
    public PrinterState GetState(string? windowsPrinterName)
    {
        try
        {
            using var server = new LocalPrintServer();
            using var queue = Find(server, windowsPrinterName);
            // Both the server and the found queue are disposed when the call returns, and a
            // spooler failure anywhere here reports Offline.
            return queue == null ? PrinterState.NotFound : StateOf(queue);
        }
        catch (PrintSystemException) { return PrinterState.Offline; }
    }

    /// <summary>Installed queues on this host (local + connections) for <c>printers_available</c>.</summary>
    public IReadOnlyList<HeartbeatPrinter> InstalledPrinters()
    {
        try
        {
            using var server = new LocalPrintServer();
            string? defaultName = null;
            // If the default queue cannot be read, no printer is flagged as default.
            try { defaultName = server.DefaultPrintQueue?.FullName; } catch (PrintSystemException) { }

            var list = new List<HeartbeatPrinter>();
            foreach (var q in server.GetPrintQueues(new[] { EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections }))
            {
                using (q)
                {
                    string? driver = null, port = null;
                    // Driver and port stay null when they cannot be read, but the printer is still
                    // listed.
                    try { driver = q.QueueDriver?.Name; port = q.QueuePort?.Name; } catch (PrintSystemException) { }
                    // A queue whose state cannot be refreshed, such as an unreachable connected
                    // printer, is listed as Offline instead of emptying the whole list.
                    var state = PrinterState.Offline;
                    try { state = StateOf(q); } catch (PrintSystemException) { }
                    list.Add(new HeartbeatPrinter(q.FullName, driver, port, q.FullName == defaultName, state.ToString()));
                }
            }
            return list;
        }
        catch (PrintSystemException) { return Array.Empty<HeartbeatPrinter>(); }
    }
}
