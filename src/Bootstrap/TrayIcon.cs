using System.Drawing;
using System.Windows.Forms;

namespace TargetFlow.Bootstrap;

/// <summary>System tray icon whose context menu is rebuilt before each display
/// (BuildMenu callback).</summary>
public sealed class TrayIcon : IDisposable
{
    private readonly NotifyIcon _icon;
    private readonly ContextMenuStrip _menu = new();
    public Action? OnOpen;
    public Action<ToolStripItemCollection>? BuildMenu;

    /// <summary>
    /// Looked up by reflection on a non-public member; null if absent, in which case right-click
    /// shows no menu.
    /// </summary>
    private static readonly System.Reflection.MethodInfo? ShowContextMenuMethod =
        typeof(NotifyIcon).GetMethod("ShowContextMenu",
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);

    public TrayIcon(Icon icon, string tooltip)
    {
        _icon = new NotifyIcon { Icon = icon, Text = tooltip, Visible = true, ContextMenuStrip = _menu };
        // The handle must exist before Opening is relied on.
        _ = _menu.Handle; // force handle creation so Opening fires reliably
        _menu.Opening += (_, e) =>
        {
            // Items are rebuilt on each opening, so menu contents always match the callback's
            // current output.
            _menu.Items.Clear();
            BuildMenu?.Invoke(_menu.Items);
            // The strip cancels the opening when it had no items before this handler ran (the
            // first time); what decides is whether the rebuilt menu has any.
            e.Cancel = _menu.Items.Count == 0;
        };
        _icon.MouseUp += (_, e) =>
        {
            if (e.Button == MouseButtons.Left) OnOpen?.Invoke();
            else if (e.Button == MouseButtons.Right) ShowContextMenuMethod?.Invoke(_icon, null);
        };
    }

    public void Dispose()
    {
        _icon.Visible = false;
        _icon.Dispose();
        _menu.Dispose();
    }
}
