/*
 * Shows a searchable list of installed apps that are not already ignored and reports the one a
 * person picks through ChosenEntry, ChosenPath and ChosenAppId. When the form is first shown,
 * LoadAsync fetches the apps, filters them against the ignored list and fills the list. Their
 * icons are then fetched on a separate STA thread and posted back one at a time. Typing in the
 * search box refilters the list. Picking an item, or browsing for an .exe, sets the result
 * properties and closes the form with OK. Closing cancels a shared token, so a late load and any
 * pending icon posts stop touching the controls.
 */
using System.Runtime.InteropServices;
using LayoutKeeper.Core;

namespace LayoutKeeper.App;

/// <summary>Lists the installed apps a person might want to ignore, with a way to find a program
/// file by hand.</summary>
internal sealed class AddProgramForm : Form
{
    /// <summary>
    /// Entries compared through InstalledApp.IsIgnored; any app that matches is left out of the
    /// list.
    /// </summary>
    private readonly IReadOnlyList<string> _ignored;
    private readonly string _browseTitle;
    private readonly TextBox _search = new() { Dock = DockStyle.Top };
    private readonly ListView _list = new()
    {
        View = View.Details,
        HeaderStyle = ColumnHeaderStyle.None,
        FullRowSelect = true,
        MultiSelect = false,
        HideSelection = false,
        Activation = ItemActivation.OneClick,
        Dock = DockStyle.Fill,
    };
    private readonly Label _status = new()
    {
        AutoSize = true,
        ForeColor = SystemColors.GrayText,
        Margin = new Padding(3, 6, 3, 3),
        Text = L.T("Loading your apps..."),
    };
    private readonly ImageList _images = new() { ColorDepth = ColorDepth.Depth32Bit };
    /// <summary>
    /// Maps an app's Entry to its icon's index in _images. An entry with no icon yet falls back to
    /// index zero through GetValueOrDefault, which shows the generic icon.
    /// </summary>
    private readonly Dictionary<string, int> _imageIndex = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Cancelled in FormClosed. LoadAsync, the STA icon loop and each posted icon callback check
    /// it.
    /// </summary>
    private readonly CancellationTokenSource _closing = new();
    /// <summary>
    /// Empty until LoadAsync finishes, so a search typed earlier shows nothing and leaves the
    /// loading message visible.
    /// </summary>
    private IReadOnlyList<InstalledApp> _apps = [];

    /// <summary>Set when a person chooses a program: the value to save.</summary>
    public string? ChosenEntry { get; private set; }

    /// <summary>The executable's own path, when it is known.</summary>
    public string? ChosenPath { get; private set; }

    /// <summary>Set when a person chooses an app whose entry is an app identity.</summary>
    public string? ChosenAppId { get; private set; }

    public AddProgramForm(IReadOnlyList<string> ignored, string? browseTitle = null)
    {
        _ignored = ignored;
        _browseTitle = browseTitle ?? L.T("Choose a program to ignore");
        SuspendLayout();
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = L.T("Add a program");
        Icon = AppIcon.Window;

        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        MinimizeBox = false;
        MaximizeBox = false;
        ClientSize = new Size(420, 460);
        MinimumSize = new Size(360, 300);
        Padding = new Padding(8);

        // Icon pixel size scaled for the display, e.g. 20 logical units become 40 device pixels at
        // 192 DPI.
        int iconSize = this.LogicalToDeviceUnits(20);
        _images.ImageSize = new Size(iconSize, iconSize);
        using (Icon generic = new(SystemIcons.Application, iconSize, iconSize))
            _images.Images.Add(generic.ToBitmap()); // image zero is shown until an app's own icon arrives
        _list.SmallImageList = _images;

        _list.Columns.Add(L.T("App"), this.LogicalToDeviceUnits(360));
        _list.Resize += (_, _) => FitColumn();
        _list.ItemActivate += (_, _) => Choose();
        _search.TextChanged += (_, _) => FillList();

        LinkLabel browse = new()
        {
            Text = L.T("Not listed? Browse for a program file..."),
            AutoSize = true,
            Anchor = AnchorStyles.Left,
            Margin = new Padding(3, 8, 3, 3),
        };
        browse.LinkClicked += (_, _) => Browse();
        ThemedButton close = new(L.T("Close"), false) { DialogResult = DialogResult.Cancel, Anchor = AnchorStyles.Right };
        CancelButton = close;

        TableLayoutPanel footer = new() { Dock = DockStyle.Fill, ColumnCount = 2, AutoSize = true, Margin = Padding.Empty };
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        footer.Controls.Add(browse, 0, 0);
        footer.Controls.Add(close, 1, 0);

        TableLayoutPanel layout = new() { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5 };
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.Controls.Add(new Label { Text = L.T("Search your apps:"), AutoSize = true, Margin = new Padding(3, 0, 3, 3) }, 0, 0);
        layout.Controls.Add(_search, 0, 1);
        layout.Controls.Add(_status, 0, 2);
        layout.Controls.Add(_list, 0, 3);
        layout.Controls.Add(footer, 0, 4);
        Controls.Add(layout);

        ResumeLayout(performLayout: false);
        PerformLayout();
        Theme.ApplyWindow(this);
        // Loading waits until the form is shown. The window handle exists by then, which the
        // BeginInvoke calls in PostIcon need.
        Shown += (_, _) =>
        {
            FitColumn();
            _search.Focus();
            _ = LoadAsync();
        };
        FormClosed += (_, _) => _closing.Cancel();
    }

    protected void OnDpiChanged(EventArgs e)
    {
        BeginInvoke(FitColumn);
    }

    private void FitColumn()
    {
        // Sizes the single column to the list's client width less a scroll bar's width and one
        // pixel. The comparison skips the assignment when nothing changed.
        int width = _list.ClientSize.Width - this.LogicalToDeviceUnits(SystemInformation.VerticalScrollBarWidth) - 1;
        if (_list.Columns[0].Width != width) _list.Columns[0].Width = width;
    }

    private async Task LoadAsync()
    {
        CancellationToken token = _closing.Token;
        IReadOnlyList<InstalledApp> all = await InstalledAppsLoader.LoadAsync();
        // If the form closed during the await, stop here before touching any control.
        if (token.IsCancellationRequested) return;

        _apps = [.. all.Where(a => !a.IsIgnored(_ignored))];
        _status.Visible = false;
        FillList();

        // The icons are fetched one by one on a separate STA thread and posted back as they come.
        int size = _images.ImageSize.Width;
        // The thread iterates this reference taken now, rather than reading the field from another
        // thread.
        IReadOnlyList<InstalledApp> apps = _apps;
        InstalledAppsLoader.RunOnStaThread(() =>
        {
            foreach (InstalledApp app in apps)
            {
                if (token.IsCancellationRequested) return;
                // A null result means no icon was found; that app keeps image zero.
                ShellIcon? shell = ShellApps.IconAt(app.IconSource, size);
                if (shell != null) PostIcon(app, shell, token);
            }
        });
    }

    private void PostIcon(InstalledApp app, ShellIcon icon, CancellationToken token)
    {
        try
        {
            // BeginInvoke throws InvalidOperationException once the window handle is gone, and the
            // catch below drops the icon in that case.
            BeginInvoke(() =>
            {
                if (token.IsCancellationRequested) return;
                // Each icon is appended to the list, so its index is the last one. Items shown now
                // are updated here; items added later pick up the index in FillList through
                // _imageIndex.
                _images.Images.Add(ShellIconBitmap.ToBitmap(icon));
                _imageIndex[app.Entry] = _images.Images.Count - 1;
                foreach (ListViewItem item in _list.Items)
                    if (item.Tag == app) item.ImageIndex = _imageIndex[app.Entry];
            });
        }
        catch (InvalidOperationException) { } // the window is gone
    }

    private void FillList()
    {
        // An app must contain every word in its name, e.g. "note pad" matches "Notepad". An empty
        // search gives no words, and All over none is true, so every app is shown.
        string[] words = _search.Text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        List<InstalledApp> shown = _apps.Where(a => words.All(w => a.Name.Contains(w, StringComparison.CurrentCultureIgnoreCase))).ToList();
        _list.BeginUpdate();
        _list.Items.Clear();
        foreach (InstalledApp app in shown)
            _list.Items.Add(new ListViewItem(app.Name, _imageIndex.GetValueOrDefault(app.Entry)) { Tag = app });
        _list.EndUpdate();
        // Before any apps are loaded, the status label keeps its loading message. Afterwards it
        // shows the no-match message only when the filter leaves nothing.
        if (_apps.Count > 0)
        {
            _status.Text = L.T("No apps match. Try another word, or browse for the program file below.");
            _status.Visible = shown.Count == 0;
        }
    }

    private void Choose()
    {
        if (_list.SelectedItems.Count == 0) return;
        if (_list.SelectedItems[0].Tag is not InstalledApp app) return;
        // An entry containing '!' is taken as an app identity. Otherwise, an icon source ending in
        // .exe becomes the path, e.g. entry "A!B" gives ChosenAppId "A!B" and a null path.
        ChosenAppId = app.Entry.Contains('!') ? app.Entry : null;
        ChosenPath = ChosenAppId is null && app.IconSource.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? app.IconSource : null;
        Finish(app.Entry);
    }

    private void Browse()
    {
        using OpenFileDialog dialog = new()
        {
            Filter = L.T("Programs (*.exe)") + "|*.exe",
            Title = _browseTitle,
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        ChosenPath = dialog.FileName;
        // Only the file name is saved as the entry, e.g. C:\Tools\x.exe gives "x.exe", while
        // ChosenPath keeps the full path.
        Finish(Path.GetFileName(dialog.FileName));
    }

    private void Finish(string entry)
    {
        ChosenEntry = entry;
        // The caller sees OK only through Finish. Closing through the Close button or Esc leaves
        // DialogResult Cancel and ChosenEntry null.
        DialogResult = DialogResult.OK;
        Close();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The form owns the token source and the image list, so they are released here along
            // with its controls.
            _closing.Dispose();
            _images.Dispose();
        }
        base.Dispose(disposing);
    }
}
