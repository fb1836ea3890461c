using TargetFlow.Capture;
using TargetFlow.Models;
using Xunit;

namespace TargetFlow.Tests;

public class ScreenLayoutTests
{
    private static readonly ScreenInfo Main = new("main", "Main", new RectD(0, 0, 1920, 1080));

    [Fact]
    public void A_screen_beside_another_exposes_none_of_the_shared_edge_and_all_of_the_others()
    {
        var right = new ScreenInfo("right", "Right", new RectD(1920, 0, 1920, 1080));
        var screens = new List<ScreenInfo> { Main, right };

        // A fully shared edge exposes nothing, while the outer edges stay whole.
        Assert.Empty(ScreenLayout.ExposedSegments(Main, Edge.Right, screens));
        Assert.Empty(ScreenLayout.ExposedSegments(right, Edge.Left, screens));
        // Segments run along the edge in screen coordinates: y for left and right edges, x for top
        // and bottom.
        Assert.Equal(new[] { (0.0, 1080.0) }, ScreenLayout.ExposedSegments(Main, Edge.Left, screens));
        Assert.Equal(new[] { (0.0, 1920.0) }, ScreenLayout.ExposedSegments(Main, Edge.Top, screens));
    }

    [Fact]
    public void An_offset_neighbour_leaves_the_stretches_it_does_not_touch()
    {
        // A 1280x720 screen to the right, from y = 200 to 920, and one below covering x = 480..1440.
        var right = new ScreenInfo("right", "Right", new RectD(1920, 200, 1280, 720));
        var below = new ScreenInfo("below", "Below", new RectD(480, 1080, 960, 540));
        var screens = new List<ScreenInfo> { Main, right, below };

        // The neighbour covers y 200..920, leaving 0..200 and 920..1080 open, in ascending order.
        Assert.Equal(new[] { (0.0, 200.0), (920.0, 1080.0) }, ScreenLayout.ExposedSegments(Main, Edge.Right, screens));
        // The screen below covers x 480..1440, so two stretches remain.
        Assert.Equal(new[] { (0.0, 480.0), (1440.0, 1920.0) }, ScreenLayout.ExposedSegments(Main, Edge.Bottom, screens));
        // The smaller screen's own left edge lies wholly against the main screen.
        Assert.Empty(ScreenLayout.ExposedSegments(right, Edge.Left, screens));
    }
}
