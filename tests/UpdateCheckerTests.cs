using System.Net;
using System.Net.Sockets;
using System.Text;
using TargetFlow.Startup;
using TargetFlow.State;
using Xunit;

namespace TargetFlow.Tests;

public class UpdateCheckerTests : IDisposable
{
    private readonly string _file = Path.Combine(Path.GetTempPath(), $"targetflow-{Guid.NewGuid()}.json");

    public void Dispose() => File.Delete(_file);

    /// <summary>Serves the feed once on this machine and returns what the check left on AppState.</summary>
    private async Task<string?> Check(string feed)
    {
        // Port 0 asks the OS for a free loopback port. Disposing the socket frees it for the
        // HttpListener.
        var port = FreePort();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // Serves exactly one request. Awaiting it below would not finish if the check never
        // fetched the feed.
        var serve = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            var body = Encoding.UTF8.GetBytes(feed);
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        });
        var state = new AppState(_file) { UpdateFeedUrl = $"http://127.0.0.1:{port}/feed.json" };

        await UpdateChecker.CheckAsync(state);
        await serve;
        return state.AvailableUpdate;
    }

    private static int FreePort()
    {
        using var socket = new TcpListener(IPAddress.Loopback, 0);
        socket.Start();
        return ((IPEndPoint)socket.LocalEndpoint).Port;
    }

    [Fact]
    public async Task A_newer_version_lands_on_the_state_and_an_older_or_equal_one_does_not()
    {
        var running = typeof(AppState).Assembly.GetName().Version!;

        // Only a strictly newer version is stored. Equal to the running assembly version, or
        // older, leaves null.
        Assert.Equal("99.1", await Check("""{"version": "99.1"}"""));
        Assert.Null(await Check($$"""{"version": "{{running}}"}"""));
        Assert.Null(await Check("""{"version": "0.9.5"}"""));
    }

    [Fact]
    public async Task No_feed_or_a_broken_one_changes_nothing()
    {
        // With no feed URL set, the check leaves the state untouched.
        var state = new AppState(_file);
        await UpdateChecker.CheckAsync(state);
        Assert.Null(state.AvailableUpdate);

        // An unparsable feed is fetched but ignored, and the check does not throw.
        Assert.Null(await Check("not json"));
    }
}
