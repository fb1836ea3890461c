namespace TargetFlow.Ble;

/// <summary>Types the clipboard's text on a dongle, through the same typing as a macro's STRING.</summary>
public sealed class ClipboardTyper
{
    private readonly DongleManager _dongles;

    public ClipboardTyper(DongleManager dongles)
    {
        _dongles = dongles;
    }

    /// <summary>Reads the clipboard here, on the UI thread, and types it in the background.</summary>
    public void TypeClipboard(Guid id)
    {
        var text = System.Windows.Clipboard.ContainsText() ? System.Windows.Clipboard.GetText() : "";
        _ = Task.Run(() => _dongles.TypeText(id, text));
    }
}
