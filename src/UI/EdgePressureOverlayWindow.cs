/*
 * Draws a colored bar along one edge of a screen, with thickness and opacity that follow a
 * progress value, and later shrinks it away or bursts it outward. Show sizes the bar straight from
 * the progress value. Hide and Pop pass the current thickness and opacity to Animate, which steps
 * them on a 16 ms timer and hides the window at the end. Each public call bumps _generation, and a
 * running animation stops itself as soon as that no longer matches the token it captured.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using TargetFlow.Capture;
using TargetFlow.Models;

namespace TargetFlow.UI;

/// <summary>Ambient per-screen border glow that thickens as the edge progress rises.</summary>
public sealed class EdgePressureOverlayWindow : OverlayWindowBase
{
    private readonly Border _bar = new();
    /// <summary>
    /// Null until the first Show, when FrameFor falls to its empty rectangle, which the Math.Max
    /// calls widen to 1 by 1.
    /// </summary>
    private Edge? _edge;
    private RectD _screenFrame;
    /// <summary>
    /// Thickness last applied, so Hide and Pop can animate from where the bar currently is.
    /// </summary>
    private double _thickness = 1;
    private int _generation;
    private DispatcherTimer? _animTimer;

    public EdgePressureOverlayWindow()
    {
        Content = _bar;
        Width = Height = 1;
    }

    public void Show(double progress, Edge edge, ScreenInfo screen, Color color)
    {
        // Bumping the generation and stopping the timer keeps a still-running Hide or Pop from
        // shrinking the freshly shown bar on its next tick.
        _generation++;
        _animTimer?.Stop();
        progress = Math.Clamp(progress, 0, 1);
        // Progress 0.5 gives thickness 20.5 and opacity 0.675; progress 1 gives 40 and 0.5, so the
        // bar fades slightly as it grows.
        _thickness = 1 + 39 * progress;
        _edge = edge;
        _screenFrame = screen.Frame;
        _bar.Background = GradientFor(edge, color);
        Opacity = 0.85 - 0.35 * progress;
        var pixels = FrameFor(_thickness);
        Width = pixels.Width;
        Height = pixels.Height;
        // Frame coordinates are passed as physical pixels, and each side is kept at least 1.
        SetPixelBounds((int)pixels.X, (int)pixels.Y, (int)Math.Max(1, pixels.Width),
            (int)Math.Max(1, pixels.Height));
        ShowNoActivate();
    }

    public void Hide(bool animated = true)
    {
        // Bumped even when already hidden, so an animation still ticking stops on its next tick.
        _generation++;
        if (!IsVisible)
        {
            return;
        }
        if (!animated)
        {
            HideOverlay();
            return;
        }
        Animate(_thickness, 1, Opacity, 0, TimeSpan.FromMilliseconds(120), HideOverlay);
    }

    public void Pop()
    {
        _generation++;
        if (!IsVisible)
        {
            return;
        }
        // Widens the bar by 14 while fading it to zero over 140 ms, then hides it.
        Animate(_thickness, _thickness + 14, Opacity, 0, TimeSpan.FromMilliseconds(140), HideOverlay);
    }

    private void Animate(double fromThickness, double toThickness, double fromOpacity,
        double toOpacity, TimeSpan duration, Action onDone)
    {
        var token = _generation;
        var start = DateTime.UtcNow;
        _animTimer?.Stop();
        _animTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
        _animTimer.Tick += (_, _) =>
        {
            if (token != _generation)
            {
                _animTimer!.Stop();
                return;
            }
            // Fraction of the duration elapsed, capped at 1 so the last tick lands exactly on the
            // target values.
            var t = Math.Min(1, (DateTime.UtcNow - start).TotalMilliseconds / duration.TotalMilliseconds);
            // Ease-out curve: t = 0.5 gives 0.75, so most of the change happens early.
            var eased = 1 - Math.Pow(1 - t, 2);
            _thickness = fromThickness + (toThickness - fromThickness) * eased;
            Opacity = fromOpacity + (toOpacity - fromOpacity) * eased;
            var pixels = FrameFor(_thickness);
            SetPixelBounds((int)pixels.X, (int)pixels.Y, (int)Math.Max(1, pixels.Width),
                (int)Math.Max(1, pixels.Height));
            if (t >= 1)
            {
                _animTimer.Stop();
                onDone();
            }
        };
        _animTimer.Start();
    }

    /// <summary>
    /// Right and Bottom bars start at MaxX or MaxY minus the thickness, so every bar grows inward
    /// from the screen edge.
    /// </summary>
    private RectD FrameFor(double thickness) => _edge switch
    {
        Edge.Left => new RectD(_screenFrame.MinX, _screenFrame.MinY, thickness, _screenFrame.Height),
        Edge.Right => new RectD(_screenFrame.MaxX - thickness, _screenFrame.MinY, thickness,
            _screenFrame.Height),
        Edge.Top => new RectD(_screenFrame.MinX, _screenFrame.MinY, _screenFrame.Width, thickness),
        Edge.Bottom => new RectD(_screenFrame.MinX, _screenFrame.MaxY - thickness, _screenFrame.Width,
            thickness),
        _ => new RectD(0, 0, 0, 0),
    };

    private static LinearGradientBrush GradientFor(Edge edge, Color color)
    {
        // Color is a struct, so opaque and transparent are independent copies whose alpha can be
        // changed separately.
        var opaque = color;
        opaque.A = 242; // 0.95
        var transparent = color;
        transparent.A = 0;
        // The gradient starts on the side touching the screen edge, opaque there and fading to
        // transparent toward the screen's interior.
        var (start, end) = edge switch
        {
            Edge.Left => (new Point(0, 0.5), new Point(1, 0.5)),
            Edge.Right => (new Point(1, 0.5), new Point(0, 0.5)),
            Edge.Top => (new Point(0.5, 0), new Point(0.5, 1)),
            Edge.Bottom => (new Point(0.5, 1), new Point(0.5, 0)),
            _ => (new Point(0, 0), new Point(1, 1)),
        };
        return new LinearGradientBrush(opaque, transparent, start, end);
    }
}
