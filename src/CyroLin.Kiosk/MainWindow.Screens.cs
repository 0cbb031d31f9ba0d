/*
 * Builds the participant-facing screens and the camera scan overlay. BuildScreen picks a builder
 * per screen kind and places the result in a fixed design frame that a Viewbox only scales down.
 * Typing from the on-screen keyboards and the physical keyboard flows through TypeChar and
 * BackspaceChar, which feed either the login fields held in this window or the controller's search
 * query. The camera screen runs a CameraQrScanner with a countdown timer and hands decoded codes
 * to the same lookup as a wedge scan. Element references such as _queryText are reset on every
 * build, so updates after leaving a screen do nothing.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using CyroLin.Domain;
using CyroLin.Kiosk.Core;
using CyroLin.Kiosk.Services;
using CyroLin.Kiosk.Views;

namespace CyroLin.Kiosk;

/// <summary>
/// Participant-facing screens and their interaction wiring. Each state renders a complete
/// page with its own way forward (a button, a keyboard or a scan).
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// References into the current search screen; null on every other screen, which turns
    /// UpdateQuery into a no-op.
    /// </summary>
    private TextBlock? _queryText, _queryMessage;
    // kiosk-login screen state
    private int _actFocus;                                  // 0 kiosk login ID, 1 password
    /// <summary>
    /// The login ID and password live in the window, not in the controller, so they survive
    /// re-renders of the login screen.
    /// </summary>
    private string _actKiosk = "";
    private string _actCode = "";
    private TextBlock? _actKioskText, _actCodeText;
    /// <summary>
    /// Set while the login screen is built and reset on every other build; RefreshActivation
    /// restyles them.
    /// </summary>
    private Border? _actKioskBox, _actCodeBox;              // tappable input boxes (focus switch)
    // camera scanning state
    private CameraQrScanner? _camera;
    /// <summary>
    /// Counts down the camera screen and closes it at zero.
    /// </summary>
    private DispatcherTimer? _cameraTimer;
    /// <summary>
    /// Latest camera status text for the staff panel's camera row.
    /// </summary>
    private string? _cameraInfo;

    private UIElement BuildScreen(Screen s)
    {
        // Cleared first so references from the previous screen are never updated after it is gone.
        _queryText = _queryMessage = null;
        _actKioskText = _actCodeText = null;
        _actKioskBox = _actCodeBox = null;
        // These three screens use the whole 1080-pixel height because Render gives them no header
        // or footer.
        bool fullFrame = s.Kind is ScreenKind.Boot or ScreenKind.Activate or ScreenKind.Idle;
        // Unknown kinds fall back to the loading view. For NoResults, "your " is cut from the
        // prompt, so "your name or email" reads "search by name or email".
        FrameworkElement content = s.Kind switch
        {
            ScreenKind.Boot or ScreenKind.Loading or ScreenKind.PrinterCheck => LoadingView(s),
            ScreenKind.Activate => ActivateView(),
            ScreenKind.Blocked => BlockedView(s),
            ScreenKind.Idle => IdleView(),
            ScreenKind.Home => HomeView(),
            ScreenKind.Category => CategoryView(),
            ScreenKind.Search => SearchView(s),
            ScreenKind.Searching => Centered(Ui.V(
                Center(Ui.Spinner(140, Theme.Blue)),
                Ui.M<TextBlock>(Ui.H(s.Message ?? "Searching…", 52, align: TextAlignment.Center, width: double.PositiveInfinity), 0, 40, 0, 0))),
            ScreenKind.Results => ResultsView(),
            ScreenKind.NoResults => MessageView("search", "info", "We couldn’t find you",
                s.Message ?? "Please check the spelling and try again. You can search by " + _ctl.SearchPrompt.Replace("your ", "") + ".",
                ("Search again", Ui.BtnKind.Primary, "search", () => { _ctl.Back(); return Task.CompletedTask; }),
                ("Start over", Ui.BtnKind.Light, null, () => { _ctl.GoHome(); return Task.CompletedTask; })),
            ScreenKind.TooMany => MessageView("user", "info", "Lots of people match that search", "Type your first name and last name together, for example “Sara Ahmed”, so we can find you.",
                ("Search again", Ui.BtnKind.Primary, "search", () => { _ctl.Back(); return Task.CompletedTask; }),
                ("Start over", Ui.BtnKind.Light, null, () => { _ctl.GoHome(); return Task.CompletedTask; })),
            ScreenKind.SearchFailed => MessageView(s.Failure == PrintFailure.Network ? "wifi-off" : "alert", "warn",
                s.Failure == PrintFailure.Network ? "Connection problem" : "Something went wrong",
                s.Failure == PrintFailure.Network ? "We couldn’t reach the event system just now. Please try again in a moment." : "We couldn’t complete your search. Please try again.",
                ("Try again", Ui.BtnKind.Primary, "refresh", () => { _ctl.Back(); return Task.CompletedTask; }),
                ("Start over", Ui.BtnKind.Light, null, () => { _ctl.GoHome(); return Task.CompletedTask; })),
            ScreenKind.DisabledParticipant => MessageView("idcard", "warn",
                "We can’t print this badge here",
                "Your registration needs a quick check by our team. Please visit " + Support + " and they’ll help you right away.",
                ("Done", Ui.BtnKind.Primary, null, () => { _ctl.GoHome(); return Task.CompletedTask; }),
                ("Back", Ui.BtnKind.Light, "arrow-left", () => { _ctl.Back(); return Task.CompletedTask; })),
            ScreenKind.Confirm => ConfirmView(s),
            ScreenKind.Printing => PrintingView(s),
            ScreenKind.Success => SuccessView(s),
            ScreenKind.PrintFailed => PrintFailedView(s),
            ScreenKind.Help => MessageView("info", "info", "Please visit the help desk",
                HelpText(s.Message) + " Please visit " + Support + " — our team will help you.",
                ("Done", Ui.BtnKind.Primary, null, () => { _ctl.GoHome(); return Task.CompletedTask; }),
                ("Back", Ui.BtnKind.Light, "arrow-left", () => { _ctl.Back(); return Task.CompletedTask; })),
            _ => LoadingView(s),
        };

        // Every screen is composed for its own design frame; the Viewbox scales it down to
        // the space it gets, never stretching the aspect.
        var host = new Grid { Width = 1920, Height = fullFrame ? 1080 : 930 };
        // The builder's element fills a 1920-wide frame: 1080 high for full-frame screens, 930
        // otherwise.
        host.Children.Add(content);
        // DownOnly never enlarges the frame. Example: on a 1366×768 display a full-frame screen
        // scales by min(1366/1920, 768/1080) ≈ 0.711.
        return new Viewbox { Stretch = Stretch.Uniform, StretchDirection = StretchDirection.DownOnly, Child = host };
    }

    /// <summary>
    /// Maps the reason codes carried in the screen message to participant wording; any other or
    /// null reason gets the generic sentence.
    /// </summary>
    private static string HelpText(string? reason) => reason switch
    {
        "print-disabled" => "Badge printing is not available at this kiosk right now.",
        "reprint-disabled" => "Reprints aren’t available at this kiosk.",
        "event-closed" or "event-disabled" => "Badge collection is closed at the moment.",
        _ => "We can’t print this badge at this kiosk.",
    };

    /// <summary>
    /// Centers horizontally only; Centered below also centers vertically.
    /// </summary>
    private static FrameworkElement Center(FrameworkElement e)
    {
        e.HorizontalAlignment = HorizontalAlignment.Center;
        return e;
    }

    private static FrameworkElement Centered(FrameworkElement e)
    {
        e.HorizontalAlignment = HorizontalAlignment.Center;
        e.VerticalAlignment = VerticalAlignment.Center;
        return e;
    }

    // ── Centered message screens ───────────────────────────────────────

    private FrameworkElement MessageView(string icon, string tone, string title, string text,
        params (string label, Ui.BtnKind kind, string? icon, Func<Task> action)[] buttons)
    {
        // Icon, title, text, then a centered row of buttons; the title and text widths bound line
        // length inside the 1920 frame.
        var content = Ui.V(
            Center(Ui.IconBadge(icon, tone, 150)),
            Ui.M<TextBlock>(Ui.H(title, 60, align: TextAlignment.Center, width: 1300), 0, 40, 0, 16),
            Ui.T(text, 32, Theme.Text2, align: TextAlignment.Center, width: 1150));
        var btns = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 56, 0, 0) };
        foreach (var b in buttons)
        {
            var btn = Ui.Btn(b.label, b.kind, b.action, b.icon, 112, 36, 380);
            // Every button after the first gets a 24-pixel left gap.
            if (btns.Children.Count > 0) btn.Margin = new Thickness(24, 0, 0, 0);
            btns.Children.Add(btn);
        }
        content.Children.Add(btns);
        // Centers every child except the button row, which already centers itself.
        foreach (var child in content.Children)
            if (child is FrameworkElement fe && !ReferenceEquals(fe, btns)) fe.HorizontalAlignment = HorizontalAlignment.Center;
        return Centered(content);
    }

    /// <summary>
    /// Boot, Loading and PrinterCheck map to step 0, 1 and 2. Example: on PrinterCheck the first two rows show
    /// green checks and the printer row a spinner.
    /// </summary>
    private FrameworkElement LoadingView(Screen s)
    {
        // top-to-bottom boot: server, event config, printer — done ✓, current spinner, next clock
        string[] labels = { "Connecting to CyroLin", "Loading event settings", "Checking the badge printer" };
        // Any other kind sent here, such as the fallback in BuildScreen, shows step 0.
        int step = s.Kind == ScreenKind.PrinterCheck ? 2 : s.Kind == ScreenKind.Loading ? 1 : 0;
        var steps = new StackPanel { Margin = new Thickness(0, 48, 0, 0), HorizontalAlignment = HorizontalAlignment.Center };
        for (var i = 0; i < labels.Length; i++)
        {
            var done = i < step;
            var current = i == step;
            FrameworkElement mark = done ? Icons.Make("check-circle", 40, Theme.Ok)
                : current ? Ui.Spinner(40, Theme.Blue) : Icons.Make("clock", 40, Theme.Text3);
            var row = Ui.Hz(20, mark, Ui.T(labels[i], 32, done ? Theme.Ok : current ? Theme.Text : Theme.Text3,
                current ? FontWeights.Bold : FontWeights.Medium));
            row.Margin = new Thickness(0, 0, 0, 20);
            steps.Children.Add(row);
        }
        var logo = new Image { Source = Packed("logo.png"), Height = 110, Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Center };
        var content = Ui.V(logo, Ui.M<TextBlock>(Ui.H("Getting this kiosk ready…", 56, align: TextAlignment.Center, width: double.PositiveInfinity), 0, 56, 0, 0), steps);
        ((FrameworkElement)content.Children[1]).HorizontalAlignment = HorizontalAlignment.Center;
        return Centered(content);
    }

    /// <summary>
    /// One-time setup by staff: the kiosk's own login ID and password are entered here.
    /// Signing in here signs out any other PC using this login. Typed characters are
    /// upper-cased and spaces are ignored.
    /// </summary>
    private FrameworkElement ActivateView()
    {
        // Navy background with a 760-pixel form column on the left and the keyboard filling the
        // rest.
        var wrap = new Grid { Background = new LinearGradientBrush(Color.FromRgb(12, 26, 61), Color.FromRgb(19, 36, 79), 45) };
        wrap.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(760) });
        wrap.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var left = new StackPanel { Margin = new Thickness(110, 0, 40, 0), VerticalAlignment = VerticalAlignment.Center };
        left.Children.Add(new Image { Source = Packed("logo-light.png"), Height = 72, Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Left });
        left.Children.Add(Ui.M<TextBlock>(Ui.T("KIOSK SETUP", 22, Theme.Cyan, FontWeights.Bold), 0, 64, 0, 12));
        left.Children.Add(Ui.H("Sign in this kiosk", 64, Theme.White));
        left.Children.Add(Ui.M<TextBlock>(Ui.T(
                "Enter the kiosk login ID and password from Badge Admin › Kiosk enabler › Kiosk logins. One PC at a time: signing in here signs out any other PC using this login.",
                26, Theme.OnNavy, width: 600), 0, 16, 0, 40));
        // Boxes are built once per render; their text is filled by RefreshActivation at the end,
        // after both references are assigned.
        var (kioskBox, kioskText) = ActField("Kiosk login ID", _actKiosk, "e.g. KSK-701", 0);
        _actKioskBox = kioskBox; _actKioskText = kioskText;
        var (codeBox, codeText) = ActField("Password", _actCode, "From Badge Admin", 1);
        _actCodeBox = codeBox; _actCodeText = codeText;
        // tap a box to type into it (touch screen)
        left.Children.Add(Ui.M<TextBlock>(Ui.T("Kiosk login ID", 22, Theme.OnNavy2, FontWeights.SemiBold), 0, 0, 0, 10));
        // Tapping a box moves focus to it so the on-screen keyboard types there.
        left.Children.Add(Ui.Tap(_actKioskBox, () => { _actFocus = 0; RefreshActivation(); }));
        left.Children.Add(Ui.M<TextBlock>(Ui.T("Password", 22, Theme.OnNavy2, FontWeights.SemiBold), 0, 28, 0, 10));
        left.Children.Add(Ui.Tap(_actCodeBox, () => { _actFocus = 1; RefreshActivation(); }));
        // The controller's last activation error is shown under the fields until the screen is
        // rebuilt without one.
        if (!string.IsNullOrEmpty(_ctl.ActivationError))
        {
            var err = new Border { Background = new SolidColorBrush(Color.FromArgb(51, 180, 35, 53)), CornerRadius = new CornerRadius(18),
                Padding = new Thickness(24, 16, 24, 16), Margin = new Thickness(0, 28, 0, 0),
                Child = Ui.Hz(16, Icons.Make("alert", 32, Theme.White), Ui.T(_ctl.ActivationError, 24, Theme.White, FontWeights.SemiBold, width: 520)) };
            left.Children.Add(err);
        }
        // The password is cleared only after the controller has left the login screen; on failure
        // it stays so staff can correct it.
        var activate = Ui.Btn("Sign in", Ui.BtnKind.Primary,
            async () => { await Run(() => _ctl.ActivateAsync(_actKiosk, _actCode)); if (_ctl.Screen.Kind != ScreenKind.Activate) _actCode = ""; },
            "key", 112, 36, 560);
        activate.Margin = new Thickness(0, 36, 0, 0);
        activate.HorizontalAlignment = HorizontalAlignment.Left;
        left.Children.Add(activate);
        // The configured server address is shown so staff can confirm which server the kiosk signs
        // in to.
        left.Children.Add(Ui.M<TextBlock>(Ui.T("Server: " + _settings.ServerUrl, 20, Theme.OnNavy2), 0, 28, 0, 0));
        Grid.SetColumn(left, 0);
        wrap.Children.Add(left);

        // The on-screen keyboard types into the focused field
        var keys = new OnScreenKeyboard(true, 100) { VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 60, 0) };
        // Keyboard presses go through the same TypeChar and BackspaceChar as the physical
        // keyboard.
        keys.Key += ch => TypeChar(ch);
        keys.Backspace += BackspaceChar;
        // "Clear" clears the focused field
        keys.Clear += () => { if (_actFocus == 0) _actKiosk = ""; else _actCode = ""; RefreshActivation(); };
        Grid.SetColumn(keys, 1);
        wrap.Children.Add(keys);

        // Styles both boxes now that their references are set.
        RefreshActivation();
        return wrap;
    }

    private (Border box, TextBlock text) ActField(string label, string value, string placeholder, int index)
    {
        // The placeholder is kept in Tag; StyleField shows it whenever the field is empty.
        var text = new TextBlock { FontSize = 40, FontWeight = FontWeights.Bold, FontFamily = Theme.Display,
            VerticalAlignment = VerticalAlignment.Center, Tag = placeholder };
        var box = new Border { Height = 100, CornerRadius = new CornerRadius(22), Padding = new Thickness(28, 0, 28, 0),
            BorderThickness = new Thickness(3), Child = text, Width = 600, HorizontalAlignment = HorizontalAlignment.Left };
        // Gives the box an accessible name for screen readers.
        AutomationProperties.SetName(box, label);
        return (box, text);
    }

    /// <summary>
    /// Also used outside this file, hence internal. Shows the placeholder when empty, otherwise the
    /// value plus a caret when focused.
    /// </summary>
    internal static void StyleField(Border box, TextBlock t, string value, bool focused, bool secret)
    {
        // Guards against the boxes not being built.
        if (box is null || t is null) return;
        box.Background = new SolidColorBrush(Color.FromArgb(26, 255, 255, 255));
        box.BorderBrush = focused ? Theme.Cyan : new SolidColorBrush(Color.FromArgb(64, 255, 255, 255));
        if (value.Length == 0) { t.Text = (string?)t.Tag; t.Foreground = Theme.OnNavy2; t.FontWeight = FontWeights.Medium; }
        else
        {
            // Secret values show only their last two characters. Example: ABC123 displays ••••23;
            // a one-character value A shows A because the slice starts at Math.Max(0, -1) = 0.
            t.Text = (secret ? new string('•', Math.Max(0, value.Length - 2)) + value[Math.Max(0, value.Length - 2)..] : value) + (focused ? "▏" : "");
            t.Foreground = Theme.White; t.FontWeight = FontWeights.Bold;
        }
    }

    private void RefreshActivation()
    {
        // Both fields are restyled so moving focus removes the caret and highlight from the other.
        StyleField(_actKioskBox!, _actKioskText!, _actKiosk, _actFocus == 0, false);
        StyleField(_actCodeBox!, _actCodeText!, _actCode, _actFocus == 1, true);
    }

    /// <summary>Typing: into the focused login field on the login screen, otherwise into the search.</summary>
    private void TypeChar(string ch)
    {
        // Every keystroke counts as activity, whichever screen it lands on.
        _ctl.Touch();
        if (_ctl.Screen.Kind == ScreenKind.Activate)
        {
            // Spaces never reach the login fields.
            if (ch == " ") return; // credentials don't carry spaces
            // Login input is upper-cased, so a typed ksk-701 becomes KSK-701.
            ch = ch.ToUpperInvariant();
            // Each login field is capped at 32 characters; further characters are dropped.
            if (_actFocus == 0) { if (_actKiosk.Length < 32) _actKiosk += ch; }
            else if (_actCode.Length < 32) _actCode += ch;
            RefreshActivation();
        }
        else SearchType(ch);
    }
    /// <summary>
    /// Removes the last character of the focused login field or of the search query; empty values
    /// stay empty.
    /// </summary>
    private void BackspaceChar()
    {
        _ctl.Touch();
        if (_ctl.Screen.Kind == ScreenKind.Activate)
        { if (_actFocus == 0) { if (_actKiosk.Length > 0) _actKiosk = _actKiosk[..^1]; } else if (_actCode.Length > 0) _actCode = _actCode[..^1]; RefreshActivation(); }
        else SearchBackspace();
    }
    /// <summary>
    /// Enter submits whichever screen it is on: sign-in on the login screen, otherwise the search.
    /// </summary>
    private Task SubmitTyped() => _ctl.Screen.Kind != ScreenKind.Activate ? _ctl.SearchAsync() : _ctl.ActivateAsync(_actKiosk, _actCode);

    private void SearchType(string ch)
    {
        // The query lives in the controller so the search stays across re-renders.
        var q = _ctl.Query;
        // Capped at 60 characters.
        if (q.Length >= 60) return;
        // no leading or double spaces
        if (ch == " " && (q.Length == 0 || q.EndsWith(' '))) return;
        // Example: with "Sara " a further space is ignored, and a space as the first character is
        // ignored too.
        _ctl.Query = q + ch;
        UpdateQuery();
    }

    /// <summary>
    /// Backspace on an empty query only refreshes the display.
    /// </summary>
    private void SearchBackspace()
    {
        if (_ctl.Query.Length > 0) _ctl.Query = _ctl.Query[..^1];
        UpdateQuery();
    }

    /// <summary>
    /// Shows "Start typing…" when empty, otherwise the query with a caret; any change hides the
    /// error message under the box.
    /// </summary>
    private void UpdateQuery()
    {
        // Null whenever the search screen is not the one shown.
        if (_queryText is null) return;
        if (_ctl.Query.Length == 0)
        {
            _queryText.Text = "Start typing…";
            _queryText.Foreground = Theme.Text3;
            _queryText.FontWeight = FontWeights.Medium;
        }
        else
        {
            _queryText.Text = _ctl.Query + "▏";
            _queryText.Foreground = Theme.Ink;
            _queryText.FontWeight = FontWeights.Bold;
        }
        if (_queryMessage is not null) _queryMessage.Visibility = Visibility.Collapsed;
    }

    // ── Blocked ─────────────────────────────────────────────────────────

    private FrameworkElement BlockedView(Screen s)
    {
        // Wording, icon and tone come from ScreenRules, given the block reason, event name, kiosk
        // code, last printer and staff detail.
        var t = ScreenRules.Describe(s.Blocked.GetValueOrDefault(), _ctl.Blocked.EventName, _ctl.Config?.Kiosk.KioskCode, _ctl.LastPrinterName, s.StaffDetail);
        // The staff-only text is stored for the staff panel's Last issue row.
        _staffDetail = t.Staff;
        var content = Ui.V(
            Center(Ui.IconBadge(t.Icon, t.Tone, 160)),
            Ui.M<TextBlock>(Ui.H(t.Title, 64, align: TextAlignment.Center, width: 1400), 0, 44, 0, 18),
            Ui.T(t.Text, 34, Theme.Text2, align: TextAlignment.Center, width: 1200),
            Ui.M<TextBlock>(Ui.T("Need help? Please visit " + Support + ".",
                28, Theme.Text3, align: TextAlignment.Center, width: 1200), 0, 28, 0, 0));
        // Every child is centered, including the title wrapped in a margin helper.
        foreach (var child in content.Children) ((FrameworkElement)child).HorizontalAlignment = HorizontalAlignment.Center;
        // Retry reruns the whole startup through Run.
        var retry = Ui.Btn("Retry now", Ui.BtnKind.Light, () => Run(() => _ctl.StartAsync()), "refresh", 96, 30, 0);
        retry.Margin = new Thickness(0, 56, 0, 0);
        retry.HorizontalAlignment = HorizontalAlignment.Center;
        content.Children.Add(retry);
        return Centered(content);
    }

    // ── Home ────────────────────────────────────────────────────────────

    private FrameworkElement IdleView()
    {
        // Also works before activation: without a config it shows "Welcome" and the default call
        // to action on plain navy.
        var cfg = _ctl.Config;
        var grid = new Grid { Background = Theme.Navy };
        // The background banner prefers the kiosk's header asset over the event banner, and only
        // with event branding on.
        var banner = cfg is not null && cfg.Config.UseEventBranding ? _assets.Get(cfg.Config.HeaderAssetId ?? cfg.Event.BannerAssetId) : null;
        if (banner is not null)
        {
            grid.Children.Add(new Image { Source = banner, Stretch = Stretch.UniformToFill, Opacity = 0.35 });
            grid.Children.Add(new Border { Background = new LinearGradientBrush(Color.FromArgb(102, 12, 26, 61), Color.FromArgb(242, 12, 26, 61), 90) });
        }
        // Same logo fallback as the header: kiosk logo, event logo, then the packaged light logo.
        var logo = (cfg is not null && cfg.Config.UseEventBranding ? _assets.Get(cfg.Config.LogoAssetId ?? cfg.Event.LogoAssetId) : null) ?? Packed("logo-light.png");
        // The idle call-to-action pulses gently and goes still under reduced motion;
        // either way a touch anywhere wakes the kiosk.
        var cta = Ui.T(cfg?.Config.IdleMessage ?? "Touch anywhere to begin", 48, Theme.White, FontWeights.Bold, wrap: true, align: TextAlignment.Center, width: double.PositiveInfinity);
        // Opacity pulses between 1 and 0.45 every 1.4 s, reversing forever; skipped when reduce
        // motion is on.
        if (!Theme.ReduceMotion) cta.BeginAnimation(UIElement.OpacityProperty,
            new DoubleAnimation(1, .45, new Duration(TimeSpan.FromSeconds(1.4))) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever });
        var content = Ui.V(
            new Image { Source = logo, Height = 180, MaxWidth = 700, Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Center },
            Ui.M<TextBlock>(Ui.H(cfg?.Event.Name ?? "Welcome", 88, Theme.White, align: TextAlignment.Center, width: 1600), 0, 64, 0, 16),
            cfg is not null && cfg.Config.ShowDates ? Ui.T(cfg.Event.DateRange + (cfg.Config.ShowVenue && !string.IsNullOrEmpty(cfg.Event.Venue) ? "   ·   " + cfg.Event.Venue : ""),
                34, Theme.OnNavy, FontWeights.Medium, align: TextAlignment.Center, width: double.PositiveInfinity) : null,
            Ui.M<Border>(new Border { Background = new SolidColorBrush(Color.FromArgb(38, 255, 255, 255)), CornerRadius = new CornerRadius(60), Padding = new Thickness(64, 28, 64, 28),
                Child = Ui.Hz(24, Icons.Make("idcard", 56, Theme.White), cta) }, 0, 96, 0, 0));
        // Centers each child of the stack.
        foreach (var child in content.Children) ((FrameworkElement)child).HorizontalAlignment = HorizontalAlignment.Center;
        grid.Children.Add(Centered(content));
        // a transparent tap layer covering the whole screen wakes the kiosk from anywhere
        var tap = Ui.Tap(new Border { Background = Brushes.Transparent }, () => _ctl.WakeFromIdle());
        // Stretching the content lets the transparent border fill the whole screen, so a tap
        // anywhere wakes the kiosk.
        tap.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        tap.VerticalContentAlignment = VerticalAlignment.Stretch;
        AutomationProperties.SetName(tap, "Touch to begin");
        // Added last so it lies above all the other content and receives every tap.
        grid.Children.Add(tap);
        return grid;
    }

    private FrameworkElement HomeView()
    {
        // A default KioskConfig stands in when no config is loaded, so the page still builds.
        var c = _ctl.Config?.Config ?? new KioskConfig();
        var grid = new Grid { Margin = new Thickness(140, 0, 140, 0) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.25, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // Find my badge starts the controller's flow.
        var find = Ui.Btn("Find my badge", Ui.BtnKind.Primary, () => { _ctl.Start(); return Task.CompletedTask; }, "search", 150, 48, 640);
        find.HorizontalAlignment = HorizontalAlignment.Left;
        // The QR hint and the camera button depend on AllowQrScan and CameraScanOffered; without
        // QR scanning the hint becomes a time estimate.
        var left = Ui.V(
            Ui.T("SELF-SERVICE BADGE PRINTING", 24, Theme.Blue, FontWeights.Bold),
            Ui.M<TextBlock>(Ui.H(c.WelcomeTitle, 96, width: 950), 0, 16, 0, 24),
            Ui.T(c.WelcomeMessage, 36, Theme.Text2, width: 900),
            Ui.M<Button>(find, 0, 64, 0, 0),
            CameraScanOffered ? Ui.M<Button>(AlignLeft(CameraButton(120, 40, 640)), 0, 20, 0, 0) : null,
            Ui.M<StackPanel>(Ui.Hz(14, Icons.Make(c.AllowQrScan ? "qr" : "clock", 30, Theme.Text3),
                Ui.T(c.AllowQrScan ? (CameraScanOffered ? "Have your registration email? Scan its QR code with the camera." : "Or scan the QR code from your registration email") : "It takes less than a minute", 26, Theme.Text3, FontWeights.Medium)), 0, 28, 0, 0));
        left.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(left, 0);
        grid.Children.Add(left);

        // A decorative badge card tilted by −4 degrees around its center, with a soft shadow.
        var card = new Border
        {
            Width = 420, Height = 560, CornerRadius = new CornerRadius(36), Background = Theme.White,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            RenderTransform = new RotateTransform(-4), RenderTransformOrigin = new Point(0.5, 0.5),
            Effect = new DropShadowEffect { BlurRadius = 60, ShadowDepth = 20, Opacity = 0.18, Color = Color.FromRgb(10, 23, 51) },
            Child = BadgeIllustration(),
        };
        Grid.SetColumn(card, 1);
        grid.Children.Add(card);
        return grid;
    }

    /// <summary>
    /// Sets left alignment and returns the same element so it can be used inline.
    /// </summary>
    private static T AlignLeft<T>(T el) where T : FrameworkElement { el.HorizontalAlignment = HorizontalAlignment.Left; return el; }

    private FrameworkElement BadgeIllustration()
    {
        // A stylised badge card: banner, photo, name bar, code
        var host = new Grid();
        // A 150-pixel colored band on top, the body below.
        host.RowDefinitions.Add(new RowDefinition { Height = new GridLength(150) });
        host.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        host.Children.Add(new Border { CornerRadius = new CornerRadius(36, 36, 0, 0),
            Background = new LinearGradientBrush(Color.FromRgb(30, 79, 216), Color.FromRgb(106, 43, 217), 0) });
        var body = Ui.V(
            Center(new Border { Width = 150, Height = 150, CornerRadius = new CornerRadius(75), Background = Theme.Blue50, Margin = new Thickness(0, -75, 0, 0),
                BorderBrush = Theme.White, BorderThickness = new Thickness(8), Child = Icons.Make("user", 70, Theme.Blue) }),
            Center(Ui.M<Border>(new Border { Width = 260, Height = 30, CornerRadius = new CornerRadius(15), Background = Theme.Ink }, 0, 36, 0, 0)),
            Center(Ui.M<Border>(new Border { Width = 180, Height = 22, CornerRadius = new CornerRadius(11), Background = Theme.Line }, 0, 18, 0, 0)),
            Center(Ui.M<Border>(new Border { Width = 120, Height = 120, CornerRadius = new CornerRadius(12), BorderBrush = Theme.Ink, BorderThickness = new Thickness(6),
                Child = Icons.Make("idcard", 60, Theme.Ink) }, 0, 40, 0, 0)));
        Grid.SetRow(body, 1);
        host.Children.Add(body);
        return host;
    }

    // ── Objects ─────────────────────────────────────────────────────────

    private FrameworkElement CategoryView()
    {
        // Without a config the list is empty and only the heading and Back button remain.
        var objects = _ctl.Config?.Objects ?? new List<ObjectInfo>();
        // Columns track the number of badge types, limited to 1–3. Example: 2 types give 2
        // columns, 5 types give 3 columns in two rows, 0 gives 1.
        var grid = new UniformGrid { Columns = Math.Clamp(objects.Count, 1, 3), HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 48, 0, 0) };
        foreach (var o in objects)
        {
            // Falls back to blue when the badge type's color cannot be turned into a brush.
            var color = BadgeRenderer.BrushOf(o.Color, Theme.Blue);
            var tile = new Border
            {
                Width = 480, Height = 300, Margin = new Thickness(18), CornerRadius = new CornerRadius(32),
                Background = Theme.White, BorderBrush = Theme.Line, BorderThickness = new Thickness(2), Padding = new Thickness(40),
                Effect = new DropShadowEffect { BlurRadius = 30, ShadowDepth = 8, Opacity = 0.10, Color = Color.FromRgb(10, 23, 51) },
                Child = Ui.V(
                    new Border { Width = 96, Height = 96, CornerRadius = new CornerRadius(24), Background = color, HorizontalAlignment = HorizontalAlignment.Left,
                        Child = Icons.Make("idcard", 52, Theme.White) },
                    Ui.M<TextBlock>(Ui.H(string.IsNullOrWhiteSpace(o.DisplayName) ? o.Name : o.DisplayName, 40, align: TextAlignment.Left, width: 400), 0, 32, 0, 8),
                    Ui.T("Tap to continue", 24, Theme.Text3, FontWeights.Medium)),
            };
            // Tapping a tile hands the chosen badge type id to the controller.
            grid.Children.Add(Ui.Tap(tile, () => _ctl.SelectCategory(o.Id)));
        }
        var back = Ui.Btn("Back", Ui.BtnKind.Light, () => { _ctl.Back(); return Task.CompletedTask; }, "arrow-left", 96, 30, 0);
        back.HorizontalAlignment = HorizontalAlignment.Center; back.Margin = new Thickness(0, 48, 0, 0);
        return Centered(Ui.V(
            Center(Ui.H("What kind of badge are you collecting?", 60, align: TextAlignment.Center, width: double.PositiveInfinity)),
            Center(Ui.M<TextBlock>(Ui.T("Choose one to continue.", 32, Theme.Text2, width: double.PositiveInfinity), 0, 12, 0, 0)),
            grid, back));
    }

    // ── Participant search ─────────────────────────────────────────────

    private FrameworkElement SearchView(Screen s)
    {
        // Form on the left, on-screen keyboard in an auto-sized column on the right.
        var grid = new Grid { Margin = new Thickness(100, 0, 80, 0) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var left = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 56, 0) };
        // The chosen badge type is shown as a chip only when the config offers more than one.
        if (_ctl.SelectedObject is { } chosen && (_ctl.Config?.Objects.Count ?? 0) > 1)
        { var chip = new Border { Background = Theme.Blue50, CornerRadius = new CornerRadius(20), Padding = new Thickness(20, 8, 20, 8), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 20),
            Child = Ui.T(string.IsNullOrWhiteSpace(chosen.DisplayName) ? chosen.Name : chosen.DisplayName, 24, Theme.Blue, FontWeights.Bold) };
        left.Children.Add(chip); }
        left.Children.Add(Ui.H("Find your badge", 64));
        left.Children.Add(Ui.M<TextBlock>(Ui.T("Type " + _ctl.SearchPrompt + ".", 32, Theme.Text2, width: 680), 0, 12, 0, 36));
        // Long queries are trimmed with an ellipsis instead of wrapping.
        _queryText = new TextBlock { FontSize = 48, FontFamily = Theme.Display, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        var box = new Border
        {
            Height = 124, CornerRadius = new CornerRadius(28), Background = Theme.White,
            BorderBrush = Theme.Blue, BorderThickness = new Thickness(4), Padding = new Thickness(32, 0, 32, 0),
            Child = Ui.Hz(20, Icons.Make("search", 48, Theme.Text3), _queryText),
        };
        AutomationProperties.SetName(box, "Search text");
        left.Children.Add(box);
        // The controller's message for this screen, shown under the box in red.
        _queryMessage = Ui.T(s.Message ?? "", 28, Theme.Bad, FontWeights.SemiBold, width: 680);
        _queryMessage.Margin = new Thickness(8, 18, 0, 0);
        _queryMessage.Visibility = string.IsNullOrEmpty(s.Message) ? Visibility.Collapsed : Visibility.Visible;
        left.Children.Add(_queryMessage);
        // Search goes through Run so a failure shows the error overlay.
        var search = Ui.Btn("Search", Ui.BtnKind.Primary, () => Run(() => _ctl.SearchAsync()), "search", 124, 40, 0);
        search.Margin = new Thickness(0, 40, 0, 0);
        left.Children.Add(search);
        var back = Ui.Btn("Back", Ui.BtnKind.Ghost, () => { _ctl.Back(); return Task.CompletedTask; }, "arrow-left", 96, 30, 0);
        back.HorizontalAlignment = HorizontalAlignment.Left;
        back.Margin = new Thickness(0, 16, 0, 0);
        // With camera scanning on, the camera button sits beside Back.
        if (CameraScanOffered)
        {
            var camera = CameraButton(96, 30, 0);
            camera.Margin = new Thickness(16, 16, 0, 0);
            left.Children.Add(Ui.Hz(0, back, camera));
        }
        else left.Children.Add(back);
        Grid.SetColumn(left, 0);
        grid.Children.Add(left);

        // On-screen keys share the physical keyboard's path; Clear empties the controller's query.
        var keys = new OnScreenKeyboard(false, 96) { VerticalAlignment = VerticalAlignment.Center };
        keys.Key += ch => TypeChar(ch);
        keys.Backspace += BackspaceChar;
        keys.Clear += () => { _ctl.Query = ""; UpdateQuery(); };
        Grid.SetColumn(keys, 1);
        grid.Children.Add(keys);
        // Fills the query box for the first time.
        UpdateQuery();
        // UpdateQuery just hid the message, so a message that came with this screen is made
        // visible again.
        if (!string.IsNullOrEmpty(s.Message)) _queryMessage!.Visibility = Visibility.Visible;
        return grid;
    }

    // ── Camera QR scanning ──────────────────────────────────────────────

    /// <summary>Camera scanning is offered when this PC allows it and the kiosk's config allows QR scans.</summary>
    private bool CameraScanOffered => _settings.CameraScan && (_ctl.Config?.Config.AllowQrScan ?? false);

    /// <summary>
    /// The same button with different sizes on the home and search screens.
    /// </summary>
    private Button CameraButton(double height = 150, double fontSize = 44, double minWidth = 0) =>
        Ui.Btn("Scan my QR code", Ui.BtnKind.Light,
            () => ShowCameraScanAsync(false), "qr", height, fontSize, minWidth);

    /// <summary>
    /// Scans the participant's registration QR code with the kiosk camera and sends it
    /// through the same lookup as a barcode-wedge scan. The staff test shows the text that
    /// was read in the staff panel instead. The screen closes itself after the configured
    /// timeout (15–180 s).
    ///
    /// Camera permission (Windows 10/11): Settings → Privacy & security → Camera →
    /// Camera access ON → Let desktop apps access your camera ON.
    /// </summary>
    private async Task ShowCameraScanAsync(bool staffTest)
    {
        // Only one camera session at a time.
        if (_camera is not null) return;
        // Participant requests are refused when camera scanning is off; the staff test ignores
        // that setting.
        if (!staffTest && !CameraScanOffered) return;
        _ctl.Touch();

        var previewHost = new Image
        {
            Stretch = Stretch.UniformToFill,
            RenderTransformOrigin = new Point(.5, .5),
        };
        // mirrored like a selfie camera when configured
        if (_settings.CameraMirror) previewHost.RenderTransform = new ScaleTransform(-1, 1);
        // Status text is replaced once the camera starts or fails.
        var status = Ui.T("Starting the camera…", 30, Theme.Text2, FontWeights.SemiBold,
            align: TextAlignment.Center, width: 960);
        // shown until the first preview frame arrives
        var loading = Ui.Spinner(96, Theme.White);
        loading.HorizontalAlignment = HorizontalAlignment.Center;
        loading.VerticalAlignment = VerticalAlignment.Center;
        // A 16:9 view, 1040×585, with the navy background, preview, spinner and a 400-pixel frame
        // stacked on top of one another.
        var viewFinder = new Grid { Width = 1040, Height = 585, ClipToBounds = true };
        viewFinder.Children.Add(new Border { Background = Theme.Navy });
        viewFinder.Children.Add(previewHost);
        viewFinder.Children.Add(loading);
        // view-finder frame
        viewFinder.Children.Add(new Border
        {
            Width = 400,
            Height = 400,
            BorderBrush = Theme.White,
            BorderThickness = new Thickness(6),
            CornerRadius = new CornerRadius(28),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Opacity = 0.9,
        });
        var photo = new Border
        {
            CornerRadius = new CornerRadius(28),
            ClipToBounds = true,
            Child = viewFinder,
            Margin = new Thickness(0, 28, 0, 20),
        };
        // A rounded clip with the same 28-pixel radius as the border, since ClipToBounds alone
        // clips to a plain rectangle.
        photo.Clip = new RectangleGeometry(new Rect(0, 0, 1040, 585), 28, 28);
        // Example: a configured timeout of 5 s becomes 15 s, 300 s becomes 180 s.
        var secondsLeft = Math.Clamp(_settings.CameraTimeoutSeconds, 15, 180);
        var countdown = Ui.T("", 24, Theme.Text3, FontWeights.Medium, align: TextAlignment.Center,
            width: double.PositiveInfinity);

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 20, 0, 0),
        };
        // Participants get a Search by name button unless they came from the search screen.
        if (!staffTest && _ctl.Screen.Kind != ScreenKind.Search)
        {
            var byName = Ui.Btn("Search by name", Ui.BtnKind.Light,
                () => { HideOverlay(); _ctl.Start(); return Task.CompletedTask; }, "search", 100, 32, 380);
            byName.Margin = new Thickness(0, 0, 20, 0);
            actions.Children.Add(byName);
        }
        // In the staff test, closing returns to the staff panel.
        actions.Children.Add(Ui.Btn(staffTest ? "Close" : "Cancel", Ui.BtnKind.Ghost,
            () => { HideOverlay(); if (staffTest) ShowStaffPanel(); return Task.CompletedTask; },
            "x", 100, 32, 300));

        var content = Ui.V(
            Ui.H(staffTest ? "Camera test" : "Scan your QR code",
                56, align: TextAlignment.Center, width: double.PositiveInfinity),
            Ui.M<TextBlock>(Ui.T(
                staffTest
                    ? "Hold any QR code up to the camera. The text that is read is shown in the staff panel."
                    : "Hold the QR code from your registration email up to the camera, inside the frame.",
                30, Theme.Text2, align: TextAlignment.Center, width: 980), 0, 12, 0, 0), photo, status, countdown, actions);
        foreach (var child in content.Children)
            ((FrameworkElement)child).HorizontalAlignment = HorizontalAlignment.Center;
        // The overlay is shown before the camera starts, so the spinner covers the wait.
        SetOverlay(OverlayKind.Camera, Ui.Card(content, padding: 48));

        // _camera is set before the await so a second request returns early and StopCamera can
        // cancel this start.
        var cam = _camera = new CameraQrScanner(Dispatcher, _settings.CameraMirror);
        // The first preview frame hides the spinner.
        cam.PreviewReady += img => { previewHost.Source = img; loading.Visibility = Visibility.Collapsed; };
        cam.Decoded += code => OnCameraCode(code, staffTest);
        var start = await cam.StartAsync(_settings.CameraName);
        // If the overlay was closed or replaced while starting, StopCamera has already cleared
        // _camera; this instance is disposed and nothing else runs.
        if (!ReferenceEquals(_camera, cam)) { await cam.DisposeAsync(); return; }
        // On failure the status goes to the staff panel row, the last error and the log, the
        // camera is released and the participant is told to search by name.
        if (start.Status != CameraStartStatus.Started)
        {
            _cameraInfo = $"{start.Status}{(start.CameraName is null ? "" : " (" + start.CameraName + ")")} — {start.StaffHint}";
            _lastError = "Camera: " + start.StaffHint;
            App.Log("Camera: " + _cameraInfo + (start.Detail is null ? "" : " | " + start.Detail));
            StopCamera();
            loading.Visibility = Visibility.Collapsed;
            status.Text = staffTest ? start.StaffHint
                : start.Status == CameraStartStatus.AccessDenied
                    ? "The camera is not available at this kiosk right now. Please search by your name instead."
                    : "We couldn’t start the camera. Please search by your name instead.";
            status.Foreground = Theme.Bad;
            countdown.Text = "";
            return;
        }
        // Recorded for the staff panel's camera row.
        _cameraInfo = "Working — " + start.CameraName;
        status.Text = "Looking for a QR code…";
        countdown.Text = $"This screen closes in {secondsLeft} seconds.";

        // Safety timeout: an open camera screen counts as activity, but never stays open
        _cameraTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        // Each second also counts as activity, so the inactivity prompt does not appear over an
        // open camera. Example: with 30 s the screen closes on the 30th tick.
        _cameraTimer.Tick += (_, _) =>
        {
            _ctl.Touch();
            secondsLeft--;
            countdown.Text = $"This screen closes in {secondsLeft} seconds.";
            if (secondsLeft <= 0)
            {
                HideOverlay();
                // A staff test returns to the staff panel when it times out.
                if (staffTest) ShowStaffPanel();
            }
        };
        _cameraTimer.Start();
    }

    private void OnCameraCode(string code, bool staffTest)
    {
        // Once the camera overlay has closed, through a scan, a timeout or Cancel, late decoded
        // codes are ignored.
        if (_overlay != OverlayKind.Camera) return; // a late decode after close/scan must not act
        // Closing the overlay stops the camera before the code is used.
        HideOverlay();
        if (staffTest)
        {
            // Codes longer than 60 characters are cut with an ellipsis in the staff panel row.
            _cameraInfo = $"Working — last code read: {(code.Length > 60 ? code[..60] + "…" : code)}";
            ShowStaffPanel();
            // Written after ShowStaffPanel because that call creates the message label
            // StaffMessage writes into.
            StaffMessage("Camera OK. QR code read: " + code);
            return;
        }
        // Participant scan: identical in effect to a barcode-wedge scan
        _ = Run(() => _ctl.ScanAsync(code));
    }

    /// <summary>Releases the webcam if one is open. Safe to call repeatedly.</summary>
    private void StopCamera()
    {
        // Fields are cleared first, so a second call finds nothing to stop.
        _cameraTimer?.Stop();
        _cameraTimer = null;
        // Disposal is not awaited; its failure is only logged.
        var cam = _camera;
        _camera = null;
        // disposal runs in the background; a failure is only logged
        cam?.DisposeAsync().AsTask().ContinueWith(t => { if (t.Exception is not null) App.Log("Camera: " + t.Exception.GetBaseException().Message); });
    }

    private void OpenCameraSettings()
    {
        // The Windows camera privacy page opens through the shell.
        try
        {
            // Settings is a normal window — keeping this one Topmost would bury the dialog below it
            Topmost = false;
            Process.Start(new ProcessStartInfo("ms-settings:privacy-webcam") { UseShellExecute = true });
            StaffMessage("Windows camera settings opened. Switch on \"Camera access\" and \"Let desktop apps access your camera\", then press Test camera.");
        }
        catch (Exception ex) { StaffMessage("Could not open the camera settings: " + ex.Message, true); }
    }
}
