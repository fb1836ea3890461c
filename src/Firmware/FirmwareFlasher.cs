using System.ComponentModel;
using System.IO;

namespace TargetFlow.Firmware;

/// <summary>A board in BOOTSEL mode, seen as a drive.</summary>
public sealed record FirmwareVolume(string Id, FirmwareBoard Board, string Path);

/// <summary>
/// Watches the drives every couple of seconds for boards in BOOTSEL mode (a drive whose
/// INFO_UF2.TXT names the board) and copies the board's firmware image onto one. The images sit in
/// the firmware folder next to the program. PropertyChanged may come from a worker thread.
/// </summary>
public sealed class FirmwareFlasher : INotifyPropertyChanged, IDisposable
{
    private readonly Func<IEnumerable<string>> _roots;
    private readonly string _imageFolder;
    private readonly Timer _timer;

    public FirmwareFlasher() : this(
        () => DriveInfo.GetDrives().Where(d => d.IsReady).Select(d => d.RootDirectory.FullName),
        Path.Combine(AppContext.BaseDirectory, "firmware"))
    {
    }

    internal FirmwareFlasher(Func<IEnumerable<string>> roots, string imageFolder)
    {
        _roots = roots;
        _imageFolder = imageFolder;
        _timer = new Timer(_ => Scan(), null, TimeSpan.Zero, TimeSpan.FromSeconds(2));
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public IReadOnlyList<FirmwareVolume> Volumes { get; private set; } = Array.Empty<FirmwareVolume>();
    public bool IsFlashing { get; private set; }
    public string Status { get; private set; } = "";
    public bool StatusIsError { get; private set; }

    public static string ImageName(FirmwareBoard board) => $"{board}.uf2";

    private void Scan()
    {
        var found = new List<FirmwareVolume>();
        foreach (var root in _roots())
        {
            var info = Path.Combine(root, "INFO_UF2.TXT");
            string boardId;
            try
            {
                if (!File.Exists(info)) continue;
                boardId = File.ReadLines(info).FirstOrDefault(l => l.StartsWith("Board-ID:")) ?? "";
            }
            catch (IOException)
            {
                // The drive went away while it was read: a board that just rebooted after flashing.
                continue;
            }
            FirmwareBoard? board = boardId.Contains("RP2350") ? FirmwareBoard.Pico2W
                : boardId.Contains("RPI-RP2") ? FirmwareBoard.PicoW : null;
            if (board is FirmwareBoard b) found.Add(new FirmwareVolume($"{root}|{b}", b, root));
        }
        if (found.SequenceEqual(Volumes)) return;
        Volumes = found;
        Raise(nameof(Volumes));
    }

    /// <summary>Copies the board's image onto the drive in the background; Status tells the outcome.</summary>
    public void Flash(FirmwareVolume volume)
    {
        if (IsFlashing) return;
        IsFlashing = true;
        SetStatus($"Flashing {volume.Board.DisplayName()} firmware to {volume.Path}...", false);
        Task.Run(() =>
        {
            var image = Path.Combine(_imageFolder, ImageName(volume.Board));
            try
            {
                if (!File.Exists(image))
                {
                    SetStatus($"No {volume.Board.DisplayName()} firmware image at {image}.", true);
                    return;
                }
                File.Copy(image, Path.Combine(volume.Path, ImageName(volume.Board)), overwrite: true);
                SetStatus($"Flashed {volume.Board.DisplayName()} firmware to {volume.Path}.", false);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                SetStatus($"Flashing failed: {e.Message}", true);
            }
            finally
            {
                IsFlashing = false;
                Raise(nameof(IsFlashing));
            }
        });
    }

    private void SetStatus(string status, bool isError)
    {
        (Status, StatusIsError) = (status, isError);
        Raise(nameof(Status));
    }

    private void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    public void Dispose() => _timer.Dispose();
}
