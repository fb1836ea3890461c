/*
 * Lists supported boards and gives display names; any value but Pico2W displays as Pico W.
 */
namespace TargetFlow.Firmware;

public enum FirmwareBoard { Pico2W, PicoW }

public static class FirmwareBoardExtensions
{
    public static string DisplayName(this FirmwareBoard board) => board switch
    {
        FirmwareBoard.Pico2W => "Pico 2 W",
        _ => "Pico W",
    };
}
