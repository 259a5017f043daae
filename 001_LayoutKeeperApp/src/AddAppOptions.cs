using LayoutKeeper.Core;

namespace LayoutKeeper.App;

/// <summary>
/// How an app added in the Screen Wizard opens: with a file or an address of your choosing, and
/// for a browser the pages it opens. <see cref="OpenWith"/> and <see cref="Pages"/> hold the answer.
/// </summary>
internal sealed class AddAppOptions : Form
{
    private readonly TextBox _openWith = new() { Width = 360, AccessibleName = "Open with", BorderStyle = BorderStyle.FixedSingle };
    private readonly TextBox _pages = new() { Width = 360, Height = 90, Multiline = true, ScrollBars = ScrollBars.Vertical, AccessibleName = "Pages", BorderStyle = BorderStyle.FixedSingle };

    /// <summary>What the app opens, or null for nothing in particular.</summary>
    public string? OpenWith => _openWith.Text.Trim() is { Length: > 0 } text ? text : null;

    /// <summary>The pages a browser opens, one a line; null when there are none or it isn't a browser.</summary>
    public IReadOnlyList<string?>? Pages => _pages.Visible
        ? _pages.Lines.Select(l => l.Trim()).Where(l => l.Length > 0).Select(l => (string?)l).ToList() is { Count: > 0 } pages ? pages : null
        : null;

    public AddAppOptions(string appName, bool browser)
    {
        SuspendLayout();
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = L.T("Add {0}", appName);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(12);

        var ok = new ThemedButton(L.T("Add"), true) { DialogResult = DialogResult.OK };
        var cancel = new ThemedButton(L.T("Cancel")) { DialogResult = DialogResult.Cancel };
        AcceptButton = ok;
        CancelButton = cancel;
        var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Fill, Margin = new Padding(0, 12, 0, 0) };
        buttons.Controls.AddRange([cancel, ok]);

        var layout = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, Dock = DockStyle.Fill };
        layout.Controls.Add(new Label { Text = L.T("Open with (a file, a folder or an address; empty for none):"), AutoSize = true });
        layout.Controls.Add(_openWith);
        // Only a browser opens pages.
        _pages.Visible = browser;
        if (browser)
        {
            layout.Controls.Add(new Label { Text = L.T("Pages to open, one a line:"), AutoSize = true, Margin = new Padding(0, 8, 0, 0) });
            layout.Controls.Add(_pages);
        }
        layout.Controls.Add(buttons);
        Controls.Add(layout);
        ResumeLayout(false);
        PerformLayout();
        Theme.ApplyWindow(this);
    }
}
