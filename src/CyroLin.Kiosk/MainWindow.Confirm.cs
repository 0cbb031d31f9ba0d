/*
 * Builds the screens from search results to the print outcome. ResultsView lists the controller's
 * matches as tappable cards that load photos in the background; ConfirmView shows the chosen
 * participant's details with wording and buttons chosen by the confirm kind, and loads the badge
 * preview asynchronously, discarding it if the participant or screen changed meanwhile.
 * PrintingView marks its stages against the screen's current stage, SuccessView builds the
 * countdown label that OnScreenChanged later patches, and PrintFailedView reuses the shared
 * message layout with retry and start-over actions.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using CyroLin.Kiosk.Core;
using CyroLin.Kiosk.Services;
using CyroLin.Kiosk.Views;

namespace CyroLin.Kiosk;

/// <summary>
/// Result selection, confirmation with badge preview, printing progress and the
/// success and failure screens.
/// </summary>
public partial class MainWindow
{
    // ── Result selection ────────────────────────────────────────────────
    private FrameworkElement ResultsView()
    {
        // The controller's matches for the current query.
        var results = _ctl.Results;
        var showPhoto = _ctl.Config?.Config.ShowPhoto ?? false;
        // A single match takes the full width; more matches are laid out two per row.
        var grid = new UniformGrid { Columns = results.Count == 1 ? 1 : 2 };
        foreach (var card in results)
            grid.Children.Add(Ui.Tap(ResultCardView(card, showPhoto),
                () => _ = Run(() => _ctl.SelectResultAsync(card))));
        // The list scrolls vertically by touch once it passes 620 pixels.
        var scroll = new ScrollViewer { Content = grid, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, PanningMode = PanningMode.VerticalOnly, MaxHeight = 620, Margin = new Thickness(0, 32, 0, 0) };
        var header = new DockPanel { LastChildFill = true };
        var goBack = Ui.Btn("Search again", Ui.BtnKind.Light, () => { _ctl.Back(); return Task.CompletedTask; }, "arrow-left", 96, 30, 0);
        DockPanel.SetDock(goBack, Dock.Right);
        header.Children.Add(goBack);
        // Example: three matches for "  sara " read "3 matches for “sara”"; one match reads "1
        // match" under "Is this you?".
        header.Children.Add(Ui.V(Ui.H(results.Count == 1 ? "Is this you?" : "Tap your name", 60, width: double.PositiveInfinity), Ui.M<TextBlock>(
            Ui.T($"{results.Count} match{(results.Count == 1 ? "" : "es")} for “{_ctl.Query.Trim()}”",
                30, Theme.Text2, width: double.PositiveInfinity), 0, 8, 0, 0)));
        var layout = Ui.V(header, scroll);
        layout.Margin = new Thickness(120, 40, 120, 20);
        return layout;
    }

    private FrameworkElement ResultCardView(ResultCard r, bool showPhoto)
    {
        // The avatar starts as initials, grey for disabled registrations and blue otherwise.
        var avatar = new Border { Width = 112, Height = 112, CornerRadius = new CornerRadius(56),
            Background = r.Disabled ? Theme.Line : Theme.Blue50, ClipToBounds = true, VerticalAlignment = VerticalAlignment.Top,
            Child = Ui.T(Initials(r.DisplayName), 40, r.Disabled ? Theme.Text3 : Theme.Blue, FontWeights.ExtraBold,
                wrap: true, align: TextAlignment.Center, width: double.PositiveInfinity) };
        ((TextBlock)avatar.Child).VerticalAlignment = VerticalAlignment.Center;
        // Photos load in the background only when the config shows photos and the match has a
        // photo asset.
        if (showPhoto && r.PhotoAssetId is { } photoId) _ = LoadAvatarAsync(avatar, photoId);

        var text = new StackPanel { Margin = new Thickness(32, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(Ui.T(r.DisplayName, 38, r.Disabled ? Theme.Text3 : Theme.Ink, FontWeights.ExtraBold,
            wrap: true, width: 560));
        // Shows the category chip and, for disabled registrations, a help desk chip.
        if (!string.IsNullOrEmpty(r.Category) || r.Disabled)
        {
            var chips = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
            if (!string.IsNullOrEmpty(r.Category)) chips.Children.Add(Chip(r.Category, Theme.Blue, Theme.Blue50));
            if (r.Disabled) chips.Children.Add(Chip("See the help desk", Theme.Warn, Theme.Warn50));
            text.Children.Add(chips);
        }
        // At most three extra fields per card.
        foreach (var f in r.Fields.Take(3))
            text.Children.Add(Ui.M<TextBlock>(Ui.T(f.Label + ": " + f.Value, 26, Theme.Text2, width: 560), 0, 8, 0, 0));

        var row = new DockPanel();
        DockPanel.SetDock(avatar, Dock.Left);
        row.Children.Add(avatar);
        row.Children.Add(text);

        // Disabled matches are dimmed to 0.8 opacity but remain tappable.
        var card = new Border { Margin = new Thickness(14), Padding = new Thickness(36), CornerRadius = new CornerRadius(32),
            Background = Theme.White, BorderBrush = Theme.Line, BorderThickness = new Thickness(2), Opacity = r.Disabled ? .8 : 1,
            Child = row, MinHeight = 180,
            Effect = new DropShadowEffect { BlurRadius = 24, ShadowDepth = 6, Opacity = 0.08, Color = Color.FromRgb(10, 23, 51) } };
        return card;
    }

    private static Border Chip(string text, Brush fg, Brush bg) => new()
    {
        Background = bg, CornerRadius = new CornerRadius(16), Padding = new Thickness(16, 4, 16, 4),
        Margin = new Thickness(0, 0, 10, 0), Child = new TextBlock { Text = text, FontSize = 22, FontWeight = FontWeights.Bold, Foreground = fg, FontFamily = Theme.Body },
    };

    /// <summary>
    /// Example: "Sara Ahmed" gives SA, "Ana Maria Lopez" gives AL, "madonna" gives M, and an empty
    /// or all-space name gives ?.
    /// </summary>
    private static string Initials(string name)
    {
        var parts = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return "?";
        // First letter of the first part plus first letter of the last part, upper-cased.
        return (parts.Length == 1 ? parts[0][..1] : parts[0][..1] + parts[^1][..1]).ToUpperInvariant();
    }

    private async Task LoadAvatarAsync(Border avatar, int assetId)
    {
        try
        {
            // A null result leaves the initials in place.
            var img = await _assets.LoadAsync(assetId);
            if (img is null) return;
            avatar.Child = new Image { Source = img, Stretch = Stretch.UniformToFill };
            // Clips the photo to the avatar's circle.
            avatar.Clip = new EllipseGeometry(new Rect(0, 0, avatar.Width, avatar.Height));
        }
        catch (Exception ex) { App.Log("Photo: " + ex.Message); }
    }

    // ── Confirmation ────────────────────────────────────────────────────

    private FrameworkElement ConfirmView(Screen s)
    {
        var p = _ctl.Participant;
        // Without a participant the checking loading view is shown instead.
        if (p is null) return LoadingView(new Screen(ScreenKind.Loading));
        // The badge type used for the preview; null means no preview is drawn.
        var obj = _ctl.ObjectFor(p);

        var grid = new Grid { Margin = new Thickness(120, 30, 120, 30) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 48, 0, 0) };
        // Each button after the first gets a 20-pixel left gap.
        void Add(Button b) { if (buttons.Children.Count > 0) b.Margin = new Thickness(20, 0, 0, 0); buttons.Children.Add(b); }
        // "This isn't me" steps back through the controller.
        var notMe = Ui.Btn("This isn’t me", Ui.BtnKind.Light, () => { _ctl.Back(); return Task.CompletedTask; }, null, 120, 32, 0);

        string kicker, title, text;
        // The confirm kind chooses the wording and the actions: reprint with Print again,
        // collected and printing with Done, and any other kind as a first print with Print my
        // badge.
        switch (s.Confirm)
        {
            case ConfirmKind.Reprint:
                kicker = "BADGE ALREADY PRINTED";
                title = "Need another copy?";
                text = "Your badge was printed earlier. If you lost it or it was damaged, you can print it again.";
                // Reprints go through the same PrintAsync as the first print.
                Add(Ui.Btn("Print again", Ui.BtnKind.Violet, () => Run(() => _ctl.PrintAsync()), "printer", 120, 36, 420));
                Add(notMe);
                break;
            case ConfirmKind.AlreadyPrinted:
                kicker = "BADGE ALREADY COLLECTED";
                title = "You already have your badge";
                text = "Your badge has already been printed. If you need a new one, please visit " + Support + ".";
                Add(Ui.Btn("Done", Ui.BtnKind.Primary, () => { _ctl.GoHome(); return Task.CompletedTask; }, null, 120, 36, 320));
                Add(notMe);
                break;
            case ConfirmKind.InProgress:
                kicker = "PRINTING";
                title = "Your badge is already printing";
                text = "Please check the printer tray. If nothing comes out within a minute, ask a member of staff.";
                // While the badge is already printing, only Done is offered.
                Add(Ui.Btn("Done", Ui.BtnKind.Primary, () => { _ctl.GoHome(); return Task.CompletedTask; }, null, 120, 36, 320));
                break;
            default:
                kicker = "CONFIRM YOUR DETAILS";
                title = "Is this you?";
                text = "Check your details and the badge preview, then print your badge.";
                Add(Ui.Btn("Print my badge", Ui.BtnKind.Primary, () => Run(() => _ctl.PrintAsync()), "printer", 120, 36, 460));
                Add(notMe);
                break;
        }

        // the participant's details: name, category and up to five fields
        var details = new StackPanel { Margin = new Thickness(0, 32, 0, 0) };
        // Name, then category chip, then up to five label and value rows.
        details.Children.Add(Ui.T(p.DisplayName, 52, Theme.Ink, FontWeights.ExtraBold, wrap: true, width: 860));
        if (!string.IsNullOrEmpty(p.Category))
        {
            // The chip takes the category's color, falling back to blue.
            var chip = Chip(p.Category, Theme.White, BadgeRenderer.BrushOf(p.CategoryColor, Theme.Blue));
            chip.HorizontalAlignment = HorizontalAlignment.Left;
            chip.Margin = new Thickness(0, 14, 0, 0);
            details.Children.Add(chip);
        }
        foreach (var f in p.Fields.Take(5))
        {
            var row = new DockPanel { Margin = new Thickness(0, 14, 0, 0) };
            var label = Ui.T(f.Label, 26, Theme.Text3, FontWeights.SemiBold);
            // A fixed 280-pixel label column keeps values aligned across rows.
            label.Width = 280;
            DockPanel.SetDock(label, Dock.Left);
            row.Children.Add(label);
            row.Children.Add(Ui.T(f.Value, 28, Theme.Text, FontWeights.SemiBold, width: 560));
            details.Children.Add(row);
        }

        // The kicker is violet for a reprint and blue otherwise.
        var left = Ui.V(
            Ui.T(kicker, 24, s.Confirm == ConfirmKind.Reprint ? Theme.Violet : Theme.Blue, FontWeights.Bold),
            Ui.M<TextBlock>(Ui.H(title, 64, width: 880), 0, 12, 0, 12),
            Ui.T(text, 30, Theme.Text2, width: 860),
            details,
            buttons);
        left.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(left, 0);
        grid.Children.Add(left);

        // A collected badge shows a state illustration instead of the preview and returns without
        // loading one.
        if (s.Confirm == ConfirmKind.AlreadyPrinted)
        {
            // a collected badge replaces the preview with a state illustration
            var visual = Ui.V(
                Center(Ui.IconBadge("check-circle", "ok", 180)),
                Ui.M<TextBlock>(Ui.H("Already collected", 48, align: TextAlignment.Center, width: double.PositiveInfinity), 0, 32, 0, 8),
                Ui.T("This kiosk can't print a second copy. Staff at " + Support + " can authorize a replacement.", 28, Theme.Text2, align: TextAlignment.Center, width: 560));
            visual.VerticalAlignment = VerticalAlignment.Center;
            visual.HorizontalAlignment = HorizontalAlignment.Center;
            Grid.SetColumn(visual, 1);
            grid.Children.Add(visual);
            return grid;
        }

        // A spinner fills the preview until LoadPreviewAsync replaces it.
        var preview = new Grid { MaxWidth = 660, MaxHeight = 760, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        preview.Children.Add(Centered(Ui.Spinner(90, Theme.Blue)));
        var card = new Border { Background = Theme.White, CornerRadius = new CornerRadius(32), Padding = new Thickness(32),
            Child = preview, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center,
            MinWidth = 360, MinHeight = 420,
            Effect = new DropShadowEffect { BlurRadius = 50, ShadowDepth = 16, Opacity = 0.16, Color = Color.FromRgb(10, 23, 51) } };
        var right = Ui.V(card, Center(Ui.M<TextBlock>(Ui.T("Badge preview", 24, Theme.Text3, FontWeights.SemiBold), 0, 20, 0, 0)));
        right.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(right, 1);
        grid.Children.Add(right);
        // The preview is loaded without waiting; it needs both a badge type and a loaded config.
        if (obj is not null && _ctl.Config is not null)
            _ = LoadPreviewAsync(preview, p, obj, _ctl.Config.Event);
        else
        {
            preview.Children.Clear();
            preview.Children.Add(Centered(Ui.T("Preview not available", 26, Theme.Text3)));
        }
        return grid;
    }

    private async Task LoadPreviewAsync(Grid host, ParticipantDetail p, ObjectInfo obj, EventInfo ev)
    {
        try
        {
            // Every asset the template needs for these values is cached before rendering.
            await _assets.PreloadAsync(BadgeLayout.AssetIds(obj.Template, p.BadgeValues, ev).Select(i => (int?)i));
            // the participant or the screen may have changed while the assets loaded
            if (!ReferenceEquals(_ctl.Participant, p) || _renderedKind != ScreenKind.Confirm) return;
            // The last argument selects the page to render.
            UIElement badge = BadgeRenderer.Render(obj.Template, p.BadgeValues, ev, _assets, 1);
            // Two-page designs show pages 1 and 2 side by side with a 24-pixel gap.
            if (obj.Template.Design.TwoPages)
            {
                var pages = new StackPanel { Orientation = Orientation.Horizontal };
                pages.Children.Add(new Border { Child = badge, BorderBrush = Theme.Line, BorderThickness = new Thickness(1) });
                pages.Children.Add(new Border { Child = BadgeRenderer.Render(obj.Template, p.BadgeValues, ev, _assets, 2),
                    BorderBrush = Theme.Line, BorderThickness = new Thickness(1), Margin = new Thickness(24, 0, 0, 0) });
                badge = pages;
            }
            else badge = new Border { Child = badge, BorderBrush = Theme.Line, BorderThickness = new Thickness(1) };
            host.Children.Clear();
            // The badge may scale up or down within 600×700, or 900 wide for two pages.
            host.Children.Add(new Viewbox { Stretch = Stretch.Uniform, StretchDirection = StretchDirection.Both, Child = badge,
                MaxWidth = obj.Template.Design.TwoPages ? 900 : 600, MaxHeight = 700 });
        }
        catch (Exception ex)
        {
            App.Log("Preview: " + ex);
            host.Children.Clear();
            host.Children.Add(Centered(Ui.T("Preview not available", 26, Theme.Text3)));
        }
    }

    // ── Printing and outcome ────────────────────────────────────────────

    private FrameworkElement PrintingView(Screen s)
    {
        (PrintStage stage, string label)[] stages =
        {
            (PrintStage.Preparing, "Preparing your badge"),
            (PrintStage.Sending, "Sending it to the printer"),
            (PrintStage.Waiting, "Printing — almost there"),
        };
        // The three stages are listed in enum order.
        var steps = new StackPanel { Margin = new Thickness(0, 48, 0, 0), HorizontalAlignment = HorizontalAlignment.Center };
        foreach (var (stage, label) in stages)
        {
            // Relies on the enum order. Example: at Sending, Preparing shows a check, Sending a
            // spinner and Waiting a clock.
            var done = stage < s.Stage;
            var current = stage == s.Stage;
            FrameworkElement mark = done ? Icons.Make("check-circle", 44, Theme.Ok)
                : current ? Ui.Spinner(44, Theme.Blue) : Icons.Make("clock", 44, Theme.Text3);
            var row = Ui.Hz(22, mark, Ui.T(label, 36, done ? Theme.Ok : current ? Theme.Ink : Theme.Text3,
                current ? FontWeights.Bold : FontWeights.Medium));
            row.Margin = new Thickness(0, 0, 0, 24);
            steps.Children.Add(row);
        }
        return Centered(Ui.Card(Ui.V(
            Center(Ui.IconBadge("printer", "info", 160)),
            Center(Ui.M<TextBlock>(Ui.H("Printing your badge…", 68, align: TextAlignment.Center, width: double.PositiveInfinity), 0, 40, 0, 12)),
            Center(Ui.T("Please stay here until your badge comes out of the printer.", 32, Theme.Text2, align: TextAlignment.Center, width: double.PositiveInfinity)),
            steps), padding: 72));
    }

    private FrameworkElement SuccessView(Screen s)
    {
        var name = _ctl.Participant?.DisplayName;
        // Kept in the field so OnScreenChanged can patch the seconds without a rebuild.
        _countdownText = Ui.T(CountdownText(s.Countdown), 28, Theme.Text3, FontWeights.Medium, align: TextAlignment.Center, width: double.PositiveInfinity);
        var icon = Ui.IconBadge("check-circle", "ok", 180);
        // The check icon pops from 60 % to full size over 450 ms with a slight overshoot; skipped
        // under reduce motion.
        if (!Theme.ReduceMotion)
        {
            var scale = new ScaleTransform(0.6, 0.6);
            icon.RenderTransform = scale;
            icon.RenderTransformOrigin = new Point(0.5, 0.5);
            var pop = new DoubleAnimation(0.6, 1, new Duration(TimeSpan.FromMilliseconds(450)))
            {
                EasingFunction = new BackEase { Amplitude = 0.4, EasingMode = EasingMode.EaseOut },
            };
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, pop);
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, pop);
        }
        // Done returns home without waiting for the countdown.
        var done = Ui.Btn("Done", Ui.BtnKind.Ok, () => { _ctl.GoHome(); return Task.CompletedTask; }, "check", 112, 36, 420);
        done.HorizontalAlignment = HorizontalAlignment.Center;
        done.Margin = new Thickness(0, 56, 0, 24);
        // The greeting uses the first word of the name, so "Sara Ahmed" reads "You're all set,
        // Sara!"; the printer name is added when known.
        return Centered(Ui.V(
            Center(icon),
            Center(Ui.M<TextBlock>(Ui.H(name is null ? "Your badge is ready!" : "You’re all set, " + name.Split(' ')[0] + "!", 72, align: TextAlignment.Center, width: 1500), 0, 44, 0, 16)),
            Center(Ui.T("Please collect your badge from the printer" + (string.IsNullOrEmpty(_ctl.LastPrinterName) ? "." : " (" + _ctl.LastPrinterName + ")."),
                36, Theme.Text2, align: TextAlignment.Center, width: 1300)),
            Center(Ui.M<TextBlock>(Ui.T("Enjoy " + (_ctl.Config?.Event.Name ?? "the event") + "!", 32, Theme.Ok, FontWeights.Bold,
                align: TextAlignment.Center, width: double.PositiveInfinity), 0, 20, 0, 0)),
            done,
            Center(_countdownText)));
    }

    private FrameworkElement PrintFailedView(Screen s)
    {
        // A missing failure is treated as a printer error.
        var t = ScreenRules.Describe(s.Failure.GetValueOrDefault(PrintFailure.Failed));
        // Keeps the previous staff detail when the screen brings none.
        _staffDetail = s.StaffDetail ?? _staffDetail;
        // A message from the controller overrides the standard text.
        var message = s.Message ?? t.Text;
        return MessageView(t.Icon, t.Tone, t.Title, message + " Need help? Please visit " + Support + ".",
            ("Try again", Ui.BtnKind.Primary, "refresh", () => Run(() => _ctl.RetryPrintAsync())),
            ("Start over", Ui.BtnKind.Light, null, () => { _ctl.GoHome(); return Task.CompletedTask; }));
    }
}
