/*
 * Device-side ports. ITokenStore loads, saves and clears a single token string, and Load's result
 * is nullable. IPrinterStatusProvider reports a PrinterState for a named queue and lists the
 * installed printers.
 */
namespace CyroLin.Kiosk.Core;

/// <summary>Persists the activated kiosk's long-lived token (`spec/07` §7.2.7) so a restart can
/// reconnect (`spec/08` §8.6).</summary>
public interface ITokenStore
{
    string? Load();
    void Save(string token);
    void Clear();
}

/// <summary>
/// Source of printer state (`spec/08` §8.5.5).
/// </summary>
public interface IPrinterStatusProvider
{
    PrinterState GetState(string windowsPrinterName);
    /// <summary>Installed print queues.</summary>
    IReadOnlyList<HeartbeatPrinter> InstalledPrinters();
}
