/*
 * Composes the whole kiosk window and reacts to the controller: every ScreenChanged event either
 * patches the success countdown or rebuilds the header, content and footer through Render. One
 * overlay at a time (still-there prompt, staff PIN, staff panel, error, camera) sits in
 * OverlayHost, and _overlay records which one is open so input routing can respect it. Wedge
 * characters, physical keys, mouse, touch and corner taps are routed either to the controller or
 * to the typing helpers of the other partial files. A one-second tick refreshes banners and the
 * still-there countdown, and a separate heartbeat timer reports status. Async controller calls go
 * through Run, which turns failures into the error overlay.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CyroLin.Kiosk.Core;
using CyroLin.Kiosk.Services;
using CyroLin.Kiosk.Views;

namespace CyroLin.Kiosk;

/// <summary>
/// The whole kiosk UI: one fixed design frame (1920×1080, or 1920×930 between header and
/// footer) that scales down to the screen without stretching its aspect ratio.
/// The controller drives which screen appears; this window renders it, owns the focus
/// and the overlays, and wires hardware (keyboard wedge, touch, physical keys).
/// </summary>
public partial class MainWindow : Window
{
    private readonly KioskController _ctl;
    private readonly KioskSettings _settings;
    private readonly AssetCache _assets;
    private readonly WindowsPrinterStatus _printerStatus;
    private readonly WindowsPrinterDriver _driver;
    /// <summary>
    /// Fires every second; each tick advances the controller through Tick and rewrites the
    /// still-there countdown while that prompt is open.
    /// </summary>
    private readonly DispatcherTimer _tick = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Its interval is set in the constructor from settings, clamped to 10–300 seconds.
    /// </summary>
    private readonly DispatcherTimer _heartbeat = new();
    /// <summary>
    /// Collects the characters that arrive in a quick burst from a barcode wedge; Enter asks it
    /// whether those characters formed a complete scan.
    /// </summary>
    private readonly ScanDetector _scan = new();
    /// <summary>
    /// Set only by the staff panel's Exit button; in kiosk mode Window_Closing cancels every close
    /// until it is true.
    /// </summary>
    private bool _allowClose;
    /// <summary>
    /// Re-entrancy guard so a heartbeat that takes longer than the interval is never overlapped by
    /// the next one.
    /// </summary>
    private bool _heartbeatRunning;
    /// <summary>
    /// The most recent error text. It is sent with the next heartbeat, cleared when that heartbeat
    /// succeeds, and listed in the staff panel.
    /// </summary>
    private string? _lastError;
    /// <summary>
    /// The search query as it stood when the scan detector last accepted a character, taken before
    /// that character is typed, so a wedge scan on the search screen can put the query back.
    /// </summary>
    private string _queryBeforeScan = "";
    /// <summary>
    /// The config whose branding assets were last requested, compared by reference, so a new config
    /// object triggers a reload even when its content is equal.
    /// </summary>
    private BootstrapData? _brandedFor;
    /// <summary>
    /// Recreated on every render and left null when there are no banners of that kind; ShowBanners
    /// writes into whichever instances are current.
    /// </summary>
    private RotatorView? _headerRotator, _footerRotator;
    /// <summary>
    /// Labels that change after a screen is built: the success countdown, patched by
    /// OnScreenChanged, and the still-there seconds, updated by Tick_Elapsed. Both are null when
    /// not on screen.
    /// </summary>
    private TextBlock? _countdownText, _stillThereText;
    /// <summary>
    /// Kind of the last full render. OnScreenChanged uses it to decide between patching and
    /// rebuilding, and the preview loader uses it to drop stale results.
    /// </summary>
    private ScreenKind? _renderedKind;
    /// <summary>
    /// Which overlay is open. None means OverlayHost is collapsed and keyboard input reaches the
    /// screens.
    /// </summary>
    private OverlayKind _overlay;

    public MainWindow(KioskController controller, KioskSettings settings, AssetCache assets,
        WindowsPrinterStatus printerStatus, WindowsPrinterDriver driver)
    {
        // Services are stored before InitializeComponent; the XAML only wires event handlers and
        // does not touch them.
        _ctl = controller;
        _settings = settings;
        _assets = assets;
        _printerStatus = printerStatus;
        _driver = driver;
        InitializeComponent();

        // Text input is subscribed in code and not in XAML; it feeds both the scan detector and
        // the keyboard typing path.
        PreviewTextInput += Window_PreviewTextInput;
        // Kiosk mode makes the window borderless, non-resizable, maximized and topmost.
        // HideOverlay restores Topmost whenever an overlay has lowered it.
        if (settings.KioskMode)
        {
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            WindowState = WindowState.Maximized;
            Topmost = true;
        }

        // Controller events are hooked before the timers start in Window_Loaded, so the first tick
        // already finds the screen and prompt handlers in place.
        _ctl.ScreenChanged += OnScreenChanged;
        _ctl.StillThereRequested += ShowStillThere;
        // Only the still-there prompt is closed by this event; any other overlay open at the time
        // stays.
        _ctl.StillThereDismissed += () => { if (_overlay == OverlayKind.StillThere) HideOverlay(); };
        _tick.Tick += Tick_Elapsed;
        // Example: HeartbeatSeconds 5 gives a 10 s interval, 600 gives 300 s, and 60 stays at 60
        // s.
        _heartbeat.Interval = TimeSpan.FromSeconds(Math.Clamp(settings.HeartbeatSeconds, 10, 300));
        _heartbeat.Tick += Heartbeat_Elapsed;
    }

    /// <summary>
    /// Draws whatever screen the controller already holds so the window is never blank, then starts
    /// both timers, then runs startup through Run so a failing start shows the error overlay
    /// instead of escaping the async void handler.
    /// </summary>
    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        Render(_ctl.Screen);
        _tick.Start();
        _heartbeat.Start();
        await Run(() => _ctl.StartAsync());
    }

    private void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // In kiosk mode every close is refused until _allowClose is set; once it is allowed,
        // timers stop and the webcam is released.
        if (_settings.KioskMode && !_allowClose) { e.Cancel = true; return; }
        _tick.Stop();
        _heartbeat.Stop();
        StopCamera();
    }

    // ── Hardware: scan wedge, touch wake, key routing ───────────────────
    // The wedge's Enter key terminates a scan (ScanDetector); an Enter that ends no scan
    // reaches the physical key handling on the login and search screens.

    /// <summary>
    /// Typed characters arrive through WPF's TextInput pipeline. They feed the scan detector;
    /// on the login and search screens, letters, digits and - ' . @ _ are typed exactly like
    /// the on-screen keys (curly apostrophes become straight ones).
    /// </summary>
    private void Window_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // Carriage return and line feed are skipped because Enter is handled in PreviewKeyDown.
        // While any overlay is open, typed text is ignored entirely.
        if (string.IsNullOrEmpty(e.Text) || e.Text == "\r" || e.Text == "\n"
            || _overlay is not OverlayKind.None) return;
        // The scan detector only sees characters on screens where scans are allowed; when it
        // accepts one, the current query is snapshotted before this character is typed below.
        if (ScanAllowedOn(_ctl.Screen.Kind) && _scan.Char(e.Text, DateTime.UtcNow))
            _queryBeforeScan = _ctl.Query;
        var needsKeyboardNormalizer = _ctl.Screen.Kind is ScreenKind.Activate or ScreenKind.Search;
        if (needsKeyboardNormalizer)
        {
            foreach (var ch in e.Text)
            {
                var normalized = ch is '\u2018' or '\u2019' ? '\'' : ch;
                if (char.IsLetterOrDigit(normalized) || "-'.@_".Contains(normalized))
                    TypeChar(normalized.ToString());
            }
            e.Handled = true;
        }
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Staff PIN shortcut: Ctrl+Shift+F12
        if (e.Key == Key.F12 && Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift))
        { ShowStaffPin(); e.Handled = true; return; }

        // Enter from the scan wedge: a complete scan is looked up; on the search screen the
        // query typed before the scan is restored first.
        if (e.Key == Key.Enter && _overlay is OverlayKind.None)
        {
            // Returns the scanned code when this Enter completes a wedge scan, or null otherwise;
            // a null result falls through to the physical-key handling below, where Enter submits
            // the typed text.
            var code = _scan.Enter(DateTime.UtcNow);
            if (code is not null && ScanAllowedOn(_ctl.Screen.Kind))
            {
                // The wedge's characters were already typed into the search text, so the query
                // from before the scan is restored before the lookup replaces the screen.
                if (_ctl.Screen.Kind == ScreenKind.Search) _ctl.Query = _queryBeforeScan;
                // Fire-and-forget through Run, which logs failures and shows the error overlay.
                _ = Run(() => _ctl.ScanAsync(code));
                e.Handled = true;
                return;
            }
        }

        // Physical keyboard on the login and search screens
        if (_overlay is OverlayKind.None && _ctl.Screen.Kind is ScreenKind.Search or ScreenKind.Activate
            && HandlePhysicalKey(e)) { e.Handled = true; return; }

        // Escape closes an open camera screen
        if (e.Key == Key.Escape && _overlay is OverlayKind.Camera)
        { HideOverlay(); e.Handled = true; return; }

        // Outside kiosk mode nothing more is intercepted, so Alt+F4 and Escape behave as in a
        // normal window.
        if (!_settings.KioskMode) return;

        // Kiosk lockdown: block Alt+F4 and Alt+Space
        if (e.Key is Key.System && (e.SystemKey == Key.F4 || e.SystemKey == Key.Space)) { e.Handled = true; return; }
        // Escape only closes the staff overlays; anywhere else it is swallowed
        if (e.Key == Key.Escape && _overlay is not (OverlayKind.StaffPin or OverlayKind.StaffPanel))
        { e.Handled = true; return; }
        // Reached only in kiosk mode with the staff PIN or staff panel open, because the line
        // above swallows every other Escape.
        if (e.Key == Key.Escape) { HideOverlay(); e.Handled = true; return; }
    }

    /// <summary>
    /// Returns true when the key was consumed. Backspace and Space are handled here because the
    /// text-input filter never types them; Tab flips login focus between 0 and 1 with 1 -
    /// _actFocus.
    /// </summary>
    private bool HandlePhysicalKey(KeyEventArgs e)
    {
        if (e.Key == Key.Back) { BackspaceChar(); return true; }
        if (e.Key == Key.Enter) { _ = Run(SubmitTyped); return true; }
        if (e.Key == Key.Tab && _ctl.Screen.Kind == ScreenKind.Activate)
        { _actFocus = 1 - _actFocus; RefreshActivation(); return true; }
        if (e.Key == Key.Space) { TypeChar(" "); return true; }
        return false;
    }

    /// <summary>
    /// Any mouse press or touch anywhere in the window reports activity to the controller,
    /// except while the "Are you still there?" prompt is up: its own buttons report it, and a
    /// press that dismissed the prompt first would take the button away before its click.
    /// </summary>
    private void Window_PreviewMouseDown(object sender, MouseButtonEventArgs e) { if (_overlay != OverlayKind.StillThere) _ctl.Touch(); }
    private void Window_PreviewTouchDown(object sender, TouchEventArgs e) { if (_overlay != OverlayKind.StillThere) _ctl.Touch(); }

    /// <summary>Hidden staff entry: tap the bottom-right corner 5 times within 3 seconds.</summary>
    private void StaffCorner_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Starts a new five-tap window when none is running or the first tap was over 3 s ago.
        // Example: taps at 0, 1, 2, 2.5 and 2.9 s open the PIN pad; if the fifth arrives at 3.4 s
        // the count restarts at 1.
        var now = DateTime.UtcNow;
        if (_cornerTaps == 0 || (now - _cornerFirstTap).TotalSeconds > 3) { _cornerTaps = 0; _cornerFirstTap = now; }
        _cornerTaps++;
        if (_cornerTaps >= 5) { _cornerTaps = 0; ShowStaffPin(); }
    }

    private int _cornerTaps;
    private DateTime _cornerFirstTap;

    // ── Timers ──────────────────────────────────────────────────────────

    private void Tick_Elapsed(object? sender, EventArgs e)
    {
        // A UI timer must never let an exception escape into the Dispatcher — it would
        // close the entire kiosk mid-interaction. Log and carry on.
        try
        {
            // Banner rotators are redrawn only when the controller reports that the shown banner
            // changed.
            if (_ctl.Tick().BannersChanged)
                ShowBanners();
            if (_overlay == OverlayKind.StillThere && _stillThereText is not null)
                _stillThereText.Text = $"For your privacy, this screen will reset in {_ctl.Inactivity.PromptSecondsLeft(DateTime.UtcNow)} seconds.";
        }
        catch (Exception ex)
        {
            App.Log("Tick: " + ex);
        }
    }

    /// <summary>
    /// Skipped while booting and on the login screen. The last error goes out with the heartbeat
    /// and is cleared on success, unless a newer error was recorded while it was on its way; a
    /// failed heartbeat stores its own message for the next beat.
    /// </summary>
    private async void Heartbeat_Elapsed(object? sender, EventArgs e)
    {
        if (_heartbeatRunning || _ctl.Screen.Kind is ScreenKind.Boot or ScreenKind.Activate) return;
        _heartbeatRunning = true;
        try
        {
            var sent = _lastError;
            await _ctl.HeartbeatAsync(sent);
            if (_lastError == sent) _lastError = null;
        }
        catch (Exception ex) { App.Log("Heartbeat: " + ex); _lastError = ex.Message; }
        finally { _heartbeatRunning = false; }
    }

    /// <summary>
    /// Central wrapper for async controller calls: cancellation is silent, any other exception is
    /// logged, recorded in _lastError and shown on the error overlay.
    /// </summary>
    private async Task Run(Func<Task> action)
    {
        try { await action(); }
        catch (OperationCanceledException) { /* superseded by another navigation */ }
        catch (Exception ex) { App.Log(ex.ToString()); _lastError = ex.Message; ShowFatal(ex.Message); }
    }

    // ── Rendering ───────────────────────────────────────────────────────

    private void OnScreenChanged(Screen s)
    {
        // The print countdown ticks every second — only the text under the controller's
        // control changes, so patch the one label instead of rebuilding (and re-flashing) the
        // whole screen. A full render only happens when a real transition is needed.
        if (s.Kind == ScreenKind.Success && _renderedKind == ScreenKind.Success && _countdownText is not null)
        {
            // Only the countdown text changes between ticks of the same success screen, so the
            // label is patched instead of rebuilding the page.
            _countdownText.Text = CountdownText(s.Countdown);
            return;
        }
        Render(s);
    }

    private void Render(Screen s)
    {
        // A blocked or failed screen keeps its staff detail as the last error, or keeps the
        // previous error when the screen has none.
        if (s.Blocked is not null || s.Failure is not null) _lastError = s.StaffDetail ?? _lastError;
        _renderedKind = s.Kind;
        // Cleared before building so OnScreenChanged never patches a label from a screen that is
        // gone; SuccessView sets it again.
        _countdownText = null;

        // Branding follows the active event config: pull logo + banners only when a
        // different config is on screen
        if (!ReferenceEquals(_brandedFor, _ctl.Config) && _ctl.Config is not null) _ = LoadBrandingAsync(_ctl.Config);

        // The same three full-frame screens that BuildScreen sizes at 1080 get no header or
        // footer.
        var branded = s.Kind is not (ScreenKind.Boot or ScreenKind.Activate or ScreenKind.Idle);
        HeaderHost.Child = branded && _ctl.Config is not null ? BuildHeader() : null;
        // A new footer rotator is made per render; when the footer is hidden the conditional
        // leaves the old reference untouched, so the next line drops it.
        FooterHost.Child = branded && _ctl.FooterBanners.HasItems ? _footerRotator = new RotatorView(150, true) : null;
        if (!branded || !_ctl.FooterBanners.HasItems) _footerRotator = null;

        // BuildHeader has already replaced _headerRotator, so the ShowBanners call after the
        // content fills both new rotators straight away instead of waiting for the next banner
        // change.
        ContentHost.Child = BuildScreen(s);
        ShowBanners();

        // Screens a participant lands on after a reset never keep the still-there prompt
        if (s.Kind is ScreenKind.Activate or ScreenKind.Idle or ScreenKind.Home && _overlay == OverlayKind.StillThere)
            HideOverlay();
    }

    private async Task LoadBrandingAsync(BootstrapData cfg)
    {
        // Recorded before the await so renders that happen while assets load do not start a second
        // load for the same config.
        _brandedFor = cfg;
        _assets.Clear();
        // Logo and banner asset ids from both the kiosk config and the event, plus every sponsor
        // banner, are preloaded together after the cache is emptied.
        var ids = new List<int?> { cfg.Config.LogoAssetId, cfg.Config.HeaderAssetId, cfg.Event.LogoAssetId, cfg.Event.BannerAssetId };
        ids.AddRange((cfg.SponsorBanners.Header ?? []).Select(b => (int?)b.AssetId));
        ids.AddRange((cfg.SponsorBanners.Footer ?? []).Select(b => (int?)b.AssetId));
        // A preload failure is logged and the screen keeps its unbranded fallbacks.
        try { await _assets.PreloadAsync(ids); }
        catch (Exception ex) { App.Log("Branding: " + ex.Message); return; }
        // Re-renders only if the config is still the active one; a newer config started its own
        // load.
        if (ReferenceEquals(_ctl.Config, cfg)) Render(_ctl.Screen);
    }

    private void ShowBanners()
    {
        // Current is null when a rotator has no items; Index and the item count let the rotator
        // show its position.
        if (_headerRotator is not null && _ctl.HeaderBanners.Current is { } h)
            _headerRotator.Show(_assets.Get(h.AssetId), _ctl.HeaderBanners.Index, _ctl.HeaderBanners.Items.Count, h.Sponsor);
        if (_footerRotator is not null && _ctl.FooterBanners.Current is { } f)
            _footerRotator.Show(_assets.Get(f.AssetId), _ctl.FooterBanners.Index, _ctl.FooterBanners.Items.Count, f.Sponsor);
    }

    /// <summary>
    /// Loads an image packaged with the app and freezes it so it can be shared; any failure yields
    /// null and the Image stays empty.
    /// </summary>
    private static ImageSource? Packed(string file)
    {
        try
        {
            var bmp = new BitmapImage(new Uri($"pack://application:,,,/Assets/{file}", UriKind.Absolute));
            bmp.Freeze();
            return bmp;
        }
        catch { return null; }
    }

    // ── Screen builders ─────────────────────────────────────────────────

    private FrameworkElement BuildHeader()
    {
        // Called only from Render when Config is non-null.
        var cfg = _ctl.Config!;
        var c = cfg.Config;
        var ev = cfg.Event;
        var branded = c.UseEventBranding;
        // Fallback order for the logo: the kiosk's own logo, then the event logo, and the packaged
        // light logo when branding is off or neither asset is cached.
        var logo = (branded ? _assets.Get(c.LogoAssetId ?? ev.LogoAssetId) : null) ?? Packed("logo-light.png");
        // The banner has no packaged fallback; without it the header is plain navy.
        var banner = branded ? _assets.Get(c.HeaderAssetId ?? ev.BannerAssetId) : null;

        var host = new Grid { Height = 150, Background = Theme.Navy, ClipToBounds = true };
        if (banner is not null)
        {
            host.Children.Add(new Image { Source = banner, Stretch = Stretch.UniformToFill, Opacity = 0.45 });
            // A horizontal gradient from nearly opaque navy (alpha 240) to half-opaque (alpha 128)
            // laid over the dimmed banner.
            host.Children.Add(new Border { Background = new LinearGradientBrush(Color.FromArgb(240, 12, 26, 61), Color.FromArgb(128, 12, 26, 61), 0) });
        }
        // Docking order matters: logo left, kiosk name right, and the event block added last fills
        // the middle because LastChildFill is true.
        var bar = new DockPanel { Margin = new Thickness(56, 0, 56, 0), LastChildFill = true };
        var logoLeft = new Border { Height = 92, MaxWidth = 300, Margin = new Thickness(0, 0, 36, 0), VerticalAlignment = VerticalAlignment.Center,
            Child = new Image { Source = logo, Stretch = Stretch.Uniform, Height = 92 } };
        DockPanel.SetDock(logoLeft, Dock.Left);
        bar.Children.Add(logoLeft);
        var kioskInfo = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right,
            Children = { Ui.T(cfg.Kiosk.Name + (string.IsNullOrEmpty(cfg.Kiosk.Location) ? "" : " · " + cfg.Kiosk.Location),
                22, Theme.OnNavy2, FontWeights.SemiBold, align: TextAlignment.Right, width: double.PositiveInfinity) } };
        DockPanel.SetDock(kioskInfo, Dock.Right);
        bar.Children.Add(kioskInfo);
        var eventInfo = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        if (c.ShowEventInfo)
        {
            eventInfo.Children.Add(Ui.T(ev.Name, 40, Theme.White, FontWeights.ExtraBold,
                wrap: true, width: double.PositiveInfinity));
            var sub = new List<string>();
            // The date range is shown only when a start date is present.
            if (c.ShowDates && !string.IsNullOrEmpty(ev.StartDate)) sub.Add(ev.DateRange);
            // Venue and city are joined skipping blanks. Example: venue "Hall A" with no city
            // gives "Hall A"; both present give "Hall A, Dubai".
            if (c.ShowVenue && !string.IsNullOrEmpty(ev.Venue)) sub.Add(string.Join(", ", new[] { ev.Venue, ev.City }.Where(x => !string.IsNullOrWhiteSpace(x))));
            if (sub.Count > 0)
                eventInfo.Children.Add(Ui.T(string.Join("   ·   ", sub), 24, Theme.OnNavy, FontWeights.Medium, width: double.PositiveInfinity));
        }
        bar.Children.Add(eventInfo);
        host.Children.Add(bar);

        // Sponsor banners rotate right under the header
        var stack = new StackPanel();
        stack.Children.Add(host);
        // Reset on each build so a header without sponsor banners leaves no stale rotator for
        // ShowBanners.
        _headerRotator = null;
        if (_ctl.HeaderBanners.HasItems)
        {
            _headerRotator = new RotatorView(150, false);
            stack.Children.Add(_headerRotator);
        }
        return stack;
    }

    // ── Overlays ────────────────────────────────────────────────────────

    private enum OverlayKind { None, StillThere, StaffPin, StaffPanel, Fatal, Camera }

    /// <summary>
    /// Closing the camera overlay by switching to another stops the webcam first. The host holds
    /// one overlay at a time: a dim backdrop, then the centered content.
    /// </summary>
    private void SetOverlay(OverlayKind kind, UIElement content)
    {
        if (_overlay == OverlayKind.Camera && kind != OverlayKind.Camera) StopCamera();
        _overlay = kind;
        OverlayHost.Children.Clear();
        OverlayHost.Children.Add(new Border { Background = Theme.Overlay });
        if (content is FrameworkElement fe) { fe.HorizontalAlignment = HorizontalAlignment.Center; fe.VerticalAlignment = VerticalAlignment.Center; }
        OverlayHost.Children.Add(content);
        OverlayHost.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Always stops a running camera and empties the host; also restores Topmost in kiosk mode
    /// after test prints or camera settings lowered it.
    /// </summary>
    private void HideOverlay()
    {
        if (_overlay == OverlayKind.Camera) StopCamera();
        // an overlay's Topmost lower must not survive it — on the kiosk the window has to
        // stay above whatever is behind it or staff clicks can land on the Windows shell
        if (_settings.KioskMode && !Topmost) Topmost = true;
        _overlay = OverlayKind.None;
        _stillThereText = null;
        OverlayHost.Children.Clear();
        OverlayHost.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Builds the inactivity prompt; Tick_Elapsed rewrites its seconds label from the controller
    /// every second.
    /// </summary>
    private void ShowStillThere()
    {
        // Staff overlays and an active camera screen are never replaced by the prompt
        if (_overlay is OverlayKind.StaffPin or OverlayKind.StaffPanel or OverlayKind.Camera) return;
        _stillThereText = Ui.T($"For your privacy, this screen will reset in {InactivityTimer.PromptSeconds} seconds.",
            30, Theme.Text2, align: TextAlignment.Center, width: 820);
        var content = Ui.V(
            Ui.IconBadge("clock", "info", 120),
            Ui.M<TextBlock>(Ui.H("Are you still there?", 56, align: TextAlignment.Center, width: double.PositiveInfinity), 0, 32, 0, 12),
            _stillThereText,
            Ui.M<Button>(Ui.Btn("I’m still here", Ui.BtnKind.Primary, () => { _ctl.Touch(); HideOverlay(); return Task.CompletedTask; }, null, 112, 36, 520), 0, 48, 0, 0),
            Ui.M<Button>(Ui.Btn("Start over", Ui.BtnKind.Ghost, () => { HideOverlay(); _ctl.GoHome(); return Task.CompletedTask; }, null, 96, 30, 0), 0, 12, 0, 0));
        content.HorizontalAlignment = HorizontalAlignment.Center;
        SetOverlay(OverlayKind.StillThere, Ui.Card(content, padding: 72));
    }

    /// <summary>
    /// The technical message goes only to _lastError and the staff panel; participants see a
    /// generic message with the support contact. Start again reruns startup when no config is
    /// loaded, otherwise returns home.
    /// </summary>
    public void ShowFatal(string technical)
    {
        _lastError = technical;
        var content = Ui.V(
            Ui.IconBadge("alert", "warn", 120),
            Ui.M<TextBlock>(Ui.H("Something went wrong", 52, align: TextAlignment.Center, width: double.PositiveInfinity), 0, 32, 0, 12),
            Ui.T("Please try again. If this keeps happening, please visit " +
                (_ctl.Blocked.SupportContact ?? "the registration desk") + ".", 30, Theme.Text2, align: TextAlignment.Center, width: 820),
            Ui.M<Button>(Ui.Btn("Start again", Ui.BtnKind.Primary, async () => { HideOverlay(); if (_ctl.Config is null) await Run(() => _ctl.StartAsync()); else _ctl.GoHome(); }, null, 112, 36, 480), 0, 48, 0, 0));
        content.HorizontalAlignment = HorizontalAlignment.Center;
        SetOverlay(OverlayKind.Fatal, Ui.Card(content, padding: 72));
    }
}
