/*
 * Shows a pill-shaped label with a glowing colored dot, fades it in, and fades it out after a
 * delay or on request. Show builds and measures the content, converts its size to physical pixels
 * with DpiScale, and picks a position on the screen under the anchor. It then starts a 200 ms
 * fade-in and an auto-hide timer. Show and Hide both bump _generation, and the auto-hide tick
 * hides only if its captured token is still current, so a newer Show keeps the HUD up. FadeTo
 * keeps at most one fade timer running.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using TargetFlow.Capture;

namespace TargetFlow.UI;

/// <summary>Capsule HUD with a colored dot and the given target label.</summary>
public sealed class TakeoverHudWindow : OverlayWindowBase
{
    private DispatcherTimer? _hideTimer;
    private DispatcherTimer? _fadeTimer;
    private int _generation;

    public TakeoverHudWindow()
    {
        // Starts invisible so the first Show fades in from zero.
        Opacity = 0;
    }

    public void Show(string target, Color color, (double X, double Y)? anchor,
        double autoHideAfterMs = 2600)
    {
        _generation++;
        _hideTimer?.Stop();
        var content = BuildContent(target, color);
        Content = content;
        // Measuring with unbounded space gives the content's natural size in device-independent
        // units.
        content.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var desired = content.DesiredSize;
        Width = desired.Width;
        Height = desired.Height;
        var dpi = DpiScale;
        // At DPI scale 1.5, a desired 200×52 becomes 300×78 physical pixels, rounded up below so
        // nothing is clipped.
        var sizePx = new Size(desired.Width * dpi, desired.Height * dpi);
        var (left, top) = OriginFor(anchor, sizePx);
        SetPixelBounds((int)left, (int)top, (int)Math.Ceiling(sizePx.Width),
            (int)Math.Ceiling(sizePx.Height));
        Opacity = 0;
        ShowNoActivate();
        FadeTo(1, 200);

        // Captured so a later Show or Hide, which bumps _generation, cancels this auto-hide.
        var token = _generation;
        _hideTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(autoHideAfterMs),
        };
        _hideTimer.Tick += (_, _) =>
        {
            _hideTimer.Stop();
            if (token == _generation)
            {
                Hide();
            }
        };
        _hideTimer.Start();
    }

    public void Hide(bool animated = true)
    {
        _generation++;
        // Stopping the hide timer keeps a pending auto-hide from firing after an explicit Hide.
        _hideTimer?.Stop();
        if (!IsVisible)
        {
            return;
        }
        if (!animated)
        {
            HideOverlay();
            return;
        }
        FadeTo(0, 300, onDone: HideOverlay);
    }

    private void FadeTo(double target, double durationMs, Action? onDone = null)
    {
        // Stops any fade in progress and starts from the current opacity, so an interrupted
        // fade-in reverses smoothly.
        _fadeTimer?.Stop();
        var start = Opacity;
        var startTime = DateTime.UtcNow;
        _fadeTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
        _fadeTimer.Tick += (_, _) =>
        {
            var t = Math.Min(1, (DateTime.UtcNow - startTime).TotalMilliseconds / durationMs);
            // Linear interpolation; t is capped at 1, so the final tick sets exactly the target.
            Opacity = start + (target - start) * t;
            if (t >= 1)
            {
                _fadeTimer.Stop();
                onDone?.Invoke();
            }
        };
        _fadeTimer.Start();
    }

    private (double, double) OriginFor((double X, double Y)? anchor, Size size)
    {
        var screens = ScreenLayout.Current();
        RectD target;
        if (anchor is { } a)
        {
            // Uses the screen whose frame contains the anchor, edges included, and otherwise the
            // first screen. With no screens it falls back to a fixed 1920×1080 frame.
            target = screens.FirstOrDefault(s => a.X >= s.Frame.MinX && a.X <= s.Frame.MaxX &&
                                                 a.Y >= s.Frame.MinY && a.Y <= s.Frame.MaxY)
                ?.Frame ?? screens.FirstOrDefault()?.Frame ?? new RectD(0, 0, 1920, 1080);
        }
        else
        {
            target = screens.FirstOrDefault()?.Frame ?? new RectD(0, 0, 1920, 1080);
        }

        if (anchor is not { } anchorPoint)
        {
            // Without an anchor, the HUD is centered horizontally and placed 100 below the
            // screen's top.
            return (target.MinX + (target.Width - size.Width) / 2, target.MinY + 100);
        }
        // Centers on the anchor, then clamps to keep a 12 margin. Anchor X 10 with width 300 gives
        // −140, which is raised to MinX + 12. When the HUD is wider than the screen, Math.Min
        // applies last, so the right margin wins.
        var x = Math.Min(Math.Max(anchorPoint.X - size.Width / 2, target.MinX + 12),
            target.MaxX - size.Width - 12);
        var y = Math.Min(Math.Max(anchorPoint.Y - size.Height / 2, target.MinY + 12),
            target.MaxY - size.Height - 12);
        return (x, y);
    }

    private static Border BuildContent(string target, Color color)
    {
        var dot = new Ellipse
        {
            Width = 14,
            Height = 14,
            Fill = new SolidColorBrush(color),
            Effect = new DropShadowEffect
            {
                Color = color,
                BlurRadius = 10,
                ShadowDepth = 0,
                Opacity = 0.85,
            },
        };
        var text = new TextBlock
        {
            Text = target,
            FontSize = 20,
            FontWeight = FontWeights.SemiBold,
            Foreground = Brushes.White,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var stack = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(24, 16, 24, 16),
        };
        stack.Children.Add(dot);
        stack.Children.Add(new Border { Width = 11 });
        stack.Children.Add(text);
        stack.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        // Half the measured height as corner radius makes the ends fully round; the stack is
        // measured here because the radius is needed before the border exists.
        var radius = stack.DesiredSize.Height / 2;
        return new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(230, 32, 32, 36)),
            BorderBrush = new SolidColorBrush(color with { A = 102 }),
            BorderThickness = new Thickness(1.5),
            CornerRadius = new CornerRadius(radius),
            Child = stack,
            Effect = new DropShadowEffect
            {
                BlurRadius = 16,
                ShadowDepth = 2,
                Opacity = 0.4,
            },
        };
    }
}
