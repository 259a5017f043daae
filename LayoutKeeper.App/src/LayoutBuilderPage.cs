/*
 * Builds a layout screen by screen. Showing fills one drop-down per connected screen, in reading
 * order, with Nothing, Remote Desktop when RemoteDesktop.FindBrowser finds a browser, and every
 * screen of every saved layout. Beside the drop-downs it keeps a parallel list of ScreenChoice
 * values, so a picker's selected index maps straight to its choice. _start holds the current
 * choice for each screen: Start seeds it from a layout, and Showing rebuilds it only when the
 * connected screens change. Save reads the pickers, builds the layout with LayoutBuilder, saves it
 * through LayoutService and hands it to the built callback.
 */
using System.Diagnostics;
using LayoutKeeper.Core;

namespace LayoutKeeper.App;

/// <summary>
/// The Build a Layout page: for each connected screen, choose what it shows (the windows one of
/// your layouts had on one of its screens, a remote desktop, or nothing), name it and save.
/// </summary>
internal sealed class LayoutBuilderPage : TableLayoutPanel
{
    private readonly LayoutService _service;
    /// <summary>
    /// Receives the saved layout and the useNow flag, and is invoked only at the end of a Save that
    /// got past every check.
    /// </summary>
    private readonly Action<Layout, bool> _built;
    private readonly TableLayoutPanel _screens = new() { AutoSize = true, ColumnCount = 2, Margin = new Padding(3, 6, 3, 12) };
    private readonly TextBox _name = new() { Width = 260, AccessibleName = "Name" };
    /// <summary>
    /// _pickers[i] and _options[i] belong to screen i, and item j of that picker stands for
    /// _options[i][j], so both must be filled in the same order.
    /// </summary>
    private readonly List<ThemedCombo> _pickers = [];
    private List<List<ScreenChoice>> _options = [];
    /// <summary>
    /// The choice for each connected screen in reading order. Start empties it so that the next
    /// Showing takes the choices afresh from _from.
    /// </summary>
    private IReadOnlyList<ScreenChoice> _start = [];
    /// <summary>
    /// The layout the next build starts from, set by Start and by each successful Save.
    /// </summary>
    private Layout? _from;

    /// <param name="built">Called with the saved layout, and whether it is to be used now.</param>
    public LayoutBuilderPage(LayoutService service, Action<Layout, bool> built)
    {
        _service = service;
        _built = built;
        ColumnCount = 1;
        Padding = new Padding(10);
        AutoScroll = true;
        var intro = new Label
        {
            Text = L.T("Choose what each of your screens shows: the windows one of your layouts has on one of its screens, another PC, or nothing. Then give the layout a name."),
            AutoSize = true, MaximumSize = new Size(760, 0), Margin = new Padding(3, 3, 3, 8),
        };
        var save = new ThemedButton(L.T("Save"));
        save.Click += (_, _) => Save(useNow: false);
        var saveAndUse = new ThemedButton(L.T("Save and use now"), primary: true);
        saveAndUse.Click += (_, _) => Save(useNow: true);
        var nameRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 0, 0, 8) };
        nameRow.Controls.AddRange(new Control[]
        {
            new Label { Text = L.T("Name:"), AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(3, 6, 6, 3) },
            _name, save, saveAndUse,
        });
        var arrange = new LinkLabel { Text = L.T("Arrange your screens in Windows..."), AutoSize = true, Margin = new Padding(3, 6, 3, 3) };
        arrange.LinkClicked += (_, _) => ArrangeInWindows();
        Controls.Add(intro);
        Controls.Add(_screens);
        Controls.Add(nameRow);
        Controls.Add(arrange);
    }

    /// <summary>Starts the next build from <paramref name="layout"/>: every screen that was in it
    /// begins with its windows, under its name.</summary>
    public void Start(Layout layout)
    {
        _from = layout;
        _name.Text = layout.Name;
        // Emptied so that the count check in Showing fails and the choices are rebuilt from this
        // layout.
        _start = [];
    }

    /// <summary>Fills the page for the screens connected now; called each time it is shown.</summary>
    public void Showing()
    {
        var monitors = LayoutPreview.ReadingOrder(DisplayEnumerator.GetMonitors());
        // Kept from the last visit while the same screens are connected, so nothing chosen is lost.
        if (_start.Count != monitors.Count || _start.Where((c, i) => c.Target.DeviceName != monitors[i].DeviceName).Any())
            _start = LayoutBuilder.StartFrom(_from, monitors);
        var layouts = _service.LoadAllDefaultFirst();
        bool remote = RemoteDesktop.FindBrowser() is not null;
        _screens.SuspendLayout();
        // The old labels and pickers are disposed first, because Controls.Clear only removes them
        // from the table.
        foreach (var old in _screens.Controls.Cast<Control>().ToList()) old.Dispose();
        _screens.Controls.Clear();
        _pickers.Clear();
        _options = [];
        for (int i = 0; i < monitors.Count; i++)
        {
            var target = monitors[i];
            // Item 0 is always Nothing, a ScreenChoice that holds only the target screen.
            var options = new List<ScreenChoice> { new(target) };
            var picker = new ThemedCombo { DropDownStyle = ComboBoxStyle.DropDownList, Width = 420, AccessibleName = L.T("Screen {0}", i + 1) };
            picker.Items.Add(L.T("Nothing"));
            if (remote)
            {
                options.Add(new ScreenChoice(target, Remote: true));
                picker.Items.Add(L.T("Another PC (Remote Desktop)"));
            }
            foreach (var layout in layouts)
            {
                var screens = LayoutPreview.ReadingOrder(layout.Monitors);
                for (int s = 0; s < screens.Count; s++)
                {
                    options.Add(new ScreenChoice(target, layout, screens[s]));
                    picker.Items.Add(screens.Count == 1 ? layout.Name : L.T("{0}: Screen {1}", layout.Name, s + 1));
                }
            }
            var chosen = _start[i];
            // Finds the option that matches this screen's current choice by remote flag, source
            // layout name and source monitor device name. When that layout or screen no longer
            // exists, FindIndex gives −1 and Math.Max turns it into 0, which is Nothing.
            picker.SelectedIndex = Math.Max(0, options.FindIndex(o => o.Remote == chosen.Remote
                && o.Source?.Name == chosen.Source?.Name && o.SourceMonitor?.DeviceName == chosen.SourceMonitor?.DeviceName));
            // Copied so that each handler keeps its own screen number; the for-loop variable is
            // shared by every iteration.
            int index = i;
            // Replaces only this screen's entry in _start, so the choice survives the next Showing
            // while the same screens stay connected.
            picker.SelectionChangeCommitted += (_, _) => _start = [.. _start.Select((c, n) => n == index ? _options[index][picker.SelectedIndex] : c)];
            _screens.Controls.Add(new Label
            {
                Text = L.T("Screen {0}", i + 1) + $"  ({target.Bounds.Width} × {target.Bounds.Height})",
                AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(3, 6, 12, 3),
            }, 0, i);
            _screens.Controls.Add(picker, 1, i);
            _pickers.Add(picker);
            _options.Add(options);
        }
        _screens.ResumeLayout();
    }

    private void Save(bool useNow)
    {
        string name = _name.Text.Trim();
        // No pickers means no screens were listed, and that case is refused with the same message
        // as an empty name.
        if (name.Length == 0 || _pickers.Count == 0)
        {
            ThemedMessage.Show(FindForm(), L.T("Give the layout a name first."), "LayoutKeeper", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        if (_service.IsProtected(name))
        {
            ThemedMessage.Show(FindForm(), L.T("\"{0}\" is kept as saved. Choose another name.", name), "LayoutKeeper", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        if (_service.Layouts.Exists(name) && !SaveFlow.ConfirmOverwrite(FindForm(), name)) return;
        // Math.Max maps a picker with no selection (index −1) to Nothing.
        var choices = _pickers.Select((p, i) => _options[i][Math.Max(0, p.SelectedIndex)]).ToList();
        // A start state is rebuilt for the chosen target screens and passed with the choices
        // through MoveOffRemoteScreens before Build.
        var before = LayoutBuilder.StartFrom(_from, choices.Select(c => c.Target).ToList());
        var layout = LayoutBuilder.Build(name, choices, RemoteDesktop.FindBrowser(), LayoutBuilder.MoveOffRemoteScreens(before, choices));
        // A layout built over one of the same name keeps its hotkey.
        if (_service.Layouts.Load(name) is { } existing) layout = layout with { Hotkey = existing.Hotkey };
        _service.Layouts.Save(layout);
        AppLog.Info($"Build a Layout: saved \"{name}\" ({choices.Count} screen(s), {layout.Windows.Count} window(s))");
        // The saved layout becomes _from, which the next rebuild of the choices starts from.
        _from = layout;
        _built(layout, useNow);
    }

    /// <summary>Opens Windows' display settings, where the screens are put in order.</summary>
    public static void ArrangeInWindows() =>
        Process.Start(new ProcessStartInfo("ms-settings:display") { UseShellExecute = true })?.Dispose();
}
