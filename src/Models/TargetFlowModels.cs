namespace TargetFlow.Models;

/// <summary>
/// Identifies the screen edge the pointer crosses to switch control.
/// </summary>
public enum Edge { Top, Bottom, Left, Right }
public enum DongleConnectionState { Disconnected, Connecting, Connected }
