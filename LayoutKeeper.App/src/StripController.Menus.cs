using System.Security;
using LayoutKeeper.Core;
using LayoutKeeper.Core.Strip;

namespace LayoutKeeper.App;

sealed partial class StripController : IDisposable
{
    /// <summary>
    /// The menu for one window's preview : fill the screen or put it back,
    /// send it to another screen, put it in a box, minimize or close it.
    /// </summary>
    public void ShowPreviewMenu(StripForm s, StripItem item, Point at)
    {
        HideHover();
        var menu = NewMenu();
        // Toggles between filling the screen and the size it was. Only while
        // we filled it, and only for a window we actually moved.
        menu.Items.Add(_beforeFill.ContainsKey(item.Handle) && Monitor(s.Device) is { } here && IsFilled(item.Handle, FillAreaOf(here))
            ? L.T("Put back")
            : L.T("Fill this screen"),
            image: null, (_, _) => Fill(s, item));

        var others = LayoutPreview.ReadingOrder(_monitors)
            .Where(m => string.Equals(m.DeviceName, s.Device, StringComparison.OrdinalIgnoreCase) == false).ToList();
        if (others.Count > 0)
        {
            menu.Items.Add(new ToolStripSeparator());
            foreach (var other in others)
                menu.Items.Add(
                    L.T("Send to Screen {0}", ScreenNumber(other.DeviceName)),
                    image: null, (_, _) => MoveToScreen(s, item, other.DeviceName));
        }

        menu.Items.Add(new ToolStripSeparator());
        // Grid mode is per screen, so this only works on the screen being
        // edited : asking for a grid always opens that screen's.
        if (_grid is { } g && g.Device.Equals(s.Device, StringComparison.OrdinalIgnoreCase))
        {
            for (var i = 0; i < g.Boxes.Count; i++)
            {
                // Copy the loop index: every handler would otherwise share the one variable and
                // see its final value, so each item would name the box past the end.
                var box = i;   // the handler runs later
                menu.Items.Add(L.T("Put in box {0}", box + 1),
                    image: null, (_, _) => { PutInBox(item, box); Refresh(); });
            }
        }
        else
        {
            menu.Items.Add(L.T("Pick a grid..."), image: null,
                (_, _) => ShowGridPicker(s, new Rectangle(at, new Size(1, 1))));
        }

        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(item.Minimized ? L.T("Restore") : L.T("Minimize"),
            image: null, (_, _) => Minimize(item));
        menu.Items.Add(L.T("Close window"), image: null, (_, _) => CloseWindow(item));

        menu.Show(s, s.PointToClient(at));
    }

    /// <summary>
    /// The grid picker, shown beside the strip's button.
    /// </summary>
    public void ShowGridMenu(StripForm s, Rectangle button) =>
        ShowGridPicker(s, s.RectangleToScreen(button));

    /// <summary>
    /// The grid picker for a strip's screen, shown near a given rectangle.
    /// </summary>
    public void ShowGridPicker(StripForm s, Rectangle near)
    {
        HideHover();
        if (Monitor(s.Device) is not { } monitor) return;

        // Only a grid that belongs to this screen and isn't the one being edited counts as
        // existing; while editing it, there is nothing separate to edit.
        var existing = GridOfScreen(s.Device) is { } gi && _grid?.Id != gi ? gi : (int?)null;
        var picker = new StripGridPicker(L.T("Screen {0}", ScreenNumber(s.Device)), FillAreaOf(monitor),
            current: _grid is not null, seeMore: _settings.MoreGrids,
            acting: existing is not null);
        picker.Picked += shape => ShowGrid(s, shape);
        picker.EditClicked += () => { if (existing is { } e) EditGroup(e); };
        picker.MoreToggled += more => Change(_settings with { MoreGrids = more });
        picker.HideClicked += CloseGrid;
        // The picker asks the app not to quit, the same way a strip's menu
        // does, and gives that back once it is gone : the form is disposed
        // later on the UI thread.
        _menusOpen++;
        picker.FormClosed += (_, _) =>
        {
            // Floored at zero so a close event arriving more than once can't drive the open-menu
            // count negative and keep the app from quitting.
            _menusOpen = Math.Max(0, _menusOpen - 1);
            // Disposing inside FormClosed would tear the form down while it is still raising its
            // own event, so the dispose is queued to run after the handler returns.
            _ui.BeginInvoke(new Action(picker.Dispose));
        };

        // Where the screen sits, so the picker can say which one this is.
        picker.ShowBeside(near, s.Bounds, s.Edge,
            new Rectangle(monitor.WorkArea.Left, monitor.WorkArea.Top,
                          monitor.WorkArea.Width, monitor.WorkArea.Height));
    }

    /// <summary>
    /// Layouts, each one's open count, and a way to save one.
    /// </summary>
    public void ShowLayoutsMenu(StripForm s, Rectangle button)
    {
        HideHover();
        var menu = NewMenu();
        var layouts = _host.Service.LoadAllDefaultFirst();
        var open = WindowEnumerator.GetOpenWindows();

        if (layouts.Count == 0)
            menu.Items.Add(new ToolStripMenuItem(L.T("No layouts yet")) { Enabled = false });

        foreach (var layout in layouts)
        {
            var n = WindowMatcher.Match(layout.Windows, open).Count(x => x.Open is not null);
            // Checked shows which one is active.
            var item = new ToolStripMenuItem($"{EscapeMenuText(layout.Name)}   {L.T("{0} of {1} open", n, layout.Windows.Count)}")
            {
                Checked = string.Equals(layout.Name, _host.Service.ActiveLayout, StringComparison.OrdinalIgnoreCase),
                Enabled = !_host.Restoring,
            };
            // The handlers run after the loop has moved on, so each one keeps its own copy of the
            // layout it was made for.
            var chosen = layout;
            // A right click offers rename and delete.
            item.MouseUp += (_, e) =>
            {
                if (e.Button != MouseButtons.Right) return;
                // The list menu is closed before the rename and delete menu opens, so only one of
                // them is ever on screen.
                menu.Close();
                ShowLayoutActions(s, chosen);
            };
            item.Click += (_, _) => RestoreLayout(s, chosen);
            menu.Items.Add(item);
        }

        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(L.T("Save current..."), image: null, (_, _) => Save(s));
        ShowMenu(menu, s, button);
    }

    void ShowLayoutActions(StripForm s, Layout layout)
    {
        var menu = NewMenu();
        menu.Items.Add(new ToolStripMenuItem(EscapeMenuText(layout.Name)) { Enabled = false });
        menu.Items.Add(L.T("Rename..."), image: null, (_, _) => Rename(s, layout));
        menu.Items.Add(L.T("Delete..."), image: null, (_, _) => Delete(s, layout));
        menu.Show(Cursor.Position);
    }

    /// <summary>
    /// Where this strip sits, and the few things LayoutKeeper can do.
    /// </summary>
    public void ShowGearMenu(StripForm s, Rectangle button)
    {
        HideHover();
        var menu = NewMenu();
        var current = _settings.For(s.Key);

        menu.Items.Add(new ToolStripMenuItem(_settings.SameOnEveryScreen
            ? L.T("Where the strips sit")
            : L.T("Where this strip sits")) { Enabled = false });
        foreach (var (edge, text) in new[]
        {
            (StripEdge.Bottom, s.TaskbarBelow ? L.T("Above the taskbar") : L.T("Bottom")),
            (StripEdge.Top, L.T("Top")),
            (StripEdge.Left, L.T("Left")),
            (StripEdge.Right, L.T("Right")),
            (StripEdge.Floating, L.T("Floating")),
        })
        {
            menu.Items.Add(new ToolStripMenuItem(text, image: null,
                (_, _) => Change(_settings.With(s.Key, c => c with { Edge = edge })))
            { Checked = current.Edge == edge });
        }

        menu.Items.Add(new ToolStripSeparator());
        // Turning it on copies this screen's settings to every screen; turning it off drops all
        // per-screen settings, so each screen starts again from the shared ones.
        menu.Items.Add(Toggle(L.T("Same on every screen"), _settings.SameOnEveryScreen,
            on => on
                ? _settings with { SameOnEveryScreen = true, All = _settings.For(s.Key) }
                : _settings with { SameOnEveryScreen = false, Screens = new(StringComparer.OrdinalIgnoreCase) }));
        menu.Items.Add(Toggle(L.T("Docked strip keeps its space"), _settings.KeepSpace,
            on => _settings with { KeepSpace = on }));
        menu.Items.Add(Toggle(L.T("Big preview on hover"), _settings.HoverPreview,
            on => _settings with { HoverPreview = on }));
        menu.Items.Add(Toggle(L.T("Hide windows placed in a grid box"), _settings.HideBoxed,
            on => _settings with { HideBoxed = on }));

        // Read the real startup state rather than the settings file, and guard
        // the change : the checkbox must not be able to take the app down.
        var startup = new ToolStripMenuItem(L.T("Start with Windows")) { Checked = SafeStartupEnabled() };
        startup.Click += (_, _) =>
        {
            try
            {
                // The item isn't set to check on click, so Checked still holds the state from
                // before the click, and the new state is its opposite.
                StartupRegistration.SetEnabled(!startup.Checked);
                // Checked hasn't changed yet, so "off" is logged when it was on, which is the
                // state just set.
                AppLog.Info("Strip: start with Windows " + (startup.Checked ? "off" : "on"));
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or SecurityException or IOException)
            {
                AppLog.Error("Strip: couldn't change start with Windows", ex);
            }
        };
        menu.Items.Add(startup);

        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(L.T("Quit LayoutKeeper™"), image: null, (_, _) => _host.Quit());
        menu.Items.Add(L.T("Settings..."), image: null, (_, _) => OpenSettings(s, button));

        ShowMenu(menu, s, button);
    }

    /// <summary>
    /// Any failure to read the startup state shows as unchecked instead of stopping the menu from
    /// opening.
    /// </summary>
    static bool SafeStartupEnabled()
    {
        try { return StartupRegistration.IsEnabled; }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// The new value is worked out from the state the menu was built with, not read again when
    /// clicked.
    /// </summary>
    ToolStripMenuItem Toggle(string text, bool on, Func<bool, StripSettings> change) =>
        new(text, image: null, (_, _) => Change(change(!on))) { Checked = on };

    /// <summary>
    /// A menu's label is not plain text : "&amp;" marks the accelerator key.
    /// Double it for a literal "&amp;".
    /// </summary>
    static string EscapeMenuText(string text) => text.Replace("&", "&&");

    /// <summary>
    /// Turn a screen's strip into that screen's grid editor, and fit the
    /// windows already there into its boxes.
    /// <para>
    /// The shape is converted to tracks once, here, and everything that moves
    /// a divider or sizes a column from then on works on tracks.</para>
    /// </summary>
    public void ShowGrid(StripForm s, GridShape shape, bool autoPlace = true)
    {
        var tracks = GridTracks.For(shape);
        // Each grid shown gets a new session number, and windows placed in boxes are tagged with
        // it; that is how a later session finds the windows that belong to it.
        ShowGridCore(s, tracks, ++_gridSession);
        // Fills the boxes with windows already on the screen; suppressHide keeps that first fill
        // from hiding those windows.
        if (autoPlace) AutoFill(placedAtOnce: true);
    }

    void ShowGridCore(StripForm s, GridTracks tracks, int id)
    {
        // Only one grid session can be open at a time, so any open one is closed first, even on
        // another screen.
        CloseGrid();
        if (Monitor(s.Device) is not { } monitor) return;
        var area = FillAreaOf(monitor);
        var shape = tracks.Shape;
        // Stored per screen, so divider moves on this screen work on these tracks from here on.
        _tracksOf[s.Device] = tracks;

        var rects = tracks.Boxes(area);
        var overlay = new StripGridOverlay(area, rects, interactive: true);
        overlay.DividerDragged += DividerDragged;
        overlay.DividerReset += DividerReset;
        overlay.LabelDropped += LabelDropped;
        overlay.LabelMenuRequested += LabelMenu;
        overlay.BoxDragStarted += BoxDragStarted;
        overlay.BoxDragMoved += (_, at) => _boxGhost?.Follow(at);
        overlay.BoxDragEnded += EndBoxGhost;
        overlay.DropHint = DropHint;

        var bar = new StripGridBar(
            L.T("Editing grid ({0}): drag boxes to switch windows, drag bars to resize", L.T(StripGrid.Name(shape))),
            L.T("Drag previews from the strip into empty boxes · drop a box on the strip to take it out · the windows wait until you Save or Cancel"));
        bar.DoneClicked += CloseGrid;
        bar.CancelClicked += CancelGrid;

        // Windows already slotted by this grid carry over into the session,
        // with where each one is now, so going back can restore them.
        _grid = new GridSession(s.Device, shape, area, tracks, overlay, bar)
        {
            Id = id,
            Gap = ScreenWizard.ScaledGap(_settings.Gap, monitor),
            Margin = ScreenWizard.ScaledGap(_settings.Margin, monitor),
            InBoxBefore = _inBox.Where(b => b.Value.Grid == id)
                .ToDictionary(b => b.Key, b => b.Value),
            GroupBefore = _groups.TryGetValue(id, out var joined) ? joined : null,
        };
        // Where each carried-over window sits now is saved in Before, so Cancel can put it back
        // there.
        foreach (var window in _grid.InBoxBefore.Keys)
            if (StripWindows.PlacementOf(window) is { } at)
                _grid.Before[window] = at;
        // Escape is the other way out of a session, and only while one is open.
        _grid.Escape = new StripEscape();
        _grid.Escape.Pressed += EscapePressed;
        // Drawn before it shows, or it opens on whatever was behind it.
        Retile(_grid, 0, place: false);
        CheckBoxed();
        overlay.Show();
        bar.ShowAt(area);
        // The strips go back on top of the new overlay, so previews can still be dragged from them
        // into boxes.
        foreach (var other in _strips.Values) other.BringToFront();
        KeepGridOnTop();
        AppLog.Info("Strip: grid " + StripGrid.Name(shape) + " on " + monitor.DeviceName);
        // Other windows step back, and windows carried over come forward.
        if (_grid is { } opened) MinimizeOthers(opened);
        if (_grid is { InBoxBefore.Count: > 0 } carried) BringGridForward(carried);
    }

    /// <summary>
    /// Leave grid mode, closing its overlay and bar.
    /// </summary>
    public void CloseGrid()
    {
        // Calling this again with no session open does nothing.
        if (_grid is not { } grid) return;
        // Cleared before the teardown, so any handler set off while the forms close sees that no
        // session is open.
        _grid = null;
        _dividerDragging = false;
        _windowDrag = null;
        _windowDragTimer.Stop();
        EndBoxGhost();
        grid.Overlay.Hover(null);
        grid.Escape?.Dispose();
        grid.Escape = null;
        DropLifted();
        grid.Overlay.Close();
        grid.Overlay.Dispose();
        grid.Bar.Close();
        grid.Bar.Dispose();
    }

    void LabelDropped(int box, Point at)
    {
        EndBoxGhost();
        // Dropping a label on an empty box does nothing; only a box holding a window can be
        // dragged out.
        if (_grid is { } grid && WindowsInBoxes(grid).TryGetValue(box, out var window))
            GridWindowDropped(grid, window, box, at, byWindow: false, startedAt: null);
    }

    /// <summary>
    /// A box's window is picked up : a ghost of it follows the pointer.
    /// </summary>
    void BoxDragStarted(int box)
    {
        EndBoxGhost();
        HideHover();
        // There's no ghost when the box's window isn't among the windows last seen open, and the
        // drag goes on without one.
        if (_grid is { } grid && WindowsInBoxes(grid).TryGetValue(box, out var window)
            && _lastOpen.TryGetValue(window, out var open))
        {
            _boxGhost = new StripGhost(ItemOf(open));
            LiftNew(_boxGhost);
            _boxGhost.Follow(Cursor.Position);
            AppLog.Info($"Strip: {ItemOf(open).App} picked up from box {box + 1}");
        }
    }

    void EndBoxGhost()
    {
        if (_boxGhost is null) return;
        _boxGhost.Close();
        _boxGhost.Dispose();
        _boxGhost = null;
    }

    /// <summary>
    /// What releasing the drag would do, and whether that would not fit.
    /// </summary>
    (string Text, bool Rejected) DropHint(int fromBox, int toBox)
    {
        // Without a session there is no hint, and an empty text is never marked as rejected.
        if (_grid is not { } grid) return ("", false);
        var fit = DropFit(grid, fromBox, toBox);
        var inBoxes = WindowsInBoxes(grid);
        // A rejection takes priority over switch or move, whatever the target box holds.
        if (!fit.Fits) return (DoesntFit(fit), true);
        // Swapping is offered only when the target box's window is also recorded in _inBox; any
        // other target reads as a plain move.
        return inBoxes.TryGetValue(toBox, out var other) && _inBox.TryGetValue(other, out var there)
            ? (L.T("Switch with {0}", there.App), false)
            : (L.T("Move here"), false);
    }

    /// <summary>The words for a placement the grid will not allow.</summary>
    static string DoesntFit(GridDropFit fit) => fit switch
    {
        { App: { } app, Needs: ({ } w, { } h) } when w > 0 && h > 0 =>
            L.T("Doesn't fit: {0} needs at least {1}×{2}", app, w, h),
        { App: { } app, Needs: ({ } w, _) } when w > 0 =>
            L.T("Doesn't fit: {0} needs at least {1} px wide", app, w),
        { App: { } app, Needs: ({ } _, { } h) } when h > 0 =>
            L.T("Doesn't fit: {0} needs at least {1} px tall", app, h),
        _ => L.T("Doesn't fit here"),
    };

    /// <summary>Where a box's window would end up, were it dropped on <paramref name="toBox"/> now, and whether it would.</summary>
    GridDropFit DropFit(GridSession grid, int fromBox, int toBox)
    {
        var inBoxes = WindowsInBoxes(grid);
        // One entry per track in box order, null where a box is empty or its window isn't
        // recorded, so index b lines up with box b in the check.
        var apps = Enumerable.Range(0, grid.Tracks.Count)
            .Select(b => inBoxes.TryGetValue(b, out var w) && _inBox.TryGetValue(w, out var m) ? m.App : null)
            .ToList();
        return GridDrop.Check(grid.Tracks, grid.Inner,
            BoxMinimums(grid, box: -1, window: 0, learned: true), apps, fromBox, toBox);
    }
}
