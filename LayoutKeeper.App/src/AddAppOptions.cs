using LayoutKeeper.Core;

namespace LayoutKeeper.App;

/// <summary>
/// How an app added in the Screen Wizard opens: with a file or an address of your choosing, and
/// for a browser the pages it opens. <see cref="OpenWith"/> and <see cref="Pages"/> hold the answer.
/// </summary>
internal sealed class AddAppOptions : SmallDialog
{
    private readonly TextBox _openWith = new() { Width = 360, AccessibleName = "Open with", BorderStyle = BorderStyle.FixedSingle };
    private readonly TextBox _pages = new() { Width = 360, Height = 90, Multiline = true, ScrollBars = ScrollBars.Vertical, AccessibleName = "Pages", BorderStyle = BorderStyle.FixedSingle };

    /// <summary>What the app opens, or null for nothing in particular.</summary>
    public string? OpenWith => _openWith.Text.Trim() is { Length: > 0 } text ? text : null;

    /// <summary>The pages a browser opens, one a line; null when there are none or it isn't a browser.</summary>
    public IReadOnlyList<string?>? Pages => _pages.Visible
        ? _pages.Lines.Select(l => l.Trim()).Where(l => l.Length > 0).Select(l => (string?)l).ToList() is { Count: > 0 } pages ? pages : null
        : null;

    public AddAppOptions(string appName, bool browser) : base(L.T("Add {0}", appName))
    {
        CancelButton = AddButton(L.T("Cancel"), DialogResult.Cancel);
        AcceptButton = AddButton(L.T("Add"), DialogResult.OK, primary: true);

        Body.Controls.Add(new Label { Text = L.T("Open with (a file, a folder or an address; empty for none):"), AutoSize = true });
        Body.Controls.Add(_openWith);
        // Only a browser opens pages.
        _pages.Visible = browser;
        if (browser)
        {
            Body.Controls.Add(new Label { Text = L.T("Pages to open, one a line:"), AutoSize = true, Margin = new Padding(0, 8, 0, 0) });
            Body.Controls.Add(_pages);
        }
        Finish();
    }
}
