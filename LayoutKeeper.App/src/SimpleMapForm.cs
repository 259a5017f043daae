/*
 * Shows one saved layout at a time as a map of screens and windows, lets the user pick a layout
 * from a row of pills, and turns edits made on the map into saved layout changes. Reload reads the
 * viewed layout, builds a WizardPlan from it (with the live windows only when that layout is the
 * one on screen) and hands it to the canvas. The canvas calls back into MoveTile, Minimize,
 * ApplyTidy and the other edit methods, and every edit goes through Edit: reread the layout,
 * change the plan, write it, push the old copy to undo history and, when on screen, move the real
 * windows and learn their minimum sizes. A 1.5-second timer keeps an on-screen map current without
 * disturbing a drag, and expires status notes after eight seconds.
 */
using System.Diagnostics;
using LayoutKeeper.Core;
using LayoutKeeper.Core.Strip;

namespace LayoutKeeper.App;

/// <summary>The Simple wizard: the canvas on top, pills along the bottom, no tabs.</summary>
internal sealed class SimpleMapForm : Form
{
    /// <summary>Do the other screens show their windows at their real positions too? Turn off to show your edits alone.</summary>
    private const bool IncludeOthers = true;

    /// <summary>
    /// Minimum window sizes keyed by ScreenWizard.MinimumKey, matched case-insensitively. Reload
    /// refills it from settings, keeping only two-number entries that pass PlausibleMinimum;
    /// LearnMinimums adds measured values and writes the whole set back to settings.
    /// </summary>
    internal Dictionary<string, (int W, int H)> Minimums { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Your edits, not yet saved.</summary>
    internal WizardPlan? Plan => _plan;
    /// <summary>
    /// True only when the viewed layout is the host's on-screen layout and also fits the monitors
    /// attached now, as worked out in Reload.
    /// </summary>
    internal bool OnScreen => _onScreen;
    /// <summary>
    /// Null only when there are no layouts; Reload replaces a name that no longer exists.
    /// </summary>
    internal string? Viewed => _viewed;

    private readonly ISimpleHost _host;
    private readonly LayoutService _service;
    private readonly SimpleMapCanvas _canvas;
    /// <summary>
    /// Emptied and refilled by BuildPills, only when its signature changes.
    /// </summary>
    private readonly FlowLayoutPanel _pills = new() { AutoSize = true, WrapContents = true, Dock = DockStyle.Fill, Margin = Padding.Empty, AccessibleName = "Layouts" };
    private readonly Label _status = new()
    {
        AutoSize = true,
        ForeColor = Theme.SoftText,
        Margin = new Padding(0, 7, 8, 0),
        AccessibleName = "Status",
    };
    /// <summary>
    /// Its text and visibility are set in ShowStatus, which shows it only for a layout that isn't
    /// on screen.
    /// </summary>
    private readonly ThemedButton _switch = new("") { AccessibleName = "Switch", Visible = false };
    /// <summary>
    /// ShowStatus shows it only while a note names a screen to unlock; a click toggles that
    /// screen's lock.
    /// </summary>
    private readonly ThemedButton _unlock = new(L.T("Unlock")) { AccessibleName = "Unlock", Visible = false };
    private readonly ThemedButton _undoButton = new(L.T("Undo")) { AccessibleName = "Undo" };
    private readonly ThemedButton _gear = new(SideNav.Icon(0xE713)) { AccessibleName = "Settings" };
    private readonly ToolTip _tips = new() { ShowAlways = true };
    /// <summary>
    /// Drives Tick; started in OnShown after the first View and stopped in OnFormClosed.
    /// </summary>
    private readonly System.Windows.Forms.Timer _refresh = new() { Interval = 1500 };

    /// <summary>
    /// Name of the layout on the map; compared case-insensitively everywhere.
    /// </summary>
    private string? _viewed;
    /// <summary>
    /// Rebuilt by a forced Reload, but kept as the same object when a timed reload finds nothing
    /// changed, so the canvas keeps hold of the windows it is dragging.
    /// </summary>
    private WizardPlan? _plan;
    private bool _onScreen;
    /// <summary>
    /// Set while Edit or UndoAsync runs, so Tick doesn't reload underneath them and the status
    /// reads "Saving...".
    /// </summary>
    private bool _busy;
    /// <summary>
    /// A temporary status line that outranks every other status until _noteUntil passes or
    /// something clears it.
    /// </summary>
    private string? _note;
    /// <summary>
    /// The screen the Unlock button acts on; set only together with a note and cleared with it.
    /// </summary>
    private WizardScreen? _unlockTarget;
    private DateTime _noteUntil;

    /// <summary>
    /// Builds a four-row table: the header with title and the Undo and Settings buttons, the pills,
    /// the status row, and a scrolling area holding the canvas, which alone takes the remaining
    /// height.
    /// </summary>
    public SimpleMapForm(ISimpleHost host)
    {
        _host = host;
        _service = host.Service;

        // Layout stays suspended until ResumeLayout at the end, so the controls added below are
        // laid out once.
        SuspendLayout();
        // Scaling is measured against 96 DPI, so the pixel sizes written here are sizes at 100%
        // scaling.
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = L.T("LayoutKeeper™: Wizard");
        Icon = AppIcon.Window;
        StartPosition = FormStartPosition.CenterScreen;
        KeyPreview = true;
        Padding = new Padding(16, 12, 16, 12);
        MinimumSize = new Size(820, 540);
        ClientSize = new Size(1180, 720);

        var iconBox = new PictureBox
        {
            Image = AppIcon.Window.ToBitmap(),
            SizeMode = PictureBoxSizeMode.Zoom,
            Size = new Size(28, 28),
            Margin = new Padding(0, 2, 8, 0),
        };
        var title = new Label
        {
            Text = "LayoutKeeper™ · Wizard",
            AutoSize = true,
            Font = AppFonts.Heading(15f),
            Margin = new Padding(0, 0, 6, 0),
        };
        var beta = new Label
        {
            Text = L.T("beta"),
            AutoSize = true,
            ForeColor = Theme.Accent,
            Margin = new Padding(0, 9, 0, 0),
        };
        var titleRow = new FlowLayoutPanel
        {
            AutoSize = true,
            WrapContents = false,
            Margin = Padding.Empty,
        };
        titleRow.Controls.AddRange(new Control[] { iconBox, title });

        // Undo and Settings sit above the canvas, at the same height as the title, so
        // they never cover a screen's tiles or its name.
        var controls = new FlowLayoutPanel
        {
            AutoSize = true,
            WrapContents = false,
            Anchor = AnchorStyles.Top | AnchorStyles.Right,
            Margin = Padding.Empty,
        };
        // The gear shows an icon-font glyph, so it needs the icon font rather than the text font.
        _gear.Font = SideNav.IconFont(11f);
        _gear.Margin = new Padding(8, 0, 0, 0);
        _undoButton.Margin = Padding.Empty;
        controls.Controls.AddRange(new Control[] { _undoButton, _gear });
        _tips.SetToolTip(_undoButton, L.T("Undo the last change (Ctrl+Z)"));
        _tips.SetToolTip(_gear, L.T("Settings"));

        var header = new TableLayoutPanel
        {
            ColumnCount = 2,
            RowCount = 1,
            AutoSize = true,
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 0, 0, 10),
        };
        // The first column takes all spare width and the second sizes to its buttons, which pushes
        // Undo and Settings to the right edge.
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        header.Controls.Add(titleRow, 0, 0);
        header.Controls.Add(controls, 1, 0);

        var statusRow = new FlowLayoutPanel
        {
            AutoSize = true,
            WrapContents = false,
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 6, 0, 6),
        };
        _switch.Margin = new Padding(0, 0, 8, 0);
        _unlock.Margin = new Padding(0, 0, 8, 0);
        statusRow.Controls.AddRange(new Control[] { _status, _switch, _unlock });

        _canvas = new SimpleMapCanvas(this)
        {
            Dock = DockStyle.Fill,
            Margin = Padding.Empty,
            AccessibleName = "Screens",
            Text = "Screens",
        };

        var body = new TableLayoutPanel
        {
            ColumnCount = 1,
            RowCount = 4,
            Dock = DockStyle.Fill,
            Margin = Padding.Empty,
        };
        body.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        body.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        body.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        body.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        body.Controls.Add(header, 0, 0);
        body.Controls.Add(_pills, 0, 1);
        body.Controls.Add(statusRow, 0, 2);
        // The scroller, not the canvas, fills the last row; the canvas inside it can be taller and
        // scroll.
        var scroller = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Margin = Padding.Empty, BackColor = Theme.Background };
        // The Dock set in the initializer is replaced here: inside the scroller the canvas is
        // sized by Fit, which a docked canvas would not allow.
        _canvas.Dock = DockStyle.None;
        _canvas.Location = Point.Empty;
        scroller.Controls.Add(_canvas);
        void Fit()
        {
            // Grow so the whole map shows. A scrollbar only when it genuinely won't fit.
            var width = scroller.ClientSize.Width;
            // Example: a 1000 x 600 scroller and a canvas needing 800 gives a height of 800; since
            // that is over 600, a vertical scrollbar appears and the width drops by its width so
            // the canvas sits beside it rather than under it.
            var height = Math.Max(scroller.ClientSize.Height, _canvas.NeededHeight);
            if (height > scroller.ClientSize.Height)
            {
                width = scroller.ClientSize.Width - SystemInformation.VerticalScrollBarWidth;
            }
            // Keeps at least 50 x 50, so the canvas still has a size when the scroller is squeezed
            // to nothing.
            _canvas.Bounds = new Rectangle(_canvas.Left, _canvas.Top, Math.Max(50, width), Math.Max(50, height));
        }
        scroller.Resize += (_, _) => Fit();
        // The canvas reports a new needed height whenever its content changes, so the scroll
        // extent follows the map as well as the window size.
        _canvas.NeededHeightChanged += Fit;
        body.Controls.Add(scroller, 0, 3);
        Controls.Add(body);

        _undoButton.Click += async (_, _) => await UndoAsync();
        _gear.Click += (_, _) => GearMenu().Show(_gear, new Point(0, _gear.Height));
        _switch.Click += async (_, _) => await SwitchToViewed();
        _unlock.Click += (_, _) =>
        {
            if (_unlockTarget != null)
            {
                ToggleLock(_unlockTarget);
            }
        };
        // KeyPreview lets the form see Ctrl+Z before whatever child control has focus; marking it
        // handled keeps it from going on to that control.
        KeyDown += async (_, e) =>
        {
            if (e.Control && e.KeyCode == Keys.Z)
            {
                e.Handled = true;
                await UndoAsync();
            }
        };

        // Tick does the timed work; see its guard for when it does nothing.
        _refresh.Tick += (_, _) => Tick();
        // Unsubscribed in OnFormClosed so the history stops calling into a closed form.
        _host.History.Changed += HistoryChanged;
        Theme.ApplyWindow(this);
        ResumeLayout(true);
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // Undo and the gear pass no minimum size, and Windows scales that minimum by
        // its own rules, so the two ended up different sizes. Make them one.
        MatchHeaderButtons();
        // BeginInvoke waits until the DPI change has finished rescaling the buttons before
        // measuring them again; the handler is added once, since OnLoad runs once.
        this.DpiChanged += (_, _) => BeginInvoke(MatchHeaderButtons);
    }

    private void MatchHeaderButtons()
    {
        // Example: Undo prefers 60 x 30 and the gear 34 x 32, so both become 60 x 32. AutoSize is
        // switched off so the shared size isn't replaced by each button's own.
        var undoSize = _undoButton.GetPreferredSize(Size.Empty);
        var gearSize = _gear.GetPreferredSize(Size.Empty);
        var size = new Size(Math.Max(undoSize.Width, gearSize.Width), Math.Max(undoSize.Height, gearSize.Height));
        foreach (var button in new Control[] { _undoButton, _gear })
        {
            button.AutoSize = false;
            button.Size = size;
        }
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Open on the screen you're on, or the default, or the first.
        View(_host.OnScreenLayout ?? _service.DefaultLayout ?? _service.LoadAllDefaultFirst().FirstOrDefault()?.Name);
        // Started after the first View, so the first Tick always finds a plan built for the
        // current layout.
        _refresh.Start();
    }

    /// <summary>
    /// Always a forced reload, so choosing a pill redraws even when the plan signature would match.
    /// </summary>
    internal void View(string? name)
    {
        _viewed = name;
        Reload(force: true);
    }

    /// <summary>
    /// Guarded, because the host may report a layout change after this form is disposed.
    /// </summary>
    internal void LayoutsChanged()
    {
        if (!IsDisposed)
        {
            Reload(force: true);
        }
    }

    /// <summary>Reads everything again, but only when something changed, so a redraw doesn't undo your drag.</summary>
    private void Reload(bool force)
    {
        if (IsDisposed)
        {
            return;
        }
        // Default layout first, which is also the order the pills follow.
        var layouts = _service.LoadAllDefaultFirst();
        // When the viewed name is null or no longer among the layouts (deleted, renamed outside),
        // fall back to the on-screen layout, then to the first one.
        if (_viewed == null || layouts.All(l => !string.Equals(l.Name, _viewed, StringComparison.OrdinalIgnoreCase)))
        {
            _viewed = _host.OnScreenLayout ?? layouts.FirstOrDefault()?.Name;
        }
        var layout = _viewed == null ? null : _service.Layouts.Load(_viewed);
        // Rebuilt from settings on every reload, so minimums learned by another part of the
        // program show up here too.
        Minimums.Clear();
        foreach (var (key, size) in _service.Settings.Load().MinimumWindowSizes)
        {
            if (size is { Length: 2 })
            {
                var (width, height) = (size[0], size[1]);
                if (ScreenWizard.PlausibleMinimum(width, height))
                {
                    Minimums[key] = (width, height);
                }
            }
        }

        WizardPlan? plan = null;
        var onScreen = false;
        if (layout != null)
        {
            var monitors = DisplayEnumerator.GetMonitors();
            // What it shows must be what switching to it would produce, or the two differ.
            onScreen = string.Equals(_host.OnScreenLayout, layout.Name, StringComparison.OrdinalIgnoreCase) && MonitorSetup.Fits(layout, monitors);
            // Live windows go in only for an on-screen layout; otherwise the plan is the saved
            // layout alone and nothing on the desktop is touched by edits.
            plan = ScreenWizard.StartFrom(layout, onScreen ? OpenWindows() : null, monitors, includeOthers: IncludeOthers);
            // Strip windows are on every layout (they live in the whole strip region), so
            // they aren't part of this layout's arrangement and don't show here.
            foreach (var window in plan.Windows)
            {
                window.Zone = null;
            }
            // What the editor already learned sticks, even for a size another screen hasn't seen.
            foreach (var (key, size) in Minimums)
            {
                // Learned minimums overwrite whatever StartFrom put in the plan for the same keys.
                plan.MinimumSizes[key] = size;
            }
        }
        // A timed, unforced reload with the same signature and on-screen state keeps the current
        // plan object, so a drag keeps its windows; only the status line is refreshed.
        if (!force && plan != null && _plan != null && Signature(plan) == Signature(_plan) && onScreen == _onScreen)
        {
            ShowStatus();
            return;
        }
        // State is replaced first, because BuildPills, ShowStatus and the canvas all read _plan,
        // _onScreen and _viewed.
        _plan = plan;
        _onScreen = onScreen;
        BuildPills(layouts);
        ShowStatus();
        _canvas.PlanChanged();
    }

    private IReadOnlyList<OpenWindow> OpenWindows()
    {
        // The strip's own windows aren't part of this layout. Counting them would open
        // a second, wrong copy of each tile on another layout.
        return StripLive.Windows(_service).ToList();
    }

    /// <summary>What's on screen now, so a reload only happens when something real changed.</summary>
    private static string Signature(WizardPlan plan)
    {
        // Example entry: "1234:\\.\DISPLAY1:{bounds}:Normal". Only handle, monitor, normal bounds
        // and state count, in plan order; a new title or label alone doesn't trigger a reload.
        return string.Join("|", plan.Windows.Select(w => $"{w.Handle}:{w.Monitor}:{w.Window.NormalBounds}:{w.Window.State}"));
    }

    private void Tick()
    {
        // Also skips while the form is hidden or minimized and while an edit or undo is running.
        if (IsDisposed || !Visible || WindowState == FormWindowState.Minimized || _busy || _canvas.Busy)
        {
            // Don't ask the list of apps to redraw while a tile is being dragged over
            // it. That redraw is what interrupts the drag.
            return;
        }
        // Notes expire here, on the next tick after eight seconds, not at the exact moment.
        if (_note != null && DateTime.UtcNow > _noteUntil)
        {
            _note = null;
            _unlockTarget = null;
        }
        // Only an on-screen layout can change without an edit here, because live windows move; a
        // saved-only map needs just its status refreshed, for example to drop an expired note.
        if (_onScreen)
        {
            Reload(force: false);
            _canvas.TakeShots();
        }
        else
        {
            ShowStatus();
        }
        // Polled as well as set by HistoryChanged, so the button is right even if an event was
        // missed while disposed.
        _undoButton.Enabled = _host.History.CanUndo;
    }

    private void HistoryChanged()
    {
        if (!IsDisposed)
        {
            BeginInvoke(() => _undoButton.Enabled = _host.History.CanUndo);
        }
    }

    private void BuildPills(IReadOnlyList<Layout> layouts)
    {
        var onScreen = _host.OnScreenLayout;
        // Example: layouts Work and Home, viewing Work, Home on screen gives
        // "Work|Home#Work#Home". Hotkeys are not part of it, so changing one needs _pillsSignature
        // reset by hand, as ChooseHotkey does.
        var signature = string.Join("|", layouts.Select(layout => layout.Name)) + "#" + _viewed + "#" + onScreen;
        if (signature == _pillsSignature)
        {
            return;
        }
        _pillsSignature = signature;
        _pills.SuspendLayout();
        // Copied to a list first, since disposing a child control takes it out of the collection
        // being enumerated.
        foreach (var control in _pills.Controls.Cast<Control>().ToList())
        {
            control.Dispose();
        }
        _pills.Controls.Clear();
        foreach (var layout in layouts)
        {
            // Copied into a local per layout so each pill's handlers keep their own name.
            var name = layout.Name;
            var pill = new LayoutPill(
                name,
                selected: string.Equals(name, _viewed, StringComparison.OrdinalIgnoreCase),
                onScreen: string.Equals(name, onScreen, StringComparison.OrdinalIgnoreCase),
                hotkey: layout.Hotkey);
            pill.Click += (_, _) => View(name);
            pill.MouseUp += (_, e) =>
            {
                if (e.Button == MouseButtons.Right)
                {
                    PillMenu(name).Show(pill, e.Location);
                }
            };
            _pills.Controls.Add(pill);
        }
        // The New pill always comes last, after every layout.
        var add = new LayoutPill("+ " + L.T("New"), selected: false, onScreen: false, hotkey: null, add: true)
        {
            AccessibleName = "New layout",
        };
        _tips.SetToolTip(add, L.T("Save what's on your screens now as a new layout"));
        add.Click += async (_, _) => await NewLayout();
        _pills.Controls.Add(add);
        _pills.ResumeLayout(true);
    }
    /// <summary>
    /// Starts empty so the first BuildPills always builds; Rename, ChooseHotkey and Delete empty it
    /// to force a rebuild.
    /// </summary>
    private string _pillsSignature = "";

    private ContextMenuStrip PillMenu(string name)
    {
        var menu = new ContextMenuStrip();
        Theme.StyleMenu(menu);
        // BeginInvoke lets the menu close before the dialog opens.
        menu.Items.Add(L.T("Rename..."), null, (_, _) => BeginInvoke(() => Rename(name)));
        menu.Items.Add(L.T("Hotkey..."), null, (_, _) => BeginInvoke(() => ChooseHotkey(name)));
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(L.T("Delete..."), null, (_, _) => BeginInvoke(() => Delete(name)));
        return menu;
    }

    private async Task NewLayout()
    {
        // First, silently, from what's on screen, so the capture below shows it. Then
        // the spelling is asked about, and renaming the layout moves the capture.
        var name = _service.UniqueName(L.T("New layout"));
        try
        {
            var saved = _service.SaveCurrent(name);
            _service.AssignColors();
            AppLog.Info($"Simple: new layout \"{name}\", {saved.Windows.Count} window(s)");
            // Viewing it now makes the map show the new layout behind the name prompt.
            View(name);
            using var prompt = new TextPromptDialog(L.T("New layout"), L.T("Name:"), name, Array.Empty<string>(), L.T("Save"));
            // Cancel, an empty name or the same name keeps the generated name.
            if (prompt.ShowDialog(this) == DialogResult.OK && prompt.Value.Length > 0 && prompt.Value != name)
            {
                var renamed = _service.Rename(name, prompt.Value);
                _host.ReloadHotkeys();
                // Uses the name the service returned, which is the name stored.
                View(renamed.Name);
                saved = renamed;
            }
            // The picture is taken of the final layout, after any rename, with no delay given.
            await LayoutPicture.TakeAsync(_service, saved, null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            ThemedMessage.Show(this, ex.Message, L.T("Couldn't save the layout"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void Rename(string name)
    {
        using var prompt = new TextPromptDialog(L.T("Rename layout"), L.T("New name:"), name, Array.Empty<string>(), L.T("Rename"));
        // Cancel, an unchanged name or an empty one does nothing.
        if (prompt.ShowDialog(this) != DialogResult.OK || prompt.Value == name || prompt.Value.Length == 0)
        {
            return;
        }
        try
        {
            var renamed = _service.Rename(name, prompt.Value);
            // The undo history is told of the new name, alongside the service.
            _host.History.Renamed(name, renamed.Name);
            _host.ReloadHotkeys();
            // The map follows the rename only when it was showing the renamed layout; the returned
            // name is used as stored.
            if (string.Equals(_viewed, name, StringComparison.OrdinalIgnoreCase))
            {
                _viewed = renamed.Name;
            }
            _pillsSignature = "";
            Reload(force: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            ThemedMessage.Show(this, ex.Message, L.T("Rename layout"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void ChooseHotkey(string name)
    {
        // The layout may have been deleted since the menu opened; then nothing happens.
        var layout = _service.Layouts.Load(name);
        if (layout == null)
        {
            return;
        }
        var storedName = layout.Name;
        // An unparsable stored hotkey opens the dialog with none chosen.
        using var dialog = new HotkeyDialog(storedName, Hotkey.TryParse(layout.Hotkey, out var current) ? current : null);
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }
        // A null value means the hotkey is being cleared; conflict checks are skipped for it.
        var text = dialog.Value?.ToString();
        // Compared as exact strings against every other layout's stored hotkey.
        var taken = text == null ? null : _service.Layouts.LoadAll().FirstOrDefault(l => l.Name != layout.Name && l.Hotkey == text);
        string? problem = null;
        if (taken != null)
        {
            problem = L.T("{0} already restores \"{1}\". Choose a different hotkey.", text!, taken.Name);
        }
        else if (text != null && text == LayoutSwitcher.HotkeyInEffect(_service.Settings.Load()))
        {
            problem = L.T("{0} is the LK Hotkey, which brings up your layouts. Choose a different hotkey.", text);
        }
        if (problem == null)
        {
            // Saved first, then registered; the collection ReloadHotkeys returns is taken as
            // hotkeys another app holds, and if it includes this one the layout goes back to no
            // hotkey.
            _service.Layouts.Save(layout with { Hotkey = text });
            if (text != null && _host.ReloadHotkeys().Contains(text))
            {
                _service.Layouts.Save(layout with { Hotkey = null });
                _host.ReloadHotkeys();
                problem = L.T("{0} is already used by another app. Choose a different hotkey.", text);
            }
            else if (text == null)
            {
                _host.ReloadHotkeys();
            }
        }
        if (problem != null)
        {
            ThemedMessage.Show(this, problem, L.T("Hotkey"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        // The pills are rebuilt in every case, since a hotkey shows on its pill.
        _pillsSignature = "";
        Reload(force: true);
    }

    private void Delete(string name)
    {
        // Only OK goes on; cancel or closing the dialog keeps the layout.
        if (ThemedMessage.Show(this, L.T("Delete the saved layout \"{0}\"? This can't be undone.", name), L.T("Delete layout"), MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK)
        {
            return;
        }
        _service.Delete(name);
        // History and hotkeys are told after the service deletes, so neither refers to the layout
        // afterwards.
        _host.History.Deleted(name);
        _host.ReloadHotkeys();
        if (string.Equals(_viewed, name, StringComparison.OrdinalIgnoreCase))
        {
            // Clearing the name lets Reload fall back to the on-screen or first layout.
            _viewed = null;
        }
        _pillsSignature = "";
        Reload(force: true);
    }

    private void ShowStatus()
    {
        // Hidden first; only the "not on screen" branch shows it again.
        _switch.Visible = false;
        // The button only helps once someone has said why it's there.
        _unlock.Visible = _note != null && _unlockTarget != null;
        // A note without an unlock button gives way to the line about changes waiting
        // on a locked screen.
        if (_note != null && _unlockTarget == null && _onScreen && _host.PendingLocked.Count > 0)
        {
            _note = null;
        }
        // Precedence from here: a note, then no layout, then not on screen, then changes waiting
        // on a locked screen, then saving or saved.
        if (_note != null)
        {
            _status.Text = _note;
            _status.ForeColor = Theme.Accent;
            return;
        }
        _status.ForeColor = Theme.SoftText;
        if (_plan == null)
        {
            _status.Text = L.T("No layouts yet. Arrange your windows, then click + New.");
            return;
        }
        if (!_onScreen)
        {
            _status.Text = L.T("Not on screen. Edits change the saved layout only.");
            _switch.Text = L.T("Switch to {0}", _viewed ?? "");
            _switch.Visible = true;
            return;
        }
        var pending = _host.PendingLocked;
        if (pending.Count > 0)
        {
            // Say it where it's true. "Screen 2" can't be used on a one-screen map.
            var tile = _plan.Windows.FirstOrDefault(w => pending.Contains(w.Handle));
            var screen = tile == null ? null : _plan.ScreenOf(tile.Monitor);
            var screenName = screen == null ? L.T("a screen") : ScreenName(screen);
            _status.Text = pending.Count == 1
                ? L.T("1 change not saved ({0} is locked)", screenName)
                : L.T("{0} changes not saved ({1} is locked)", pending.Count, screenName);
            _status.ForeColor = Theme.Accent;
            return;
        }
        // The host's move saving counts as saving too, not only this form's own edits.
        _status.Text = _busy || _host.SavingMoves ? L.T("Saving...") : L.T("On screen · saved");
    }

    // -- making changes ------------------------------------------------------

    internal void Note(string text, WizardScreen? unlock = null)
    {
        // Replaces any note already showing, and its unlock target, and restarts the eight
        // seconds.
        _note = text;
        _unlockTarget = unlock;
        _noteUntil = DateTime.UtcNow.AddSeconds(8);
        ShowStatus();
    }

    /// <summary>A drag or a drop that isn't allowed here: say so, once.</summary>
    internal void Bounce(WizardScreen locked) => Note(L.T("{0} is locked. Unlock it to change its windows.", ScreenName(locked)), locked);

    private async Task SwitchToViewed()
    {
        // Does nothing when the viewed layout can no longer be loaded.
        if (_viewed == null || _service.Layouts.Load(_viewed) is not { } layout)
        {
            return;
        }
        // Set directly, so it shows while the switch runs; the forced reload afterwards replaces
        // it.
        _status.Text = L.T("Switching to {0}...", layout.Name);
        _switch.Visible = false;
        await _host.SwitchTo(layout);
        Reload(force: true);
    }

    private async Task UndoAsync()
    {
        // The button may still be enabled between polls, so the history is checked again.
        if (!_host.History.CanUndo)
        {
            Note(L.T("Nothing to undo"));
            return;
        }
        // try and finally clear _busy even when the undo throws; the note is cleared and the map
        // reloaded only when it succeeds.
        _busy = true;
        try
        {
            await _host.UndoAsync();
        }
        finally
        {
            _busy = false;
        }
        _note = null;
        Reload(force: true);
    }

    /// <summary>
    /// Numbered from one in plan order. With no plan IndexOf gives 0, which reads as Screen 1.
    /// </summary>
    internal string ScreenName(WizardScreen screen) => L.T("Screen {0}", IndexOf(screen) + 1);
    internal int IndexOf(WizardScreen screen) => _plan?.Screens.ToList().IndexOf(screen) ?? 0;
    /// <summary>
    /// The primary monitor is called Main; any other uses its friendly name, or an empty string
    /// when it has none.
    /// </summary>
    internal static string ScreenLabel(WizardScreen screen) => screen.Monitor.IsPrimary ? L.T("Main") : screen.Monitor.FriendlyName ?? "";

    /// <summary>
    /// Remote Desktop windows first, then a name from ShellApps, then the executable's file name
    /// without its extension.
    /// </summary>
    internal static string AppName(WindowSnapshot w)
    {
        if (RemoteDesktop.IsRemote(w))
        {
            return L.T("Remote Desktop");
        }
        var stripApp = ShellApps.NameOf(w);
        return string.IsNullOrEmpty(stripApp) ? Path.GetFileNameWithoutExtension(w.ProcessPath) : stripApp;
    }

    internal static string DisplayName(WizardWindow w) => w.Window.Label ?? AppName(w.Window);
    /// <summary>
    /// A saved window with no live handle counts as not open only on an on-screen map; saved-only
    /// windows never have handles to miss.
    /// </summary>
    internal bool IsNotOpen(WizardWindow w) => _onScreen && w.Handle == IntPtr.Zero;
    /// <summary>
    /// Needs a live handle and that handle in the host's list of changes held back by a locked
    /// screen.
    /// </summary>
    internal bool IsPending(WizardWindow w) => w.Handle != IntPtr.Zero && _host.PendingLocked.Contains(w.Handle);

    /// <summary>
    /// What this window can't get smaller than, where it is. Null when it was never measured.
    /// </summary>
    internal (int W, int H)? MinimumOf(WizardWindow w, MonitorSnapshot monitor) => _plan == null ? null : ScreenWizard.MinimumOn(_plan, w, monitor);

    /// <summary>
    /// Built anew on each click, so every check mark reflects settings as stored at that moment.
    /// </summary>
    private ContextMenuStrip GearMenu()
    {
        var menu = new ContextMenuStrip();
        Theme.StyleMenu(menu);
        var settings = _service.Settings.Load();
        // Each setter loads settings again before saving, so it changes only its own value and
        // keeps anything saved since the menu opened.
        void Check(string text, bool on, Action<bool> set)
        {
            var item = new ToolStripMenuItem(text) { Checked = on, CheckOnClick = true };
            item.Click += (_, _) => set(item.Checked);
            menu.Items.Add(item);
        }
        // A null SaveWindowMoves falls back to AutoUpdateLayout.
        Check(L.T("Save window moves automatically"), settings.SaveWindowMoves ?? settings.AutoUpdateLayout, on => _service.Settings.Save(_service.Settings.Load().WithSaveWindowMoves(on)));
        // Any mode but Off shows as checked; checking it sets Auto.
        Check(L.T("Restore when screens change"), settings.AutoRestore != AutoRestoreMode.Off, on => _service.Settings.Save(_service.Settings.Load() with { AutoRestore = on ? AutoRestoreMode.Auto : AutoRestoreMode.Off }));
        var all = _service.Layouts.LoadAll();
        Check(
            L.T("Reopen apps that aren't running"),
            all.Count > 0 && all.All(l => l.RelaunchMissingApps),
            on =>
            {
                foreach (var layout in _service.Layouts.LoadAll().Where(l => l.RelaunchMissingApps != on))
                {
                    _service.Layouts.Save(layout with { RelaunchMissingApps = on });
                }
            });
        Check(
            L.T("Show a note when a move is saved"),
            settings.MoveSavedNotes,
            on => _service.Settings.Save(_service.Settings.Load() with { MoveSavedNotes = on }));
        menu.Items.Add(new ToolStripSeparator());
        // BeginInvoke lets the menu close before the host opens its settings.
        menu.Items.Add(L.T("More settings..."), null, (_, _) => BeginInvoke(_host.MoreSettings));
        return menu;
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        _host.History.Changed -= HistoryChanged;
        // Stopped here as well as disposed later, so no Tick runs after closing.
        _refresh.Stop();
        base.OnFormClosed(e);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _refresh.Dispose();
            _tips.Dispose();
        }
        base.Dispose(disposing);
    }

    // -- moving, sizing, minimizing, picking up and putting down -------------

    /// <summary>Applies one edit to the viewed layout from disk, so hand edits survive, then saves it and logs it for undo.</summary>
    private async void Edit(string what, Action change, IReadOnlyCollection<WizardWindow> moved)
    {
        if (_plan == null || _viewed == null || _service.Layouts.Load(_viewed) is not { } layout)
        {
            return;
        }
        // Refused: the forced reload throws away the canvas's own view of the edit, putting tiles
        // back where the layout has them.
        if (layout.Protected && SaveFlow.AskAboutProtected(this, _service, layout.Name, false) != ProtectedAnswer.Unlocked)
        {
            Note(L.T("This layout is kept as saved, so changes aren't saved."));
            Reload(force: true);
            return;
        }
        // Read again after the question, since answering it can change the stored layout; the
        // earlier copy is used only if the reread fails.
        layout = _service.Layouts.Load(_viewed) ?? layout;

        _busy = true;
        // _busy is set before ShowStatus so the line reads "Saving..." for the whole edit.
        ShowStatus();
        try
        {
            // change mutates windows inside _plan; Write then builds the layout from that plan.
            change();
            var saved = Write(layout);
            // The layout pushed is the one read before this change, so undo brings that copy back.
            _host.History.Push(layout, what);
            AppLog.Info($"Simple: {what} in \"{saved.Name}\" ({(_onScreen ? "on screen" : "saved only")})");
            _canvas.PlanChanged();
            // Only windows passed as moved, and only live ones, are placed; left-out windows pass
            // none.
            if (_onScreen && moved.Count > 0)
            {
                await MoveNow(saved, moved);
            }
            if (_onScreen)
            {
                // The capture is what the next map reads. A move doesn't change what's in
                // it, so without this the map said "not captured yet" after every move,
                // until the whole apply-and-capture cycle finished.
                _ = LayoutPicture.TakeAsync(_service, saved, TimeSpan.FromMilliseconds(400));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Other exception types are not caught here.
            AppLog.Error("Simple: couldn't save a change", ex);
            Note(L.T("Couldn't save the change: {0}", ex.Message));
        }
        finally
        {
            _busy = false;
            if (!IsDisposed)
            {
                ShowStatus();
            }
        }
    }

    private Layout Write(Layout existing)
    {
        // Only the window arrangement comes from the plan; hotkey, color, protection, icons and
        // grids are carried from the stored layout or chosen below.
        var built = ScreenWizard.Build(_plan!, existing.Name);
        built = built with
        {
            Hotkey = existing.Hotkey,
            ColorIndex = existing.ColorIndex,
            Protected = existing.Protected,
            Icons = existing.Icons,
            Grids = MergeGrids(existing, built),
        };
        // The strip isn't part of a "screen wall" layout. Keep it across edits and switches.
        built = ScreenWizard.KeepScreens(existing, built);
        // The layout's backup is deleted before the new version is saved.
        _service.Layouts.DeleteBackup(existing.Name);
        _service.Layouts.Save(built);
        if (_onScreen)
        {
            // Only an on-screen layout becomes active and is remembered for these monitors; a
            // saved-only edit leaves both alone.
            _service.SetActive(existing.Name);
            _service.RememberForCurrentMonitors(existing.Name);
        }
        // The reread copy is returned so callers work with what was stored; the built one stands
        // in if the read fails.
        return _service.Layouts.Load(existing.Name) ?? built;
    }

    /// <summary>
    /// The grids come from the freshly built layout, returned as a copied list.
    /// </summary>
    private static IReadOnlyList<ScreenSetup> MergeGrids(Layout existing, Layout built) => built.Grids.ToList();

    /// <summary>Puts what's on screen where it is now, without changing what's in the layout.</summary>
    private async Task MoveNow(Layout layout, IReadOnlyCollection<WizardWindow> moved)
    {
        // Each plan window maps to its position in the plan, which is also its fallback position
        // in the written layout.
        var index = _plan!.Windows.Select((w, i) => (w, i)).ToDictionary(p => p.w, p => p.i);
        // Each live moved window is paired with its saved snapshot: the first one Same matches,
        // else the one at the same index. Example: the third plan window with no exact match takes
        // layout.Windows[2]; positions past the layout's count are skipped.
        var pairs = moved.Where(w => w.Handle != IntPtr.Zero && index.ContainsKey(w) && index[w] < layout.Windows.Count)
            .Select(w => (w.Handle, target: layout.Windows.FirstOrDefault(s => Same(s, w.Window)) ?? layout.Windows[index[w]]))
            .ToList();
        if (pairs.Count == 0)
        {
            return;
        }
        // Runs off the UI thread; open windows are listed once for all pairs, and a handle no
        // longer open is not placed.
        await Task.Run(() =>
        {
            var open = WindowEnumerator.GetOpenWindows().ToDictionary(o => o.Handle);
            foreach (var (handle, snap) in pairs)
            {
                if (open.TryGetValue(handle, out var current))
                {
                    LayoutRestorer.PlaceOne(layout, snap, current);
                }
                // A snapshot saved minimized is minimized again if its window is still open and
                // not minimized already.
                if (snap.State == Core.WindowState.Minimized && WindowCloser.IsOpen(handle) && !WindowPictures.IsMinimized(handle))
                {
                    WindowCloser.Minimize(handle);
                }
            }
        });
        // Placing a window has its floor. Tell the next attempt what it landed on, so
        // it asks before promising a smaller move the window will only refuse.
        if (!IsDisposed)
        {
            await LearnMinimums(layout, pairs);
        }
    }

    /// <summary>
    /// All four must match: normal bounds, process path, title and monitor device name.
    /// </summary>
    private static bool Same(WindowSnapshot a, WindowSnapshot b) =>
        a.NormalBounds == b.NormalBounds && a.ProcessPath == b.ProcessPath && a.Title == b.Title && a.MonitorDeviceName == b.MonitorDeviceName;

    /// <summary>Remembers each window's floor, so a shape that crowds one window fits what it actually is.</summary>
    private async Task LearnMinimums(Layout layout, IReadOnlyList<(IntPtr Handle, WindowSnapshot Snapshot)> pairs)
    {
        // Only windows saved in the normal state whose monitor the layout names by device can be
        // measured.
        var normal = pairs.Where(p => p.Snapshot.State == Core.WindowState.Normal)
            .Select(p => (p.Handle, p.Snapshot, Monitor: layout.Monitors.FirstOrDefault(m => string.Equals(m.DeviceName, p.Snapshot.MonitorDeviceName, StringComparison.OrdinalIgnoreCase))))
            .Where(p => p.Monitor != null).ToList();
        if (normal.Count == 0)
        {
            return;
        }
        // Twice, with a pause between: settling takes longer than the apply, and once
        // is too soon to tell a floor from an app that hasn't finished its move.
        var frame = await Task.Run(() =>
        {
            Thread.Sleep(250);
            var first = normal.Select(p => WindowPictures.NormalFrame(p.Handle)).ToList();
            Thread.Sleep(400);
            return normal.Select((p, i) =>
            {
                var now = WindowPictures.NormalFrame(p.Handle);
                return (p.Snapshot, Monitor: p.Monitor!, Frame: now == first[i] ? now : (Rect?)null);
            }).ToList();
        });
        // The form may have closed during the wait.
        if (IsDisposed)
        {
            return;
        }
        var changed = false;
        foreach (var (snapshot, monitor, measured) in frame)
        {
            if (measured is not { } frameRect)
            {
                continue;
            }
            // The size the layout asked for, measured the same way the map measures it, against
            // the frame the window actually took.
            var size = ScreenWizard.VisibleOf(new WizardWindow(snapshot, IntPtr.Zero), monitor);
            var key = ScreenWizard.MinimumKey(snapshot);
            var known = Minimums.TryGetValue(key, out var inMemory) ? (inMemory.W, inMemory.H) : ((int W, int H)?)null;
            // Skipped when MeasuredMinimum finds no floor or the same one already known.
            if (ScreenWizard.MeasuredMinimum(size, frameRect, monitor, known) is not { } value || value == known)
            {
                continue;
            }
            Minimums[key] = value;
            changed = true;
            AppLog.Info($"Simple: {Path.GetFileName(snapshot.ProcessPath)} needs at least {value.Width} x {value.Height} (0 = no minimum)");
        }
        if (!changed)
        {
            return;
        }
        // Stored settings are the base and every in-memory entry overwrites them, so nothing saved
        // elsewhere is lost; keys match case-insensitively.
        var saved = _service.Settings.Load().MinimumWindowSizes.ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase);
        foreach (var (key, (w, h)) in Minimums)
        {
            saved[key] = [w, h];
        }
        _service.Settings.Save(_service.Settings.Load() with { MinimumWindowSizes = saved });
        // A forced reload so the plan carries the new minimums straight away.
        Reload(force: true);
    }

    private bool CheckUnlocked(WizardWindow w, WizardScreen? to = null)
    {
        // The source screen is checked first, then the destination; whichever is locked is named
        // in the note with an unlock button.
        var from = _plan?.ScreenOf(w.Monitor);
        if (from is { Locked: true })
        {
            Bounce(from);
            return false;
        }
        if (to is { Locked: true })
        {
            Bounce(to);
            return false;
        }
        return true;
    }

    /// <summary>Change one window's size. Where a window can't go, it's clamped to its visible area.</summary>
    internal void MoveTile(WizardWindow w, WizardScreen screen, Rect visible)
    {
        // PlanChanged makes the canvas redraw from the plan, putting back a tile it has already
        // drawn at the drop point.
        if (_plan == null || !CheckUnlocked(w, screen))
        {
            _canvas.PlanChanged();
            return;
        }
        var target = screen.Monitor;
        var sameScreen = string.Equals(w.Monitor, target.DeviceName, StringComparison.OrdinalIgnoreCase);
        var maximized = w.Window.State == Core.WindowState.Maximized;
        if (sameScreen && maximized)
        {
            // Where a maximized window sits on its screen is derived, not free.
            return;
        }
        // The history entry names the screen only when the window changes screen.
        var name = DisplayName(w);
        Edit(sameScreen ? L.T("{0} moved", name) : L.T("{0} moved to {1}", name, ScreenName(screen)), () =>
        {
            if (maximized)
            {
                // A maximized window is carried over, as it is, from the screen it is on
                // to the new one.
                var fitted = _plan!.ScreenOf(w.Monitor)?.Monitor;
                // With no source screen in the plan the bounds are kept; otherwise they are first
                // moved fully onto the source monitor, then translated to the target.
                var spot = fitted == null ? w.Window.NormalBounds : WindowPlacer.Translate(WindowPlacer.MoveOntoMonitor(w.Window.NormalBounds, fitted), fitted, target);
                w.Monitor = target.DeviceName;
                w.Window = w.Window with { MonitorDeviceName = target.DeviceName, NormalBounds = spot };
                return;
            }
            // Example: work area 0..1920 wide, a tile dropped at left 1700 and 300 wide with a 500
            // minimum becomes 500 wide at left 1420, the furthest it can stay.
            var rect = Fit(visible, MinimumOf(w, target), target.WorkArea);
            w.Monitor = target.DeviceName;
            w.Window = w.Window with
            {
                MonitorDeviceName = target.DeviceName,
                NormalBounds = ScreenWizard.NormalBoundsFor(rect, FrameBorder.Default(target.Dpi), target),
                // A minimized window that is moved comes back as a normal one.
                State = w.Window.State == Core.WindowState.Minimized ? Core.WindowState.Normal : w.Window.State,
                RestoreToMaximized = false,
            };
        }, [w]);
    }

    /// <summary>The visible area, given room to actually show. Growing it moves it by no more than it has to.</summary>
    internal static Rect Fit(Rect visible, (int W, int H)? minimum, Rect area)
    {
        // Width and height never exceed the area, which keeps each Clamp's lower bound at or below
        // its upper one. A minimum of 2500 in a 1920 area gives 1920 wide at the area's left.
        var width = Math.Min(area.Width, Math.Max(visible.Width, minimum?.W ?? 0));
        var height = Math.Min(area.Height, Math.Max(visible.Height, minimum?.H ?? 0));
        // Rect here is built from left, top, right and bottom.
        var left = Math.Clamp(visible.Left, area.Left, area.Right - width);
        var top = Math.Clamp(visible.Top, area.Top, area.Bottom - height);
        return new Rect(left, top, left + width, top + height);
    }

    /// <summary>Minimize a window, remembering whether it was maximized.</summary>
    internal void Minimize(WizardWindow w)
    {
        if (!CheckUnlocked(w))
        {
            return;
        }
        Edit(L.T("{0} minimized", DisplayName(w)), () =>
        {
            // RestoreToMaximized records whether the window was maximized, for RestoreWindow to
            // use.
            w.Window = w.Window with
            {
                State = Core.WindowState.Minimized,
                RestoreToMaximized = w.Window.State == Core.WindowState.Maximized,
            };
        }, [w]);
    }

    /// <summary>Bring a minimized window back, maximized again if it was before.</summary>
    internal void RestoreWindow(WizardWindow w)
    {
        if (!CheckUnlocked(w))
        {
            return;
        }
        Edit(L.T("{0} restored", DisplayName(w)), () =>
        {
            // Comes back maximized if recorded, otherwise normal; the flag is cleared either way.
            w.Window = w.Window with
            {
                State = w.Window.RestoreToMaximized ? Core.WindowState.Maximized : Core.WindowState.Normal,
                RestoreToMaximized = false,
            };
        }, [w]);
    }

    /// <summary>Put a maximized window back to its normal size where it stands.</summary>
    internal void RestoreDown(WizardWindow w)
    {
        if (!CheckUnlocked(w))
        {
            return;
        }
        // Keeps the normal bounds already stored, so the window comes back at the size it had
        // before it was maximized.
        Edit(L.T("{0} restored", DisplayName(w)), () => w.Window = w.Window with { State = Core.WindowState.Normal, RestoreToMaximized = false }, [w]);
    }

    internal void MoveToScreen(WizardWindow w, WizardScreen screen)
    {
        // A window whose monitor isn't a screen in the plan is not moved.
        var from = _plan?.ScreenOf(w.Monitor)?.Monitor;
        if (from == null)
        {
            return;
        }
        if (w.Window.State == Core.WindowState.Maximized)
        {
            // A maximized window is put to that screen and opens at its size there on
            // the next apply, rather than being guessed to another screen here.
            MoveTile(w, screen, screen.Monitor.WorkArea);
            return;
        }
        // Position and size are scaled by the ratio of the two work areas; Math.Max keeps an empty
        // work area from dividing by zero.
        var visible = ScreenWizard.VisibleOf(w, from);
        var area = screen.Monitor.WorkArea;
        var ratioX = (double)area.Width / Math.Max(1, from.WorkArea.Width);
        var ratioY = (double)area.Height / Math.Max(1, from.WorkArea.Height);
        var left = area.Left + (int)Math.Round((visible.Left - from.WorkArea.Left) * ratioX);
        var top = area.Top + (int)Math.Round((visible.Top - from.WorkArea.Top) * ratioY);
        // Example: from 1920 x 1040 at 0,0 to 2560 x 1400 at 1920,0, a tile at 100,50 sized 800 x
        // 600 becomes 1067 x 808 at 2053,67; MoveTile then fits it to the area and minimum.
        MoveTile(w, screen, new Rect(left, top, left + (int)Math.Round(visible.Width * ratioX), top + (int)Math.Round(visible.Height * ratioY)));
    }

    internal void LeaveOut(WizardWindow w)
    {
        if (!CheckUnlocked(w) || _plan == null)
        {
            return;
        }
        // The window is taken out of the plan only. On screen it stays exactly where it is.
        Edit(L.T("{0} left out", DisplayName(w)), () => ScreenWizard.Remove(_plan, w), []);
    }

    /// <summary>Lock or unlock one screen. The choice is saved, so the next apply holds the screen still.</summary>
    internal void ToggleLock(WizardScreen screen)
    {
        if (_viewed == null)
        {
            return;
        }
        // The new state is the opposite of what the plan shows for this screen.
        var locked = !screen.Locked;
        // The device may be one another screen is using now. Saving by device would lock
        // the other monitor as well, so save by the device it was saved with.
        if (_service.Layouts.Load(_viewed) is not { } layout)
        {
            return;
        }
        var savedDevice = SavedDeviceName(layout, screen);
        // A null result means the lock wasn't saved; the plan, history and note are left
        // unchanged.
        if (_service.SetScreenLocked(_viewed, savedDevice, locked) == null)
        {
            return;
        }
        // The layout pushed is the copy read before the lock changed, so undo restores the old
        // lock.
        _host.History.Push(layout, locked ? L.T("{0} locked", ScreenName(screen)) : L.T("{0} unlocked", ScreenName(screen)));
        screen.Locked = locked;
        // Unlocking the screen a note pointed at clears that note; the Note below then replaces
        // whatever is showing.
        if (!locked && ReferenceEquals(_unlockTarget, screen))
        {
            _note = null;
            _unlockTarget = null;
        }
        AppLog.Info($"Simple: {ScreenName(screen)} of \"{_viewed}\" {(locked ? "locked" : "unlocked")}");
        Note(locked ? L.T("{0} is locked: its windows stay as saved.", ScreenName(screen)) : L.T("{0} is unlocked.", ScreenName(screen)));
        _canvas.PlanChanged();
    }

    /// <summary>The name a screen was saved under. While it's unplugged the device name is gone, and recording the device now would lock the only screen left instead.</summary>
    private static string SavedDeviceName(Layout layout, WizardScreen screen)
    {
        // A device the layout already names is used as it is.
        if (layout.Monitors.Any(m => string.Equals(m.DeviceName, screen.Monitor.DeviceName, StringComparison.OrdinalIgnoreCase)))
        {
            return screen.Monitor.DeviceName;
        }
        // Otherwise MonitorMapper finds the saved monitor this screen stands for; a fallback match
        // doesn't count, and with no match the current device name is used.
        var mapped = MonitorMapper.Map(layout.Monitors, [screen.Monitor]).FirstOrDefault(m => !m.IsFallback);
        return mapped?.Saved.DeviceName ?? screen.Monitor.DeviceName;
    }

    internal async void OpenNotOpen(WizardWindow w)
    {
        // Only windows that IsNotOpen reports, on a layout that can still be loaded.
        if (!IsNotOpen(w) || _viewed is not { } name || _service.Layouts.Load(name) is not { } layout)
        {
            return;
        }
        Note(L.T("Opening {0}...", DisplayName(w)));
        // The snapshot is taken before the await so the background start uses this window's saved
        // state even if the plan changes meanwhile.
        var saved = w.Window;
        var window = await Task.Run(() =>
        {
            // Only this window, so starting it doesn't reopen the rest a second time.
            return AppLauncher.StartOne(saved);
        });
        if (IsDisposed)
        {
            return;
        }
        // No window back from StartOne leaves the app to be opened when the layout is applied.
        if (window == null)
        {
            Note(L.T("{0} didn't open a window yet. It opens with the layout.", DisplayName(w)));
            return;
        }
        // Place it where it belongs in the layout.
        await Task.Run(() => LayoutRestorer.PlaceOne(layout, layout.Windows.FirstOrDefault(s => Same(s, saved)) ?? saved, window));
        _note = null;
        Reload(force: true);
    }

    // -- tidying one screen --------------------------------------------------

    /// <summary>The windows a screen shows in the plan: open and not minimized.</summary>
    internal IReadOnlyList<WizardWindow> ShownOn(WizardScreen screen)
        => _plan?.On(screen.Monitor.DeviceName).Where(w => !w.Minimized && !IsNotOpen(w)).ToList() ?? [];

    internal IReadOnlyList<TidyOption> TidyOptions(WizardScreen screen, out IReadOnlyList<WizardWindow> windows)
    {
        windows = ShownOn(screen);
        var monitor = screen.Monitor;
        // Ids are the window's index as an invariant string; an option's Spots are keyed by these,
        // which is how ApplyTidy finds each window again.
        var tidy = windows.Select((w, i) => new TidyWindow(i.ToString(System.Globalization.CultureInfo.InvariantCulture), DisplayName(w), ScreenWizard.VisibleOf(w, monitor), MinimumOf(w, monitor))).ToList();
        // None, or more than six, windows get no options.
        return windows.Count is > 6 or 0 ? [] : TidyPlanner.Options(monitor.WorkArea, tidy, monitor.Dpi);
    }

    /// <summary>The arrangements a screen's windows can take, from the windows this screen shows and its minimized ones.</summary>
    internal IReadOnlyList<TidyChoice> TidyChoicesFor(WizardScreen screen, out IReadOnlyList<WizardWindow> windows)
    {
        var shown = ShownOn(screen);
        var minimized = _plan == null
            ? new List<WizardWindow>()
            : _plan.On(screen.Monitor.DeviceName).Where(w => w.Minimized && !IsNotOpen(w) && !StripWizardView.IsJunk(w.Window.ProcessPath)).ToList();
        windows = shown.Concat(minimized).ToList();
        var monitor = screen.Monitor;
        var tidy = windows.Select((w, i) => new TidyWindow(i.ToString(System.Globalization.CultureInfo.InvariantCulture), DisplayName(w), ScreenWizard.VisibleOf(w, monitor), MinimumOf(w, monitor))).ToList();
        // Shown windows come first, so ids 0 to shown.Count - 1 are shown ones and the rest are
        // minimized.
        return TidyChoices.For(monitor.WorkArea, tidy.Take(shown.Count).ToList(), tidy.Skip(shown.Count).ToList(), monitor.Dpi);
    }

    /// <summary>Where a set of windows would end up if one of them were dropped into them on a screen. The dragged one stands for where it is now; the others are what's already there.</summary>
    internal TidyDropPlan DropPlan(WizardWindow w, WizardScreen screen, int x, int y, out IReadOnlyList<WizardWindow> windows)
    {
        // The dragged window is taken out wherever it was and put last, so tidy[^1] is always the
        // dragged one and always exists.
        var shown = ShownOn(screen).Where(o => !ReferenceEquals(o, w)).ToList();
        windows = shown.Append(w).ToList();
        var monitor = screen.Monitor;
        var tidy = windows.Select((o, i) => new TidyWindow(i.ToString(System.Globalization.CultureInfo.InvariantCulture), DisplayName(o), ScreenWizard.VisibleOf(o, monitor), MinimumOf(o, monitor))).ToList();
        return TidyDrop.Plan(monitor.WorkArea, tidy.Take(shown.Count).ToList(), tidy[^1], x, y, monitor.Dpi);
    }

    /// <summary>Move a minimized window to another screen, where it stays minimized.</summary>
    internal void MoveMinimized(WizardWindow w, WizardScreen screen)
    {
        if (_plan == null || _plan.ScreenOf(w.Monitor)?.Monitor is not { } from || !CheckUnlocked(w, screen))
        {
            return;
        }
        var to = screen.Monitor;
        // Moving to the screen it is already on does nothing.
        if (string.Equals(from.DeviceName, to.DeviceName, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        // ScreenCarry maps its visible area from one work area to the other, with the target's
        // minimum.
        var spot = ScreenCarry.Map(ScreenWizard.VisibleOf(w, from), from.WorkArea, to.WorkArea, MinimumOf(w, to));
        Edit(L.T("{0} moved to {1} (minimized)", DisplayName(w), ScreenName(screen)), () =>
        {
            w.Monitor = to.DeviceName;
            w.Window = w.Window with
            {
                MonitorDeviceName = to.DeviceName,
                NormalBounds = ScreenWizard.NormalBoundsFor(spot, FrameBorder.Default(to.Dpi), to),
                State = Core.WindowState.Minimized,
            };
        }, [w]);
        // Picking a screen should look like something happened there, not like the app
        // was closed.
        if (w.Handle != IntPtr.Zero)
        {
            _host.RevealTile(w.Handle, to.DeviceName);
        }
    }

    /// <summary>Bring minimized windows back onto a screen in a chosen arrangement.</summary>
    internal void DropMinimized(WizardWindow w, WizardScreen screen, TidyOption option, IReadOnlyList<WizardWindow> windows)
    {
        if (!option.Possible || !CheckUnlocked(w, screen))
        {
            return;
        }
        var monitor = screen.Monitor;
        // Only windows the option places are moved on screen; the list is taken before the change.
        var moved = windows.Where((_, i) => option.Spots.ContainsKey(i.ToString(System.Globalization.CultureInfo.InvariantCulture))).ToList();
        Edit(L.T("{0} brought back to {1}", DisplayName(w), ScreenName(screen)), () =>
        {
            // The index of each window in the list is its key in option.Spots, as built in
            // TidyChoicesFor.
            for (var i = 0; i < windows.Count; i++)
            {
                if (option.Spots.TryGetValue(i.ToString(System.Globalization.CultureInfo.InvariantCulture), out var rect))
                {
                    var window = windows[i];
                    window.Monitor = monitor.DeviceName;
                    window.Window = window.Window with
                    {
                        MonitorDeviceName = monitor.DeviceName,
                        NormalBounds = ScreenWizard.NormalBoundsFor(rect, FrameBorder.Default(monitor.Dpi), monitor),
                        State = Core.WindowState.Normal,
                        RestoreToMaximized = false,
                    };
                }
            }
        }, moved);
    }

    internal void ApplyTidy(WizardScreen screen, TidyOption option, IReadOnlyList<WizardWindow> windows)
    {
        if (!option.Possible)
        {
            return;
        }
        // Only this screen's lock is checked, since every window being tidied is on it.
        if (screen.Locked)
        {
            Bounce(screen);
            return;
        }
        var monitor = screen.Monitor;
        Edit(L.T("{0} tidied: {1}", ScreenName(screen), TidyName(option.Shape.Name)), () =>
        {
            for (var i = 0; i < windows.Count; i++)
            {
                if (option.Spots.TryGetValue(i.ToString(System.Globalization.CultureInfo.InvariantCulture), out var rect))
                {
                    var window = windows[i];
                    // Unlike DropMinimized, the monitor stays the same; every placed window
                    // becomes normal.
                    window.Window = window.Window with { NormalBounds = ScreenWizard.NormalBoundsFor(rect, FrameBorder.Default(monitor.Dpi), monitor), State = Core.WindowState.Normal, RestoreToMaximized = false };
                }
            }
        }, windows.Where((_, i) => option.Spots.ContainsKey(i.ToString(System.Globalization.CultureInfo.InvariantCulture))).ToList());
    }

    /// <summary>
    /// Known shape names go through L.T; any other name is returned unchanged.
    /// </summary>
    internal static string TidyName(string name) => name switch
    {
        "Full" => L.T("Full"),
        "Halves" => L.T("Halves"),
        "60/40" => L.T("60/40"),
        "Stacked" => L.T("Stacked"),
        "Thirds" => L.T("Thirds"),
        "Big + 2" => L.T("Big + 2"),
        "2 + Big" => L.T("2 + Big"),
        "Four" => L.T("Four"),
        "Big + 3" => L.T("Big + 3"),
        "Four columns" => L.T("Four columns"),
        "Big + 4" => L.T("Big + 4"),
        "Three + two" => L.T("Three + two"),
        "Six" => L.T("Six"),
        "Big + 5" => L.T("Big + 5"),
        _ => name,
    };
}
