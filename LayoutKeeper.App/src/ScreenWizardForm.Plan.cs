using LayoutKeeper.Core;

namespace LayoutKeeper.App;

// The draft plan: which windows go to which part of which screen. Windows are
// carried to their screen at once, so Change layout works on what is actually
// there. Zone bookkeeping lives in WizardEdits so the add, suggestion and moves
// share one rule.
internal sealed partial class ScreenWizardForm : Form, ILiveWizard
{
    // The spots a screen's windows fill, and how many of them are actually open.
    internal (int Windows, int Placed, int Waiting, int NotOpen) Counts(WizardScreen screen)
    {
        // Every window the plan puts on this monitor counts, whether open, waiting or not yet
        // running, so the three states always add up to the total.
        List<WizardWindow> windows = _plan.On(screen.Monitor.DeviceName).ToList();
        int notOpen = windows.Count(IsNotOpen);
        // A window that isn't open is counted only as not open, even if it is also marked waiting,
        // so no window is counted twice.
        int waiting = windows.Count(w => !IsNotOpen(w) && w.Waiting);
        // Placed is what remains. For example, 6 windows with 1 not open and 2 waiting give 3
        // placed.
        return (windows.Count, windows.Count - notOpen - waiting, waiting, notOpen);
    }

    // Written out, so a count can be checked against the lines and it is plain to a
    // screen reader. Says how many of the screen's windows are in place, and what
    // state the rest are in.
    internal string CountText(WizardScreen screen)
    {
        var (windows, placed, waiting, notOpen) = Counts(screen);
        string text = L.T("{0} windows", windows);
        // When every window is in place, the other states are all zero and are left out of the
        // text.
        if (placed == windows)
        {
            return text;
        }
        text += " · " + L.T("{0} placed", placed);
        if (waiting > 0)
        {
            text += " · " + L.T("{0} waiting", waiting);
        }
        if (notOpen > 0)
        {
            text += " · " + L.T("{0} not open", notOpen);
        }
        return text;
    }

    // Opens a saved window that isn't running. App packages are the hard case: the
    // window we place doesn't belong to the process that was started, so once it is
    // found it stays in the plan as the window to keep placing.
    internal async void OpenSaved(WizardWindow w)
    {
        // A second click, or a window dropped from the plan while the dialog was open, starts
        // nothing.
        if (!IsNotOpen(w) || !_plan.Windows.Contains(w))
        {
            return;
        }
        _starting.Add(w);
        Status(L.T("Opening {0}...", DisplayName(w)), false);
        ShowPlan(false, false);
        // The handles open before the start are taken first, so a window that appears later can be
        // told apart from one that was already there.
        HashSet<nint> before = WindowEnumerator.GetOpenWindows()
            .Select(o => o.Handle).ToHashSet();
        OpenWindow? found = await Task.Run(() => AppLauncher.StartOne(w.Window));
        // The form may have closed while the start ran on the worker thread.
        if (IsDisposed)
        {
            return;
        }
        // When the launcher returns no window, a new window is looked for among those that weren't
        // open before the start.
        found ??= FindLaunched(w, before);
        if (found is null)
        {
            // The window is still opening, so look again while this is on screen.
            _lookingFor[w] = (before, DateTime.UtcNow.AddSeconds(60));
            return;
        }
        Launched(w, found);
    }

    // Windows on this screen that the layout does not keep, and aren't shut out in
    // settings. They are found again each time rather than kept.
    private List<OpenWindow> OutsidersOn(WizardScreen screen)
    {
        if (!_plan.OnScreen)
        {
            return [];
        }
        AppSettings settings = _service.Settings.Load();
        // Windows that aren't running have no handle, and these are left out so a zero handle
        // never matches an open window.
        HashSet<nint> inPlan = _plan.Windows.Where(w => w.Handle != IntPtr.Zero)
            .Select(w => w.Handle).ToHashSet();
        return WindowEnumerator.GetOpenWindows()
            .Where(o => !inPlan.Contains(o.Handle)
                && !settings.IsIgnored(o.Snapshot)
                && string.Equals(o.Snapshot.MonitorDeviceName,
                    screen.Monitor.DeviceName, StringComparison.OrdinalIgnoreCase))
            .ToList();
    }

    private void BuildOutsiders()
    {
        List<OpenWindow> windows = OutsidersOn(_selected);
        _outsidersToggle.Visible = windows.Count > 0;
        _outsidersToggle.Text = (_outsidersOpen ? "▾ " : "▸ ")
            + L.T("On this screen, not in the layout ({0})", windows.Count);
        // The comparison uses the handles in order, so the same windows listed in another order
        // still count as a change.
        bool unchanged = windows.Select(o => o.Handle).SequenceEqual(_outsiderWindows.Select(o => o.Handle))
            && _outsiders.Visible == (_outsidersOpen && windows.Count > 0);
        _outsiderWindows = windows;
        _outsiders.Visible = _outsidersOpen && windows.Count > 0;
        // Rebuilt only when the list or its visibility actually changes, so the
        // buttons keep focus.
        if (unchanged && _outsiders.Controls.Count > 0)
        {
            return;
        }
        _outsiders.SuspendLayout();
        // The list is copied before the loop because disposing a button takes it out of the
        // collection being walked.
        foreach (Control old in _outsiders.Controls.Cast<Control>().ToList())
        {
            old.Dispose();
        }
        foreach (OpenWindow o in windows)
        {
            // Names over 60 characters are cut to 57 and end with "...", which keeps the button at
            // 60.
            string label = AppName(o.Snapshot) is { Length: > 0 } a ? a + ": " + o.Snapshot.Title : o.Snapshot.Title;
            var add = new ThemedButton("+ " + L.T("Add to layout") + "  "
                + (label.Length > 60 ? label[..57] + "..." : label), false)
            {
                AutoSize = true,
                Margin = new Padding(0, 0, this.LogicalToDeviceUnits(8), this.LogicalToDeviceUnits(4)),
                AccessibleName = "Add to layout " + o.Snapshot.Title,
                Enabled = !_selected.Locked
            };
            // Each button gets its own copy of the window.
            OpenWindow window = o;
            add.Click += (_, _) =>
            {
                // The add is posted rather than run inside the click, because it rebuilds this
                // list and disposes the button that was clicked.
                BeginInvoke(() => AddOpenWindow(_selected, window));
            };
            _outsiders.Controls.Add(add);
        }
        _outsiders.ResumeLayout(true);
    }

    private void AddOpenWindow(WizardScreen screen, OpenWindow open)
    {
        if (screen.Locked)
        {
            Status(L.T("{0} is locked. Unlock to change it.", ScreenName(screen)), true);
            return;
        }
        // The button may be older than the window: the window can close, or be added elsewhere,
        // before the click is handled.
        if (!WindowCloser.IsOpen(open.Handle)
            || _plan.Windows.Any(w => w.Handle == open.Handle))
        {
            BuildOutsiders();  // it closed, or is already in the layout
            return;
        }
        // The undo point is taken only after the checks, so an add that does nothing leaves no
        // undo entry.
        Remember();
        // The window is moved to this screen with no spot, so a spot can then be chosen for it
        // here.
        var snapshot = open.Snapshot with { MonitorDeviceName = screen.Monitor.DeviceName, Zone = null };
        var window = new WizardWindow(snapshot, open.Handle) { Added = true };
        _plan.Windows.Add(window);
        // Elevated windows are noted so the live move leaves them alone.
        if (WindowEnumerator.IsElevated(open.Handle))
        {
            _elevated.Add(open.Handle);
        }
        // On a snapping screen it goes into the first free spot, or a spot split for
        // it, and if there is none it waits.
        if (screen.Snap && screen.Grid is not null)
        {
            if (ScreenWizard.FreeZone(_plan, screen) is int free)
            {
                window.Zone = free;
            }
            else
            {
                var (_, freed, outcome) = WizardEdits.PlaceForNew(_plan, screen, window);
                if (outcome is { } split)
                {
                    // The window that was in the freed spot is passed along so the split can share
                    // that spot between the two windows.
                    WizardEdits.ApplySplit(_plan, screen, freed, split, window, ScreenWizard.InZone(_plan, screen, freed));
                }
                else
                {
                    WizardEdits.Wait(window);
                }
            }
        }
        AppLog.Info($"Screen Wizard: {Path.GetFileName(open.Snapshot.ProcessPath)} added to the layout from "
            + $"{ScreenName(screen)}{(window.Zone is { } z ? $", spot {z + 1}" : window.Waiting ? ", waiting" : "")}");
        Status(window.Zone is { } at
            ? L.T("{0} added to {1}", DisplayName(window), SpotName(screen, at))
            : window.Waiting
                // No room is not an error: the window waits in the plan.
                ? L.T("{0} added; no spot free, so it waits", DisplayName(window))
                : L.T("{0} added to {1}", DisplayName(window), ScreenName(screen)),
            false);
        ShowPlan(true, true);
    }

    internal void FreeLive()
    {
        _canvas.Invalidate();
        _strip.Invalidate();
        MoveNow();
    }

    internal void FreeDone(WizardWindow w, bool moved)
    {
        // A window whose screen isn't in the plan reports a size of 0 × 0.
        Rect rect = _plan.ScreenOf(w.Monitor) is { } s
            ? ScreenWizard.VisibleOf(w, s.Monitor) : default;
        AppLog.Info($"Screen Wizard: a window {(moved ? "moved" : "resized")} by hand, {rect.Width} x {rect.Height}");
        Status(moved
            ? L.T("{0} moved", DisplayName(w))
            : L.T("{0} is now {1} × {2}", DisplayName(w), rect.Width, rect.Height), false);
        ShowPlan(true, true);
    }

    // The screen on the per-screen strip under a desktop point.
    internal WizardScreen? StripAt(Point desktop, bool light) => _strip.HotAt(desktop, light);

    internal void ClearStripHot() => _strip.ClearHot();

    // Drops a chip on a screen's bar.
    internal void DropOnStrip(WizardWindow w, WizardScreen screen)
    {
        _armed = null;
        if (!_plan.Windows.Contains(w))
        {
            return;
        }
        // Dropping a window that is waiting on its own screen still moves it, so it gets a chance
        // at a spot.
        if (ReferenceEquals(_plan.ScreenOf(w.Monitor), screen) && !w.Waiting)
        {
            ShowPlan(false, false);  // dropped where it is: switch back, nothing changes
            return;
        }
        MoveToScreen(w, screen);
    }

    // A change that turns out not to be one, so it shouldn't sit in the undo list.
    internal void ForgetLast()
    {
        if (_undo.Count > 0)
        {
            _undo.RemoveAt(_undo.Count - 1);
        }
    }

    // The minimum size a window needs: when one axis is not known, only the other
    // is named.
    internal string MinimumText((int width, int height) need)
        => need.width <= 0 || need.height <= 0
            ? need.height <= 0
                ? L.T("Needs at least {0} px wide", need.width)
                : L.T("Needs at least {0} px tall", need.height)
            : L.T("Needs at least {0} x {1} px", need.width, need.height);

    private void SaveMine(WizardScreen screen)
    {
        // A screen that doesn't snap, or that snaps with no grid, is treated as free mode.
        ScreenGrid? mine = screen.Snap ? screen.Grid : null;
        // Free mode rebuilds the screen's grid as it is now: the divisions run from
        // the windows' edges, so the gaps between windows stay where they are.
        if (mine is null)
        {
            Rect area = screen.Monitor.WorkArea;
            // Waiting and minimized windows have no place on screen, so they add no box.
            List<GridBuilder.Box> boxes = _plan.On(screen.Monitor.DeviceName)
                .Where(w => !w.Waiting && !w.Minimized)
                .Select(w => ScreenWizard.VisibleOf(w, screen.Monitor))
                .Select(r => new GridBuilder.Box(
                    Math.Round((double)(r.Left - area.Left) / area.Width, 2),
                    Math.Round((double)(r.Top - area.Top) / area.Height, 2),
                    Math.Round((double)(r.Right - area.Left) / area.Width, 2),
                    Math.Round((double)(r.Bottom - area.Top) / area.Height, 2)))
                .ToList();
            // The 1 × 1 grid is what FromBoxes is given along with the boxes.
            mine = boxes.Count == 0 ? null : GridBuilder.FromBoxes(boxes, ScreenGrid.Uniform(1, 1));
            if (mine is null || !mine.IsValid())
            {
                Status(L.T("The windows on {0} overlap, so they don't make a grid. Turn Snap on, or move them apart.", ScreenName(screen)), true);
                return;
            }
        }
        IReadOnlyList<ScreenGrid> custom = _service.Settings.Load().CustomGrids;
        string? named = mine.Name;
        // The current name is offered again only when it names a saved custom grid and doesn't
        // start with the localized "Made for" text. Otherwise the next free number is offered, for
        // example "My grid 4" when 3 grids exist.
        string suggested = named is not null
            && !named.StartsWith(L.T("Made for {0}", "").Trim(), StringComparison.Ordinal)
            && custom.Any(c => c.Name == named) ? named : L.T("My grid {0}", custom.Count + 1);
        using var ask = new TextPromptDialog(L.T("Save mine as a grid"), L.T("A name for this grid:"), suggested, [], L.T("Save"));
        if (ask.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }
        var saved = mine with { Name = ask.Value };
        if (!GridBuilder.CanSave(saved))
        {
            Status(L.T("This grid can't be saved: it has too many spots or lines."), true);
            return;
        }
        // A grid whose name matches, ignoring case, is replaced rather than kept alongside the new
        // one.
        List<ScreenGrid> grids = custom.Where(c => !string.Equals(c.Name, saved.Name, StringComparison.OrdinalIgnoreCase))
            .Append(saved).ToList();
        _service.Settings.Save(_service.Settings.Load() with { CustomGrids = grids });
        AppLog.Info($"Screen Wizard: saved a grid of one's own from {ScreenName(screen)}, {saved.Zones.Count} spots");
        if (screen.Snap && screen.Grid is not null)
        {
            // The grid drawn on the screen becomes the one that was just saved.
            screen.Grid = saved;
        }
        Status(L.T("Saved as a grid of your own: {0}", saved.Name), false);
        ShowPlan(false, true);
    }

    // Takes a spot out of the screen's grid, from the canvas.
    internal void RemoveSpotFromCanvas(WizardScreen screen, int zone) => RemoveSpot(screen, zone);

    internal WizardEdits.Suggestion? SuggestionFor(WizardScreen screen) => _suggestions.GetValueOrDefault(screen);

    // The screen's spots and its windows' places, so a changed screen is noticed.
    private static string Signature(WizardPlan plan, WizardScreen screen)
        => string.Join("|", screen.Grid?.Zones.Select(z => $"{z.Col},{z.Row},{z.ColSpan},{z.RowSpan}") ?? Enumerable.Empty<string>()) + ";"
            + string.Join(",", screen.Grid?.ColumnFractions ?? []) + ";"
            + string.Join(",", screen.Grid?.RowFractions ?? []) + ";"
            + string.Join(",", plan.On(screen.Monitor.DeviceName)
                .Select(w => $"{w.Handle}:{w.Zone}:{w.Minimized}"));

    private void FindSuggestions()
    {
        _suggestions.Clear();
        IReadOnlyList<ScreenGrid> custom = _service.Settings.Load().CustomGrids;
        // Screens that don't snap, and locked screens, never get a suggestion.
        foreach (WizardScreen screen in _plan.Screens.Where(s => s.Snap && !s.Locked))
        {
            if (_keptAsIs.TryGetValue(screen, out string? kept) && kept == Signature(_plan, screen))
            {
                continue;  // kept as it is, and nothing's moved since
            }
            if (WizardEdits.Suggest(_plan, screen, custom) is { } suggestion)
            {
                _suggestions[screen] = suggestion;
            }
        }
    }

    // Applies the screen's suggestion.
    internal void ChangeLayout(WizardScreen screen)
    {
        // A suggestion without a grid is not applied.
        if (_suggestions.GetValueOrDefault(screen) is not { Grid: not null } suggestion)
        {
            return;
        }
        Remember();
        WizardEdits.ApplySuggestion(_plan, screen, suggestion);
        AppLog.Info($"Screen Wizard: {ScreenName(screen)} changed to fit {Path.GetFileName(suggestion.Window.Window.ProcessPath)}'s minimum size"
            + $"{(suggestion.Shape is { } n ? $" ({n})" : "")}");
        Status(suggestion.Shape is { } shape
            ? L.T("{0} is now {1}: every window fits.", ScreenName(screen), ScreenWizard.DisplayName(shape))
            : L.T("{0}: spots resized so {1} fits.", ScreenName(screen), DisplayName(suggestion.Window)), false);
        ShowPlan(true, true);
    }

    internal void KeepAsIs(WizardScreen screen)
    {
        _keptAsIs[screen] = Signature(_plan, screen);
        _suggestions.Remove(screen);  // until a window or a spot changes
        _canvas.Invalidate();
    }

    // Places the plan's windows as it stands, so the screens can be worked out by
    // hand over windows already in place. A second change made while one is already
    // restoring is noted, not ignored: it runs again as soon as the current pass ends,
    // because it reads _plan itself rather than taking a snapshot its caller dropped.
    private async void MoveNow()
    {
        if (!_plan.OnScreen)
        {
            return;
        }
        // A second pass is never started while one runs. The flag makes the running loop build
        // again from the plan's state at that point.
        if (_moving)
        {
            _moveAgain = true;   // a change made mid-restore: run once more after it
            return;
        }
        // One undo entry and one backup for this whole run of changes, not one each.
        if (!_keptForUndo)
        {
            _keptForUndo = true;
            try
            {
                _service.KeepBeforeSwitch();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Rearranging goes on rather than failing.
                AppLog.Error("Screen Wizard: couldn't keep the windows for an undo", ex);
            }
        }
        _moving = true;
        try
        {
            do
            {
                _moveAgain = false;
                // The built layout's windows are matched by index to the plan's windows, so Build
                // has to keep their order and count.
                Layout layout = ScreenWizard.Build(_plan, _layoutName);
                // Elevated windows can't be moved, so they are left as they are.
                List<(nint Handle, WindowSnapshot Window)> pairs = _plan.Windows
                    .Select((w, i) => (w.Handle, Window: layout.Windows[i]))
                    .Where(p => p.Handle != IntPtr.Zero && !_elevated.Contains(p.Handle))
                    .ToList();
                await Task.Run(() => Place(layout, pairs));
                if (!IsDisposed)
                {
                    // The fits are checked once the windows are placed.
                    await CheckFits(layout, pairs);
                }
            }
            while (_moveAgain && !IsDisposed);
        }
        finally
        {
            _moving = false;
        }
    }

    // Runs off the UI thread: every call here blocks on the window it is moving.
    private static void Place(Layout layout, IReadOnlyList<(nint Handle, WindowSnapshot Snapshot)> pairs)
    {
        Dictionary<nint, OpenWindow> openNow = WindowEnumerator.GetOpenWindows()
            .ToDictionary(o => o.Handle);
        foreach ((nint handle, WindowSnapshot snap) in pairs)
        {
            // A window that closed since the plan was built is skipped and not placed.
            if (openNow.TryGetValue(handle, out OpenWindow? open))
            {
                LayoutRestorer.PlaceOne(layout, snap, open);
            }
            // A window the plan needs minimized is minimized after it is placed.
            if (snap.State == LayoutKeeper.Core.WindowState.Minimized
                && WindowCloser.IsOpen(handle)
                && !WindowPictures.IsMinimized(handle))
            {
                WindowCloser.Minimize(handle);
            }
        }
    }

    // Closing keeps the name and saves the plan.
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // The base handler runs first so its handlers can cancel. The name and plan are saved only
        // when closing goes ahead.
        base.OnFormClosing(e);
        if (!e.Cancel)
        {
            RenameNow();
            SaveNow(true);
        }
    }

    // Checks the fits for the plan as it stands.
    private async void CheckFits()
    {
        if (!_plan.OnScreen || IsDisposed)
        {
            return;
        }
        Layout layout = ScreenWizard.Build(_plan, _layoutName);
        List<(nint Handle, WindowSnapshot Window)> pairs = _plan.Windows
            .Select((w, i) => (w.Handle, Window: layout.Windows[i]))
            .Where(p => p.Handle != IntPtr.Zero).ToList();
        await CheckFits(layout, pairs);
    }
}
