using System.Collections.ObjectModel;
using System.IO;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text.Json;
using TargetFlow.Capture;
using TargetFlow.Models;
using TargetFlow.Startup;

namespace TargetFlow.State;

/// <summary>
/// The one shared state. What the user sets is saved as JSON on every change and loaded back by
/// the constructor; what the running program reports (dongles, screens, capture, takeover) is not.
/// Changes raise PropertyChanged; an edit inside a collection's item raises the collection's name.
/// </summary>
public sealed class AppState : INotifyPropertyChanged
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly string _path;
    private readonly Saved _saved;
    private List<ScreenInfo> _screens = new();
    private bool _captureEnabled;
    private string _bluetoothState = "On";
    private Takeover? _takeover;
    private string? _availableUpdate;

    public AppState() : this(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TargetFlow", "config.json"))
    {
    }

    /// <summary>State saved in, and loaded from, the given file.</summary>
    public AppState(string path)
    {
        _path = path;
        _saved = File.Exists(path) ? JsonSerializer.Deserialize<Saved>(File.ReadAllText(path)) ?? new() : new();
        if (_saved.Profiles.Count == 0)
        {
            var profile = new Profile { Name = "Default" };
            _saved.Profiles.Add(profile);
            _saved.ActiveProfileId = profile.Id;
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    public event Action<Guid>? ActiveProfileIdChanged;
    public event Action? MacrosChanged;
    public event Action<Takeover?>? TakeoverChanged;

    public ObservableCollection<Dongle> Dongles { get; } = new();
    public ObservableCollection<Profile> Profiles => _saved.Profiles;
    public ObservableCollection<Macro> Macros => _saved.Macros;

    public List<ScreenInfo> Screens
    {
        get => _screens;
        set { _screens = value; Raise(); }
    }

    // ---- Profiles ----

    public Guid ActiveProfileId => _saved.ActiveProfileId;
    public Profile ActiveProfile => FindProfile(_saved.ActiveProfileId) ?? Profiles[0];

    /// <summary>Runs the old profile's deactivate command and the new one's activate command.</summary>
    public void SwitchProfile(Guid id)
    {
        if (id == _saved.ActiveProfileId || FindProfile(id) is not Profile next) return;
        var previous = ActiveProfile;
        _saved.ActiveProfileId = id;
        Changed(nameof(ActiveProfileId));
        RunCommand(previous.DeactivateCommand);
        RunCommand(next.ActivateCommand);
        ActiveProfileIdChanged?.Invoke(id);
    }

    public void AddProfile(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return;
        Profiles.Add(new Profile { Name = name.Trim() });
        Save();
    }

    public void RenameProfile(Guid id, string name)
    {
        if (FindProfile(id) is not Profile profile || string.IsNullOrWhiteSpace(name) ||
            profile.Name == name.Trim()) return;
        profile.Name = name.Trim();
        Changed(nameof(Profiles));
    }

    /// <summary>Never deletes the last profile; deleting the active one switches to another first.</summary>
    public void DeleteProfile(Guid id)
    {
        if (Profiles.Count <= 1 || FindProfile(id) is not Profile profile) return;
        if (id == _saved.ActiveProfileId) SwitchProfile(Profiles.First(p => p.Id != id).Id);
        Profiles.Remove(profile);
        Save();
    }

    public void SetTargetMacro(Guid profileId, Guid? macroId)
    {
        if (FindProfile(profileId) is not Profile profile) return;
        profile.TargetMacroId = macroId;
        Save();
    }

    /// <summary>Sets the profile's shell hooks; null leaves that side unchanged.</summary>
    public void SetCommand(Guid profileId, string? activate, string? deactivate)
    {
        if (FindProfile(profileId) is not Profile profile) return;
        profile.ActivateCommand = activate ?? profile.ActivateCommand;
        profile.DeactivateCommand = deactivate ?? profile.DeactivateCommand;
        Save();
    }

    private Profile? FindProfile(Guid id) => Profiles.FirstOrDefault(p => p.Id == id);

    private static void RunCommand(string command)
    {
        if (string.IsNullOrWhiteSpace(command)) return;
        using var process = Process.Start(new ProcessStartInfo("cmd.exe", "/c " + command)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
        });
    }

    // ---- Edge bindings of the active profile ----

    private static string BindingKey(string screenUuid, Edge edge) => $"{screenUuid}|{edge}";

    public Guid? DongleId(string screenUuid, Edge edge) =>
        ActiveProfile.Bindings.TryGetValue(BindingKey(screenUuid, edge), out var id) ? id : null;

    /// <summary>Binds the edge to the dongle; null unbinds it.</summary>
    public void SetBinding(string screenUuid, Edge edge, Guid? dongleId)
    {
        var key = BindingKey(screenUuid, edge);
        if (dongleId is Guid id) ActiveProfile.Bindings[key] = id;
        else ActiveProfile.Bindings.Remove(key);
        Changed(nameof(Profiles));
    }

    public IReadOnlySet<Guid> ConfiguredDongleIds => ActiveProfile.Bindings.Values.ToHashSet();

    /// <summary>Dongles that have connected before.</summary>
    public IReadOnlyList<Guid> BondedDongleIds =>
        _saved.Dongles.Where(d => d.Value.Bonded).Select(d => d.Key).ToList();

    // ---- Macros ----

    public void AddMacro(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return;
        Macros.Add(new Macro { Name = name.Trim() });
        Save();
        MacrosChanged?.Invoke();
    }

    public void RenameMacro(Guid id, string name)
    {
        if (FindMacro(id) is not Macro macro || string.IsNullOrWhiteSpace(name) ||
            macro.Name == name.Trim()) return;
        macro.Name = name.Trim();
        Changed(nameof(Macros));
    }

    /// <summary>Keeps the first character; "" clears the hotkey.</summary>
    public void SetMacroHotkey(Guid id, string hotkey)
    {
        var key = hotkey.Length > 0 ? hotkey[..1] : "";
        if (FindMacro(id) is not Macro macro || macro.Hotkey == key) return;
        macro.Hotkey = key;
        Save();
        MacrosChanged?.Invoke();
    }

    public void DeleteMacro(Guid id)
    {
        if (FindMacro(id) is not Macro macro) return;
        Macros.Remove(macro);
        Save();
        MacrosChanged?.Invoke();
    }

    public void SetMacroScript(Guid id, string script)
    {
        if (FindMacro(id) is not Macro macro) return;
        macro.Script = script;
        Save();
    }

    /// <summary>"" goes back to the inline script.</summary>
    public void SetMacroScriptFilePath(Guid id, string path)
    {
        if (FindMacro(id) is not Macro macro) return;
        macro.ScriptFilePath = path;
        Save();
    }

    private Macro? FindMacro(Guid id) => Macros.FirstOrDefault(m => m.Id == id);

    // ---- Dongles: the ones found, and each one's settings ----
    // The settings setters run on every slider tick; they save but raise nothing, since a rebuild of
    // the Dongles tab would close the popup the user is working in.

    /// <summary>Lists a dongle the radio found (Disconnected) and remembers its advertised name.</summary>
    public void AddDongle(Guid id, string advertisedName)
    {
        var renamed = advertisedName != "" && SettingsOf(id).DefaultName != advertisedName;
        if (renamed)
        {
            SettingsOf(id).DefaultName = advertisedName;
            Save();
        }
        if (Dongles.All(d => d.Id != id)) Dongles.Add(new Dongle { Id = id });
        else if (renamed) Raise(nameof(Dongles));
    }

    /// <summary>A dongle that reaches Connected is remembered as bonded.</summary>
    public void SetDongleState(Guid id, DongleConnectionState state, string? error)
    {
        if (Dongles.FirstOrDefault(d => d.Id == id) is not Dongle dongle) return;
        dongle.State = state;
        dongle.LastError = error;
        if (state == DongleConnectionState.Connected && !SettingsOf(id).Bonded)
        {
            SettingsOf(id).Bonded = true;
            Save();
        }
        Raise(nameof(Dongles));
    }

    public string DefaultName(Guid id) =>
        _saved.Dongles.TryGetValue(id, out var s) && s.DefaultName != "" ? s.DefaultName : "Dongle";

    public string? Nickname(Guid id) => _saved.Dongles.GetValueOrDefault(id)?.Nickname;

    /// <summary>An empty or blank text clears the nickname.</summary>
    public void SetNickname(string text, Guid id)
    {
        SettingsOf(id).Nickname = string.IsNullOrWhiteSpace(text) ? null : text.Trim();
        Save();
    }

    public string DisplayName(Guid id) => Nickname(id) ?? DefaultName(id);

    public double Sensitivity(Guid id) => _saved.Dongles.GetValueOrDefault(id)?.Sensitivity ?? 1.0;

    public void SetSensitivity(double value, Guid id)
    {
        SettingsOf(id).Sensitivity = value;
        Save();
    }

    public bool InvertScroll(Guid id) => _saved.Dongles.GetValueOrDefault(id)?.InvertScroll ?? false;

    public void SetInvertScroll(bool value, Guid id)
    {
        SettingsOf(id).InvertScroll = value;
        Save();
    }

    public bool CornerSlam(Guid id) => _saved.Dongles.GetValueOrDefault(id)?.CornerSlam ?? false;

    public void SetCornerSlam(bool value, Guid id)
    {
        SettingsOf(id).CornerSlam = value;
        Save();
    }

    public bool SwapOptionCommand(Guid id) => _saved.Dongles.GetValueOrDefault(id)?.SwapOptionCommand ?? false;

    public void SetSwapOptionCommand(bool value, Guid id)
    {
        SettingsOf(id).SwapOptionCommand = value;
        Save();
    }

    private DongleSettings SettingsOf(Guid id)
    {
        if (!_saved.Dongles.TryGetValue(id, out var settings))
        {
            settings = new DongleSettings();
            _saved.Dongles[id] = settings;
        }
        return settings;
    }

    // ---- Settings tab ----

    public bool EdgePressureEnabled
    {
        get => _saved.EdgePressureEnabled;
        set { _saved.EdgePressureEnabled = value; Changed(); }
    }

    public bool HudEnabled
    {
        get => _saved.HudEnabled;
        set { _saved.HudEnabled = value; Changed(); }
    }

    public bool AllowSharedEdges
    {
        get => _saved.AllowSharedEdges;
        set { _saved.AllowSharedEdges = value; Changed(); }
    }

    public bool AutoConnect
    {
        get => _saved.AutoConnect;
        set { _saved.AutoConnect = value; Changed(); }
    }

    public bool AutoCapture
    {
        get => _saved.AutoCapture;
        set { _saved.AutoCapture = value; Changed(); }
    }

    /// <summary>Read from the Run entry itself; written through SetLaunchAtLogin.</summary>
    public bool LaunchAtLogin => LoginItem.IsEnabled;

    public void SetLaunchAtLogin(bool enabled)
    {
        LoginItem.Set(enabled);
        Raise(nameof(LaunchAtLogin));
    }

    /// <summary>Where UpdateChecker reads the newest version; null means no check.</summary>
    public string? UpdateFeedUrl
    {
        get => _saved.UpdateFeedUrl;
        set { _saved.UpdateFeedUrl = value; Changed(); }
    }

    /// <summary>A newer version than the running one, once UpdateChecker has found it.</summary>
    public string? AvailableUpdate
    {
        get => _availableUpdate;
        set { _availableUpdate = value; Raise(); }
    }

    // ---- Runtime ----

    public bool CaptureEnabled
    {
        get => _captureEnabled;
        set { _captureEnabled = value; Raise(); }
    }

    /// <summary>"On", or what the radio reports instead (Off, Disabled, Unavailable).</summary>
    public string BluetoothState
    {
        get => _bluetoothState;
        set { _bluetoothState = value; Raise(); }
    }

    public Guid? ActiveDongleId => _takeover?.DongleId;

    /// <summary>"Local", or the display name of the dongle under control.</summary>
    public string ActiveMode => ActiveDongleId is Guid id ? DisplayName(id) : "Local";

    /// <summary>Control taken (a takeover) or returned (null).</summary>
    public void SetTakeover(Takeover? takeover)
    {
        _takeover = takeover;
        Raise(nameof(ActiveDongleId));
        Raise(nameof(ActiveMode));
        TakeoverChanged?.Invoke(takeover);
    }

    // ---- Persistence ----

    private void Changed([CallerMemberName] string? name = null)
    {
        Save();
        Raise(name);
    }

    private void Raise([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new(name));

    private void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
        File.WriteAllText(_path, JsonSerializer.Serialize(_saved, JsonOptions));
    }

    /// <summary>The saved file's shape.</summary>
    private sealed class Saved
    {
        public ObservableCollection<Profile> Profiles { get; set; } = new();
        public Guid ActiveProfileId { get; set; }
        public ObservableCollection<Macro> Macros { get; set; } = new();
        public Dictionary<Guid, DongleSettings> Dongles { get; set; } = new();
        public bool EdgePressureEnabled { get; set; }
        public bool HudEnabled { get; set; } = true;
        public bool AllowSharedEdges { get; set; }
        // On unless the user turns it off: the Dongles tab tells a new user a dongle connects by itself.
        public bool AutoConnect { get; set; } = true;
        public bool AutoCapture { get; set; }
        public string? UpdateFeedUrl { get; set; }
    }

    private sealed class DongleSettings
    {
        public string DefaultName { get; set; } = "";
        public string? Nickname { get; set; }
        public double Sensitivity { get; set; } = 1.0;
        public bool InvertScroll { get; set; }
        public bool CornerSlam { get; set; }
        public bool SwapOptionCommand { get; set; }
        public bool Bonded { get; set; }
    }
}
