/*
 * Builds a touch keyboard from rows of character strings and reports taps through three events
 * instead of editing any text itself. Every key is a Button made by KeyButton, whose tap callback
 * raises Key, Backspace or Clear, and the owner subscribes and applies them to its own input.
 * Activation mode changes the styling and the layout: it has no accented row, ends the third row
 * with a hyphen, sends uppercase, and drops the Clear and Space row.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace CyroLin.Kiosk.Views;

/// QWERTY with an accented row, plus Clear and Space keys.
/// activationMode = navy/blue keys with no extra keys (id codes).
public sealed class OnScreenKeyboard : Border
{
    /// <summary>
    /// Raised with the typed text: a lowercased letter in the normal layout, the key's character
    /// unchanged in activation mode, or a single space from the Space key.
    /// </summary>
    public event Action<string>? Key;
    public event Action? Backspace, Clear;

    public OnScreenKeyboard(bool activationMode = false, double keySize = 104)
    {
        Background = activationMode ? new SolidColorBrush(Color.FromArgb(20, 255, 255, 255)) : Theme.White;
        CornerRadius = new CornerRadius(36); Padding = new Thickness(24);
        if (!activationMode) Effect = new DropShadowEffect { BlurRadius = 40, ShadowDepth = 12, Opacity = .12, Color = Color.FromRgb(10, 23, 51) };
        string[] rows = activationMode
            ? ["1234567890", "QWERTYUIOP", "ASDFGHJKL-", "ZXCVBNM"]
            : ["1234567890", "QWERTYUIOP", "ASDFGHJKL'", "ZXCVBNM-", "ÄÖÜÉÈÀÇÑØÅ"];
        var rowsPanel = new StackPanel();
        foreach (var row in rows)
        {
            var sp = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 12) };
            foreach (char ch in row)
                sp.Children.Add(KeyButton(ch.ToString(), keySize, keySize, activationMode, () => Key?.Invoke(activationMode ? ch.ToString() : ch.ToString().ToLowerInvariant())));
            // Matches the Z row by its content, so in either layout the Delete key always follows
            // the fourth row.
            if (row == rows[3]) // ⌫ Delete with Z/M
                sp.Children.Add(KeyButton("⌫  Delete", keySize * 2.2, keySize, activationMode, () => Backspace?.Invoke()));
            rowsPanel.Children.Add(sp);
        }
        if (!activationMode) // no extra keys on the code keyboard
        {
            var extra = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
            extra.Children.Add(KeyButton("Clear", keySize * 2, keySize, false, () => Clear?.Invoke()));
            extra.Children.Add(KeyButton("Space", keySize * 6, keySize, false, () => Key?.Invoke(" ")));
            rowsPanel.Children.Add(extra);
        }
        Child = rowsPanel;
    }

    private static Button KeyButton(string label, double w, double h, bool dark, Action onTap)
    {
        // The face is 12 narrower than w and has a margin of 6 on each side, so a key takes up
        // exactly w; with the default 104 the face is 92 wide, and Delete spans 228.8.
        var face = new Border
        {
            Width = w - 12, Height = h, Margin = new Thickness(6, 0, 6, 0),
            CornerRadius = new CornerRadius(18),
            Background = dark ? new SolidColorBrush(Color.FromRgb(27, 46, 98)) : Theme.Bg,
            BorderBrush = dark ? new SolidColorBrush(Color.FromArgb(51, 255, 255, 255)) : Theme.Line,
            BorderThickness = new Thickness(2),
            Child = new TextBlock { Text = label, FontSize = label.Length > 1 ? 30 : 40, FontWeight = FontWeights.Bold,
                FontFamily = Theme.Display, Foreground = dark ? Theme.White : Theme.Ink, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
        };
        // Focusable is false so tapping a key never moves keyboard focus onto the keyboard itself.
        var b = new Button { Content = face, Template = Ui.PlainTemplate(), Focusable = false, Cursor = Cursors.Hand };
        b.Click += (_, _) => onTap();
        // A pressed key shows a highlight that is reset on release or when the pointer leaves, so
        // a finger sliding off a key does not leave it lit.
        b.PreviewMouseLeftButtonDown += (_, _) => face.Background = dark ? new SolidColorBrush(Color.FromRgb(42, 68, 138)) : Theme.Blue50;
        b.PreviewMouseLeftButtonUp += (_, _) => face.Background = dark ? new SolidColorBrush(Color.FromRgb(27, 46, 98)) : Theme.Bg;
        b.MouseLeave += (_, _) => face.Background = dark ? new SolidColorBrush(Color.FromRgb(27, 46, 98)) : Theme.Bg;
        return b;
    }
}
