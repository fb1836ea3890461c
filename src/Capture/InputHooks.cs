/*
 * Installs global low-level keyboard and mouse hooks that pass each event to caller-supplied
 * handlers and then either stop it or hand it down the hook chain. Install and Uninstall share the
 * hook handles and callback delegates kept in fields. SetCursorPos warps the pointer.
 */
using System.Runtime.InteropServices;

namespace TargetFlow.Capture;

public delegate bool KeyHookHandler(bool down, int vk, int scanCode, bool extended);
public delegate bool MouseHookHandler(int message, int x, int y, int mouseData);

/// <summary>
/// The low-level keyboard and mouse hooks (user32) that feed capture, and the cursor warp it
/// needs; a handler's true swallows the event.
/// </summary>
public class InputHooks
{
    private IntPtr _keyHook;
    private IntPtr _mouseHook;
    // Held in fields so the collector keeps the callbacks alive while Windows holds them.
    private NativeMethods.HookProc? _keyProc;
    private NativeMethods.HookProc? _mouseProc;

    public virtual void Install(KeyHookHandler onKey, MouseHookHandler onMouse)
    {
        _keyProc = (code, wParam, lParam) =>
        {
            // A negative code must go straight to CallNextHookEx without reading lParam.
            if (code >= 0)
            {
                var data = Marshal.PtrToStructure<NativeMethods.KBDLLHOOKSTRUCT>(lParam);
                // WM_SYSKEYDOWN counts as down so Alt combinations report presses; every other
                // message, including key-ups, reports false.
                var down = (int)wParam is NativeMethods.WM_KEYDOWN or NativeMethods.WM_SYSKEYDOWN;
                if (onKey(down, (int)data.vkCode, (int)data.scanCode,
                        (data.flags & NativeMethods.LLKHF_EXTENDED) != 0)) return new IntPtr(1);
            }
            return NativeMethods.CallNextHookEx(_keyHook, code, wParam, lParam);
        };
        _mouseProc = (code, wParam, lParam) =>
        {
            if (code >= 0)
            {
                var data = Marshal.PtrToStructure<NativeMethods.MSLLHOOKSTRUCT>(lParam);
                // wParam carries the mouse message id, and x and y are screen coordinates.
                if (onMouse((int)wParam, data.x, data.y, (int)data.mouseData)) return new IntPtr(1);
            }
            return NativeMethods.CallNextHookEx(_mouseHook, code, wParam, lParam);
        };
        // Low-level hooks run on the installing thread instead of being injected, so the current
        // module handle suffices, and that thread must pump messages.
        var module = NativeMethods.GetModuleHandle(null);
        _keyHook = NativeMethods.SetWindowsHookEx(NativeMethods.WH_KEYBOARD_LL, _keyProc, module, 0);
        _mouseHook = NativeMethods.SetWindowsHookEx(NativeMethods.WH_MOUSE_LL, _mouseProc, module, 0);
    }

    public virtual void Uninstall()
    {
        NativeMethods.UnhookWindowsHookEx(_keyHook);
        NativeMethods.UnhookWindowsHookEx(_mouseHook);
        _keyHook = _mouseHook = IntPtr.Zero;
    }

    public virtual void SetCursorPos(int x, int y) => NativeMethods.SetCursorPos(x, y);
}
