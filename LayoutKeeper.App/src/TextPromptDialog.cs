/*
 * A modal prompt for one line of text, where saved suggestions fill an editable dropdown and OK
 * stays disabled while the trimmed text is empty, unless allowEmpty is set. The caller reads
 * Value, which trims the box's current text on each read.
 */
using LayoutKeeper.Core;

namespace LayoutKeeper.App;

/// <summary>
/// A small in-style text prompt (Cancel / OK). <see cref="Value"/> holds the typed text.
/// </summary>
internal sealed class TextPromptDialog : Form
{
    private readonly ThemedCombo _input;

    /// <summary>The text the user confirmed; trimmed.</summary>
    public string Value => _input.Text.Trim();

    public TextPromptDialog(string title, string prompt, string initialValue, IEnumerable<string> suggestions, string okText, bool allowEmpty = false)
    {
        // Layout is held until every control is added, then ResumeLayout and PerformLayout size
        // the auto-sized form once.
        SuspendLayout();
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = title;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterScreen;
        TopMost = true;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(12);

        // An editable dropdown: the saved names are a click away, but any new name is
        // just typed in.
        _input = new ThemedCombo { DropDownStyle = ComboBoxStyle.DropDown, Width = 320, Text = initialValue, Margin = new Padding(0, 6, 0, 12) };
        _input.Items.AddRange(suggestions.Cast<object>().ToArray());

        // OK starts enabled only if allowEmpty is set or the initial value has non-whitespace
        // text, so an initial "  " leaves it disabled.
        var ok = new ThemedButton(okText) { DialogResult = DialogResult.OK, Enabled = allowEmpty || initialValue.Trim().Length > 0 };
        var cancel = new ThemedButton(L.T("Cancel")) { DialogResult = DialogResult.Cancel };
        // Rechecked on every edit against the trimmed Value, so typing only spaces keeps OK
        // disabled.
        _input.TextChanged += (_, _) => ok.Enabled = allowEmpty || Value.Length > 0;
        AcceptButton = ok;
        CancelButton = cancel;

        var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Fill, Margin = Padding.Empty };
        // RightToLeft flow puts the first control added at the right edge, so Cancel sits
        // rightmost with OK to its left.
        buttons.Controls.AddRange([cancel, ok]);

        var layout = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, Dock = DockStyle.Fill };
        layout.Controls.Add(new Label { Text = prompt, AutoSize = true });
        layout.Controls.Add(_input);
        layout.Controls.Add(buttons);
        Controls.Add(layout);
        ResumeLayout(false);
        PerformLayout();

        Theme.ApplyWindow(this);
    }
}
