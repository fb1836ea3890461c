using System.ComponentModel;
using TargetFlow.Firmware;
using Xunit;

namespace TargetFlow.Tests;

public class FirmwareFlasherTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("targetflow-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    // What the boot ROMs write into INFO_UF2.TXT.
    private const string PicoWInfo = "UF2 Bootloader v3.0\nModel: Raspberry Pi RP2\nBoard-ID: RPI-RP2\n";
    private const string Pico2WInfo = "UF2 Bootloader v1.0\nModel: Raspberry Pi RP2350\nBoard-ID: RP2350\n";

    /// <summary>
    /// Builds a drive root under the test folder, holding the INFO_UF2.TXT that identifies the
    /// board.
    /// </summary>
    private string Drive(string name, string info)
    {
        var root = Path.Combine(_folder, name);
        Directory.CreateDirectory(root);
        File.WriteAllText(Path.Combine(root, "INFO_UF2.TXT"), info);
        return root;
    }

    private static async Task Until(Func<bool> condition)
    {
        // Polls for up to 10 s in 20 ms steps. The final assert reports the failure if the
        // condition never holds.
        for (var waited = 0; waited < 10000 && !condition(); waited += 20) await Task.Delay(20);
        Assert.True(condition());
    }

    [Fact]
    public async Task Pico_W_and_Pico_2_W_drives_are_listed_and_flashed_with_their_image()
    {
        var picoW = Drive("E", PicoWInfo);
        var pico2 = Drive("F", Pico2WInfo);
        // An unknown Board-ID and a drive with no INFO_UF2.TXT are both left out of Volumes.
        Drive("G", "UF2 Bootloader v1.0\nModel: Other\nBoard-ID: SAMD21-Other\n");
        Directory.CreateDirectory(Path.Combine(_folder, "H"));
        var images = Path.Combine(AppContext.BaseDirectory, "firmware");
        // The delegate lists the drive roots. Images are read from firmware/ next to the test
        // binaries.
        using var flasher = new FirmwareFlasher(() => Directory.GetDirectories(_folder), images);
        // Volumes are filled in the background after construction.
        await Until(() => flasher.Volumes.Count > 0);

        Assert.Equal(new[] { (FirmwareBoard.PicoW, picoW), (FirmwareBoard.Pico2W, pico2) },
            flasher.Volumes.Select(v => (v.Board, v.Path)).OrderBy(v => v.Path));
        var volume = flasher.Volumes.Single(v => v.Board == FirmwareBoard.PicoW);
        var finished = new TaskCompletionSource();
        // Subscribed before Flash, so the end of a fast flash is not missed.
        flasher.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(FirmwareFlasher.IsFlashing) && !flasher.IsFlashing) finished.TrySetResult();
        };
        flasher.Flash(volume);
        await finished.Task.WaitAsync(TimeSpan.FromSeconds(10));

        // Status is the failure message if this assert fails.
        Assert.False(flasher.StatusIsError, flasher.Status);
        // The image is copied byte for byte under its own file name.
        Assert.Equal(File.ReadAllBytes(Path.Combine(images, "PicoW.uf2")), File.ReadAllBytes(Path.Combine(picoW, "PicoW.uf2")));
    }

    [Fact]
    public async Task Flashing_without_the_boards_image_ends_in_an_error()
    {
        Drive("E", PicoWInfo);
        using var flasher = new FirmwareFlasher(() => Directory.GetDirectories(_folder), Path.Combine(_folder, "no-images"));
        await Until(() => flasher.Volumes.Count > 0);

        flasher.Flash(flasher.Volumes[0]);
        await Until(() => !flasher.IsFlashing);

        Assert.Equal(FirmwareBoard.PicoW, flasher.Volumes[0].Board);
        Assert.True(flasher.StatusIsError);
        // The error names the board whose image is missing.
        Assert.Contains("Pico W", flasher.Status);
    }
}
