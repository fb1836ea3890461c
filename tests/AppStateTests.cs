using System.Runtime.CompilerServices;
using TargetFlow.Models;
using TargetFlow.State;
using Xunit;

namespace TargetFlow.Tests;

public class AppStateTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own folder, so config files from parallel tests never collide.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("targetflow-").FullName;
    private readonly string _file;
    private readonly AppState _state;
    private readonly List<string?> _changes = new();

    public AppStateTests()
    {
        _file = Path.Combine(_folder, "config.json");
        _state = new AppState(_file);
        _state.PropertyChanged += (_, e) => _changes.Add(e.PropertyName);
    }

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    private Profile Named(string name) => _state.Profiles.Single(p => p.Name == name);

    /// <summary>
    /// CallerFilePath is this source file's path at compile time, so stubs/ is found next to tests/
    /// whatever the output folder.
    /// </summary>
    private static string StubsFolder([CallerFilePath] string test = "") =>
        Path.GetFullPath(Path.Combine(Path.GetDirectoryName(test)!, "..", "stubs"));

    [Fact]
    public async Task A_switch_runs_the_old_deactivate_and_the_new_activate_command()
    {
        // On Linux the cmd.exe stand-in of stubs/ hands "/c ..." to sh.
        Environment.SetEnvironmentVariable("PATH", StubsFolder() + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        var home = _state.ActiveProfile;
        _state.AddProfile("Work");
        var work = Named("Work");
        // Home gets only a deactivate command and Work only an activate command; null means none.
        _state.SetCommand(home.Id, null, $"echo left > '{_folder}/left'");
        _state.SetCommand(work.Id, $"echo arrived > '{_folder}/arrived'", null);
        var switched = new List<Guid>();
        _state.ActiveProfileIdChanged += switched.Add;

        _state.SwitchProfile(work.Id);

        // A single switch raises ActiveProfileIdChanged exactly once.
        Assert.Equal(new[] { work.Id }, switched);
        Assert.Equal(work, _state.ActiveProfile);
        Assert.Contains(nameof(AppState.ActiveProfileId), _changes);
        // The shell creates a file before it writes to it: wait for the words, not the files.
        string Read(string name) => File.Exists($"{_folder}/{name}") ? File.ReadAllText($"{_folder}/{name}").Trim() : "";
        // The commands finish after SwitchProfile returns, so the test polls for up to 5000 ms in
        // 50 ms steps.
        for (var waited = 0; waited < 5000 && (Read("left") == "" || Read("arrived") == ""); waited += 50)
        {
            await Task.Delay(50);
        }
        Assert.Equal("arrived", Read("arrived"));
        Assert.Equal("left", Read("left"));
    }

    [Fact]
    public void Profiles_are_added_renamed_and_deleted_by_the_rules_of_the_tab()
    {
        var first = _state.ActiveProfile;
        // A blank name adds nothing, and deleting the only profile is refused, so the list still
        // holds just the first profile.
        _state.AddProfile("  ");
        _state.DeleteProfile(first.Id);
        Assert.Equal(new[] { first }, _state.Profiles);

        _state.AddProfile("Work");
        // A blank rename is ignored, so Work keeps its name.
        _state.RenameProfile(Named("Work").Id, " ");
        _state.RenameProfile(first.Id, "Home");
        Assert.Equal(new[] { "Home", "Work" }, _state.Profiles.Select(p => p.Name));
        Assert.Contains(nameof(AppState.Profiles), _changes);

        // Deleting the active profile activates another.
        _state.DeleteProfile(first.Id);
        Assert.Equal("Work", _state.ActiveProfile.Name);
        Assert.Single(_state.Profiles);
    }

    [Fact]
    public void Bindings_belong_to_the_active_profile()
    {
        var home = _state.ActiveProfileId;
        var mac = Guid.NewGuid();
        _state.SetBinding("screen", Edge.Left, mac);
        _state.AddProfile("Work");

        _state.SwitchProfile(Named("Work").Id);
        Assert.Null(_state.DongleId("screen", Edge.Left));
        Assert.Empty(_state.ConfiguredDongleIds);

        _state.SwitchProfile(home);
        Assert.Equal(mac, _state.DongleId("screen", Edge.Left));
        Assert.Equal(new[] { mac }, _state.ConfiguredDongleIds);

        _state.SetBinding("screen", Edge.Left, null);
        Assert.Null(_state.DongleId("screen", Edge.Left));
    }

    [Fact]
    public void Macro_edits_that_change_hotkeys_ask_for_them_to_be_registered_again()
    {
        var changed = 0;
        _state.MacrosChanged += () => changed++;
        // An empty name adds no macro, hence Single() below.
        _state.AddMacro("");
        _state.AddMacro("Login");
        var macro = _state.Macros.Single();

        // Only the first character of "lx" is kept as the hotkey.
        _state.SetMacroHotkey(macro.Id, "lx");
        _state.RenameMacro(macro.Id, "Log in");
        _state.SetMacroScript(macro.Id, "STRING hi");
        _state.SetMacroScriptFilePath(macro.Id, "/scripts/login.txt");

        Assert.Equal(("Log in", "l", "STRING hi", "/scripts/login.txt"), (macro.Name, macro.Hotkey, macro.Script, macro.ScriptFilePath));
        Assert.Contains(nameof(AppState.Macros), _changes);
        _state.DeleteMacro(macro.Id);
        Assert.Empty(_state.Macros);
        // Renaming and changing the script or script path raise no MacrosChanged; only add, hotkey
        // and delete do.
        Assert.Equal(3, changed); // added, hotkey set, deleted
    }

    [Fact]
    public void A_nickname_stands_in_for_the_default_name_until_cleared_and_dongle_settings_rebuild_nothing()
    {
        var id = Guid.NewGuid();
        _state.AddDongle(id, "TargetFlow-1A2B");
        _changes.Clear();

        _state.SetNickname("Desk Mac", id);
        Assert.Equal("Desk Mac", _state.DisplayName(id));
        // An empty nickname clears it, so the default name shows again.
        _state.SetNickname("", id);
        _state.SetSensitivity(2.5, id);
        _state.SetCornerSlam(true, id);

        Assert.Null(_state.Nickname(id));
        Assert.Equal("TargetFlow-1A2B", _state.DisplayName(id));
        // Nickname and dongle settings raise no PropertyChanged at all.
        Assert.Empty(_changes);
        // A dongle with no settings reads sensitivity 1.0.
        Assert.Equal(1.0, _state.Sensitivity(Guid.NewGuid()));
    }

    [Fact]
    public void A_takeover_sets_the_active_dongle_and_mode()
    {
        var id = Guid.NewGuid();
        _state.AddDongle(id, "Mac");
        var takeovers = new List<Takeover?>();
        _state.TakeoverChanged += takeovers.Add;

        _state.SetTakeover(new Takeover(id, null, null));
        // While a dongle is controlled, ActiveMode is its display name.
        Assert.Equal((id, "Mac"), (_state.ActiveDongleId, _state.ActiveMode));
        _state.SetTakeover(null);

        Assert.Equal((null, "Local"), (_state.ActiveDongleId, _state.ActiveMode));
        // Takeover compares by value, so a new Takeover with the same fields matches the recorded
        // one.
        Assert.Equal(new[] { new Takeover(id, null, null), null }, takeovers);
        Assert.Contains(nameof(AppState.ActiveMode), _changes);
    }

    [Fact]
    public void What_the_user_set_is_there_again_after_a_restart()
    {
        Assert.Single(_state.Profiles);
        Assert.True(_state.HudEnabled);
        var dongle = Guid.NewGuid();
        _state.AddDongle(dongle, "Mac");
        _state.SetDongleState(dongle, DongleConnectionState.Connected, null);
        _state.SetInvertScroll(true, dongle);
        _state.SetBinding("screen", Edge.Top, dongle);
        _state.AddProfile("Work");
        _state.SwitchProfile(Named("Work").Id);
        _state.AddMacro("Login");
        _state.HudEnabled = false;
        _state.EdgePressureEnabled = true;

        // A second AppState on the same file plays a restart. Every change above must already be
        // saved by the time this runs.
        var reloaded = new AppState(_file);

        Assert.Equal(new[] { "Default", "Work" }, reloaded.Profiles.Select(p => p.Name));
        Assert.Equal("Work", reloaded.ActiveProfile.Name);
        Assert.Equal("Login", reloaded.Macros.Single().Name);
        // Reaching Connected is what bonds a dongle, and the bond survives the reload.
        Assert.Equal(new[] { dongle }, reloaded.BondedDongleIds);
        Assert.True(reloaded.InvertScroll(dongle));
        Assert.Equal("Mac", reloaded.DisplayName(dongle));
        Assert.False(reloaded.HudEnabled);
        Assert.True(reloaded.EdgePressureEnabled);
        // Live dongles are not saved; only bonded ids and their settings are.
        Assert.Empty(reloaded.Dongles);
        // The binding was made under Default, so it shows only once Default is active again.
        reloaded.SwitchProfile(reloaded.Profiles[0].Id);
        Assert.Equal(dongle, reloaded.DongleId("screen", Edge.Top));
    }
}
