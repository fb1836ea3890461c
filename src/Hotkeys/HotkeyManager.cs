using System.Windows.Interop;
using TargetFlow.Capture;

namespace TargetFlow.Hotkeys;

/// <summary>
/// System-wide hotkeys, registered against a hidden window this manager owns;
/// WM_HOTKEY runs the action on the UI thread. Modifiers: MOD_ALT 1, MOD_CONTROL 2, MOD_SHIFT 4,
/// MOD_WIN 8.
/// </summary>
public sealed class HotkeyManager : IDisposable
{
    private const int WmHotkey = 0x0312;

    /// <summary>The virtual keys of 1 to 9.</summary>
    public static readonly uint[] DigitVks = { 0x31, 0x32, 0x33, 0x34, 0x35, 0x36, 0x37, 0x38, 0x39 };

    // Style 0: never shown.
    private readonly HwndSource _window = new(0, 0, 0, 0, 0, "TargetFlow hotkeys", IntPtr.Zero);
    private readonly Dictionary<int, Action> _actions = new();
    private readonly Dictionary<(uint Vk, uint Modifiers), Action> _byKey = new();
    private int _lastId;

    public HotkeyManager()
    {
        _window.AddHook(WndProc);
    }

    /// <summary>A combination another program already holds is skipped.</summary>
    public void Register(uint vk, uint modifiers, Action action)
    {
        var id = ++_lastId;
        if (NativeMethods.RegisterHotKey(_window.Handle, id, modifiers, vk)) _actions[id] = _byKey[(vk, modifiers)] = action;
    }

    /// <summary>
    /// Runs the action registered for the key and modifiers, as WM_HOTKEY would: capture swallows
    /// those keys during a takeover. Queued, so it does not run inside the keyboard hook.
    /// </summary>
    public void Run(uint vk, uint modifiers)
    {
        if (_byKey.TryGetValue((vk, modifiers), out var action)) _window.Dispatcher.BeginInvoke(action);
    }

    public void UnregisterAll()
    {
        foreach (var id in _actions.Keys) NativeMethods.UnregisterHotKey(_window.Handle, id);
        _actions.Clear();
        _byKey.Clear();
        _lastId = 0;
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == WmHotkey && _actions.TryGetValue(wParam.ToInt32(), out var action))
        {
            handled = true;
            action();
        }
        return IntPtr.Zero;
    }

    public void Dispose()
    {
        UnregisterAll();
        _window.Dispose();
    }
}
