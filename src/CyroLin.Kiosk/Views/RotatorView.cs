/*
 * Builds a fixed-height banner that stacks a blurred backdrop, two fitted images and a dot strip,
 * then changes sponsor through Show. Each Show call puts the new image into whichever of the two
 * images is hidden, fades it in while the other fades out, and flips _aOnTop so the next call
 * reverses their roles.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace CyroLin.Kiosk.Views;

/// Sponsor banner: navy surface with a blurred copy of the image behind,
/// image fitted on top, ● / ○ dots bottom-right of the banner. Crossfades between sponsors.
public sealed class RotatorView : Grid
{
    private readonly Image _back, _a, _b;
    private readonly StackPanel _dots;
    /// <summary>
    /// True while _a is the visible image; it starts true because _a begins at full opacity and _b
    /// at zero.
    /// </summary>
    private bool _aOnTop = true;

    public RotatorView(double height, bool footer)
    {
        Height = height;
        ClipToBounds = true;
        Background = Theme.Navy;
        // Fills the whole banner behind the fitted image, blurred and at 55% opacity so the navy
        // surface shows through it.
        _back = new Image { Stretch = Stretch.UniformToFill, Effect = new BlurEffect { Radius = 40 }, Opacity = .55 };
        _a = new Image { Stretch = Stretch.Uniform };
        _b = new Image { Stretch = Stretch.Uniform, Opacity = 0 };
        _dots = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 24, 14) };
        Children.Add(_back); Children.Add(_a); Children.Add(_b); Children.Add(_dots);
        if (footer) // "Our sponsors" strip bottom-left
            Children.Add(new Border { Background = new SolidColorBrush(Color.FromArgb(140, 10, 23, 51)), CornerRadius = new CornerRadius(16), Padding = new Thickness(14, 4, 14, 4), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(24, 0, 0, 14),
                Child = new TextBlock { Text = "Our sponsors", Foreground = Theme.White, FontSize = 18, FontWeight = FontWeights.SemiBold, FontFamily = Theme.Body } });
        AutomationProperties.SetName(this, "Sponsor banner");
    }

    public void Show(ImageSource? img, int index, int count, string sponsor)
    {
        AutomationProperties.SetName(this, "Sponsor: " + sponsor);
        var top = _aOnTop ? _b : _a; var btm = _aOnTop ? _a : _b;
        top.Source = img; _back.Source = img;
        // With no previous image, as on the first call, or with reduced motion, the swap is
        // instant instead of a 700 ms crossfade; the values held by an earlier crossfade are
        // removed first, since they would override the opacities set here.
        if (Theme.ReduceMotion || btm.Source is null)
        {
            top.BeginAnimation(OpacityProperty, null); btm.BeginAnimation(OpacityProperty, null);
            top.Opacity = 1; btm.Opacity = 0;
        }
        else
        {
            var d = new Duration(TimeSpan.FromMilliseconds(700));
            top.BeginAnimation(OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(0, 1, d));
            btm.BeginAnimation(OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(1, 0, d));
        }
        _aOnTop = !_aOnTop;
        _dots.Children.Clear();
        // A single sponsor gets no dots; for count 3 and index 1 the row reads ○●○, with the
        // unselected dots white at alpha 102 of 255, about 40%.
        if (count > 1) for (int i = 0; i < count; i++)
                _dots.Children.Add(new Ellipse { Width = 12, Height = 12, Margin = new Thickness(5, 0, 0, 0), Fill = i == index ? Theme.White : new SolidColorBrush(Color.FromArgb(102, 255, 255, 255)) });
    }
}
