/*
 * Declares the printer contract: PrintAsync reports PrintStage progress and returns a
 * PrintOutcome, and PrintFailure selects the failure copy in ScreenRules.
 */
namespace CyroLin.Kiosk.Core;

public enum PrintStage { Preparing, Sending, Waiting }

/// <summary>Why a print did not complete (drives SCR-008/013).</summary>
public enum PrintFailure { PrinterDisconnected, OutOfPaper, Failed, Network }

/// <summary>The badge printer interface (`spec/08` §8.5.9).</summary>
public interface IPrinterDriver
{
    Task<PrintOutcome> PrintAsync(BadgePrintRequest request, IProgress<PrintStage>? progress, CancellationToken ct);
}
