/*
 * Builds the kiosk at startup: it reads settings, normalizes the server URL and creates one shared
 * HttpClient. That client and the token store go into the API client, which then feeds the asset
 * cache, printer driver, print orchestrator and controller before the main window is shown. Crash
 * handlers are registered first and write dispatcher, app-domain and unobserved-task errors to a
 * daily log. Dispatcher errors are marked handled so the window stays open. The HttpClient is
 * disposed on exit.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using CyroLin.Kiosk.Core;
using CyroLin.Kiosk.Services;

namespace CyroLin.Kiosk;

/// <summary>
/// Startup/composition root: load settings, wire HTTP + services, show the window.
/// There is no DI container; everything is constructed explicitly.
/// </summary>
public partial class App : Application
{
    private HttpClient? _http;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Registered before settings load, so errors thrown later in startup are also logged.
        DispatcherUnhandledException += OnUnhandled;
        AppDomain.CurrentDomain.UnhandledException += (_, a) => Log("Unhandled: " + a.ExceptionObject);
        TaskScheduler.UnobservedTaskException += (_, a) => { Log("Unobserved: " + a.Exception); a.SetObserved(); };

        var settings = KioskSettings.Load();
        var baseUrl = settings.ServerUrl.EndsWith('/') ? settings.ServerUrl : settings.ServerUrl + "/";

        var handler = new HttpClientHandler();
        if (settings.AllowUntrustedDevCertificate)
        {
            // DEV ONLY and scoped to LOOPBACK hosts.
            handler.ServerCertificateCustomValidationCallback = (req, cert, chain, errors) =>
                errors == System.Net.Security.SslPolicyErrors.None
                || (req.RequestUri is { } uri && (uri.IsLoopback || string.Equals(uri.Host, "localhost", StringComparison.OrdinalIgnoreCase)));
        }

        _http = new HttpClient(handler) { BaseAddress = new Uri(baseUrl), Timeout = TimeSpan.FromSeconds(60) };

        var tokenStore = new DpapiTokenStore();
        var api = new KioskApiClient(_http, tokenStore)
        {
            AppVersion = settings.AppVersion,
            DeviceName = Environment.MachineName,
        };

        var assets = new AssetCache(api);
        var printerStatus = new WindowsPrinterStatus();
        var printerDriver = new WindowsPrinterDriver(assets);
        var orchestrator = new PrintOrchestrator(
            api,
            printerDriver,
            printerStatus,
            System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CyroLin", "pending-confirmations.txt"));
        var controller = new KioskController(api, printerStatus, orchestrator, null);

        var window = new MainWindow(controller, settings, assets, printerStatus, printerDriver);
        MainWindow = window;
        window.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _http?.Dispose();
        base.OnExit(e);
    }

    private void OnUnhandled(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        Log(e.Exception.ToString());
        e.Handled = true;     // keep the kiosk running rather than crashing to desktop
        // If the error comes before the window is assigned below, it is only logged.
        if (MainWindow is MainWindow main)
        {
            main.ShowFatal(e.Exception.Message);
        }
    }

    public static void Log(string text)
    {
        // IO and access errors are swallowed so logging never throws inside a crash handler. Other
        // exception types still propagate.
        try
        {
            var dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CyroLin", "logs");
            System.IO.Directory.CreateDirectory(dir);
            System.IO.File.AppendAllText(System.IO.Path.Combine(dir, $"kiosk-{DateTime.Now:yyyyMMdd}.log"), $"{DateTime.Now:O} {text}{Environment.NewLine}");
        }
        catch (System.IO.IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
