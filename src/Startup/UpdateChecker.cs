using System.Net.Http;
using System.Text.Json;
using TargetFlow.State;

namespace TargetFlow.Startup;

/// <summary>
/// Asks the feed in the settings (AppState.UpdateFeedUrl) for the newest version, a JSON object
/// such as {"version": "1.2.0"}, and puts it on AppState when it is newer than this build.
/// </summary>
public static class UpdateChecker
{
    public static async Task CheckAsync(AppState state)
    {
        if (string.IsNullOrWhiteSpace(state.UpdateFeedUrl)) return;
        string? newest;
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            using var feed = JsonDocument.Parse(await http.GetStringAsync(state.UpdateFeedUrl));
            newest = feed.RootElement.GetProperty("version").GetString();
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException
                                      or KeyNotFoundException or InvalidOperationException or UriFormatException)
        {
            return;
        }
        var running = typeof(UpdateChecker).Assembly.GetName().Version;
        if (Version.TryParse(newest, out var version) && running is not null && Normalized(version) > running)
        {
            state.AvailableUpdate = newest;
        }
    }

    // "1.2" reads as 1.2.0.0, the form of the assembly's own version.
    private static Version Normalized(Version v) =>
        new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
}
