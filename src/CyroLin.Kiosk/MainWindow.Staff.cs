/*
 * Implements the staff side: a PIN pad with a lockout after repeated failures, a staff panel of
 * diagnostics rows and action buttons, and the test tools behind them. The PIN pad opens from the
 * corner taps or the keyboard shortcut; a correct PIN replaces it with the panel, and the panel's
 * messages go to _staffMsg, which exists only once the panel is built. Test prints and the XPS
 * export use the first badge type of the active config with generated sample values. Shared
 * helpers here, such as Support and ScanAllowedOn, are also used by the participant screens.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using CyroLin.Kiosk.Core;
using CyroLin.Kiosk.Services;
using CyroLin.Kiosk.Views;

namespace CyroLin.Kiosk;

/// <summary>Staff PIN with lockout, the staff panel and its test tools.</summary>
public partial class MainWindow
{
    /// <summary>
    /// Staff-only detail from the last blocked or failed screen, shown as the panel's Last issue
    /// row.
    /// </summary>
    private string? _staffDetail;
    /// <summary>
    /// Digits typed on the PIN pad; cleared on every check and every time the pad opens.
    /// </summary>
    private string _pin = "";
    /// <summary>
    /// Failed checks since the last success or lockout.
    /// </summary>
    private int _pinFails;
    /// <summary>
    /// MinValue means no lockout is active.
    /// </summary>
    private DateTime _pinLockedUntil = DateTime.MinValue;
    private TextBlock? _pinDots, _pinMsg, _staffMsg;

    /// <summary>
    /// Fallback order: the loaded config's support contact, then the one from the blocked state,
    /// then a generic desk.
    /// </summary>
    private string Support { get => _ctl.Config?.SupportContact ?? _ctl.Blocked.SupportContact ?? "the registration desk"; }

    /// <summary>The success-screen countdown as one sentence, so it is never a bare number.</summary>
    private static string CountdownText(int s) =>
        $"Returning to the start screen in {s} second{(s == 1 ? "" : "s")}";

    // ── Staff PIN ───────────────────────────────────────────────────────

    private void ShowStaffPin()
    {
        // Never opens twice, and never over the staff panel.
        if (_overlay is OverlayKind.StaffPin or OverlayKind.StaffPanel) return;
        // Not shown while the controller reports a transaction in progress.
        if (_ctl.IsMidTransaction) return; // never interrupt a participant mid-print
        _pin = "";
        _pinDots = Ui.T("", 64, Theme.Ink, FontWeights.ExtraBold, wrap: true, align: TextAlignment.Center, width: double.PositiveInfinity);
        _pinDots.MinHeight = 80;
        _pinMsg = Ui.T("", 24, Theme.Bad, FontWeights.SemiBold, align: TextAlignment.Center, width: 560);

        // Three columns give rows 1–3, 4–6, 7–9 and then Clear, 0, ⌫.
        var digits = new UniformGrid { Columns = 3, Width = 540, Margin = new Thickness(0, 24, 0, 0) };
        foreach (var key in new[] { "1", "2", "3", "4", "5", "6", "7", "8", "9", "Clear", "0", "⌫" })
        {
            var pad = new Border { Height = 100, Margin = new Thickness(8), CornerRadius = new CornerRadius(20), Background = Theme.Bg, BorderBrush = Theme.Line, BorderThickness = new Thickness(2),
                Child = new TextBlock { Text = key, FontSize = key.Length > 1 ? 28 : 40, FontWeight = FontWeights.Bold, FontFamily = Theme.Display, Foreground = Theme.Ink, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } };
            digits.Children.Add(Ui.Tap(pad, () => PinKey(key)));
        }
        // Unlock checks the PIN; there is no automatic check on length.
        var unlock = Ui.Btn("Unlock", Ui.BtnKind.Primary, () => { CheckPin(); return Task.CompletedTask; }, "key", 100, 32, 260);
        var cancel = Ui.Btn("Cancel", Ui.BtnKind.Light, () => { HideOverlay(); return Task.CompletedTask; }, null, 100, 32, 240);
        cancel.Margin = new Thickness(20, 0, 0, 0);
        var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 24, 0, 0) };
        row.Children.Add(unlock);
        row.Children.Add(cancel);

        var content = Ui.V(
            Ui.IconBadge("shield", "violet", 110),
            Ui.M<TextBlock>(Ui.H("Staff access", 48, align: TextAlignment.Center, width: double.PositiveInfinity), 0, 24, 0, 4),
            Ui.T("Enter the staff PIN.", 26, Theme.Text2, align: TextAlignment.Center, width: double.PositiveInfinity),
            Ui.M<TextBlock>(_pinDots, 0, 16, 0, 0),
            _pinMsg,
            digits, row);
        foreach (var child in content.Children) ((FrameworkElement)child).HorizontalAlignment = HorizontalAlignment.Center;
        // RefreshPin fills the dashes and, during a lockout, the remaining time.
        SetOverlay(OverlayKind.StaffPin, Ui.Card(content, padding: 56));
        RefreshPin();
    }

    private void PinKey(string key)
    {
        // Clear empties the PIN, ⌫ removes one digit, and input stops at 12 digits.
        if (key == "Clear") _pin = "";
        else if (key == "⌫") { if (_pin.Length > 0) _pin = _pin[..^1]; }
        else if (_pin.Length < 12) _pin += key;
        RefreshPin();
    }

    private void RefreshPin()
    {
        // Empty shows four dashes; otherwise one dot per digit, never the digits.
        if (_pinDots is not null) _pinDots.Text = _pin.Length == 0 ? "– – – –" : new string('●', _pin.Length);
        // The remaining lockout time is rounded up. Example: 12.3 s left shows 13 seconds.
        if (_pinMsg is not null && DateTime.UtcNow < _pinLockedUntil)
            _pinMsg.Text = $"Too many attempts. Try again in {(int)Math.Ceiling((_pinLockedUntil - DateTime.UtcNow).TotalSeconds)} seconds.";
    }

    private void CheckPin()
    {
        // During a lockout the PIN is not checked at all.
        if (DateTime.UtcNow < _pinLockedUntil) { RefreshPin(); return; }
        // The comparison itself happens in the settings.
        if (_settings.CheckPin(_pin))
        {
            _pinFails = 0;
            _pin = "";
            ShowStaffPanel();
            return;
        }
        // A wrong PIN is always cleared.
        _pin = "";
        _pinFails++;
        // The fifth failure locks the pad for 60 s and resets the count, so the next lockout needs
        // five more failures.
        if (_pinFails >= 5) { _pinFails = 0; _pinLockedUntil = DateTime.UtcNow.AddSeconds(60); App.Log("Staff PIN locked after 5 failed attempts"); }
        // With no PIN hash configured every attempt fails, and the message says so; during a
        // lockout RefreshPin then replaces it with the countdown.
        if (_pinMsg is not null) _pinMsg.Text = string.IsNullOrEmpty(_settings.StaffPinSha256) ? "No staff PIN is configured in appsettings.json." : "That PIN is not correct.";
        RefreshPin();
    }

    // ── Staff panel ─────────────────────────────────────────────────────

    private void ShowStaffPanel()
    {
        // Works before activation too; missing values show as "—" or "Not activated".
        var cfg = _ctl.Config;
        var grid = new Grid { Margin = new Thickness(0, 32, 0, 0) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(320) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Label and value pairs, filled in order.
        var rows = new List<(string k, string v)>
        {
            ("Kiosk", cfg is null ? "Not activated" : cfg.Kiosk.KioskCode + " — " + cfg.Kiosk.Name),
            ("Event", cfg?.Event.Name ?? _ctl.Blocked.EventName ?? "—"),
            ("Server", _settings.ServerUrl),
            ("App version", _settings.AppVersion),
            ("Config version", cfg?.ConfigVersion?.Length > 12 ? cfg.ConfigVersion[..12] : cfg?.ConfigVersion ?? "—"),
            ("Screen", _ctl.Screen.Kind.ToString()),
            ("Camera scan",
                !_settings.CameraScan ? "Switched off on this PC (appsettings.json \"CameraScan\")"
                : (cfg?.Config.AllowQrScan ?? false) ? (_cameraInfo ?? "On — press Test camera to check the camera and its Windows permission")
                : "Off — switch on \"Allow QR scan\" for this kiosk in Badge Admin"),
        };
        // One row per badge type with its printer, its Windows queue and the state reported for
        // that queue.
        if (cfg is not null)
            foreach (var ob in cfg.Objects)
            {
                var st = _printerStatus.GetState(ob.Printer.WindowsName);
                rows.Add(("Printer · " + (string.IsNullOrWhiteSpace(ob.DisplayName) ? ob.Name : ob.DisplayName),
                    $"{ob.Printer.Name} ({ob.Printer.WindowsName ?? "no Windows queue"}) — {st}"));
            }
        // Last issue and last error rows appear only when they have text.
        if (!string.IsNullOrEmpty(_staffDetail)) rows.Add(("Last issue", _staffDetail!));
        if (!string.IsNullOrEmpty(_lastError)) rows.Add(("Last error", _lastError!));

        // Each diagnostics row is a fixed-width label column plus a value column
        for (var i = 0; i < rows.Count; i++)
        {
            // One auto-height grid row per entry, label in column 0 and value in column 1.
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var k = Ui.T(rows[i].k, 24, Theme.Text3, FontWeights.SemiBold);
            k.Margin = new Thickness(0, 0, 0, 14);
            var v = Ui.T(rows[i].v, 24, Theme.Ink, FontWeights.SemiBold, width: 900);
            v.Margin = new Thickness(0, 0, 0, 14);
            Grid.SetRow(k, i);
            Grid.SetRow(v, i);
            Grid.SetColumn(v, 1);
            grid.Children.Add(k);
            grid.Children.Add(v);
        }

        // Replaced on each panel build; StaffMessage writes into it.
        _staffMsg = Ui.T("", 24, Theme.Blue, FontWeights.SemiBold, width: 1200);
        _staffMsg.Margin = new Thickness(0, 20, 0, 0);

        var actions = new WrapPanel { Margin = new Thickness(0, 24, 0, 0), MaxWidth = 1300 };
        // Each button gets the same right and bottom gap in the wrapping row.
        void Add(Button b) { b.Margin = new Thickness(0, 0, 16, 16); actions.Children.Add(b); }
        // Retry closes the panel and reruns startup.
        Add(Ui.Btn("Retry checks", Ui.BtnKind.Primary, async () => { HideOverlay(); await Run(() => _ctl.StartAsync()); }, "refresh", 88, 26, 0));
        Add(Ui.Btn("Test print", Ui.BtnKind.Light, () => TestPrintAsync(false), "printer", 88, 26, 0));
        Add(Ui.Btn("Test print to PDF", Ui.BtnKind.Light, () => TestPrintAsync(true), "printer", 88, 26, 0));
        // true WPF rendering → XPS document file
        Add(Ui.Btn("Save test badge (XPS)", Ui.BtnKind.Light, SaveTestBadgeAsync, "idcard", 88, 26, 0));
        Add(Ui.Btn("Test camera", Ui.BtnKind.Light, () => ShowCameraScanAsync(true), "camera", 88, 26, 0));
        Add(Ui.Btn("Camera settings", Ui.BtnKind.Light, () => { OpenCameraSettings(); return Task.CompletedTask; }, "settings", 88, 26, 0));
        // Prefills the current login ID, clears the password and focuses it before signing out, so
        // the login screen is ready for the password.
        Add(Ui.Btn("Re-activate kiosk", Ui.BtnKind.Violet, async () =>
        {
            HideOverlay();
            _actKiosk = cfg?.Kiosk.KioskCode ?? "";
            _actCode = "";
            _actFocus = 1;
            await Run(() => _ctl.SignOutAsync());
        }, "key", 88, 26, 0));
        // Sets the flag that lets Window_Closing allow the close.
        Add(Ui.Btn("Exit kiosk", Ui.BtnKind.Light, () => { _allowClose = true; Close(); return Task.CompletedTask; }, "power", 88, 26, 0));
        Add(Ui.Btn("Close", Ui.BtnKind.Ghost, () => { HideOverlay(); return Task.CompletedTask; }, "x", 88, 26, 0));

        var content = Ui.V(
            Ui.Hz(24, Ui.IconBadge("settings", "violet", 96),
                Ui.V(Ui.H("Staff options", 48), Ui.T("Diagnostics and tools for event staff. Participants never see this panel.", 24, Theme.Text2, width: double.PositiveInfinity))),
            grid, actions, _staffMsg);
        content.Width = 1400;
        // a scrollable region keeps every action reachable at any screen height
        var scroll = new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            PanningMode = PanningMode.VerticalOnly, MaxHeight = 940 };
        // The panel scrolls once it passes 940 pixels.
        SetOverlay(OverlayKind.StaffPanel, Ui.Card(scroll, padding: 56));
    }

    private void StaffMessage(string text, bool error = false)
    {
        // Null until the staff panel has been built at least once.
        if (_staffMsg is null) return;
        _staffMsg.Text = text;
        _staffMsg.Foreground = error ? Theme.Bad : Theme.Ok;
    }

    /// <summary>The first badge type of the active config with sample values, or null before activation.</summary>
    private (ObjectInfo obj, Dictionary<string, string> values)? TestBadge()
    {
        // Uses the first badge type; null when no config or no types are loaded.
        var obj = _ctl.Config?.Objects.FirstOrDefault();
        if (obj is null) return null;
        return (obj, SampleValues(obj.Template));
    }

    /// <summary>
    /// Sample values for every placeholder the template uses. Known names get neutral samples,
    /// ignored case; any other shows its own name with underscores as spaces, so {badge_type}
    /// prints "badge type".
    /// </summary>
    private static Dictionary<string, string> SampleValues(TemplateInfo t)
    {
        // sample values for common field names; any other placeholder shows its own name
        var neutral = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["first_name"] = "Alex", ["firstname"] = "Alex", ["last_name"] = "Morgan", ["lastname"] = "Morgan",
            ["full_name"] = "Alex Morgan", ["name"] = "Alex Morgan", ["company"] = "Sample Company",
            ["organization"] = "Sample Company", ["job_title"] = "Test Badge", ["title"] = "Test Badge",
            ["designation"] = "Test Badge", ["registration_id"] = "TEST-0001", ["reg_id"] = "TEST-0001",
            ["category"] = "Test", ["country"] = "United Arab Emirates", ["email"] = "test@example.com",
        };
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var e in t.Design.Elements)
        {
            // Placeholders are names in braces made of letters, digits, underscore, dot or hyphen.
            foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(e.Text ?? "", @"\{([A-Za-z0-9_.\-]+)\}"))
                values[m.Groups[1].Value] = neutral.TryGetValue(m.Groups[1].Value, out var v) ? v : m.Groups[1].Value.Replace('_', ' ');
            // A QR element's value key is its Attr, or registration_id when Attr is empty, and
            // defaults to TEST-0001.
            if (e.Type == "qr") values[e.Attr ?? "registration_id"] = neutral.TryGetValue(e.Attr ?? "registration_id", out var q) ? q : "TEST-0001";
        }

        return values;
    }

    /// <summary>Prints a sample badge of the first badge type on its printer, or to PDF.</summary>
    private async Task TestPrintAsync(bool toPdf)
    {
        // Needs a loaded config and at least one badge type.
        if (TestBadge() is not { } test || _ctl.Config is null)
        {
            StaffMessage("Load the kiosk configuration first (Retry checks).", true);
            return;
        }
        var (obj, values) = test;
        // The PDF option builds a printer for the Windows PDF queue that keeps the real printer's
        // id and settings.
        var printer = toPdf
            ? new PrinterInfo
            {
                Id = obj.Printer.Id, Name = "Microsoft Print to PDF",
                WindowsName = "Microsoft Print to PDF", Brand = "Microsoft", Model = "Print to PDF",
                Status = "Online", IsActive = true, Settings = obj.Printer.Settings,
            }
            : obj.Printer;

        StaffMessage("Printing a test badge on " + printer.WindowsName + "…");
        // Restored in finally, whatever the print outcome.
        var wasTopmost = Topmost;
        Topmost = false; // so the printer's own progress window can appear over the kiosk
        try
        {
            // The job name carries the local time, HHmmss.
            var request = new BadgePrintRequest(obj.Template, values, _ctl.Config.Event, printer, $"CyroLin test {DateTime.Now:HHmmss}", 1);
            // Progress is ignored and the print cannot be cancelled.
            var outcome = await _driver.PrintAsync(request, new Progress<PrintStage>(_ => { }), CancellationToken.None);
            if (outcome.Success)
            {
                StaffMessage("Test badge printed. Check alignment, then adjust calibration in Badge Admin › Printers if needed.");
                return;
            }
            StaffMessage("Test print failed: " + outcome.Error + ". " + outcome.Detail, true);
        }
        catch (Exception ex)
        {
            App.Log("Test print: " + ex);
            StaffMessage("Test print failed: " + ex.Message, true);
        }
        finally { Topmost = wasTopmost; }
    }

    /// <summary>Renders the sample badge to an XPS file in the Documents folder.</summary>
    private async Task SaveTestBadgeAsync()
    {
        // Same precondition as the test print.
        if (TestBadge() is not { } test || _ctl.Config is null)
        { StaffMessage("Load the kiosk configuration first (Retry checks).", true); return; }
        var (obj, values) = test;
        try
        {
            // Assets are preloaded so the render finds them cached.
            await _assets.PreloadAsync(BadgeLayout.AssetIds(obj.Template, values, _ctl.Config.Event).Select(i => (int?)i));
            // Only the first sheet of the layout is rendered.
            var sheet = BadgeRenderer.RenderSheet(obj.Template, BadgeLayout.Sheets(obj.Template)[0], values, _ctl.Config.Event, _assets);
            // Saved in a subfolder of the user's Documents, with a time-stamped file name.
            var folder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "CyroLin");
            var file = BadgeRenderer.SaveXps(sheet, folder, $"test-badge-{DateTime.Now:yyyyMMdd-HHmmss}");
            StaffMessage("Saved " + file);
        }
        catch (Exception ex)
        {
            App.Log("XPS: " + ex);
            StaffMessage("Could not save the test badge: " + ex.Message, true);
        }
    }

    /// <summary>
    /// Scans are ignored while booting, signing in, blocked, checking, searching or printing; every
    /// other screen accepts them.
    /// </summary>
    private static bool ScanAllowedOn(ScreenKind k) => k is not (ScreenKind.Boot or ScreenKind.Activate or ScreenKind.Loading
        or ScreenKind.PrinterCheck or ScreenKind.Blocked or ScreenKind.Searching or ScreenKind.Printing);
}
