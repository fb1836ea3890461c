/*
 * Base for overlay windows that stay above other windows, never take focus and let mouse clicks
 * pass through. The constructor sets the WPF window options. Once the HWND exists,
 * OnSourceInitialized adds the extended styles. Subclasses position themselves in physical pixels
 * with SetPixelBounds, and they show or hide through ShowNoActivate and HideOverlay.
 */
using System.Windows;
using System.Windows.Interop;
using TargetFlow.Capture;

namespace TargetFlow.UI;

/// <summary>Frameless, click-through, non-activating topmost window (WS_EX_TRANSPARENT|NOACTIVATE|TOOLWINDOW|LAYERED).</summary>
public class OverlayWindowBase : Window
{
    private const long WsExLayered = 0x00080000;

    protected OverlayWindowBase()
    {
        WindowStyle = WindowStyle.None;
        // WPF only accepts AllowsTransparency together with WindowStyle.None, and only before the
        // window is first shown.
        AllowsTransparency = true;
        Background = null;
        ShowInTaskbar = false;
        Topmost = true;
        ShowActivated = false;
        Focusable = false;
        ResizeMode = ResizeMode.NoResize;
        SourceInitialized += OnSourceInitialized;
    }

    private void OnSourceInitialized(object? sender, EventArgs e)
    {
        var hwnd = new WindowInteropHelper(this).Handle;
        // Existing extended styles are read and ORed so the flags WPF set are kept.
        var ex = NativeMethods.GetWindowLongPtr(hwnd, NativeMethods.GWL_EXSTYLE).ToInt64();
        ex |= NativeMethods.WS_EX_TRANSPARENT | NativeMethods.WS_EX_NOACTIVATE |
              NativeMethods.WS_EX_TOOLWINDOW | WsExLayered;
        NativeMethods.SetWindowLongPtr(hwnd, NativeMethods.GWL_EXSTYLE, new IntPtr(ex));
    }

    protected IntPtr EnsureHandle() => new WindowInteropHelper(this).EnsureHandle();

    /// <summary>
    /// Ratio of the window's DPI to the 96 DPI baseline; 144 DPI gives 1.5.
    /// </summary>
    protected double DpiScale => NativeMethods.GetDpiForWindow(EnsureHandle()) / 96.0;

    /// <summary>Place & size the window in exact physical pixels (SWP_NOACTIVATE); creates the
    /// handle first when the window has not been shown yet.</summary>
    protected void SetPixelBounds(int x, int y, int width, int height) =>
        NativeMethods.SetWindowPos(EnsureHandle(),
            NativeMethods.HWND_TOPMOST, x, y, width, height,
            NativeMethods.SWP_NOACTIVATE |
            NativeMethods.SWP_SHOWWINDOW);

    protected void ShowNoActivate()
    {
        Show();
        // Reasserts topmost placement without moving, resizing or activating the window just
        // shown.
        NativeMethods.SetWindowPos(new WindowInteropHelper(this).Handle,
            NativeMethods.HWND_TOPMOST, 0, 0, 0, 0,
            NativeMethods.SWP_NOACTIVATE | NativeMethods.SWP_NOMOVE | NativeMethods.SWP_NOSIZE);
    }

    /// <summary>
    /// Hides rather than closes, so the same instance can be shown again.
    /// </summary>
    protected void HideOverlay() => Visibility = Visibility.Hidden;
}
