namespace TargetFlow.Firmware;

/// <summary>
/// Lists the two board types that firmware handling supports.
/// </summary>
public enum FirmwareBoard { Pico2W, PicoW }
