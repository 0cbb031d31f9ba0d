/*
 * Runs the kiosk's visitor flow as a state machine: each public method reads the current Screen,
 * calls the API client, the printer status provider or the print orchestrator, and publishes the
 * next Screen through Show. StartAsync is the recovery point: activation success, blocking server
 * codes and heartbeats that see changed settings all route back into it, and it re-bootstraps,
 * checks the printers and lands on Home, Activate or Blocked. Session state (SelectedObject,
 * Query, Results, Participant, LastJob) persists between calls and is wiped only by ResetSession.
 * Tick and HeartbeatAsync are the host-driven paths that move the kiosk without a visitor.
 */
using System.Text.Json;
using CyroLin.Domain;

namespace CyroLin.Kiosk.Core;

/// <summary>The kiosk's whole behaviour, platform independent. The UI renders
/// from <see cref="Screen"/>, calls into this class, and never decides anything
/// itself.</summary>
///
/// <remarks>Nothing in here touches a window, a timer you can see or a printer
/// directly, so the whole flow is driven by a test: set the state, call the
/// method, read <see cref="Screen"/>.</remarks>
public sealed class KioskController
{
    private readonly KioskApiClient _api;
    private readonly IPrinterStatusProvider _printers;
    private readonly PrintOrchestrator _orchestrator;
    private readonly Func<DateTime> _now;

    /// <summary>Raised on every screen change. The UI only draws what this
    /// says.</summary>
    public event Action<Screen>? ScreenChanged;

    /// <summary>Raised when the "are you still there" prompt should appear.</summary>
    public event Action? StillThereRequested;

    /// <summary>Raised when the prompt should go away.</summary>
    public event Action? StillThereDismissed;

    /// <summary>The last bootstrap, if the kiosk is past activation.</summary>
    public BootstrapData? Config { get; private set; }

    public Screen Screen { get; private set; } = new(ScreenKind.Boot);
    public BlockedInfo Blocked { get; } = new();
    public BannerRotator HeaderBanners { get; } = new();
    public BannerRotator FooterBanners { get; } = new();
    public InactivityTimer Inactivity { get; }
    public SearchRateLimiter RateLimiter { get; } = new();

    /// <summary>The object the visitor picked, or the only one when there is
    /// exactly one.</summary>
    public ObjectInfo? SelectedObject { get; private set; }

    public string Query { get; set; } = "";
    public IReadOnlyList<ResultCard> Results { get; private set; } = Array.Empty<ResultCard>();
    public ParticipantDetail? Participant { get; private set; }
    public JobInfo? LastJob { get; private set; }

    /// <summary>The name of the printer last used or found not ready.</summary>
    public string? LastPrinterName { get; private set; }

    /// <summary>A sign-in failure to show on the sign-in screen (bad login
    /// details, no connection). Cleared once a sign-in succeeds.</summary>
    public string? ActivationError { get; private set; }

    public KioskController(KioskApiClient api, IPrinterStatusProvider printers,
        PrintOrchestrator orchestrator, Func<DateTime>? now = null)
    {
        _api = api;
        _printers = printers;
        _orchestrator = orchestrator;
        // The clock is injectable so tests can control every timing decision; without one, UTC
        // time is used.
        _now = now ?? (() => DateTime.UtcNow);
        // The inactivity timer is seeded with the construction time, so idle time counts from
        // start-up until the first touch.
        Inactivity = new InactivityTimer(_now());
    }

    /// <summary>
    /// Screen is set before the event fires, so a handler that reads Screen sees the new value, not
    /// the old one.
    /// </summary>
    private void Show(Screen s)
    {
        Screen = s;
        ScreenChanged?.Invoke(s);
    }

    public KioskConfigView Cfg => new(Config?.Config ?? new KioskConfig());

    /// <summary>Boots the kiosk: loads the config the server sent and checks
    /// the printers, then lands on the start screen or whichever screen must
    /// be shown instead. A visitor never sees an error message — a blocking
    /// state replaces whatever was being done.</summary>
    public async Task StartAsync(CancellationToken ct = default)
    {
        // With no token there is nothing to bootstrap, so the sign-in screen is shown without a
        // network call and any earlier sign-in error is cleared.
        if (!_api.HasToken)
        {
            ActivationError = null;
            Show(new Screen(ScreenKind.Activate));
            return;
        }

        Show(new Screen(ScreenKind.Loading) { Step = 1 });
        ApiResult<BootstrapData> r = await _api.BootstrapAsync(ct);
        if (!r.Ok || r.Data is null)
        {
            if (r.ErrorData is { } ed)
            {
                // Even a failed bootstrap can carry the event name and support contact, so the
                // blocked screen can still name the event and who to call.
                if (ed.TryGetProperty("eventName", out JsonElement nm)) Blocked.EventName = nm.GetString();
                if (ed.TryGetProperty("supportContact", out JsonElement sc)) Blocked.SupportContact = sc.GetString();
            }

            if (r.Code == "kiosk-unknown")
            {
                // The password was changed or the app data removed — sign in
                // again rather than sitting on a dead screen.
                ActivationError = r.Message is { Length: > 0 } m && m.Contains("signed out")
                    ? m
                    : "This kiosk needs to sign in again.";
                Show(new Screen(ScreenKind.Activate));
                return;
            }

            // A code that ScreenRules does not recognise falls back to the enum's default value,
            // and the raw code and message stay on the screen for staff.
            BlockedReason reason = ScreenRules.FromCode(r.Code) ?? default;
            Show(new Screen(ScreenKind.Blocked) { Blocked = reason, StaffDetail = r.Message, Message = r.Code });
            return;
        }

        ApplyConfig(r.Data);
        Show(new Screen(ScreenKind.PrinterCheck) { Step = 4 });
        // CheckPrinters shows its own blocked screen when it fails, so this method simply stops
        // there.
        if (!CheckPrinters()) return;
        GoHome();
    }

    private void ApplyConfig(BootstrapData data)
    {
        Config = data;
        Blocked.EventName = data.Event.Name;
        Blocked.SupportContact = data.SupportContact;
        RateLimiter.PerMinute = data.Config.RateLimitPerMin;
        SponsorBannersInfo sb = data.SponsorBanners;
        // Disabled banners are loaded as null rather than skipped, so the rotators drop whatever
        // they held from an earlier bootstrap.
        HeaderBanners.Load(sb.Enabled ? sb.Header : null, sb.IntervalSec, _now());
        FooterBanners.Load(sb.Enabled ? sb.Footer : null, sb.IntervalSec, _now());
    }

    /// <summary>True when every object's printer is ready.</summary>
    public bool CheckPrinters()
    {
        if (Config is null) return false;
        foreach (ObjectInfo o in Config.Objects)
        {
            PrinterState st = _printers.GetState(o.Printer.WindowsName);
            // Busy counts as usable. The loop stops at the first printer that is neither Ready nor
            // Busy, so only that printer is named, even if later ones are also down.
            if (st is not (PrinterState.Ready or PrinterState.Busy))
            {
                LastPrinterName = o.Printer.Name;
                Show(new Screen(ScreenKind.Blocked)
                {
                    Blocked = st == PrinterState.PaperOut ? BlockedReason.PrinterPaperOut : BlockedReason.PrinterUnavailable,
                    StaffDetail = st == PrinterState.NotFound
                        ? $"Windows printer “{o.Printer.WindowsName}” is not installed on this PC"
                        : st.ToString().ToLowerInvariant(),
                });
                return false;
            }
        }
        return true;
    }

    /// <summary>Activates this kiosk from the sign-in screen. Wrong details (or
    /// a dropped connection) stay on the sign-in screen with a short legible
    /// message — staff use this screen, so the wording is for them.</summary>
    public async Task ActivateAsync(string kioskCode, string activationCode, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(kioskCode) || string.IsNullOrWhiteSpace(activationCode))
        {
            ActivationError = "Enter both the kiosk login ID and the password.";
            Show(new Screen(ScreenKind.Activate));
            return;
        }

        // Both values are trimmed, so spaces picked up when pasting or typing do not cause a false
        // mismatch.
        ApiResult<ActivateData> r = await _api.ActivateAsync(kioskCode.Trim(), activationCode.Trim(), ct);
        if (!r.Ok)
        {
            // Known codes get fixed staff wording. For any other code the server's message is
            // used, and the generic wrong-details text appears only when the server sent no
            // message.
            ActivationError = r.Code switch
            {
                "network" => "The kiosk can’t reach the CyroLin server. Check the network and the server address.",
                "locked" => "Too many attempts. Sign-in is paused for 15 minutes.",
                "kiosk-pending" => "This kiosk is registered but not activated yet. Activate it in Badge Admin.",
                "kiosk-inactive" => "This kiosk is deactivated in Badge Admin.",
                _ => r.Message ?? "The kiosk login ID or password is not correct.",
            };
            Show(new Screen(ScreenKind.Activate));
            return;
        }

        ActivationError = null;
        // On success the whole boot sequence runs: bootstrap, printer check, then the start screen
        // or a blocking screen.
        await StartAsync(ct);
    }

    /// <summary>True when the kiosk should ask which object the visitor wants
    /// before anything else: more than one, and no fixed default.</summary>
    public bool NeedsCategory =>
        Config is { Objects.Count: > 1 } && Config.Config.ShowCategoryScreen && Config.Config.DefaultObjectId is null;

    /// <summary>Back to the start screen, clearing anything the previous
    /// visitor typed or selected.</summary>
    public void GoHome()
    {
        ResetSession();
        Show(new Screen(ScreenKind.Home));
    }

    /// <summary>The attract loop, called after the kiosk has been untouched
    /// for a while. Clearing the session removes anyone who walked away
    /// half-way through, so the next person starts clean.</summary>
    public void ShowIdle()
    {
        ResetSession();
        Show(new Screen(ScreenKind.Idle));
    }

    /// <summary>The big button on the start screen.</summary>
    public void Start()
    {
        Inactivity.Touch(_now());
        if (Config is null) return;
        if (NeedsCategory) { Show(new Screen(ScreenKind.Category)); return; }
        int? def = Config.Config.DefaultObjectId;
        // A default id that matches no object falls back to the first object. With no default, one
        // object is picked automatically. With several, the value stays null and searches cover
        // every object.
        SelectedObject = def is int d ? Config.Objects.FirstOrDefault(o => o.Id == d) ?? Config.Objects.FirstOrDefault()
            : Config.Objects.Count == 1 ? Config.Objects[0] : null;
        Show(new Screen(ScreenKind.Search));
    }

    /// <summary>A tile on the category screen.</summary>
    public void SelectCategory(int objectId)
    {
        Inactivity.Touch(_now());
        // An unknown id leaves SelectedObject null, which makes the search and its prompt cover
        // all objects.
        SelectedObject = Config?.Objects.FirstOrDefault(o => o.Id == objectId);
        Query = "";
        Show(new Screen(ScreenKind.Search));
    }

    /// <summary>Back one step. Never leaves a visitor stranded: every screen
    /// has somewhere to go, and the last resort is the start screen.</summary>
    public void Back()
    {
        Inactivity.Touch(_now());
        switch (Screen.Kind)
        {
            case ScreenKind.Search:
                // When the category screen is in use, going back also clears the chosen object and
                // the typed query, so the visitor picks again from scratch.
                if (NeedsCategory) { SelectedObject = null; Query = ""; Show(new Screen(ScreenKind.Category)); }
                else GoHome();
                break;
            case ScreenKind.Results:
            case ScreenKind.NoResults:
            case ScreenKind.TooMany:
            case ScreenKind.SearchFailed:
                Show(new Screen(ScreenKind.Search));
                break;
            case ScreenKind.DisabledParticipant:
            case ScreenKind.Confirm:
                Participant = null;
                // Results from the last search are kept, so the visitor returns to the list if
                // there was one and otherwise to the search box.
                Show(Results.Count > 0 ? new Screen(ScreenKind.Results) : new Screen(ScreenKind.Search));
                break;
            default:
                GoHome();
                break;
        }
    }

    /// <summary>The visitor-friendly search hint for the object they chose.</summary>
    public string SearchPrompt
    {
        get
        {
            if (Config is null) return "your name or registration ID";
            // Fields are pooled from every object in scope, and duplicate keys keep the first
            // occurrence. For example, two objects that both search by "email" add one email field
            // to the prompt.
            IEnumerable<ObjectInfo> scope = SelectedObject is { } o ? new[] { o } : Config.Objects;
            return SearchValidator.PromptFor(scope
                .SelectMany(o => o.SearchFields)
                .GroupBy(f => f.Key)
                .Select(g => g.First())
                .ToList());
        }
    }

    /// <summary>Runs the visitor's search. An impatient visitor is told to
    /// wait instead of getting an error.</summary>
    public async Task SearchAsync(CancellationToken ct = default)
    {
        Inactivity.Touch(_now());
        if (Config is null) return;

        // Validate returns a message to show, or null when the query is acceptable; the prompt
        // text is passed in so the hint fits the objects in scope.
        string? invalid = SearchValidator.Validate(Query, Config.Config.MinChars, SearchPrompt);
        if (invalid is not null)
        {
            Show(new Screen(ScreenKind.Search) { Message = invalid });
            return;
        }
        // The local limiter runs before any request and reports in wait how many seconds remain,
        // so a visitor who searches too often sees a countdown instead of a server error.
        if (!RateLimiter.TryAcquire(_now(), out int wait))
        {
            Show(new Screen(ScreenKind.Search) { Message = $"Please wait a moment before searching again ({wait} s)." });
            return;
        }

        Show(new Screen(ScreenKind.Searching));
        ApiResult<SearchData> r = await _api.SearchAsync(SelectedObject?.Id, Query.Trim(), ct);
        if (!r.Ok || r.Data is null)
        {
            // The server's own validation and rate-limit replies keep the visitor on the search
            // box with the server's wording.
            if (r.Code is "invalid-search" or "rate-limited") { Show(new Screen(ScreenKind.Search) { Message = r.Message }); return; }
            // A blocking code means the kiosk itself can no longer serve, so a full restart
            // decides between the blocked and sign-in screens.
            if (KioskErrorCodes.IsBlocking(r.Code)) { await StartAsync(ct); return; }
            Show(new Screen(ScreenKind.SearchFailed)
            {
                Failure = r.IsNetwork ? PrintFailure.Network : PrintFailure.Failed,
            });
            return;
        }

        // Results are stored before the too-many check, so Back after a too-many reply still has a
        // list to return to.
        Results = r.Data.Results;
        if (r.Data.TooMany) { Show(new Screen(ScreenKind.TooMany)); return; }
        if (Results.Count == 0) { Show(new Screen(ScreenKind.NoResults)); return; }
        Show(new Screen(ScreenKind.Results));
    }

    /// <summary>A QR scan is a search with no text: the badge resolves to one
    /// person and, when the organiser allows it, printing starts on its own.
    /// Ignored while searching or printing, so a scan can never double a
    /// print.</summary>
    public async Task ScanAsync(string code, CancellationToken ct = default)
    {
        Inactivity.Touch(_now());
        // Scans are dropped while a search, a print or the orchestrator is already running, which
        // stops a second scan from starting an overlapping request.
        bool busy = Screen.Kind is ScreenKind.Searching or ScreenKind.Printing;
        if (Config is null || !Config.Config.AllowQrScan || _orchestrator.IsBusy || busy) return;

        Show(new Screen(ScreenKind.Searching) { Message = "Reading your QR code…" });
        ApiResult<SearchData> r = await _api.ScanAsync(code, ct);
        if (!r.Ok || r.Data is null)
        {
            if (KioskErrorCodes.IsBlocking(r.Code)) { await StartAsync(ct); return; }
            if (r.IsNetwork) { Show(new Screen(ScreenKind.SearchFailed) { Failure = PrintFailure.Network }); return; }
            Show(new Screen(ScreenKind.NoResults) { Message = r.Message ?? "This QR code could not be read. Please try again or search by name." });
            return;
        }

        Results = r.Data.Results;
        if (Results.Count == 0) { Show(new Screen(ScreenKind.NoResults) { Message = "We couldn’t find a registration for this QR code. Please search by name or visit the registration desk." }); return; }
        // Several matches fall back to the normal list, where the visitor picks by hand and
        // nothing prints on its own.
        if (Results.Count > 1) { Show(new Screen(ScreenKind.Results)); return; }

        await SelectResultAsync(Results[0], ct);
        // Auto-print fires only if opening the registration reached the confirm screen for a
        // printable action; a disabled, already-printed or in-flight participant is left on its
        // screen.
        if (r.Data.AutoPrint && Screen.Kind is ScreenKind.Confirm && Participant?.Action is "print" or "reprint")
            await PrintAsync(ct);
    }

    /// <summary>The visitor picked their name from the results list.</summary>
    public async Task SelectResultAsync(ResultCard card, CancellationToken ct = default)
    {
        Inactivity.Touch(_now());
        // A card already marked disabled goes straight to the disabled screen without asking the
        // server.
        if (card.Disabled) { Participant = null; Show(new Screen(ScreenKind.DisabledParticipant)); return; }

        Show(new Screen(ScreenKind.Searching) { Message = "Opening your registration…" });
        ApiResult<ParticipantDetail> r = await _api.ParticipantAsync(card.Id, ct);
        if (!r.Ok || r.Data is null)
        {
            if (KioskErrorCodes.IsBlocking(r.Code)) { await StartAsync(ct); return; }
            Show(new Screen(ScreenKind.SearchFailed) { Failure = r.IsNetwork ? PrintFailure.Network : PrintFailure.Failed });
            return;
        }

        Participant = r.Data;
        if (r.Data.Disabled) { Show(new Screen(ScreenKind.DisabledParticipant)); return; }
        Show(ConfirmScreenFor(r.Data));
    }

    /// <summary>
    /// Maps the server's action to a screen. An unknown action counts as in progress only when the
    /// reason is "in-flight"; otherwise the Help screen shows the reason text.
    /// </summary>
    private static Screen ConfirmScreenFor(ParticipantDetail p) => p.Action switch
    {
        "print" => new Screen(ScreenKind.Confirm) { Confirm = ConfirmKind.New },
        "reprint" => new Screen(ScreenKind.Confirm) { Confirm = ConfirmKind.Reprint },
        "already" => new Screen(ScreenKind.Confirm) { Confirm = ConfirmKind.AlreadyPrinted },
        _ => p.Reason == "in-flight"
            ? new Screen(ScreenKind.Confirm) { Confirm = ConfirmKind.InProgress }
            : new Screen(ScreenKind.Help) { Message = p.Reason },
    };

    /// <summary>The object a participant's label is made for.</summary>
    public ObjectInfo? ObjectFor(ParticipantDetail p) =>
        Config?.Objects.FirstOrDefault(o => o.Id == p.ObjectId);

    /// <summary>Prints the chosen participant and reports the outcome: success
    /// counts the screen back to the start, and a failure offers a retry.</summary>
    public async Task PrintAsync(CancellationToken ct = default)
    {
        Inactivity.Touch(_now());
        ParticipantDetail? p = Participant;
        ObjectInfo? o = p is null ? null : ObjectFor(p);
        if (p is null || o is null || Config is null || _orchestrator.IsBusy) return;
        // A second tap while the print screen is up is ignored, so one confirmation can never
        // start two jobs.
        if (Screen.Kind == ScreenKind.Printing) return;
        // If the participant's action is not printable, the screen for that action is shown
        // instead of printing.
        if (p.Action is not ("print" or "reprint")) { Show(ConfirmScreenFor(p)); return; }

        LastPrinterName = o.Printer.Name;
        Show(new Screen(ScreenKind.Printing) { Stage = PrintStage.Preparing });
        // Stage reports run at once on the printing thread, so none is left over to race the
        // success or failure screen that follows, and they only update the screen while it is
        // still Printing.
        var progress = new SyncProgress<PrintStage>(st =>
        {
            if (Screen.Kind == ScreenKind.Printing) Show(new Screen(ScreenKind.Printing) { Stage = st });
        });

        PrintOrchestrator.Result r = await _orchestrator.PrintAsync(p, o, Config.Event, progress, ct);
        LastJob = r.Job;
        // The activity clock is refreshed after the print, so time spent waiting on the printer
        // never counts towards an idle or reset timeout.
        Inactivity.Touch(_now());

        if (r.Success)
        {
            // The countdown is held between 3 and 60 seconds. A setting of 0 becomes 3, and Tick
            // then takes three ticks to reach zero and return home.
            Show(new Screen(ScreenKind.Success) { Countdown = Math.Clamp(Config.Config.SuccessReturnSec, 3, 60) });
            return;
        }

        // A non-null Failure means the printer or job failed; a null one means the server refused,
        // which is handled below.
        if (r.Failure is not null) { Show(new Screen(ScreenKind.PrintFailed) { Failure = r.Failure, StaffDetail = r.Message }); return; }

        // The registration changed under us (printed elsewhere, or an error
        // while resolving it). Re-read it so the right screen is shown rather
        // than a generic failure.
        if (KioskErrorCodes.IsBlocking(r.ServerCode)) { await StartAsync(ct); return; }
        // If the re-read also fails, the failure screen keeps the message from the original print
        // attempt.
        ApiResult<ParticipantDetail> again = await _api.ParticipantAsync(p.Id, ct);
        if (again.Ok && again.Data is not null) { Participant = again.Data; Show(ConfirmScreenFor(again.Data)); }
        else Show(new Screen(ScreenKind.PrintFailed) { Failure = PrintFailure.Failed, StaffDetail = r.Message });
    }

    /// <summary>Retried from the failure screen once the problem has cleared.
    /// The printer is checked again first, and the server is asked again so
    /// two people cannot retry into a double print.</summary>
    public async Task RetryPrintAsync(CancellationToken ct = default)
    {
        Inactivity.Touch(_now());
        ParticipantDetail? p = Participant;
        ObjectInfo? o = p is null ? null : ObjectFor(p);
        if (p is null || o is null) { GoHome(); return; }

        // A non-null failure from the current printer state means the fault is still there, so no
        // server call is made and the visitor is asked to fetch staff.
        PrintFailure? same = PrintOrchestrator.FailureFromState(_printers.GetState(o.Printer.WindowsName));
        if (same is not null) { Show(new Screen(ScreenKind.PrintFailed) { Failure = same, Message = "The printer is still not ready. Please ask a member of staff for help." }); return; }

        ApiResult<ParticipantDetail> fresh = await _api.ParticipantAsync(p.Id, ct);
        if (!fresh.Ok || fresh.Data is null) { Show(new Screen(ScreenKind.PrintFailed) { Failure = fresh.IsNetwork ? PrintFailure.Network : PrintFailure.Failed }); return; }
        Participant = fresh.Data;
        if (fresh.Data.Action is "print" or "reprint") await PrintAsync(ct);
        else Show(ConfirmScreenFor(fresh.Data));
    }

    /// <summary>The outcome of a Tick. Lets the host redraw only what changed.</summary>
    public sealed record TickResult(bool BannersChanged);

    /// <summary>Drives everything that happens without a visitor touching the
    /// kiosk: sponsor banners, the success countdown, and the idle and inactivity
    /// timers. Called every second by the host.</summary>
    public TickResult Tick()
    {
        DateTime now = _now();
        // The non-short-circuit | makes both rotators advance on every tick, even when the header
        // has already changed.
        bool banners = HeaderBanners.Tick(now) | FooterBanners.Tick(now);

        // The success countdown returns early, so idle and inactivity handling never cut into the
        // success screen.
        if (Screen.Kind == ScreenKind.Success)
        {
            int left = Screen.Countdown - 1;
            if (left <= 0) GoHome();
            else Show(Screen with { Countdown = left });
            return new TickResult(banners);
        }

        // Before bootstrap there are no idle settings, so only the banners are advanced.
        if (Config is null) return new TickResult(banners);
        KioskConfig c = Config.Config;
        // Inactivity values other than the three handled here leave the screen as it is.
        switch (Inactivity.Check(now, Screen.Kind, c.IdleEnabled, c.IdleSeconds, c.SessionResetSec))
        {
            case InactivityAction.ShowIdle:
                ShowIdle();
                break;
            case InactivityAction.AskStillThere:
                StillThereRequested?.Invoke();
                break;
            case InactivityAction.ResetSession:
                // The prompt is dismissed before the session is wiped, so the host does not leave
                // it over the fresh start screen.
                StillThereDismissed?.Invoke();
                GoHome();
                break;
        }
        return new TickResult(banners);
    }

    /// <summary>Anything the visitor does counts as activity: a tap, a scan,
    /// typing into the search box.</summary>
    public void Touch()
    {
        // The prompt state is read before Touch, so the dismiss event is raised only when a prompt
        // was up at the moment of the activity.
        bool wasPrompting = Inactivity.PromptShownAt is not null;
        Inactivity.Touch(_now());
        if (wasPrompting) StillThereDismissed?.Invoke();
    }

    /// <summary>Straight back to the start screen from the attract loop.</summary>
    public void WakeFromIdle()
    {
        Inactivity.Touch(_now());
        Show(new Screen(ScreenKind.Home));
    }

    /// <summary>Clears a finished or abandoned session so the next visitor
    /// starts on a clean kiosk with no one else's name up.</summary>
    public void ResetSession()
    {
        SelectedObject = null;
        Query = "";
        Results = Array.Empty<ResultCard>();
        Participant = null;
        LastJob = null;
        // Resetting also restarts the activity clock, so a fresh start screen is not sent straight
        // back to idle.
        Inactivity.Touch(_now());
    }

    /// <summary>Reports state, drains the offline queue and re-reads the
    /// config when it changed or the kiosk is blocked.</summary>
    public async Task HeartbeatAsync(string? lastError, CancellationToken ct = default)
    {
        string? printerLine = null;
        if (Config is not null && Config.Objects.Count > 0)
        {
            // Only the first object's printer is reported, and its state is reduced to one of four
            // words for the status line.
            PrinterState st = _printers.GetState(Config.Objects[0].Printer.WindowsName);
            printerLine = st switch
            {
                PrinterState.Ready or PrinterState.Busy => "online",
                PrinterState.PaperOut => "paper out",
                PrinterState.Error => "error",
                _ => "offline",
            };
        }

        ApiResult<HeartbeatData> h = await _api.HeartbeatAsync(_printers.InstalledPrinters(), printerLine, lastError, ct);

        // The network coming back is when reports made offline get sent.
        await _orchestrator.FlushPendingAsync(ct);

        if (!h.Ok)
        {
            // A lost connection blocks the kiosk only while no visitor is using it. A blocking
            // server code restarts the kiosk, but never during a search, a print or the success
            // countdown.
            if (h.IsNetwork && Screen.Kind is ScreenKind.Home or ScreenKind.Idle)
                Show(new Screen(ScreenKind.Blocked) { Blocked = BlockedReason.Network });
            else if (KioskErrorCodes.IsBlocking(h.Code) && !IsMidTransaction) await StartAsync(ct);
            return;
        }

        // Settings are re-read only from the start, idle or blocked screens. A blocked kiosk is
        // always rebooted after a successful heartbeat, which is how it recovers once the cause
        // clears.
        bool idle = Screen.Kind is ScreenKind.Blocked or ScreenKind.Home or ScreenKind.Idle;
        if (h.Data is { } d && idle && (d.ConfigVersion != Config?.ConfigVersion || d.BlockedCode is not null || Screen.Kind == ScreenKind.Blocked))
            await StartAsync(ct);
    }

    /// <summary>True while a visitor is partway through something: searching
    /// or mid-print. Config re-read is deferred until they walk away, because
    /// changing the result set under them is worse than being out of date for
    /// a few seconds.</summary>
    public bool IsMidTransaction => Screen.Kind is ScreenKind.Searching or ScreenKind.Printing or ScreenKind.Success;

    /// <summary>Signs the kiosk out and shows the sign-in screen again.</summary>
    public async Task SignOutAsync(CancellationToken ct = default)
    {
        await _api.SignOutAsync(ct);
        ResetSession();
        // With Config cleared, Start, CheckPrinters and the search paths stop at their null checks
        // until the next activation.
        Config = null;
        ActivationError = null;
        Show(new Screen(ScreenKind.Activate));
    }
}

/// <summary>Kiosk settings as the UI reads them, defaulted sensibly before
/// bootstrap has completed.</summary>
public sealed record KioskConfigView(CyroLin.Domain.KioskConfig Value);

/// <summary>An <see cref="IProgress{T}"/> that does not marshal through a
/// context capture (the UI does that itself), so progress lands immediately.</summary>
public sealed class SyncProgress<T> : IProgress<T>
{
    /// <summary>
    /// Report calls the delegate straight away on the calling thread, with no queuing or context
    /// switch.
    /// </summary>
    private readonly Action<T> _report;
    public SyncProgress(Action<T> report) => _report = report;
    public void Report(T value) => _report(value);
}
