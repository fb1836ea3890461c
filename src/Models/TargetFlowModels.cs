namespace TargetFlow.Models;

/// <summary>
/// Identifies the screen edge the pointer crosses to switch control.
/// </summary>
public enum Edge { Top, Bottom, Left, Right }
public enum DongleConnectionState { Disconnected, Connecting, Connected }

/// <summary>A dongle seen by the radio; its settings live on AppState, keyed by Id.</summary>
public sealed class Dongle
{
    public Guid Id { get; init; }
    public DongleConnectionState State { get; set; }
    public string? LastError { get; set; }
}

/// <summary>A named set of edge bindings (key: screen uuid + edge) with its switch hooks.</summary>
public sealed class Profile
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public Dictionary<string, Guid> Bindings { get; set; } = new();
    public Guid? TargetMacroId { get; set; }
    public string ActivateCommand { get; set; } = "";
    public string DeactivateCommand { get; set; } = "";
}

/// <summary>A script played on a dongle; ScriptFilePath "" means the inline Script.</summary>
public sealed class Macro
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public string Hotkey { get; set; } = "";
    public string Script { get; set; } = "";
    public string ScriptFilePath { get; set; } = "";
}

/// <summary>Control of a dongle; Edge and ScreenUuid are null when it was taken without crossing
/// an edge (tray menu or hotkey).</summary>
public sealed record Takeover(Guid DongleId, Edge? Edge, string? ScreenUuid);

public static class EdgeExtensions
{
    /// <summary>The four edges, in the order the edge rows list them.</summary>
    public static readonly Edge[] All = { Edge.Top, Edge.Bottom, Edge.Left, Edge.Right };

    public static string Label(this Edge edge) => edge.ToString();
}
