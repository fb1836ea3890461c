using System.Runtime.InteropServices;

namespace TargetFlow.Capture;

/// <summary>The user32 (and one kernel32) imports and constants the program uses.</summary>
internal static class NativeMethods
{
    public const int GWL_EXSTYLE = -20;
    /// <summary>
    /// The window lets mouse input through to whatever lies beneath it.
    /// </summary>
    public const long WS_EX_TRANSPARENT = 0x00000020;
    /// <summary>
    /// A tool window is kept out of the taskbar and Alt-Tab.
    /// </summary>
    public const long WS_EX_TOOLWINDOW = 0x00000080;
    /// <summary>
    /// The window does not take the foreground when clicked.
    /// </summary>
    public const long WS_EX_NOACTIVATE = 0x08000000;
    public static readonly IntPtr HWND_TOPMOST = new(-1);
    /// <summary>
    /// SWP_ flags are OR-ed together. NOSIZE and NOMOVE make SetWindowPos ignore the x, y, cx and
    /// cy arguments.
    /// </summary>
    public const uint SWP_NOSIZE = 0x0001;
    public const uint SWP_NOMOVE = 0x0002;
    public const uint SWP_NOACTIVATE = 0x0010;
    public const uint SWP_SHOWWINDOW = 0x0040;

    /// <summary>
    /// Low-level hooks see input for the whole session. They are called on the installing thread,
    /// which must keep pumping messages.
    /// </summary>
    public const int WH_KEYBOARD_LL = 13;
    public const int WH_MOUSE_LL = 14;
    public const int WM_KEYDOWN = 0x0100;
    public const int WM_SYSKEYDOWN = 0x0104;
    /// <summary>
    /// Set for extended keys, e.g. right Ctrl as against left Ctrl, or the arrow block as against
    /// the numeric keypad.
    /// </summary>
    public const uint LLKHF_EXTENDED = 0x01;

    /// <summary>
    /// Whoever installs a hook must keep this delegate referenced until it is unhooked. A collected
    /// delegate leaves Windows calling freed code.
    /// </summary>
    public delegate IntPtr HookProc(int nCode, IntPtr wParam, IntPtr lParam);

    /// <summary>
    /// Field order and sizes must match the Win32 struct. dwExtraInfo is pointer-sized.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct KBDLLHOOKSTRUCT
    {
        public uint vkCode;
        public uint scanCode;
        public uint flags;
        public uint time;
        public IntPtr dwExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct MSLLHOOKSTRUCT
    {
        public int x;
        public int y;
        /// <summary>
        /// For wheel messages the high word holds the signed wheel delta, 120 per notch.
        /// </summary>
        public uint mouseData;
        public uint flags;
        public uint time;
        public IntPtr dwExtraInfo;
    }

    /// <summary>
    /// GetWindowLongPtrW is only exported by 64-bit user32, so this binding needs a 64-bit process.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    public static extern IntPtr GetWindowLongPtr(IntPtr hWnd, int nIndex);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    public static extern IntPtr SetWindowLongPtr(IntPtr hWnd, int nIndex, IntPtr dwNewLong);

    [DllImport("user32.dll")]
    public static extern uint GetDpiForWindow(IntPtr hwnd);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx,
        int cy, uint uFlags);

    /// <summary>
    /// Returns zero on failure; the reason comes from Marshal.GetLastWin32Error.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern IntPtr SetWindowsHookEx(int idHook, HookProc lpfn, IntPtr hMod, uint dwThreadId);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool UnhookWindowsHookEx(IntPtr hhk);

    [DllImport("user32.dll")]
    public static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool SetCursorPos(int x, int y);

    /// <summary>
    /// Fails when the same modifier and key combination is already registered; the reason comes
    /// from Marshal.GetLastWin32Error.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool UnregisterHotKey(IntPtr hWnd, int id);

    /// <summary>
    /// Passing null returns the handle of the process's executable module.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    public static extern IntPtr GetModuleHandle(string? lpModuleName);
}
