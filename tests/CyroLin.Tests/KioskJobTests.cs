/*
 * One short test a job of the kiosk, through KioskController as the app joins it (KioskRig):
 * sign-in, a blocked boot, finding a registration, choosing it, printing, QR scan, idle, heartbeat
 * and the badge layout that is printed.
 */
using CyroLin.Kiosk.Core;

namespace CyroLin.Tests;

public sealed class KioskJobTests : IDisposable
{
    /// <summary>
    /// The rig owns the in-process server, the temporary data folder, the printer and the
    /// controller, so every step below reaches the kiosk through it.
    /// </summary>
    private readonly KioskRig _k = new();

    public void Dispose() => _k.Dispose();

    /// <summary>
    /// This reads through the rig on every use instead of being cached, because Restart replaces
    /// the controller; a cached one would keep driving the old instance after the heartbeat test
    /// restarts.
    /// </summary>
    private KioskController Ctl => _k.Ctl;

    /// <summary>
    /// Assert.Single fails the test unless the query yields exactly one card, so callers pass a
    /// query that matches a single registration and get that card back.
    /// </summary>
    private async Task<ResultCard> FindAsync(string query) => Assert.Single(await _k.SearchAsync(query));

    [Fact]
    public async Task SignIn_ChecksTheLogin_BootsToHome_AndSignOutRevokesTheToken()
    {
        // Records each screen kind the controller announces, so the boot path can be checked in
        // order and not only by where it ends.
        var seen = new List<ScreenKind>();
        Ctl.ScreenChanged += s => seen.Add(s.Kind);

        await Ctl.StartAsync();
        Assert.Equal(ScreenKind.Activate, Ctl.Screen.Kind);
        // A password of only whitespace counts as missing and gets the both-fields message, not
        // the wrong-credentials one.
        await Ctl.ActivateAsync(KioskRig.Login, " ");
        Assert.Equal("Enter both the kiosk login ID and the password.", Ctl.ActivationError);
        await Ctl.ActivateAsync(KioskRig.Login, "wrong");
        Assert.Equal(ScreenKind.Activate, Ctl.Screen.Kind);
        Assert.Equal("The kiosk login ID or password is not correct.", Ctl.ActivationError);

        await _k.SignInAsync();
        Assert.Null(Ctl.ActivationError);
        // SkipWhile drops the Activate screens left by the failed attempts; after them, a good
        // sign-in must pass Loading, then PrinterCheck, then Home, with nothing in between.
        Assert.Equal([ScreenKind.Loading, ScreenKind.PrinterCheck, ScreenKind.Home], seen.SkipWhile(k => k == ScreenKind.Activate));
        Assert.Equal("Harbour Tech Summit 2026", Ctl.Config!.Event.Name);

        // Taken before sign-out so the old token can be replayed afterwards.
        var oldToken = _k.Tokens.Load()!;
        await Ctl.SignOutAsync();
        Assert.Equal(ScreenKind.Activate, Ctl.Screen.Kind);
        // A separate store holding only the old token lets a second client send it; the 401 from
        // bootstrap shows sign-out revoked the token on the server, not just locally.
        var stale = new MemoryTokenStore();
        stale.Save(oldToken);
        var r = await _k.OtherClient(stale).BootstrapAsync();
        Assert.Equal((KioskErrorCodes.Unknown, 401), (r.Code, r.Status));
    }

    [Fact]
    public async Task SignIn_OnAnotherPc_SignsThisKioskOut()
    {
        await _k.SignInAsync();
        // A second client signs in with the same login and password, which leaves this kiosk's
        // token no longer accepted.
        await _k.OtherClient(new MemoryTokenStore()).ActivateAsync(KioskRig.Login, KioskRig.Password);

        // Booting again sends the now-stale token, so the kiosk falls back to Activate with a
        // message that mentions being signed out.
        await Ctl.StartAsync();

        Assert.Equal(ScreenKind.Activate, Ctl.Screen.Kind);
        Assert.Contains("signed out", Ctl.ActivationError);
    }

    [Fact]
    public async Task Boot_IsBlocked_ByADraftEvent_AndByAMissingPrinter()
    {
        // Edit rewrites the data file the running server reads, so the change takes effect without
        // restarting the server.
        _k.Edit(d => d["event"]!["status"] = "Draft");
        await _k.SignInAsync();
        Assert.Equal((ScreenKind.Blocked, BlockedReason.EventDraft), (Ctl.Screen.Kind, Ctl.Screen.Blocked));
        Assert.Equal("Harbour Tech Summit 2026", Ctl.Blocked.EventName);

        _k.Edit(d => d["event"]!["status"] = "Active");
        // With the event active again, only the printer can block; StartAsync reruns boot with the
        // token already saved.
        _k.Printer.State = PrinterState.NotFound;
        await Ctl.StartAsync();
        Assert.Equal((ScreenKind.Blocked, BlockedReason.PrinterUnavailable), (Ctl.Screen.Kind, Ctl.Screen.Blocked));
        Assert.Contains("“Badge Printer A” is not installed", Ctl.Screen.StaffDetail);
        Assert.Equal("Badge printer A", Ctl.LastPrinterName);
    }

    [Fact]
    public async Task Find_GoesFromCategoryToSearchToResults()
    {
        await _k.SignInAsync();
        // Start leaves Home for the category screen; SelectCategory(1) opens search with a prompt
        // naming the kinds of query it accepts.
        Ctl.Start();
        Assert.Equal(ScreenKind.Category, Ctl.Screen.Kind);
        Ctl.SelectCategory(1);
        Assert.Equal((ScreenKind.Search, "your name, registration ID or email"), (Ctl.Screen.Kind, Ctl.SearchPrompt));

        // A one-character query is refused: the screen stays on Search and names the minimum of
        // two characters.
        await _k.SearchAsync("S");
        Assert.Equal((ScreenKind.Search, "Type at least 2 characters."), (Ctl.Screen.Kind, Ctl.Screen.Message));

        // Two matches come back in the asserted order, and the email on the card is masked down to
        // its first letter and domain.
        var sara = await _k.SearchAsync("sara");
        Assert.Equal(ScreenKind.Results, Ctl.Screen.Kind);
        Assert.Equal(["Sara Ahmed", "Sara Mansour"], sara.Select(c => c.DisplayName));
        Assert.Equal("s***@example.com", sara[0].Fields.Single(f => f.Key == "email").Value);
        // The full name narrows to one card; Id 101 is the registration the heartbeat and layout
        // tests use later.
        Assert.Equal(101, (await FindAsync("Sara Ahmed")).Id);

        // Back from Results returns to Search, where a query with no match leads to NoResults
        // rather than an empty Results screen.
        Ctl.Back();
        Assert.Equal(ScreenKind.Search, Ctl.Screen.Kind);
        await _k.SearchAsync("Nobody");
        Assert.Equal(ScreenKind.NoResults, Ctl.Screen.Kind);

        // Disabling the event while the kiosk runs is caught on the next search, which switches to
        // Blocked with the EventDisabled reason.
        _k.Edit(d => d["event"]!["status"] = "Disabled");
        await _k.SearchAsync("sara");
        Assert.Equal((ScreenKind.Blocked, BlockedReason.EventDisabled), (Ctl.Screen.Kind, Ctl.Screen.Blocked));
    }

    [Fact]
    public async Task Choose_ShowsTheConfirmationThatFitsThePrintHistory()
    {
        await _k.SignInAsync();
        Ctl.SelectCategory(1);

        // The confirm kind follows the registration's print history: one never printed gets New,
        // one printed before gets Reprint.
        await Ctl.SelectResultAsync(await FindAsync("Ahmed"));
        Assert.Equal((ScreenKind.Confirm, ConfirmKind.New), (Ctl.Screen.Kind, Ctl.Screen.Confirm));
        // Selecting loads the participant; its unique value is the one the badge QR later carries.
        Assert.Equal("R-1001", Ctl.Participant!.UniqueValue);

        await Ctl.SelectResultAsync(await FindAsync("Haddad"));
        Assert.Equal((ScreenKind.Confirm, ConfirmKind.Reprint), (Ctl.Screen.Kind, Ctl.Screen.Confirm));

        await Ctl.SelectResultAsync(await FindAsync("Farouk"));
        // A disabled registration gets its own screen instead of any confirmation.
        Assert.Equal(ScreenKind.DisabledParticipant, Ctl.Screen.Kind);

        // Once allowReprint is false in the data, the same previously printed registration is sent
        // to Help with a reprint-disabled message.
        _k.Edit(d => d["config"]!["allowReprint"] = false);
        await Ctl.SelectResultAsync(await FindAsync("Haddad"));
        Assert.Equal((ScreenKind.Help, "reprint-disabled"), (Ctl.Screen.Kind, Ctl.Screen.Message));
    }

    [Fact]
    public async Task Print_PrintsTheBadge_RetriesAfterPaperOut_AndCountsBackHome()
    {
        await _k.SignInAsync();
        Ctl.SelectCategory(1);
        var sara = await FindAsync("Ahmed");
        await Ctl.SelectResultAsync(sara);

        // A good print shows Success with a countdown of 5, and the printer records one job whose
        // name carries LastJob's id.
        await Ctl.PrintAsync();

        Assert.Equal((ScreenKind.Success, 5), (Ctl.Screen.Kind, Ctl.Screen.Countdown));
        var badge = Assert.Single(_k.Printer.Printed);
        Assert.Equal($"CyroLin badge {Ctl.LastJob!.JobId}", badge.JobName);
        Assert.Contains("Sara Ahmed", badge.Pages[0].Texts);
        Assert.Equal(["R-1001"], badge.Pages[0].QrPayloads);
        // Selecting the same registration right after its print yields AlreadyPrinted.
        await Ctl.SelectResultAsync(sara);
        Assert.Equal(ConfirmKind.AlreadyPrinted, Ctl.Screen.Confirm);

        await Ctl.SelectResultAsync(await FindAsync("Mansour"));
        // Paper-out fails the print with OutOfPaper; after the printer is ready, RetryPrintAsync
        // prints, and the count of two shows the failed attempt printed nothing.
        _k.Printer.State = PrinterState.PaperOut;
        await Ctl.PrintAsync();
        Assert.Equal((ScreenKind.PrintFailed, PrintFailure.OutOfPaper), (Ctl.Screen.Kind, Ctl.Screen.Failure));
        _k.Printer.State = PrinterState.Ready;
        await Ctl.RetryPrintAsync();
        Assert.Equal(ScreenKind.Success, Ctl.Screen.Kind);
        Assert.Equal(2, _k.Printer.Printed.Count);

        // Each Tick lowers the countdown by one: 5 minus 4 ticks is 1, and the fifth tick reaches
        // Home and clears the participant.
        for (int i = 0; i < 4; i++) Ctl.Tick();
        Assert.Equal((ScreenKind.Success, 1), (Ctl.Screen.Kind, Ctl.Screen.Countdown));
        Ctl.Tick();
        Assert.Equal(ScreenKind.Home, Ctl.Screen.Kind);
        Assert.Null(Ctl.Participant);
    }

    [Fact]
    public async Task QrScan_PrintsWithoutATap()
    {
        await _k.SignInAsync();

        // A scanned unique value skips search and confirmation and prints at once.
        await Ctl.ScanAsync("R-2001");

        Assert.Equal(ScreenKind.Success, Ctl.Screen.Kind);
        var badge = Assert.Single(_k.Printer.Printed);
        // This registration's template has two pages in one job, and its QR puts a prefix before
        // the unique value, unlike the delegate badge.
        Assert.Equal([1, 2], badge.Pages.Select(p => p.Page));
        Assert.Equal(["HTS26:R-2001"], badge.Pages[0].QrPayloads);
    }

    [Fact]
    public async Task Idle_RestsOnHome_AndAsksBeforeClearingASearch()
    {
        await _k.SignInAsync();
        // On Home the idle limit is 60 seconds: at 59 the kiosk stays, one more second moves it to
        // Idle.
        _k.Now += TimeSpan.FromSeconds(59);
        Ctl.Tick();
        Assert.Equal(ScreenKind.Home, Ctl.Screen.Kind);
        _k.Now += TimeSpan.FromSeconds(1);
        Ctl.Tick();
        Assert.Equal(ScreenKind.Idle, Ctl.Screen.Kind);

        Ctl.WakeFromIdle();
        Ctl.SelectCategory(1);
        Ctl.Query = "Sar";
        bool asked = false;
        Ctl.StillThereRequested += () => asked = true;
        // After 90 seconds without input on a search with text typed, the kiosk asks
        // StillThereRequested but keeps Search.
        _k.Now += TimeSpan.FromSeconds(90);
        Ctl.Tick();
        Assert.True(asked);
        Assert.Equal(ScreenKind.Search, Ctl.Screen.Kind);
        // Ten more seconds without an answer send it Home and clear the query.
        _k.Now += TimeSpan.FromSeconds(10);
        Ctl.Tick();
        Assert.Equal((ScreenKind.Home, ""), (Ctl.Screen.Kind, Ctl.Query));
    }

    [Fact]
    public async Task Heartbeat_RereadsAChangedConfig_AndFlushesConfirmationsOwedByAnEarlierRun()
    {
        await _k.SignInAsync();
        // Captured to prove the heartbeat took a new config version, not just a changed title.
        var version = Ctl.Config!.ConfigVersion;
        _k.Edit(d => d["config"]!["welcomeTitle"] = "Welcome back");
        await Ctl.HeartbeatAsync(null);
        Assert.Equal("Welcome back", Ctl.Config!.Config.WelcomeTitle);
        Assert.NotEqual(version, Ctl.Config.ConfigVersion);

        // Submitting straight through the API and writing the job id to the pending file
        // reproduces a run that printed but never confirmed, so the server reports the job in
        // flight.
        var job = await _k.Api.SubmitPrintAsync(101, "earlier-run");
        File.WriteAllText(_k.PendingFile, job.Data!.JobId + Environment.NewLine);
        Assert.Equal("in-flight", (await _k.Api.ParticipantAsync(101)).Data!.Reason);
        // Restart builds a new orchestrator on the same pending file, which already lists the owed
        // job id.
        _k.Restart();
        Assert.Equal([job.Data.JobId], _k.Orchestrator.PendingConfirmations);

        // The next heartbeat sends that confirmation, empties the list and deletes the file; the
        // server then reports the participant as already printed.
        await _k.Ctl.HeartbeatAsync(null);

        Assert.Empty(_k.Orchestrator.PendingConfirmations);
        Assert.False(File.Exists(_k.PendingFile));
        Assert.Equal("already", (await _k.Api.ParticipantAsync(101)).Data!.Action);
    }

    [Fact]
    public async Task BadgeLayout_ResolvesTheSeededTemplates()
    {
        await _k.SignInAsync();
        var (delegates, speakers) = (Ctl.Config!.Objects[0].Template!, Ctl.Config.Objects[1].Template!);
        var values = (await _k.Api.ParticipantAsync(101)).Data!.BadgeValues;

        var items = BadgeLayout.Build(delegates, values, Ctl.Config.Event);
        // Order sorts the texts so the check does not depend on element order.
        Assert.Equal(["BLUE DUNE LABS", "DELEGATE", "Sara Ahmed"], items.Where(i => i.Text is not null).Select(i => i.Text).Order());
        Assert.Equal([1, 4], items.Where(i => i.Kind == BadgeLayout.ItemKind.Image).Select(i => i.AssetId));
        Assert.Equal("R-1001", items.Single(i => i.Kind == BadgeLayout.ItemKind.Qr).QrData);
        // An attr: source takes the asset id from the participant's values; here it gives 4, the
        // same image the layout placed.
        Assert.Equal(4, BadgeLayout.ResolveAsset(new() { Src = "attr:Photo" }, values, Ctl.Config.Event));
        // With company removed, the element whose text is {company} stays in the layout and is
        // flagged Missing instead of being dropped.
        values.Remove("company");
        Assert.True(BadgeLayout.Build(delegates, values, Ctl.Config.Event).Single(i => i.Element.Text == "{company}").Missing);

        var back = BadgeLayout.Build(speakers, values, Ctl.Config.Event, page: 2);
        Assert.Equal("Sara speaks on ", back.Single(i => i.Kind == BadgeLayout.ItemKind.Text).Text);
        Assert.Equal(3, back.Single(i => i.Kind == BadgeLayout.ItemKind.Image).AssetId);
        Assert.Equal("HTS26:R-1001", BadgeLayout.Build(speakers, values, Ctl.Config.Event).Single(i => i.QrData is not null).QrData);
        // The speaker template fits on one sheet of 210 by 148 mm; the second placement starts at
        // X 105, half that width, so two badges sit side by side.
        var sheet = Assert.Single(BadgeLayout.Sheets(speakers));
        Assert.Equal((210m, 148m, 105m), (sheet.WidthMm, sheet.HeightMm, sheet.Placements[1].X));
    }
}
