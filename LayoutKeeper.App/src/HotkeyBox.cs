using System.ComponentModel;
using LayoutKeeper.Core;

namespace LayoutKeeper.App;

/// <summary>
/// A box that takes a hotkey: click it and press the keys, for example Ctrl+Alt+K. Backspace or
/// Delete turns it off. Only a combination that can be a hotkey is taken.
/// </summary>
internal sealed class HotkeyBox : TextBox
{
    private Hotkey? _value;

    public HotkeyBox()
    {
        ReadOnly = true;
        ShortcutsEnabled = false;
        Width = 160;
        BackColor = Theme.Field;
        ForeColor = Theme.Text;
        BorderStyle = BorderStyle.FixedSingle;
        ShowValue();
    }

    /// <summary>Raised whenever <see cref="Value"/> changes, by a key or from code.</summary>
    public event EventHandler? ValueChanged;

    /// <summary>The hotkey shown, or null when it's off.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Hotkey? Value
    {
        get => _value;
        set
        {
            if (_value == value) return;
            _value = value;
            ShowValue();
            ValueChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    private void ShowValue() => Text = _value?.ToString() ?? L.T("None");

    protected override bool IsInputKey(Keys keyData) => true;

    protected override void OnKeyDown(KeyEventArgs e)
    {
        e.SuppressKeyPress = e.Handled = true;
        if (e.KeyCode is Keys.Tab or Keys.Escape or Keys.Enter)
        {
            // These still move on, close or confirm the window around the box.
            e.SuppressKeyPress = e.Handled = false;
            base.OnKeyDown(e);
            return;
        }
        if (e.Modifiers == Keys.None && e.KeyCode is Keys.Back or Keys.Delete)
        {
            Value = null;
            return;
        }
        var modifiers = (e.Control ? HotkeyModifiers.Ctrl : 0) | (e.Alt ? HotkeyModifiers.Alt : 0)
            | (e.Shift ? HotkeyModifiers.Shift : 0);
        var hotkey = new Hotkey(modifiers, (int)e.KeyCode);
        if (hotkey.IsValid) Value = hotkey;
    }
}
