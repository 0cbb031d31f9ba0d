/*
 * Stand-in badge printer: a plain replacement for the Windows badge printer and its spooler
 * (WindowsPrinterDriver and WindowsPrinterStatus), which are devices and are not rebuilt. It
 * answers as IPrinterDriver and IPrinterStatusProvider, with a State that a test or a run sets,
 * and instead of spooling it records what it was asked to print: the job name, the copies and,
 * for each page of BadgeLayout.Sheets, the texts and QR payloads that BadgeLayout.Build computed.
 */
using CyroLin.Kiosk.Core;

namespace CyroLin.Stubs.StandInPrinter;

/// <summary>One printed page: the texts and QR payloads laid out on it.</summary>
public sealed record PrintedPage(int Page, IReadOnlyList<string> Texts, IReadOnlyList<string> QrPayloads);

/// <summary>One print job the stand-in accepted.</summary>
public sealed record PrintedBadge(string JobName, int Copies, IReadOnlyList<PrintedPage> Pages);

public sealed class StandInPrinter : IPrinterDriver, IPrinterStatusProvider
{
    public const string QueueName = "Stand-in badge printer";

    /// <summary>The state every named queue reports; a blank queue name is NotFound.</summary>
    public PrinterState State { get; set; } = PrinterState.Ready;

    private readonly List<PrintedBadge> _printed = new();

    /// <summary>The jobs printed so far, oldest first.</summary>
    public IReadOnlyList<PrintedBadge> Printed { get { lock (_printed) return _printed.ToList(); } }

    public PrinterState GetState(string? windowsPrinterName) =>
        string.IsNullOrWhiteSpace(windowsPrinterName) ? PrinterState.NotFound : State;

    public IReadOnlyList<HeartbeatPrinter> InstalledPrinters() =>
        new[] { new HeartbeatPrinter(QueueName, "Stand-in", "STANDIN:", true, State.ToString()) };

    /// <summary>Reports Preparing, Sending and Waiting, refusing with the failure that matches a state that cannot print.</summary>
    public Task<PrintOutcome> PrintAsync(BadgePrintRequest request, IProgress<PrintStage>? progress, CancellationToken ct)
    {
        progress?.Report(PrintStage.Preparing);
        if (PrintOrchestrator.FailureFromState(GetState(request.Printer.WindowsName)) is { } failure)
            return Task.FromResult(PrintOutcome.Fail(failure, "Printer not ready", $"The stand-in printer is {State}."));
        progress?.Report(PrintStage.Sending);
        var pages = BadgeLayout.Sheets(request.Template).SelectMany(s => s.Placements).Select(placement =>
        {
            var items = BadgeLayout.Build(request.Template, request.Values, request.Event, placement.Page);
            return new PrintedPage(placement.Page,
                items.Where(i => !string.IsNullOrEmpty(i.Text)).Select(i => i.Text!).ToList(),
                items.Where(i => i.QrData is not null).Select(i => i.QrData!).ToList());
        }).ToList();
        progress?.Report(PrintStage.Waiting);
        lock (_printed) _printed.Add(new PrintedBadge(request.JobName, request.Copies, pages));
        return Task.FromResult(PrintOutcome.Ok());
    }
}
