using LayoutKeeper.Core;

namespace LayoutKeeper.App;

/// <summary>
/// The Screen Wizard window. The whole tree is built here, in C#, like
/// the main window: every form is made in code.
///
/// Each screen has a grid of spots, and the windows of the layout sit in
/// them or wait for one. Changes are saved as they are made.
/// </summary>
internal sealed partial class ScreenWizardForm : Form, ILiveWizard
{
    internal const string DragFormat = "LayoutKeeper wizard window";
    private const int UndoSteps = 30;
    internal const int LockGlyph = 0xE72E;
    internal const int UnlockGlyph = 0xE785;
    internal const int CloseGlyph = 0xE711;
    internal const int ShieldGlyph = 0xEA18;
    internal const int WizardGlyph = 0xE8A9;

    private readonly LayoutKeeper.Core.LayoutService _service;
    /// <summary>The plan: every screen, window, app and group, and the saved layout it came from.</summary>
    private readonly LayoutKeeper.Core.WizardPlan _plan;
    /// <summary>The saved layout's name: the one Done and Save write under.</summary>
    private string _layoutName;
    /// <summary>The windows of apps running as administrator: this programme can't move them.</summary>
    private readonly HashSet<nint> _elevated = [];
    private readonly ToolTip _tips = new() { ShowAlways = true };

    /// <summary>
    /// Moves arrive in bursts: the wizard's own moves on our thread and an
    /// app's moves on its own. Only one runs at a time, and a move that
    /// comes in meanwhile runs again after it, so nothing is lost.
    /// </summary>
    private bool _moving, _moveAgain;
    /// <summary>
    /// Closing with Keep this still open windows on the screen, as they are.
    /// </summary>
    private bool _keptForUndo;
    /// <summary>The relaunch question is asked once per run.</summary>
    private bool _askedRelaunch;
    /// <summary>
    /// The windows the wizard launched this run.
    /// </summary>
    private readonly List<nint> _launched = [];
    /// <summary>Keeps the selected screen's spots as a grid of your own.</summary>
    private readonly ThemedButton _saveMine = new(L.T("Save mine as a grid"), false) { AccessibleName = "Save mine as a grid" };
    private readonly ThemedButton _moreShapes = new(L.T("More..."), false) { AccessibleName = "More shapes" };
    private readonly Panel _grids = new() { Dock = DockStyle.Fill, Margin = Padding.Empty, AccessibleName = "Grids" };
    private readonly Label _gridsHint = new() { AutoSize = true, ForeColor = Theme.SoftText };
    /// <summary>
    /// Apps being brought up right now: they don't count as closed until
    /// they're on screen (or minimised) again.
    /// </summary>
    private readonly HashSet<WizardWindow> _starting = [];
    /// <summary>The sizes and places before a change, newest last: Undo steps back along it.</summary>
    private readonly List<WizardEdits.PlanState> _undo = [];
    private LayoutKeeper.Core.WizardScreen _selected;
    private readonly WizardCanvas _canvas;
    /// <summary>
    /// The whole estate as a strip of every screen: click one to select it,
    /// drop a window on one to move it there.
    /// </summary>
    private readonly WizardCanvas _strip;
    private readonly TextBox _nameBox = new() { Width = 260, AccessibleName = "Layout name", BorderStyle = BorderStyle.FixedSingle };
    private readonly Label _status = new() { AutoSize = true, ForeColor = Theme.SoftText, Margin = new Padding(0, 6, 0, 0) };
    private readonly ThemedButton _undoButton, _done, _saveAsNew;
    private readonly ThemedButton _addButton = new("+ " + L.T("Add"), false) { AccessibleName = "Add" };
    private readonly ThemedButton _gearButton = new("⚙", false) { AccessibleName = "Screen Wizard settings", Width = 36 };
    private readonly Label _shapeTitle = new() { AutoSize = true, Font = null, Margin = new Padding(0, 8, 0, 4) };
    private readonly Panel _shapes = new() { Margin = Padding.Empty };
    private readonly FlowLayoutPanel _waiting = new() { AutoSize = true, WrapContents = true, Margin = Padding.Empty, AccessibleName = "Waiting" };
    private readonly ThemedButton _outsidersToggle = new("", false) { AccessibleName = "Not in the layout", AutoSize = true };
    private readonly FlowLayoutPanel _outsiders = new() { AutoSize = true, WrapContents = true, Margin = new Padding(0, 4, 0, 0), Visible = false, AccessibleName = "On this screen, not in the layout" };
    private bool _outsidersOpen;
    /// <summary>
    /// The windows on the selected screen that are not in the layout.
    /// </summary>
    private List<OpenWindow> _outsiderWindows = [];
    private int _ticks;
    /// <summary>
    /// Changes are saved in place as you make them, a moment after the last
    /// one, so a layout you named a day ago is still there when you come
    /// back.
    /// </summary>
    private readonly System.Windows.Forms.Timer _saveTimer = new() { Interval = 700 };
    private readonly System.Windows.Forms.Timer _renameTimer = new() { Interval = 900 };
    private bool _dirty;
    private bool _loading = true;
    /// <summary>The window just clicked: its box shows Snap and X.</summary>
    private WizardWindow? _armed;

    /// <summary>
    /// Whether the layout's screens fit the monitors connected now.
    /// </summary>
    private readonly bool _connected;
    /// <summary>Free snapping on: the spots the screen suggests, until you give them up.</summary>
    private readonly Dictionary<WizardScreen, WizardEdits.Suggestion> _suggestions = [];
    /// <summary>Screens whose leftovers you chose to keep as they are; a suggestion shows for the rest.</summary>
    private readonly Dictionary<WizardScreen, string> _keptAsIs = [];
    /// <summary>The protected apps are allowed, once, for this session.</summary>
    private bool _allowedProtected;

#pragma warning disable IDE0052

    /// <summary>
    /// Right after a layout is opened, the windows it asks for are still
    /// starting up: the handles known when the looking began, and when it
    /// began.
    /// </summary>
    private readonly Dictionary<WizardWindow, (HashSet<nint> known, DateTime since)> _lookingFor = [];
    /// <summary>
    /// The last picture taken of every window on the screen, by handle.
    /// Not saved.
    /// </summary>
    private readonly Dictionary<nint, Bitmap> _shots = [];
    /// <summary>
    /// Takes the windows' pictures from time to time; the other one notices
    /// windows that have closed.
    /// </summary>
    private readonly System.Windows.Forms.Timer _shotTimer = new() { Interval = 1500 }, _closedTimer = new() { Interval = 1000 };
    private bool _shooting;
    /// <summary>
    /// The saved layout's own pictures from when it was saved: the boxes of
    /// closed windows keep showing what they were, not a blank. Null when
    /// the layout has none.
    /// </summary>
    private Bitmap? _layoutPicture;
    /// <summary>
    /// The portrait of every on-screen window, cut once when the wizard
    /// opens: each keeps showing what it was, and a window you close keeps
    /// showing it after it's gone.
    /// </summary>
    private readonly Dictionary<WizardWindow, Bitmap> _cuts = [];

#pragma warning restore IDE0052
    /// <summary>The bigger look of the window over the pointer.</summary>
    private WindowPreviewPopup? _preview;
    private WizardWindow? _hovered;
    /// <summary>
    /// Hovering waits, so sweeping the pointer across the canvas doesn't pop
    /// a window every time it grazes one, and so the preview doesn't cover
    /// the windows it's of.
    /// </summary>
    private readonly System.Windows.Forms.Timer _hoverTimer = new() { Interval = 600 };
    // The control under the pointer and where it sits on screen: hover shows
    // only on the control it's over, and only while the pointer is in it
    // (the timer checks).
    private (Control control, Rectangle bounds) _hoverSpot;

    /// <summary>
    /// Snaps a screen's windows back in place: the same as dropping it and
    /// putting the snap back on. If snapping is off, it turns it on instead.
    /// A locked screen stays as saved.
    /// </summary>
    internal void SnapInPlace(WizardScreen screen)
    {
        // A locked screen is left alone, even when snap is off.
        if (screen.Locked)
        {
            Status(L.T("{0} is locked: it stays as saved.", ScreenName(screen)), true);
            return;
        }
        // When snap is off, turning it on is the whole action: nothing is remembered or moved
        // here.
        if (!screen.Snap)
        {
            SetSnap(screen, true);
            return;
        }
        // The state is taken before the snap, so one Undo reverses it.
        Remember();
        var n = ScreenWizard.ZonedOn(_plan, screen).Count;
        AppLog.Info($"Screen Wizard: {ScreenName(screen)} snapped into place, {n} window(s)");
        Status(L.T("{0}: every window is back in its spot", ScreenName(screen)));
        ShowPlan(moveNow: true);
    }

    /// <summary>
    /// The saved layout the wizard edited, or null when there is none.
    /// </summary>
    public Layout? Saved { get; private set; }

    public ScreenWizardForm(LayoutService service, WizardPlan plan, string? layoutName)
    {
        _service = service;
        _plan = plan;
        // A layout opened without a name gets a unique new one. Its first ShowPlan passes changed:
        // true, so it is saved under that name straight away.
        _layoutName = layoutName ?? service.UniqueName(L.T("New layout"));
        _connected = MonitorSetup.Fits(plan.Source, DisplayEnumerator.GetMonitors());
        // A locked screen is selected first when there is one; otherwise the first screen is. This
        // expects the plan to have at least one screen.
        _selected = plan.Screens.FirstOrDefault(s => s.Locked) ?? plan.Screens[0];
        _undoButton = new(L.T("Undo"), false) { AccessibleName = "Undo" };
        _done = new(L.T("Done"), true) { AccessibleName = "Done" };
        _saveAsNew = new(L.T("Save as new"), false) { AccessibleName = "Save as new" };

        // Windows of apps running as administrator can't be moved from here.
        foreach (var w in plan.Windows.Where(w => w.Handle != IntPtr.Zero))
        {
            if (WindowEnumerator.IsElevated(w.Handle))
            {
                _elevated.Add(w.Handle);
            }
        }
        foreach (var (app, size) in service.Settings.Load().MinimumWindowSizes)
        {
            // Only entries holding exactly a width and a height are used; any other saved shape is
            // skipped.
            if (size is { Length: 2 })
            {
                plan.MinimumSizes[app] = (size[0], size[1]);
            }
        }
        // Every screen that already has windows in spots starts with snapping on.
        foreach (var screen in plan.Screens.Where(s => ScreenWizard.ZonedOn(plan, s).Count > 0))
        {
            screen.Snap = true;
        }
        // This runs after the snap flags are set, because it only sends windows to waiting on
        // screens that snap.
        NormalizeWaiting();

        SuspendLayout();
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = L.T("Screen Wizard");
        Icon = AppIcon.Window;
        // Shown in the taskbar like any other window.
        StartPosition = FormStartPosition.CenterScreen;
        ShowInTaskbar = true;
        KeyPreview = true;
        Padding = new Padding(16);
        MinimumSize = new Size(960, 760);
        ClientSize = InitialSize();

        _shapeTitle.Font = new Font(Font, FontStyle.Bold);
        var title = new Label
        {
            Text = L.T("Screen Wizard"),
            AutoSize = true,
            Font = AppFonts.Heading(15F),
            Margin = new Padding(0, 0, 14, 0)
        };
        _nameBox.Text = _layoutName;
        _nameBox.Margin = new Padding(0, 4, 0, 0);
        _tips.SetToolTip(_nameBox, L.T("The layout's name: it's renamed as you type."));
        var nameRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
        nameRow.Controls.AddRange([title, _nameBox]);
        // The state line: always there, not only when there are errors to
        // tell about.
        var info = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, Margin = Padding.Empty };
        info.Controls.AddRange([nameRow, _status]);
        if (!plan.OnScreen)
        {
            info.Controls.Add(new Label { Text = L.T("Editing the saved layout. Your windows won't move until you choose it."), AutoSize = true, ForeColor = Theme.Accent, Margin = new Padding(0, 4, 0, 0) });
        }
        var actions = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Anchor = AnchorStyles.Top | AnchorStyles.Right, Margin = Padding.Empty };
        // Settings stay close; the rest keep their list.
        _undoButton.Margin = _addButton.Margin = _gearButton.Margin = new Padding(8, 0, 0, 0);
        _done.Margin = _saveAsNew.Margin = new Padding(8, 0, 0, 0);
        actions.Controls.AddRange([_addButton, _gearButton, _undoButton, _saveAsNew, _done]);
        _tips.SetToolTip(_undoButton, L.T("Undo the last change (up to 30)"));
        _tips.SetToolTip(_done, L.T("Everything is saved as you go. Done closes the wizard."));
        _tips.SetToolTip(_addButton, L.T("Add an app, a file or a folder"));
        _tips.SetToolTip(_gearButton, L.T("Settings"));
        var header = new TableLayoutPanel { ColumnCount = 2, RowCount = 1, AutoSize = true, Dock = DockStyle.Fill, Margin = new Padding(0, 0, 0, 8) };
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        header.Controls.Add(info, 0, 0);
        header.Controls.Add(actions, 1, 0);

        var stripNote = new Label { Text = L.T("Click a screen. Drop a window on one to move it there."), AutoSize = true, ForeColor = Theme.SoftText, Margin = new Padding(0, 0, 0, 4) };
        _strip = new WizardCanvas(this, true) { Dock = DockStyle.Fill, Margin = Padding.Empty, AccessibleName = "All screens", Text = "All screens", AllowDrop = true };
        _canvas = new WizardCanvas(this, false) { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 10, 0), AccessibleName = "Screen view", Text = "Screen view", AllowDrop = true };
        _shapeTitle.Text = L.T("Grids");
        _gridsHint.Text = L.T("Windows go to the nearest spot.");
        _tips.SetToolTip(_saveMine, L.T("Keep this screen's spots (or where its windows are) as a grid of your own"));
        _saveMine.Click += (_, _) => SaveMine(_selected);
        _moreShapes.Click += (_, _) => OpenMoreShapes(_selected);
        _grids.Controls.AddRange([_shapeTitle, _gridsHint, _shapes, _moreShapes, _saveMine]);
        _grids.Resize += (_, _) => BuildShapes();
        const int gridsWidth = 300;
        var work = new TableLayoutPanel { ColumnCount = 2, RowCount = 1, Dock = DockStyle.Fill, Margin = new Padding(0, 8, 0, 0) };
        work.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // The grids column is a fixed 300 at 96 DPI, scaled to the form's DPI, so it keeps its
        // proportion on scaled screens.
        work.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, this.LogicalToDeviceUnits(gridsWidth)));
        work.Controls.Add(_canvas, 0, 0);
        work.Controls.Add(_grids, 1, 0);

        // The loose side tools under the screen area.
        var below = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, Dock = DockStyle.Fill, Margin = new Padding(0, 8, 0, 0) };
        var waitingTitle = new Label { Text = L.T("Waiting: Minimized, no spot yet"), AutoSize = true, Font = new Font(Font, FontStyle.Bold), Margin = new Padding(0, 4, 0, 2) };
        var waitingNote = new Label { Text = L.T("Drag one onto a window and the grid makes room for it, keeping minimum sizes."), AutoSize = true, ForeColor = Theme.SoftText, Margin = new Padding(0, 0, 0, 4) };
        var tips = new Label
        {
            AutoSize = true,
            ForeColor = Theme.SoftText,
            Margin = new Padding(0, 8, 0, 0),
            Text = L.T("Drag a window to move it, drag its edges to resize it (the real window follows) · Double-click a screen to snap everything in · Right-click a window for Move, Minimize, Rename")
        };
        _outsidersToggle.Margin = new Padding(0, 8, 0, 0);
        _outsidersToggle.Click += (_, _) => ShowOutsiders();
        below.Controls.AddRange([waitingTitle, waitingNote, _waiting, _outsidersToggle, _outsiders, tips]);
        void FitBelow()
        {
            // Each tool under the screen area wraps at the panel's width, but never narrower than
            // 200.
            foreach (Control c in below.Controls) c.MaximumSize = new(Math.Max(200, below.ClientSize.Width), 0);
        }
        below.SizeChanged += (_, _) => FitBelow();

        // The strip first: the titles and the directions need the whole
        // width, and the grids and the spares column stop short of it.
        var stack = new TableLayoutPanel { ColumnCount = 1, RowCount = 5, Dock = DockStyle.Fill, Margin = Padding.Empty };
        stack.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        stack.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        stack.RowStyles.Add(new RowStyle(SizeType.Absolute, this.LogicalToDeviceUnits(240)));
        stack.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        stack.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        stack.Controls.Add(header, 0, 0);
        stack.Controls.Add(stripNote, 0, 1);
        stack.Controls.Add(_strip, 0, 2);
        stack.Controls.Add(work, 0, 3);
        stack.Controls.Add(below, 0, 4);
        Controls.Add(stack);

        _undoButton.Click += (_, _) => Undo();
        _done.Click += (_, _) => Close();
        _saveAsNew.Click += (_, _) => SaveAsNew();
        _tips.SetToolTip(_saveAsNew, L.T("Save this as a new layout and keep editing that one"));
        _addButton.Click += (_, _) => AddMenu(_selected).Show(_addButton, new Point(0, _addButton.Height));
        _gearButton.Click += (_, _) => ShowGear();
        _nameBox.TextChanged += (_, _) => Rename();
        _renameTimer.Tick += (_, _) => { _renameTimer.Stop(); SaveInPlace(); };
        _saveTimer.Tick += (_, _) => { _saveTimer.Stop(); SaveInPlace(); };
        _hoverTimer.Tick += (_, _) => { _hoverTimer.Stop(); MaybeShowPreview(); };
        KeyDown += (_, e) => Shortcut(e);
        Theme.ApplyWindow(this);
        ResumeLayout(true);
        // Enter is not a shortcut here: it doesn't close the wizard.
        AcceptButton = null;
        ResizeEnd += (_, _) => SaveInPlace();

        // The layout's own pictures, from when it was saved: what a closed
        // app's box shows, and what a closed window's preview shows.
        if (!plan.OnScreen || plan.Windows.Any(w => w.Handle == IntPtr.Zero))
        {
            _layoutPicture = LayoutPicture.Load(service, plan.Source);
        }
        // Screenshots and close checks only make sense for windows on the screen, so these
        // handlers are attached only for a live layout.
        if (plan.OnScreen)
        {
            _shotTimer.Tick += (_, _) => TimerShoot();
            _closedTimer.Tick += (_, _) => CheckClosed();
            // The first pictures are taken once the form is shown. That repaint passes changed:
            // false so it doesn't save.
            Shown += (_, _) => { FirstShoot(); CutPortraits(); ShowPlan(false, changed: false); };
        }

        // Loading is cleared before the first ShowPlan, so the change it reports is handled as a
        // real edit.
        _loading = false;
        Status(L.T("Changes happen as you go"));
        ShowPlan(moveNow: false, changed: layoutName == null);
    }

    /// <summary>
    /// Screen Wizard's window size on the next opening (its own setting, so
    /// the wizard can be bigger or smaller than the main window without
    /// disturbing it), clamped to the screen it opens on and to the size the form
    /// can actually be (its minimum).
    /// </summary>
    private Size InitialSize()
    {
        var area = Screen.FromPoint(Cursor.Position).WorkingArea;
        var saved = _service.Settings.Load().ScreenWizardSize;
        // A saved size is used only when it has both numbers and isn't below the form's minimum of
        // 960 by 760; anything else falls back to the default size.
        if (saved?.Length == 2 && saved[0] >= 960 && saved[1] >= 760)
        {
            // Even a valid saved size is cut down to the screen the pointer is on, so the wizard
            // never opens larger than that screen's working area.
            return new(Math.Min(this.LogicalToDeviceUnits(saved[0]), area.Width), Math.Min(this.LogicalToDeviceUnits(saved[1]), area.Height));
        }
        // The default is 1320 by 980 at 96 DPI, held to 90% of the working area's width and 92% of
        // its height. On a 1366 by 728 work area that gives 1229 by 669, and the minimum size then
        // raises the form to 960 by 760.
        return new(Math.Min(this.LogicalToDeviceUnits(1320), area.Width * 9 / 10),
            Math.Min(this.LogicalToDeviceUnits(980), area.Height * 92 / 100));
    }

    private void RememberSize()
    {
        // Maximised or minimised bounds aren't a size the user chose, so only a normal window's
        // size is kept.
        if (WindowState != FormWindowState.Normal)
        {
            return;
        }
        // Width and height are stored in 96-DPI units so the size reopens the same on a screen
        // with another scale: at 144 DPI a 1500-pixel width is saved as 1000.
        int[] size = [(int)(Width * 96.0 / this.DeviceDpi), (int)(Height * 96.0 / this.DeviceDpi)];
        _service.Settings.Save(_service.Settings.Load() with { ScreenWizardSize = size });
    }

    /// <summary>How a screen is called: Screen 1, Screen 2, by its place in the estate.</summary>
    internal string ScreenName(LayoutKeeper.Core.WizardScreen screen) => L.T("Screen {0}", IndexOf(screen) + 1);

    /// <summary>
    /// The name in the dropdown when the screen isn't the main one: its
    /// friendly name ("TV"), or nothing when Windows doesn't know one (the
    /// button already says Monitor n). The main screen isn't named by
    /// what it is: it's the Windows taskbar's, so "Main".
    /// </summary>
    internal static string ScreenLabel(WizardScreen screen) =>
        !screen.Monitor.IsPrimary ? screen.Monitor.FriendlyName ?? "" : L.T("Main");

    /// <summary>A screen's place in the estate, counted from 0.</summary>
    internal int IndexOf(WizardScreen screen)
    {
        for (var i = 0; i < _plan.Screens.Count; i++)
        {
            // Screens are compared by reference, so two screens with equal values still get their
            // own numbers.
            if (ReferenceEquals(_plan.Screens[i], screen))
            {
                return i;
            }
        }
        // A screen that isn't in the plan gets 0, so it is named Screen 1.
        return 0;
    }

    internal static string AppName(WindowSnapshot w) =>
        RemoteDesktop.IsRemote(w) ? L.T("Remote Desktop") : ShellApps.NameOf(w);

    /// <summary>
    /// A window's name for the wizard: its label when it has one, then the
    /// app's name, and its own title last.
    /// </summary>
    internal string DisplayName(WizardWindow w) => w.Window.Label ?? (AppName(w.Window) is { Length: > 0 } app ? app : w.Window.Title);

    /// <summary>
    /// A window this programme can't move or minimise, because its app runs
    /// as administrator.
    /// </summary>
    internal bool CanMove(WizardWindow w) => !_elevated.Contains(w.Handle);

    /// <summary>
    /// Whether resizing a window resizes its neighbours too (a setting).
    /// </summary>
    internal bool ResizeNeighbours => _service.Settings.Load().ResizeNeighbours;

    internal void Status(string text, bool warning = false)
    {
        _status.Text = text;
        _status.ForeColor = warning ? Theme.Accent : Theme.SoftText;
    }

    /// <summary>A grid's name as shown: Free without a grid, Made here for an unnamed one.</summary>
    internal static string ShapeName(ScreenGrid? grid) => grid is { } g ? g.Name is { } name ? ScreenWizard.DisplayName(name) : L.T("Made here") : L.T("Free");

    /// <summary>The screen the strip has selected: the estate has one at a time.</summary>
    internal LayoutKeeper.Core.WizardScreen SelectedScreen => _selected;

    /// <summary>Brings a screen to the front of the estate.</summary>
    internal void Select(LayoutKeeper.Core.WizardScreen screen)
    {
        // Selecting the screen that is already selected does nothing, which avoids rebuilding
        // every panel again.
        if (ReferenceEquals(_selected, screen))
        {
            return;
        }
        _selected = screen;
        ShowPlan(false, changed: false);
    }

    /// <summary>
    /// What's about to change: the sizes and places as they are now, to step
    /// back to. Taken ONCE per action, before it (the way undo works
    /// everywhere else): a drag's whole movement is one step whether it goes
    /// left and back or ends where it began.
    /// </summary>
    internal void Remember()
    {
        _undo.Add(WizardEdits.Capture(_plan));
        // Only the newest 30 states are kept; once there are 31, the oldest is dropped first.
        if (_undo.Count > UndoSteps)
        {
            _undo.RemoveAt(0);
        }
    }

    /// <summary>
    /// Steps back to the previous sizes and places: a window moved or
    /// resized, a Fit, a snap request, a spot dropped, a sweep done. Up to
    /// 30 steps. What's open is moved back with it.
    /// </summary>
    private void Undo()
    {
        if (_undo.Count == 0)
        {
            Status(L.T("Nothing to undo"));
            return;
        }
        // The newest state is taken off the end, so repeated Undo steps back one action at a time.
        var state = _undo[^1];
        _undo.RemoveAt(_undo.Count - 1);
        WizardEdits.Restore(_plan, state);
        // Windows that have closed meanwhile drop out of the plan.
        foreach (var w in _plan.Windows.Where(w => w.Handle != IntPtr.Zero && !WindowCloser.IsOpen(w.Handle)).ToList())
        {
            _plan.Windows.Remove(w);
        }
        Status(L.T("Undone"));
        ShowPlan(moveNow: true);
    }

    /// <summary>
    /// The work after every change: repaint, note when there's nothing on
    /// one screen, and (after Fit and shortcuts) put the windows there.
    /// </summary>
    internal void ShowPlan(bool moveNow, bool changed = true)
    {
        // The waiting flags and the suggestions are brought up to date before anything is built or
        // painted, so every panel shows the same state.
        NormalizeWaiting();
        FindSuggestions();
        _undoButton.Enabled = _undo.Count > 0;
        BuildShapes();
        BuildWaiting();
        BuildOutsiders();
        _saveMine.Enabled = _moreShapes.Enabled = !_selected.Locked;
        _canvas.Invalidate();
        _strip.Invalidate();
        // A change marks the layout for saving; a plain reselect or repaint passes changed: false,
        // so nothing is written.
        if (changed)
        {
            Changed();
        }
        // Windows are moved only when asked, after the plan and the panels already match.
        if (moveNow)
        {
            MoveNow();
        }
    }

    /// <summary>
    /// A divider was dragged: the screen's grid becomes the one dragged to,
    /// without its name, and is kept as its last grid. While it's being
    /// dragged the windows follow; at the end, what still doesn't fit makes
    /// room (a sweep).
    /// </summary>
    internal void DividerMoved(LayoutKeeper.Core.WizardScreen screen, ScreenGrid grid, bool final)
    {
        // The grid loses its name once a divider moves, since it no longer matches any named grid;
        // it then shows as Made here.
        screen.Grid = grid with { Name = null };
        // The dragged grid is kept as the screen's last grid, so it isn't lost if the grid is
        // cleared later.
        screen.LastGrid = screen.Grid;
        // While the divider is still moving, only the canvas is repainted and the windows follow.
        // Tidy, the log entry, the undo button and the save all wait for the final drop, so one
        // drag doesn't save many times.
        if (final)
        {
            WizardEdits.Tidy(_plan, screen);
            AppLog.Info($"Screen Wizard: {ScreenName(screen)} divider moved");
            Status(L.T("{0}: spots resized", ScreenName(screen)));
            ShowPlan(moveNow: true);
            return;
        }
        _canvas.Invalidate();
        MoveNow();
    }

    /// <summary>
    /// A minimised window without a spot, on a screen that snaps, goes back
    /// to waiting.
    /// </summary>
    private void NormalizeWaiting()
    {
        foreach (var w in _plan.Windows)
        {
            // Only a minimised window with no spot, not already waiting, on a screen that snaps
            // goes to waiting. A screen that isn't in the plan counts as not snapping.
            if (!w.Waiting && w.Zone is null && w.Minimized && (_plan.ScreenOf(w.Monitor)?.Snap ?? false))
            {
                w.Waiting = true;
            }
        }
    }

    /// <summary>Not open at the moment: closed, or still being brought up.</summary>
    internal bool IsNotOpen(WizardWindow w) => _plan.OnScreen && w.Handle == IntPtr.Zero && !_starting.Contains(w);

    /// <summary>Turning on Save window moves closed the wizard: the live plan took over.</summary>
    internal bool ToggledOn { get; private set; }

    /// <summary>Opens or folds the list of this screen's windows that are not in the layout.</summary>
    private void ShowOutsiders()
    {
        _outsidersOpen = !_outsidersOpen;
        BuildOutsiders();
    }

    /// <summary>The name box changed: the rename waits for a pause in the typing.</summary>
    private void Rename()
    {
        // A name filled in by code is not a rename.
        if (_loading)
            return;
        _renameTimer.Stop();
        _renameTimer.Start();
    }

    /// <summary>Keeps the name, the plan and the window's size as they are now.</summary>
    private void SaveInPlace()
    {
        RenameNow();
        SaveNow();
        RememberSize();
    }

    /// <summary>The hover wait is over: the preview shows only while the pointer is still on its control.</summary>
    private void MaybeShowPreview()
    {
        var (control, bounds) = _hoverSpot;
        if (control is null || control.IsDisposed || !control.RectangleToScreen(bounds).Contains(Cursor.Position))
            return;
        ShowPreview();
    }

    /// <summary>The wizard's keys: Ctrl+Z undoes the last change.</summary>
    private void Shortcut(KeyEventArgs e)
    {
        if (e.Control && e.KeyCode == Keys.Z)
        {
            e.Handled = true;
            Undo();
        }
    }

    /// <summary>The pictures are taken again, and apps still starting are looked for.</summary>
    private void TimerShoot()
    {
        _ticks++;
        TakeShots();
        LookForLaunched();
        // Every tenth round the windows' fits are checked again.
        if (_ticks % 10 == 0)
            CheckFits();
    }

    /// <summary>The first pictures, once the form is shown; then the timers take over.</summary>
    private void FirstShoot()
    {
        TakeShots();
        _shotTimer.Start();
        _closedTimer.Start();
    }

    /// <summary>
    /// Cuts every open window's portrait from the screen once, as the wizard opens, so a window
    /// keeps showing what it was after it's gone.
    /// </summary>
    private void CutPortraits()
    {
        foreach (var w in _plan.Windows.Where(w => w.Handle != IntPtr.Zero && !w.Minimized && !_cuts.ContainsKey(w)))
        {
            if (WindowPictures.VisibleFrame(w.Handle) is not { Width: >= 4, Height: >= 4 } r)
                continue;
            try
            {
                using var whole = new Bitmap(r.Width, r.Height);
                using (var g = Graphics.FromImage(whole))
                    g.CopyFromScreen(r.Left, r.Top, 0, 0, whole.Size);
                // Kept small, like the pictures: at most 480 wide.
                var scale = Math.Min(1d, 480d / r.Width);
                _cuts[w] = new Bitmap(whole, Math.Max(1, (int)(r.Width * scale)), Math.Max(1, (int)(r.Height * scale)));
            }
            catch (Exception e) when (e is System.ComponentModel.Win32Exception or ArgumentException or System.Runtime.InteropServices.ExternalException or InvalidOperationException)
            {
                // The screen couldn't be read: the window shows its picture or its icon instead.
            }
        }
    }

    /// <summary>Shows the gear's menu under the gear.</summary>
    private void ShowGear() => GearMenu().Show(_gearButton, new Point(0, _gearButton.Height));

    /// <summary>Back to editing the layout once its window moves are no longer saved live.</summary>
    private void OpenPlan(string name)
    {
        Status(L.T("Window moves aren't saved to {0} any more. Edit it here.", name));
        ShowPlan(false, false);
    }

    private void InvalidateAll()
    {
        _canvas.Invalidate();
        _strip.Invalidate();
    }

    /// <summary>After a window's menu, whatever closed meanwhile leaves the plan.</summary>
    private void ScheduleClosed() => BeginInvoke(CheckClosed);

    /// <summary>Whether a catalogue shape is for this screen: the quick shapes have their own tiles,
    /// and shapes made for ultrawide or portrait screens show only on those.</summary>
    private bool ShapeFits(Shape shape)
    {
        if (shape.Name is "Halves" or "Thirds" or "Big + 2" or "Four" or "Six")
            return false;
        var kind = ScreenWizard.ShapeOf(_selected.Monitor);
        return shape.Category switch
        {
            ShapeCatalog.Ultrawide => kind == ScreenShape.Ultrawide,
            ShapeCatalog.Portrait => kind == ScreenShape.Portrait,
            _ => true,
        };
    }

    /// <summary>
    /// A grid's tile: its spots drawn to the selected screen's shape, and its name. Lit while
    /// <paramref name="isOn"/> says the screen has it; a click chooses it.
    /// </summary>
    private Control MakeTile(ScreenGrid? grid, string label, Func<bool> isOn, Action choose, string name)
    {
        var tile = new Panel { AccessibleName = name, AccessibleRole = AccessibleRole.PushButton, Cursor = Cursors.Hand, Enabled = !_selected.Locked };
        _tips.SetToolTip(tile, label);
        var wa = _selected.Monitor.WorkArea;
        var area = new Rect(0, 0, Math.Max(1, wa.Width), Math.Max(1, wa.Height));
        tile.Paint += (_, e) =>
        {
            var g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            var lit = isOn();
            Theme.Fill(g, new RectangleF(0, 0, tile.Width - 1, tile.Height - 1), this.LogicalToDeviceUnits(6), lit ? Theme.Highlight : Theme.Panel);
            var textHeight = tile.Font.Height + this.LogicalToDeviceUnits(4);
            var pad = this.LogicalToDeviceUnits(6);
            var box = new RectangleF(pad, pad, tile.Width - pad * 2, Math.Max(1, tile.Height - pad * 2 - textHeight));
            // One scale for both sides keeps the screen's shape.
            var scale = Math.Min(box.Width / area.Width, box.Height / area.Height);
            var ox = box.X + (box.Width - area.Width * scale) / 2;
            var oy = box.Y + (box.Height - area.Height * scale) / 2;
            var zones = grid is null ? [area] : grid.Zones.Select(z => ScreenWizard.ZoneRect(area, grid, z)).ToList();
            foreach (var z in zones)
                Theme.Fill(g, new RectangleF(ox + z.Left * scale + 1, oy + z.Top * scale + 1, z.Width * scale - 2, z.Height * scale - 2), 2,
                    lit ? Theme.Accent : Theme.PreviewWindow);
            TextRenderer.DrawText(g, label, tile.Font, new Rectangle(0, tile.Height - textHeight - 2, tile.Width, textHeight),
                lit ? Theme.DarkText : Theme.Text, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
        };
        tile.Resize += (_, _) => tile.Invalidate();
        tile.Click += (_, _) => choose();
        return tile;
    }
}
