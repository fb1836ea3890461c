namespace TargetFlow.UI;

/// <summary>What ConfigWindow's buttons ask of the rest of the program.</summary>
public sealed class ConfigActions
{
    public required Action<Guid> Connect { get; init; }
    public required Action<Guid> Disconnect { get; init; }
    public required Action<Guid> Identify { get; init; }
    public required Action<bool> ToggleCapture { get; init; }
}
