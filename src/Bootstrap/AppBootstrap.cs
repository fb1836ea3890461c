/*
 * Builds one shared AppState and hands it to the dongle manager, edge capture controller,
 * clipboard typer and macro player, then exposes them through global hotkeys, a tray menu, a
 * takeover HUD and a config window that is created only when needed. Start must follow
 * construction: it loads the screen layout and follows display changes, registers hotkeys,
 * attaches state observers, optionally shows the window, may turn capture on, and starts an update
 * check without awaiting it. Afterwards, state events drive the HUD, profile-switch macros and
 * hotkey re-registration. Dispose stops capture and releases what the constructor and Start set
 * up.
 */
using System.Drawing;
using System.IO;
using TargetFlow.Ble;
using TargetFlow.Capture;
using TargetFlow.Hotkeys;
using TargetFlow.Models;
using TargetFlow.Startup;
using TargetFlow.State;
using TargetFlow.UI;
using WF = System.Windows.Forms;
using WPF = System.Windows;

namespace TargetFlow.Bootstrap;

/// <summary>Wires state, hotkeys, tray menu, HUD and the config window together.</summary>
public sealed class AppBootstrap : IDisposable
{
    private readonly AppState _state = new();
    private readonly DongleManager _dongleManager;
    private readonly EdgeCaptureController _capture;
    private readonly ClipboardTyper _clipboard;
    private readonly MacroPlayer _macroPlayer;
    private readonly HotkeyManager _hotkeys = new();
    private readonly TrayIcon _trayIcon;
    private readonly TakeoverHudWindow _hud = new();
    private ConfigWindow? _window;
    /// <summary>
    /// Makes MaybeAutoCapture turn capture on at most once per instance.
    /// </summary>
    private bool _didAutoCapture;

    public AppBootstrap()
    {
        _dongleManager = new DongleManager(_state);
        _capture = new EdgeCaptureController(_state, _dongleManager);
        // The capture controller gets the hotkey manager's Run as a delegate, so it can call into
        // the same registrations this class makes.
        _capture.RunHotkey = _hotkeys.Run;
        _clipboard = new ClipboardTyper(_dongleManager);
        _macroPlayer = new MacroPlayer(_dongleManager);
        // If Assets/TrayIcon.ico is missing next to the executable, the stock application icon is
        // used instead.
        var icon = LoadTrayIcon();
        _trayIcon = new TrayIcon(icon, "TargetFlow")
        {
            OnOpen = ShowWindow,
            BuildMenu = BuildTrayMenu,
        };
    }

    public void Start(bool showWindowOnLaunch)
    {
        RefreshScreens();
        Microsoft.Win32.SystemEvents.DisplaySettingsChanged += RefreshScreens;
        RegisterHotkeys();
        ObserveState();
        if (showWindowOnLaunch) ShowWindow();
        MaybeAutoCapture();
        // The returned task is discarded and not awaited, so Start returns at once and this method
        // does not observe the check's failures.
        _ = UpdateChecker.CheckAsync(_state);
    }

    /// <summary>The monitors as they are now; run at start and on every display change.</summary>
    private void RefreshScreens(object? sender = null, EventArgs? e = null) => _state.Screens = ScreenLayout.Current();

    private static Icon LoadTrayIcon()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "Assets", "TrayIcon.ico");
        return File.Exists(path) ? new Icon(path) : SystemIcons.Application;
    }

    private void RegisterHotkeys()
    {
        // The clipboard hotkey is key 86 with modifier 11. Each digit key is then registered
        // twice: with modifier 11 it switches to the profile at that position, and with 15 it
        // takes over the connected dongle at that position.
        _hotkeys.Register(86u, 11u, PasteClipboard);
        for (var i = 0; i < HotkeyManager.DigitVks.Length; i++)
        {
            // A for-loop variable is shared across iterations, so without this copy every lambda
            // would read i after the loop ends, equal to DigitVks.Length, and never match a
            // profile.
            var idx = i;
            _hotkeys.Register(HotkeyManager.DigitVks[i], 11u, () =>
            {
                // Digits past the end are ignored: with three profiles, the fourth digit does
                // nothing.
                if (idx < _state.Profiles.Count) _state.SwitchProfile(_state.Profiles[idx].Id);
            });
            _hotkeys.Register(HotkeyManager.DigitVks[i], 15u, () =>
            {
                // The connected list is built when the key is pressed, so the index follows the
                // dongles' current order, not their order at registration.
                var connected = _state.Dongles.Where(d => d.State == DongleConnectionState.Connected).ToList();
                if (idx < connected.Count) _capture.TakeOver(connected[idx].Id);
            });
        }
        foreach (var macro in _state.Macros)
        {
            if (string.IsNullOrEmpty(macro.Hotkey)) continue;
            // Only the first character of the macro's Hotkey is used; if KeycodeMap yields no int,
            // that macro gets no hotkey.
            var vk = KeycodeMap.VirtualKeyCode(macro.Hotkey[0]);
            if (vk is int v) _hotkeys.Register((uint)v, 15u, () => RunMacroOnActiveTarget(macro));
        }
    }

    private void RunMacroOnActiveTarget(Macro macro)
    {
        if (_state.ActiveDongleId is Guid id) _macroPlayer.Run(macro, id);
    }

    private void PasteClipboard()
    {
        if (ClipboardTarget() is Guid id) _clipboard.TypeClipboard(id);
    }

    /// <summary>
    /// Picks the paste target in priority order: the active takeover dongle, then the first
    /// connected dongle among ConfiguredDongleIds, then any connected dongle. With nothing
    /// connected it returns null and the paste does nothing.
    /// </summary>
    private Guid? ClipboardTarget()
    {
        if (_state.ActiveDongleId is Guid active) return active;
        var bound = _state.ConfiguredDongleIds;
        var boundDongle = _state.Dongles.FirstOrDefault(d =>
            d.State == DongleConnectionState.Connected && bound.Contains(d.Id));
        if (boundDongle != null) return boundDongle.Id;
        var anyConnected = _state.Dongles.FirstOrDefault(d => d.State == DongleConnectionState.Connected);
        return anyConnected?.Id;
    }

    private void ObserveState()
    {
        // Holds the most recent takeover so that when it ends, the HUD can show "Local" at the
        // same edge in that dongle's colour.
        Takeover? lastTakeover = null;
        _state.TakeoverChanged += takeover =>
        {
            if (takeover is Takeover t)
            {
                lastTakeover = t;
                // With the HUD disabled, the takeover is still recorded, so a later release still
                // finds it.
                if (!_state.HudEnabled) { _hud.Hide(animated: false); return; }
                _hud.Show(_state.DisplayName(t.DongleId), Palette.Color(t.DongleId), HudAnchor(t.Edge, t.ScreenUuid), autoHideAfterMs: 2600);
                return;
            }
            else if (_state.HudEnabled && lastTakeover is Takeover last)
            {
                _hud.Show("Local", Palette.Color(last.DongleId), HudAnchor(last.Edge, last.ScreenUuid), autoHideAfterMs: 2600);
            }
            else
            {
                _hud.Hide(animated: false);
            }
            // Cleared after a release, so a second release event only hides the HUD.
            lastTakeover = null;
        };

        _state.ActiveProfileIdChanged += id =>
        {
            var profile = _state.Profiles.FirstOrDefault(p => p.Id == id);
            // On a profile switch, the profile's target macro runs on the first connected dongle
            // bound in that profile; a missing profile, macro or dongle ends this silently.
            if (profile?.TargetMacroId is not Guid macroId) return;
            var macro = _state.Macros.FirstOrDefault(m => m.Id == macroId);
            if (macro == null) return;
            var bound = profile.Bindings.Values.ToHashSet();
            var dongle = _state.Dongles.FirstOrDefault(d =>
                d.State == DongleConnectionState.Connected && bound.Contains(d.Id));
            if (dongle != null) _macroPlayer.Run(macro, dongle.Id);
        };

        _state.MacrosChanged += () =>
        {
            // All hotkeys are dropped and rebuilt because macro hotkeys come from the current
            // macro list; the clipboard and digit keys are registered again along the way.
            _hotkeys.UnregisterAll();
            RegisterHotkeys();
        };
    }

    /// <summary>
    /// Gives a HUD position inset from the takeover edge, or null when the edge or screen is
    /// unknown. Example: the Left edge of a screen whose frame has MinX 0, MinY 0 and Height 1080
    /// gives (120, 540).
    /// </summary>
    private (double X, double Y)? HudAnchor(Edge? edge, string? screenUuid)
    {
        if (edge is not Edge e || screenUuid == null) return null;
        var screen = _state.Screens.FirstOrDefault(s => s.Uuid == screenUuid);
        if (screen == null) return null;
        var frame = screen.Frame;
        return e switch
        {
            Edge.Left => (frame.MinX + 120, frame.MinY + frame.Height / 2),
            Edge.Right => (frame.MaxX - 120, frame.MinY + frame.Height / 2),
            Edge.Top => (frame.MinX + frame.Width / 2, frame.MinY + 80),
            Edge.Bottom => (frame.MinX + frame.Width / 2, frame.MaxY - 80),
            _ => null,
        };
    }

    /// <summary>
    /// TrayIcon calls this each time its menu opens, so the check marks, dongle lists and the stop
    /// entry reflect the state at that moment.
    /// </summary>
    private void BuildTrayMenu(WF.ToolStripItemCollection items)
    {
        items.Add("Open TargetFlow", null, (_, _) => ShowWindow());
        items.Add(new WF.ToolStripSeparator());

        var capture = new WF.ToolStripMenuItem("Capture Input") { Checked = _state.CaptureEnabled };
        capture.Click += (_, _) => SetCapture(!_state.CaptureEnabled);
        items.Add(capture);

        items.Add(new WF.ToolStripSeparator());

        var profiles = new WF.ToolStripMenuItem("Profile");
        foreach (var profile in _state.Profiles)
        {
            var item = new WF.ToolStripMenuItem(profile.Name)
            {
                Checked = profile.Id == _state.ActiveProfileId,
            };
            item.Click += (_, _) => _state.SwitchProfile(profile.Id);
            profiles.DropDownItems.Add(item);
        }
        items.Add(profiles);

        var connected = _state.Dongles.Where(d => d.State == DongleConnectionState.Connected).ToList();
        var control = new WF.ToolStripMenuItem("Control");
        if (connected.Count == 0)
        {
            control.DropDownItems.Add(new WF.ToolStripMenuItem("No connected dongles") { Enabled = false });
        }
        else
        {
            foreach (var dongle in connected)
            {
                var item = new WF.ToolStripMenuItem(_state.DisplayName(dongle.Id));
                item.Click += (_, _) =>
                {
                    // Choosing a dongle turns capture on first if it is off, then takes over that
                    // dongle.
                    if (!_state.CaptureEnabled) SetCapture(true);
                    _capture.TakeOver(dongle.Id);
                };
                control.DropDownItems.Add(item);
            }
        }
        items.Add(control);

        if (_state.Macros.Count > 0)
        {
            var macros = new WF.ToolStripMenuItem("Macros");
            foreach (var macro in _state.Macros)
            {
                var item = new WF.ToolStripMenuItem(macro.Name);
                if (connected.Count == 0)
                {
                    item.DropDownItems.Add(new WF.ToolStripMenuItem("No connected dongles") { Enabled = false });
                }
                else
                {
                    foreach (var dongle in connected)
                    {
                        var child = new WF.ToolStripMenuItem(_state.DisplayName(dongle.Id));
                        child.Click += (_, _) => _macroPlayer.Run(macro, dongle.Id);
                        item.DropDownItems.Add(child);
                    }
                }
                macros.DropDownItems.Add(item);
            }
            // The stop entry appears only if a macro is running when the menu is built.
            if (_macroPlayer.IsRunning)
            {
                macros.DropDownItems.Add(new WF.ToolStripSeparator());
                var stop = new WF.ToolStripMenuItem("Stop Running Macros");
                stop.Click += (_, _) => _macroPlayer.StopAll();
                macros.DropDownItems.Add(stop);
            }
            items.Add(macros);
        }

        var clip = new WF.ToolStripMenuItem("Type Clipboard");
        if (connected.Count == 0)
        {
            clip.DropDownItems.Add(new WF.ToolStripMenuItem("No connected dongles") { Enabled = false });
        }
        else
        {
            foreach (var dongle in connected)
            {
                var item = new WF.ToolStripMenuItem(_state.DisplayName(dongle.Id));
                item.Click += (_, _) => _clipboard.TypeClipboard(dongle.Id);
                clip.DropDownItems.Add(item);
            }
        }
        items.Add(clip);

        items.Add(new WF.ToolStripSeparator());
        var quit = new WF.ToolStripMenuItem("Quit");
        quit.Click += (_, _) => WPF.Application.Current.Shutdown();
        items.Add(quit);
    }

    private void ShowWindow()
    {
        // The window is built on first use; Closed clears the field, so the next call builds a
        // fresh window instead of reusing a closed one.
        if (_window == null)
        {
            var actions = new ConfigActions
            {
                Connect = id => _ = _dongleManager.Connect(id, manual: false),
                Disconnect = id => _dongleManager.Disconnect(id),
                Identify = id => _ = _dongleManager.Identify(id),
                ToggleCapture = on => SetCapture(on),
            };
            _window = new ConfigWindow(_state, actions);
            _window.Closed += (_, _) => _window = null;
        }
        _window.Show();
        // Restores a minimized window before activating it, so reopening from the tray brings it
        // back into view.
        _window.WindowState = WPF.WindowState.Normal;
        _window.Activate();
    }

    private void MaybeAutoCapture()
    {
        if (!_state.AutoCapture || _didAutoCapture) return;
        _didAutoCapture = true;
        SetCapture(true);
    }

    private void SetCapture(bool on)
    {
        if (on) _capture.Start(); else _capture.Stop();
    }

    public void Dispose()
    {
        // Capture stops first; the handler is then removed from the static SystemEvents event,
        // which would otherwise keep holding a reference to this instance.
        _capture.Stop();
        Microsoft.Win32.SystemEvents.DisplaySettingsChanged -= RefreshScreens;
        _hotkeys.Dispose();
        _dongleManager.Dispose();
        _trayIcon.Dispose();
        _window?.Close();
    }
}
