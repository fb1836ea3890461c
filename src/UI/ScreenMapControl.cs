/*
 * Draws a scaled-down map of the screens, one clickable tile per screen, with colored bars along
 * its edges, and hands out per-id colors. Update stores the screen list, the selected id and an
 * edge-color callback, then redraws. Render rebuilds every child from scratch: it fits the union
 * of screen frames into the control, draws each tile, then draws bars for each edge the callback
 * colors. Clicking a tile raises ScreenSelected with that screen's Uuid. Palette is a separate
 * process-wide cache that gives each Guid a color, preferring one no other id holds yet.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using TargetFlow.Capture;
using TargetFlow.Models;

namespace TargetFlow.UI;

/// <summary>Stable per-id palette colors (FNV-1a of the id).</summary>
public static class Palette
{
    private static readonly Color[] Colors =
    {
        System.Windows.Media.Color.FromRgb(52, 199, 89), System.Windows.Media.Color.FromRgb(255, 149, 0),
        System.Windows.Media.Color.FromRgb(175, 82, 222), System.Windows.Media.Color.FromRgb(255, 45, 85),
        System.Windows.Media.Color.FromRgb(90, 200, 250), System.Windows.Media.Color.FromRgb(255, 59, 48),
        System.Windows.Media.Color.FromRgb(255, 204, 0),
    };

    private static readonly Dictionary<Guid, Color> Assigned = new();
    private static readonly object Lock = new();

    /// <summary>
    /// The first call for an id fixes its color, because nothing in this class removes entries;
    /// later calls return the cached value. The lock makes the check-and-assign atomic across
    /// threads.
    /// </summary>
    public static Color Color(Guid id)
    {
        lock (Lock)
        {
            if (Assigned.TryGetValue(id, out var assigned))
            {
                return assigned;
            }
            // Probes forward from the hashed index, wrapping around, for a color no other id
            // holds. For example, with start 3, index 3 taken and index 4 free, the result is
            // index 4. Once all seven colors are held, no candidate is free and the hashed color
            // is shared.
            var start = (int)(Fnv1a(id) % (uint)Colors.Length);
            var taken = new HashSet<Color>(Assigned.Values);
            var color = Colors[start];
            for (var i = 0; i < Colors.Length; i++)
            {
                var candidate = Colors[(start + i) % Colors.Length];
                if (!taken.Contains(candidate))
                {
                    color = candidate;
                    break;
                }
            }
            Assigned[id] = color;
            return color;
        }
    }

    private static uint Fnv1a(Guid id)
    {
        uint hash = 2166136261;
        foreach (var b in id.ToByteArray())
        {
            hash = (hash ^ b) * 16777619;
        }
        return hash;
    }

    /// <summary>
    /// Builds a new brush on each call; only the Color is cached.
    /// </summary>
    public static SolidColorBrush Brush(Guid id) => new(Color(id));
}

/// <summary>Scaled miniature virtual desktop with per-screen colored linking indicators and
/// selection.</summary>
public sealed class ScreenMapControl : Canvas
{
    private const double BarThickness = 4;

    private List<ScreenInfo> _screens = new();
    private string? _selectedUuid;
    /// <summary>
    /// Null until Update runs, and Render draws nothing while it is null.
    /// </summary>
    private Func<ScreenInfo, Edge, Color?>? _edgeColor;
    private bool _allowSharedEdges;

    public ScreenMapControl()
    {
        Background = new SolidColorBrush(Color.FromArgb(24, 128, 128, 128));
        // Layout sizes are unknown until the control is measured, so every size change redraws.
        SizeChanged += (_, _) => Render();
    }

    public event Action<string>? ScreenSelected;

    public void Update(List<ScreenInfo> screens, string? selectedUuid,
        Func<ScreenInfo, Edge, Color?> edgeColor, bool allowSharedEdges)
    {
        _screens = screens;
        _selectedUuid = selectedUuid;
        _edgeColor = edgeColor;
        _allowSharedEdges = allowSharedEdges;
        Render();
    }

    private void Render()
    {
        Children.Clear();
        // Also skips drawing before the first layout, when ActualWidth and ActualHeight are still
        // zero.
        if (_screens.Count == 0 || _edgeColor is null || ActualWidth <= 0 || ActualHeight <= 0)
        {
            return;
        }
        var bounds = UnionBounds();
        // Example: union 3840×1080 in a 400×200 control gives scale min(0.104, 0.185) × 0.88 ≈
        // 0.0917, a 352×99 map, offsetX 24 and offsetY 50.5, centered.
        var scale = FitScale(bounds);
        var offsetX = (ActualWidth - bounds.Width * scale) / 2;
        var offsetY = (ActualHeight - bounds.Height * scale) / 2;
        foreach (var screen in _screens)
        {
            var rect = Mapped(screen.Frame, bounds, scale, offsetX, offsetY);
            DrawTile(screen, rect);
            foreach (var edge in EdgeExtensions.All)
            {
                // A null color from the callback means that edge gets no bar.
                if (_edgeColor(screen, edge) is not { } color)
                {
                    continue;
                }
                // Bars are added after the tile, so they draw on top of it.
                foreach (var bar in BarRects(screen, edge, rect))
                {
                    DrawBar(bar, color);
                }
            }
        }
    }

    private void DrawTile(ScreenInfo screen, Rect r)
    {
        var selected = screen.Uuid == _selectedUuid;
        var tile = new Rectangle
        {
            Width = r.Width,
            Height = r.Height,
            RadiusX = 4,
            RadiusY = 4,
            Fill = selected
                ? new SolidColorBrush(Color.FromArgb(46, 0, 120, 212))
                : new SolidColorBrush(Color.FromArgb(26, 128, 128, 128)),
            Stroke = selected
                ? new SolidColorBrush(Color.FromRgb(0, 120, 212))
                : Brushes.Gray,
            StrokeThickness = selected ? 2 : 1,
            Cursor = Cursors.Hand,
        };
        SetLeft(tile, r.X);
        SetTop(tile, r.Y);
        tile.MouseLeftButtonUp += (_, _) => ScreenSelected?.Invoke(screen.Uuid);
        Children.Add(tile);

        var label = new TextBlock
        {
            Text = screen.Name,
            FontSize = 11,
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextAlignment = TextAlignment.Center,
            Width = Math.Max(0, r.Width - 8),
            IsHitTestVisible = false,
        };
        label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        SetLeft(label, r.X + 4);
        // Measures first to learn the text height, then centers the label vertically in the tile.
        SetTop(label, r.Y + Math.Max(0, (r.Height - label.DesiredSize.Height) / 2));
        Children.Add(label);
    }

    private void DrawBar(Rect bar, Color color)
    {
        var rect = new Rectangle
        {
            Width = Math.Max(0, bar.Width),
            Height = Math.Max(0, bar.Height),
            Fill = new SolidColorBrush(color),
            IsHitTestVisible = false,
        };
        SetLeft(rect, bar.X);
        SetTop(rect, bar.Y);
        Children.Add(rect);
    }

    private List<Rect> BarRects(ScreenInfo screen, Edge edge, Rect r)
    {
        var f = screen.Frame;
        // A zero-sized frame would divide by zero in the proportional mapping below.
        if (f.Width <= 0 || f.Height <= 0)
        {
            return new List<Rect>();
        }
        // With shared edges allowed, the whole side is one segment; otherwise
        // ScreenLayout.ExposedSegments supplies (lo, hi) ranges along that side in frame
        // coordinates.
        var segments = _allowSharedEdges
            ? new List<(double, double)>
            {
                edge is Edge.Left or Edge.Right ? (f.MinY, f.MaxY) : (f.MinX, f.MaxX),
            }
            : ScreenLayout.ExposedSegments(screen, edge, _screens);
        var rects = new List<Rect>();
        foreach (var (lo, hi) in segments)
        {
            switch (edge)
            {
                case Edge.Left or Edge.Right:
                {
                    // Segment ends map proportionally onto the tile. Frame MinY 0, height 1080 and
                    // segment 540–1080 on a tile at Y 10 with height 90 give y 55 and y2 100.
                    var y = r.Y + ((lo - f.MinY) / f.Height) * r.Height;
                    var y2 = r.Y + ((hi - f.MinY) / f.Height) * r.Height;
                    // Right and bottom bars are offset by BarThickness so each bar sits inside the
                    // tile along its edge.
                    var x = edge == Edge.Left ? r.X : r.Right - BarThickness;
                    rects.Add(new Rect(x, y, BarThickness, y2 - y));
                    break;
                }
                case Edge.Top or Edge.Bottom:
                {
                    var x = r.X + ((lo - f.MinX) / f.Width) * r.Width;
                    var x2 = r.X + ((hi - f.MinX) / f.Width) * r.Width;
                    var y = edge == Edge.Top ? r.Y : r.Bottom - BarThickness;
                    rects.Add(new Rect(x, y, x2 - x, BarThickness));
                    break;
                }
            }
        }
        return rects;
    }

    private RectD UnionBounds()
    {
        if (_screens.Count == 0)
        {
            return new RectD(0, 0, 1, 1);
        }
        var minX = _screens.Min(s => s.Frame.MinX);
        var minY = _screens.Min(s => s.Frame.MinY);
        var maxX = _screens.Max(s => s.Frame.MaxX);
        var maxY = _screens.Max(s => s.Frame.MaxY);
        return new RectD(minX, minY, maxX - minX, maxY - minY);
    }

    private double FitScale(RectD bounds)
    {
        if (bounds.Width <= 0 || bounds.Height <= 0)
        {
            return 1;
        }
        // The 0.88 factor leaves about a 12% margin around the fitted map.
        return Math.Min(ActualWidth / bounds.Width, ActualHeight / bounds.Height) * 0.88;
    }

    private static Rect Mapped(RectD f, RectD bounds, double scale, double offsetX,
        double offsetY)
    {
        var rect = new Rect(
            offsetX + (f.MinX - bounds.MinX) * scale,
            offsetY + (f.MinY - bounds.MinY) * scale,
            f.Width * scale,
            f.Height * scale);
        // Shrinks each tile by 3 on every side, so adjacent screens show a gap instead of
        // touching.
        rect.Inflate(-3, -3);
        return rect;
    }
}
