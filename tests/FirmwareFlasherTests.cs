using System.ComponentModel;
using TargetFlow.Firmware;
using Xunit;

namespace TargetFlow.Tests;

public class FirmwareFlasherTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("targetflow-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    private string Drive(string name, string boardId)
    {
        var root = Path.Combine(_folder, name);
        Directory.CreateDirectory(root);
        File.WriteAllText(Path.Combine(root, "INFO_UF2.TXT"), $"UF2 Bootloader v1.0\nModel: Raspberry Pi\nBoard-ID: {boardId}\n");
        return root;
    }

    private static async Task Until(Func<bool> condition)
    {
        for (var waited = 0; waited < 10000 && !condition(); waited += 20) await Task.Delay(20);
        Assert.True(condition());
    }

    [Fact]
    public async Task A_Pico_2_W_drive_is_listed_and_flashed_with_its_image()
    {
        var pico2 = Drive("E", "RP2350-Pico2W");
        Drive("F", "SAMD21-Other");
        Directory.CreateDirectory(Path.Combine(_folder, "G"));
        var images = Path.Combine(AppContext.BaseDirectory, "firmware");
        using var flasher = new FirmwareFlasher(() => Directory.GetDirectories(_folder), images);
        await Until(() => flasher.Volumes.Count > 0);

        var volume = Assert.Single(flasher.Volumes);
        Assert.Equal((FirmwareBoard.Pico2W, pico2), (volume.Board, volume.Path));
        var finished = new TaskCompletionSource();
        flasher.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(FirmwareFlasher.IsFlashing) && !flasher.IsFlashing) finished.TrySetResult();
        };
        flasher.Flash(volume);
        await finished.Task.WaitAsync(TimeSpan.FromSeconds(10));

        Assert.False(flasher.StatusIsError, flasher.Status);
        Assert.Equal(File.ReadAllBytes(Path.Combine(images, "Pico2W.uf2")), File.ReadAllBytes(Path.Combine(pico2, "Pico2W.uf2")));
    }

    [Fact]
    public async Task Flashing_without_the_boards_image_ends_in_an_error()
    {
        Drive("E", "RP2040");
        using var flasher = new FirmwareFlasher(() => Directory.GetDirectories(_folder), Path.Combine(_folder, "no-images"));
        await Until(() => flasher.Volumes.Count > 0);

        flasher.Flash(flasher.Volumes[0]);
        await Until(() => !flasher.IsFlashing);

        Assert.Equal(FirmwareBoard.PicoW, flasher.Volumes[0].Board);
        Assert.True(flasher.StatusIsError);
        Assert.Contains("Pico W", flasher.Status);
    }
}
