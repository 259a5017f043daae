using LayoutKeeper.Core;

namespace LayoutKeeper.App;

/// <summary>Asks for the hotkey that restores one layout. <see cref="Value"/> is the choice,
/// null for no hotkey.</summary>
internal sealed class HotkeyDialog : SmallDialog
{
    private readonly HotkeyBox _box = new() { Margin = new Padding(0, 2, 0, 6) };

    public HotkeyDialog(string layoutName, Hotkey? current) : base(L.T("Hotkey for \"{0}\"", layoutName))
    {
        AddText(L.T("Click the box and press the keys that restore \"{0}\", for example Ctrl+Alt+1. Backspace turns the hotkey off.", layoutName));
        _box.Value = current;
        _box.AccessibleName = L.T("Hotkey");
        Body.Controls.Add(_box);
        AcceptButton = AddButton(L.T("OK"), DialogResult.OK, primary: true);
        CancelButton = AddButton(L.T("Cancel"), DialogResult.Cancel);
        Finish();
    }

    /// <summary>The hotkey chosen, or null for none.</summary>
    public Hotkey? Value => _box.Value;
}
