using TargetFlow.Models;
using WF = System.Windows.Forms;

namespace TargetFlow.Capture;

/// <summary>A rectangle in physical desktop pixels; MaxX and MaxY are exclusive.</summary>
public readonly record struct RectD(double X, double Y, double Width, double Height)
{
    public double MinX => X;
    public double MinY => Y;
    public double MaxX => X + Width;
    public double MaxY => Y + Height;
}

/// <summary>One monitor: a stable id (its device name), a label and its frame.</summary>
public sealed record ScreenInfo(string Uuid, string Name, RectD Frame);

public static class ScreenLayout
{
    /// <summary>The monitors now, in physical pixels (the process is per-monitor DPI aware).</summary>
    public static List<ScreenInfo> Current() => WF.Screen.AllScreens
        .Select(s => new ScreenInfo(s.DeviceName, s.DeviceName.TrimStart('\\', '.'),
            new RectD(s.Bounds.X, s.Bounds.Y, s.Bounds.Width, s.Bounds.Height)))
        .ToList();

    /// <summary>
    /// The stretches (along the edge: y for Left/Right, x for Top/Bottom) of the screen's edge that
    /// no other screen touches; a touched stretch leads to another display, not off the desktop.
    /// </summary>
    public static List<(double, double)> ExposedSegments(ScreenInfo screen, Edge edge,
        IEnumerable<ScreenInfo> screens)
    {
        var f = screen.Frame;
        var vertical = edge is Edge.Left or Edge.Right;
        var segments = new List<(double, double)> { vertical ? (f.MinY, f.MaxY) : (f.MinX, f.MaxX) };
        foreach (var other in screens)
        {
            var o = other.Frame;
            var touches = other.Uuid != screen.Uuid && edge switch
            {
                Edge.Left => o.MaxX == f.MinX,
                Edge.Right => o.MinX == f.MaxX,
                Edge.Top => o.MaxY == f.MinY,
                _ => o.MinY == f.MaxY,
            };
            if (!touches) continue;
            var (lo, hi) = vertical ? (o.MinY, o.MaxY) : (o.MinX, o.MaxX);
            segments = segments.SelectMany(s => Subtract(s, lo, hi)).ToList();
        }
        return segments;
    }

    private static IEnumerable<(double, double)> Subtract((double Lo, double Hi) s, double lo, double hi)
    {
        if (hi <= s.Lo || lo >= s.Hi)
        {
            yield return s;
            yield break;
        }
        if (lo > s.Lo) yield return (s.Lo, lo);
        if (hi < s.Hi) yield return (hi, s.Hi);
    }
}
