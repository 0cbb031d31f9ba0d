/*
 * Joins the kiosk for a test exactly as App.OnStartup joins it, with the two outside parts
 * replaced: the KioskApiClient talks to the server stand-in hosted in-process on a temporary copy
 * of its data.json, and the stand-in printer serves as both IPrinterDriver and
 * IPrinterStatusProvider. The token store is a MemoryTokenStore, the pending-confirmations file
 * sits in the same temporary folder, and the controller's clock is Now, which a test moves.
 */
using System.Text.Json.Nodes;
using CyroLin.Kiosk.Core;
using CyroLin.Stubs.StandInPrinter;
using Microsoft.AspNetCore.Mvc.Testing;

namespace CyroLin.Tests;

public sealed class KioskRig : IDisposable
{
    public const string Login = "KIOSK-01", Password = "DOOR-ONE-2026";

    private readonly string _dir = Directory.CreateTempSubdirectory("cyrolin-").FullName;
    private readonly WebApplicationFactory<Program> _server;

    public string DataFile => Path.Combine(_dir, "data.json");
    public string PendingFile => Path.Combine(_dir, "pending-confirmations.txt");
    public StandInPrinter Printer { get; } = new();
    public MemoryTokenStore Tokens { get; } = new();
    public KioskApiClient Api { get; }
    public PrintOrchestrator Orchestrator { get; private set; } = null!;
    public KioskController Ctl { get; private set; } = null!;
    public DateTime Now { get; set; } = new(2026, 12, 15, 9, 0, 0, DateTimeKind.Utc);

    public KioskRig()
    {
        File.Copy(Path.Combine(AppContext.BaseDirectory, "seed-data.json"), DataFile);
        _server = new WebApplicationFactory<Program>().WithWebHostBuilder(b => b.UseSetting("DataFile", DataFile));
        Api = new KioskApiClient(_server.CreateClient(), Tokens);
        Restart();
    }

    /// <summary>A fresh start of the app on the same PC: the token and pending file stay.</summary>
    public void Restart()
    {
        Orchestrator = new PrintOrchestrator(Api, Printer, Printer, PendingFile);
        Ctl = new KioskController(Api, Printer, Orchestrator, () => Now);
    }

    /// <summary>Changes the data copy, as a tester edits data.json while the server runs.</summary>
    public void Edit(Action<JsonNode> change)
    {
        var data = JsonNode.Parse(File.ReadAllText(DataFile))!;
        change(data);
        File.WriteAllText(DataFile, data.ToJsonString());
    }

    /// <summary>Another API client to the same server, as a second PC would have.</summary>
    public KioskApiClient OtherClient(ITokenStore tokens) => new(_server.CreateClient(), tokens);

    public Task SignInAsync() => Ctl.ActivateAsync(Login, Password);

    /// <summary>Types a query on the search screen and runs it.</summary>
    public async Task<IReadOnlyList<ResultCard>> SearchAsync(string query)
    {
        Ctl.Query = query;
        await Ctl.SearchAsync();
        return Ctl.Results;
    }

    public void Dispose()
    {
        _server.Dispose();
        Directory.Delete(_dir, true);
    }
}
