using LayoutKeeper.Core;

namespace LayoutKeeper.App;

/// <summary>
/// Sort the windows on the monitors with nothing more than clicks, a monitor at a time: each monitor gets a
/// shape, and Snap puts the windows on it in their spots.
/// </summary>
internal sealed partial class ScreenWizardForm : Form, ILiveWizard
{
    private async Task CheckFits(Layout layout, IReadOnlyList<(nint Handle, WindowSnapshot Window)> pairs)
    {
        // Only windows in a spot, in normal state, not in the elevated set and on a monitor the
        // plan knows are measured.
        var zoned = pairs
            .Where(p => p.Window.Zone != null && p.Window.State == LayoutKeeper.Core.WindowState.Normal && !_elevated.Contains(p.Handle))
            .Select(p => (p.Handle, p.Window, Monitor: _plan.ScreenOf(p.Window.MonitorDeviceName)?.Monitor))
            .Where(p => p.Monitor is not null)
            .ToList();
        // With no window to measure, the waits below are skipped.
        if (zoned.Count == 0) return;

        //read twice, a moment apart, once the move has had time to settle: a window whose frame changed
        //between the two reads is not measured
        var measured = await Task.Run(() =>
        {
            // The first read waits for the move to settle; the reads run off the UI thread so the
            // sleeps don't freeze the form.
            Thread.Sleep(250);
            var first = zoned.Select(p => WindowPictures.NormalFrame(p.Handle)).ToList();
            // The second wait is skipped when no frame could be read at all, since there is then
            // nothing to compare.
            if (first.Any(f => f != null)) Thread.Sleep(400);
            return zoned
                .Select((p, i) =>
                {
                    var second = WindowPictures.NormalFrame(p.Handle);
                    // A size is kept only when both reads agree, so a window still moving or
                    // resizing gives null and is not measured.
                    return (p.Window, Where: ScreenWizard.ZoneOnTarget(layout, p.Window, p.Monitor), Size: second == first[i] ? second : null, p.Monitor);
                })
                .ToList();
        });

        // The form may have closed during the wait; touching the plan or the controls after that
        // would fail.
        if (IsDisposed) return;

        var taken = false;
        foreach (var (w, where, size, monitor) in measured)
        {
            if (where is null || size is not Rect frame) continue;
            var key = ScreenWizard.MinimumKey(w);
            (int Width, int Height)? answer = _plan.MinimumSizes.TryGetValue(key, out var found) ? found : null;
            var need = ScreenWizard.MeasuredMinimum(where.Value, frame, monitor, answer);
            // Only a size that differs from the one already known is stored, so a window that
            // keeps its known minimum causes no save.
            if (need is { } s && need != answer)
            {
                _plan.MinimumSizes[key] = s;
                taken = true;
                AppLog.Info($"Screen Wizard: {Path.GetFileName(w.ProcessPath)} needs at least {s.Width} x {s.Height} (0 = no minimum), more than its spot");
            }
        }
        // Nothing new was learned, so settings are not loaded or written.
        if (!taken) return;

        var settings = _service.Settings.Load();
        // Keys are matched without regard to case, so a stored key that differs only in case is
        // overwritten rather than doubled.
        var sizes = settings.MinimumWindowSizes.ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase);
        // Every size in the plan is written over the stored one; stored keys the plan lacks are
        // kept.
        foreach (var (key, s) in _plan.MinimumSizes)
            sizes[key] = [s.Width, s.Height];
        _service.Settings.Save(settings with { MinimumWindowSizes = sizes });
        ShowPlan(moveNow: false, changed: false);
    }

    /// <summary>
    /// How big the window has to be for its own spot, when that is bigger than the spot; null when it fits.
    /// Named, so what is shown is not only a colour.
    /// </summary>
    internal string NeedsText(WizardWindow window)
    {
        if (ScreenWizard.TooSmall(_plan, window) is not { } min) return null;
        // A width or height of 0 or less means no minimum that way, so only the other side is
        // named.
        return min.Width <= 0 || min.Height <= 0
            ? min.Width <= 0 ? L.T("Needs at least {0} px tall", min.Height) : L.T("Needs at least {0} px wide", min.Width)
            : L.T("Needs at least {0} x {1} px", min.Width, min.Height);
    }

    internal void SetSnap(WizardScreen screen, bool on)
    {
        // Asking for the state already in place does nothing, so no undo step or log line is
        // added.
        if (screen.Snap == on) return;
        if (screen.Locked)
        {
            Status(L.T("{0} is locked: it stays as saved.", ScreenName(screen)), warning: true);
            // The plan is redrawn so the control that asked for the change shows the unchanged
            // state again.
            ShowPlan(moveNow: false, changed: false);
            return;
        }

        // The undo step is taken before the edit, so undoing brings back the state from before it.
        Remember();
        if (on)
        {
            WizardEdits.SnapOn(_plan, screen);
            var waiting = _plan.On(screen.Monitor.DeviceName).Count(w => w.Waiting);
            Status(waiting > 0 ? L.T("{0}: Snap on. {1} window(s) wait for a spot.", ScreenName(screen), waiting) : L.T("{0}: Snap on. Every window is in a spot.", ScreenName(screen)),
                warning: false);
        }
        else
        {
            WizardEdits.SnapOff(_plan, screen);
            Status(L.T("{0}: Snap off. Windows are back where they were.", ScreenName(screen)), warning: false);
        }
        AppLog.Info("Screen Wizard: " + ScreenName(screen) + " Snap " + (on ? "on" : "off"));
        ShowPlan(moveNow: true, changed: true);
    }

    internal void ToggleLock(WizardScreen screen)
    {
        Remember();
        screen.Locked = !screen.Locked;
        Status(screen.Locked ? L.T("{0} is locked: it stays as saved.", ScreenName(screen)) : L.T("{0} is unlocked.", ScreenName(screen)), warning: false);
        ShowPlan(moveNow: false, changed: true);
    }

    /// <summary>
    /// Put a screen into the chosen shape, or make it free again (grid == null).
    /// </summary>
    internal void UseShape(WizardScreen screen, ScreenGrid grid)
    {
        if (screen.Locked)
        {
            Status(L.T("{0} is locked: it stays as saved.", ScreenName(screen)), warning: true);
            return;
        }
        Remember();
        WizardEdits.ApplyShape(_plan, screen, grid);
        // A shape with no name and a null grid both reach here; only null is logged as free.
        AppLog.Info("Screen Wizard: " + ScreenName(screen) + " set to " + (grid?.Name ?? (grid == null ? "free" : "a grid made here")));
        var waiting = _plan.On(screen.Monitor.DeviceName).Count(w => w.Waiting);
        Status(grid == null ? L.T("{0} is free: windows stay where you put them.", ScreenName(screen)) : waiting > 0 ? L.T("{0} is now {1}. {2} window(s) wait for a spot.", ScreenName(screen), ShapeName(grid), waiting) : L.T("{0} is now {1}.", ScreenName(screen), ShapeName(grid))
            , warning: false);
        ShowPlan(moveNow: true, changed: true);
    }

    /// <summary>
    /// A stored gap that is not one of the choices is named by the closest choice.
    /// </summary>
    private static int NearestGap(int gap) => GapChoices.MinBy(g => Math.Abs(g - gap));
    private static string GapName(int gap) => NearestGap(gap) switch
    {
        0 => L.T("None"),
        8 => L.T("Small"),
        _ => L.T("Large"),
    };

    /// <summary>
    /// The gap between the windows on a screen's shape, for this screen only.
    /// </summary>
    private void SetGap(WizardScreen screen, int gap)
    {
        // A locked screen keeps its gap, and an unchanged gap adds no undo step.
        if (screen.Locked || screen.Gap == gap) return;
        Remember();
        screen.Gap = gap;
        Status(L.T("{0}: gap between windows {1}", ScreenName(screen), GapName(gap)), warning: false);
        ShowPlan(moveNow: true, changed: true);
    }

    private void BuildShapes()
    {
        var plan = _plan;
        var screen = _selected;
        _shapes.SuspendLayout();
        // The old tiles are disposed, not only removed, so their handles are freed on each
        // rebuild.
        foreach (var c in _shapes.Controls.Cast<Control>().ToList()) c.Dispose();

        var shape = screen.Monitor.WorkArea;
        var quickNames = new[] { "Halves", "Thirds", "Big + 2", "Four", "Six" };
        _shapes.Controls.Add(MakeTile(null, L.T("Free"), () => screen.Grid == null && !screen.Snap, () => UseShape(screen, null), "Shape Free"));
        foreach (var name in quickNames)
        {
            // The catalogue is asked again for each tile, so tiles never share one grid object.
            var grid = ShapeCatalog.Named(name).Grid; //a fresh one per tile, so each keeps its own blank spots
            _shapes.Controls.Add(MakeTile(grid, ScreenWizard.DisplayName(name), () => screen.Snap && SameShape(screen.Grid, grid), () => UseShape(screen, grid), "Shape " + name));
        }
        var catalogGrids = quickNames.Select(n => ShapeCatalog.Named(n).Grid).ToList();
        var settings = _service.Settings.Load();
        // The screen's grid gets the Custom tile only when it matches none of the quick shapes.
        var custom = screen.Grid is { } cg && !catalogGrids.Any(cg.SameAs) ? cg : null;
        _shapes.Controls.Add(MakeTile(custom, custom == null ? L.T("Custom") : ShapeName(custom), () => screen.Snap && SameShape(screen.Grid, custom), () => UseShape(screen, custom), "Shape Custom"));

        //a user's own shapes
        foreach (var mine in settings.CustomGrids.Where(g => !string.IsNullOrEmpty(g.Name) && GridBuilder.CanSave(g)))
        {
            // A saved shape already shown as the Custom tile is not shown twice.
            if (custom != null && custom.Name == mine.Name)
                continue;
            _shapes.Controls.Add(MakeTile(mine, mine.Name, () => screen.Snap && SameShape(screen.Grid, mine),
                () => UseShape(screen, mine), "Mine " + mine.Name));
        }

        //the rest of the catalogue, for the screens that fit it
        foreach (var s in ShapeCatalog.All.Where(ShapeFits))
        {
            var grid = s.Grid;
            _shapes.Controls.Add(MakeTile(grid, ScreenWizard.DisplayName(s.Name), () => screen.Snap && SameShape(screen.Grid, grid), () => UseShape(screen, grid), "Shape " + s.Name));
        }
        _shapes.ResumeLayout(false);
        LayoutGrids();
    }

    /// <summary>
    /// The right side is a title and a hint up top, a row of two buttons along the bottom, and the shapes
    /// between.
    /// </summary>
    private void LayoutGrids()
    {
        var w = _grids.ClientSize.Width;
        var h = _grids.ClientSize.Height;
        // Below 60 px the sizes worked out below could go negative, so the last layout is left as
        // it was.
        if (w < 60 || h < 60) return;
        var gap = this.LogicalToDeviceUnits(6);
        var buttonHeight = this.LogicalToDeviceUnits(34);

        _shapeTitle.Location = new Point(0, 0);
        _gridsHint.MaximumSize = new Size(w, 0);
        _gridsHint.Location = new Point(0, _shapeTitle.Bottom + this.LogicalToDeviceUnits(2));

        // Two buttons share the width less one gap; the right one takes any odd pixel. For w = 301
        // and gap = 6: 147 and 148.
        var buttons = (w - gap) / 2;
        _moreShapes.SetBounds(0, h - buttonHeight, buttons, buttonHeight);
        _saveMine.SetBounds(buttons + gap, h - buttonHeight, w - buttons - gap, buttonHeight);

        var top = _gridsHint.Bottom + this.LogicalToDeviceUnits(8);
        _shapes.SetBounds(0, top, w, Math.Max(0, h - buttonHeight - gap - top));

        //three a row, and as many rows as fit whole in the box
        var perRow = 3;
        var tileWidth = (w - gap * 2) / perRow;
        // Tiles are a little wider than tall; a 200 px tile is 172 px tall.
        var tileHeight = (int)(tileWidth * 0.86);
        // One gap is added to the height since the last row needs no gap below it; at least one
        // row always shows.
        var rows = Math.Max(1, (_shapes.Height + gap) / (tileHeight + gap));

        var tiles = _shapes.Controls.Cast<Control>().ToList();
        for (var i = 0; i < tiles.Count; i++)
        {
            //only the tiles in the rows that fit are shown
            var on = i < rows * perRow;
            tiles[i].Visible = on;
            if (on) tiles[i].SetBounds((i % perRow) * (tileWidth + gap), (i / perRow) * (tileHeight + gap), tileWidth, tileHeight);
        }
    }

    /// <summary>
    /// Two shapes are the same when they have the same spots and the same cuts between their columns and rows.
    /// </summary>
    internal static bool SameShape(ScreenGrid a, ScreenGrid b)
    {
        if (a == null || b == null) return false;
        if (!a.SameAs(b)) return false;
        // Only the inner cuts are compared, from index 1 to count - 1, as the outer edges are
        // always the same; cuts within 0.0001 count as equal.
        return Same(a.ColumnEdge, b.ColumnEdge, a.Cols) && Same(a.RowEdge, b.RowEdge, a.Rows);
    }

    private static bool Same(Func<int, double> a, Func<int, double> b, int count) =>
        Enumerable.Range(1, Math.Max(0, count - 1)).All(i => Math.Abs(a(i) - b(i)) < 0.0001);

    /// <summary>
    /// Every shape that fits, to pick from. Clicking one is the same as if it had been one in the row. "Make my
    /// own" opens the shape builder for this screen.
    /// </summary>
    private void OpenMoreShapes(WizardScreen screen)
    {
        using var form = new MoreShapesForm(this, _plan, screen, _service.Settings.Load().CustomGrids);
        if (form.ShowDialog(this) != DialogResult.OK) return;

        if (form.MakeMyOwn)
        {
            OpenBuilder(screen, screen.Grid, null);
            return;
        }
        if (form.Chosen is { } chosen)
            UseShape(screen, chosen);
    }

    /// <summary>
    /// The shape builder for one screen: the windows in this screen's spots, a shape of one's own drawn over it,
    /// kept among one's own shapes and turned into this screen's shape. editName is the shape being changed in
    /// place, if one is.
    /// </summary>
    internal void OpenBuilder(WizardScreen screen, ScreenGrid? start, string? editName)
    {
        //the windows in this screen's spots, when Snap is on
        var occupants = new List<BuildScreenForm.Occupant>();
        if (screen.Grid is { } here && screen.Snap)
            foreach (var w in _plan.On(screen.Monitor.DeviceName).Where(w => w.Zone != null && w.Zone.Value < here.Zones.Count))
            {
                var z = here.Zones[w.Zone!.Value];
                // Each occupant sits at the middle of the top-left cell of its spot, as a fraction
                // of the screen.
                occupants.Add(new BuildScreenForm.Occupant(DisplayName(w),
                    (z.Col + 0.5) / here.Cols, (z.Row + 0.5) / here.Rows,
                    ScreenWizard.MinimumOn(_plan, w, screen.Monitor), w.Handle));
            }

        var kept = _service.Settings.Load().CustomGrids;
        // The name being edited is left out of the taken names, so the shape can be saved again
        // under its own name.
        var taken = kept.Select(g => g.Name).Where(n => !string.Equals(n, editName, StringComparison.OrdinalIgnoreCase)).ToList();

        using var form = new BuildScreenForm(screen.Monitor, ScreenName(screen), start,
            editName ?? (start?.Name == null && start != null ? L.T("Made for {0}", ScreenName(screen)) : null), occupants, taken,
            handle =>
            {
                var planned = _plan.Windows.FirstOrDefault(w => w.Handle == handle);
                if (planned != null) CloseWindow(planned);
            });
        if (form.ShowDialog(this) != DialogResult.OK) return;

        //what is built here is kept among one's own shapes, and becomes this screen's shape
        var grid = form.Grid;
        // Any saved shape with the new name or the edited name is dropped before the new one is
        // added, so renaming leaves no old copy.
        var made = kept.Where(g => !string.Equals(g.Name, grid.Name, StringComparison.OrdinalIgnoreCase)
                                   && !string.Equals(g.Name, editName, StringComparison.OrdinalIgnoreCase))
            .Append(grid)
            .ToList();
        _service.Settings.Save(_service.Settings.Load() with { CustomGrids = made });
        AppLog.Info($"Screen Wizard: grid of one's own saved, {grid.Zones.Count} spots, {grid.Cols} x {grid.Rows} cells");
        UseShape(screen, grid);
    }

    private void Changed()
    {
        _dirty = true;
        // Stopping first restarts the count, so a run of edits saves once after the last one.
        _saveTimer.Stop();
        _saveTimer.Start();
    }

    private void SaveNow(bool force = false)
    {
        _saveTimer.Stop();
        if (!_dirty && !force) return;
        // A forced save with nothing changed goes on only when nothing has been saved yet.
        if (!_dirty && Saved != null) return;
        // The flag is cleared before the protected check, so a refused save is not tried again by
        // the timer.
        _dirty = false;
        var layout = _service.Layouts.Load(_layoutName);
        if (layout != null && layout.Protected && !_allowedProtected)
        {
            // The answer is kept, so the question is asked once per layout for as long as this
            // form is open.
            _allowedProtected = SaveFlow.AskAboutProtected(this, _service, _layoutName, false) == ProtectedAnswer.Unlocked;

            if (!_allowedProtected)
            {
                Status(L.T("This layout is kept as saved, so changes aren't saved."), warning: true);
                return;
            }
        }
        Saved = Write(_layoutName);
    }
}
