/*
 * Saves the wizard's plan as a stored layout, renames it, builds the form's context menus and
 * applies drops and live changes to the plan. Most edits follow one pattern: Remember() is called,
 * the plan in _plan is changed, and then ShowPlan redraws it. When nothing changed, the last entry
 * in _undo is removed so the no-op leaves nothing to undo. Menu actions mostly go through
 * BeginInvoke, so they run after the menu's click handling has returned. OnShown and OnFormClosed
 * register and clear this form as LiveZoneController.Wizard, which then calls back through the
 * ILiveWizard members.
 */
using LayoutKeeper.Core;

namespace LayoutKeeper.App;

// The Screen Wizard: tidy up every screen at once.
sealed partial class ScreenWizardForm : Form, ILiveWizard
{
    /// <summary>
    /// Saves the plan under a name, keeping the saved layout's hotkey, colour
    /// and protection.
    /// </summary>
    private Layout Write(string name)
    {
        // Builds a new layout from the plan, then keeps the stored copy's hotkey, colour and
        // protection when one exists. A name that is new gets the fresh values and is not
        // protected.
        var fresh = ScreenWizard.Build(_plan, name);
        var existing = _service.Layouts.Load(name);
        var kept = fresh with
        {
            Hotkey = existing?.Hotkey ?? fresh.Hotkey,
            ColorIndex = existing?.ColorIndex ?? fresh.ColorIndex,
            Protected = existing?.Protected ?? false,
        };
        // Counted before Save. A count of zero means nothing was stored yet, so this save makes
        // the first layout the default; after the save the count would already be 1.
        bool first = _service.Layouts.LoadAll().Count == 0;
        _service.Layouts.DeleteBackup(name);
        _service.Layouts.Save(kept);
        // Runs after Save so the layout just written is included when colours are handed out.
        _service.AssignColors();
        if (first)
        {
            _service.SetDefault(name);
        }

        // Only a plan that is on screen becomes the active layout and is tied to the current
        // monitor setup.
        if (_plan.OnScreen)
        {
            _service.SetActive(name);
            _service.RememberForCurrentMonitors(name);
        }

        SaveMadeHere();
        AppLog.Info($"Screen Wizard: saved \"{name}\", {kept.Windows.Count} window(s), {kept.Grids.Count(g => g.Grid is not null)} grid(s), {kept.Grids.Count(g => g.Locked)} locked screen(s)");
        // Reloaded so the caller gets what storage now holds, for example a colour that
        // AssignColors changed; kept is returned only if the load gives null.
        return _service.Layouts.Load(name) ?? kept;
    }

    /// <summary>
    /// A grid made by the wizard gets a name (the screen's) so the choosers offer it
    /// for any screen; one already given a name stays as chosen.
    /// </summary>
    private void SaveMadeHere()
    {
        // Only snapping screens whose grid has no name yet count. Grids that already have a name
        // stay as they are.
        var made = _plan.Screens.Where(s => s.Grid is { Name: null } && s.Snap).ToList();
        if (made.Count == 0)
        {
            return;
        }

        var grids = _service.Settings.Load().CustomGrids.ToList();
        foreach (var s in made)
        {
            var name = L.T("Made for {0}", ScreenName(s));
            var grid = s.Grid! with { Name = name };
            // A grid that GridBuilder.CanSave rejects is skipped, and any older grid with that
            // name is left in place.
            if (!GridBuilder.CanSave(grid))
            {
                continue;
            }

            // Replaces an earlier grid of the same name, ignoring case, so each screen name keeps
            // one entry.
            grids.RemoveAll(g => string.Equals(g.Name, name, StringComparison.OrdinalIgnoreCase));
            grids.Add(grid);
        }

        // Settings are loaded again here, and only CustomGrids is replaced.
        _service.Settings.Save(_service.Settings.Load() with { CustomGrids = grids });
    }

    private void RenameNow()
    {
        // Stopping the timer first means a direct call also cancels the pending tick, so the
        // rename runs once.
        _renameTimer.Stop();
        var name = _nameBox.Text.Trim();
        // An empty name, or a name equal to the current one (case-sensitive), does nothing.
        if (name.Length == 0 || string.Equals(name, _layoutName, StringComparison.Ordinal))
        {
            return;
        }

        // A change of case only, such as "Work" to "work", passes, because Exists matches the
        // layout itself.
        if (_service.Layouts.Exists(name) && !string.Equals(name, _layoutName, StringComparison.OrdinalIgnoreCase))
        {
            Status(L.T("Another layout is called {0}.", name), warning: true);
            return;
        }

        try
        {
            // A layout not stored yet is only renamed in memory, and the next save uses the new
            // name.
            if (_service.Layouts.Exists(_layoutName))
            {
                Saved = _service.Rename(_layoutName, name);
            }

            AppLog.Info("Screen Wizard: layout renamed");
            _layoutName = name;
            Status(L.T("Renamed to {0}", name), warning: false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            Status(L.T("Couldn't rename it: {0}", ex.Message), warning: true);
        }
    }

    private void SaveAsNew()
    {
        var existing = _service.Layouts.LoadAll().Select(l => l.Name).ToList();
        // The dialog suggests a unique variant of the current name and gets the existing names.
        using var prompt = new TextPromptDialog(L.T("Save as new layout"), L.T("Name for the new layout:"), _service.UniqueName(_layoutName), existing, L.T("Save"), allowEmpty: false);
        if (prompt.ShowDialog(this) != DialogResult.OK || prompt.Value.Length == 0)
        {
            return;
        }

        // Taking an existing name needs a confirmed overwrite; declining cancels the whole save.
        if (_service.Layouts.Exists(prompt.Value) && !SaveFlow.ConfirmOverwrite(this, prompt.Value))
        {
            return;
        }

        // The edits go into the open layout first, then the copy is written under the new name:
        // the editor carries on, on the copy.
        SaveNow(force: false);
        Saved = Write(prompt.Value);
        _layoutName = prompt.Value;
        // _loading is raised while the name box is set from code, so code that checks the flag can
        // tell this change from typing.
        _loading = true;
        _nameBox.Text = prompt.Value;
        _loading = false;
        Status(L.T("Saved as {0}; you're editing it now.", prompt.Value), warning: false);
    }

    internal ContextMenuStrip AddMenu(WizardScreen screen, int? zone = null)
    {
        var menu = new ContextMenuStrip();
        Theme.StyleMenu(menu);
        // Each item queues its action with BeginInvoke, so the dialogs open after the menu's click
        // has been handled.
        menu.Items.Add(new ToolStripMenuItem(L.T("App..."), null, (_, _) => BeginInvoke(() => AddApp(screen, zone)))
        {
            ToolTipText = L.T("Pick from your apps, open or not"),
        });
        menu.Items.Add(new ToolStripMenuItem(L.T("File..."), null, (_, _) => BeginInvoke(() => AddFileOrFolder(screen, zone, false)))
        {
            ToolTipText = L.T("Opens with its app"),
        });
        menu.Items.Add(new ToolStripMenuItem(L.T("Folder..."), null, (_, _) => BeginInvoke(() => AddFileOrFolder(screen, zone, true)))
        {
            ToolTipText = L.T("Opens in File Explorer"),
        });
        menu.ShowItemToolTips = true;
        // Disposal is posted, so it runs after the Closed event returns rather than inside it.
        // With no synchronization context, the menu is not disposed here.
        menu.Closed += (_, _) => SynchronizationContext.Current?.Post(_ => menu.Dispose(), null);
        return menu;
    }

    /// <summary>The gear's menu: this plan's settings, on plain labels.</summary>
    private ContextMenuStrip GearMenu()
    {
        // Loaded once, when the menu is built. Each tick shows this snapshot, and the Closed
        // handler uses its grids.
        var settings = _service.Settings.Load();
        var menu = new ContextMenuStrip();
        Theme.StyleMenu(menu);
        // The gap choices apply to the selected screen and are disabled while that screen is
        // locked.
        var gap = new ToolStripMenuItem(L.T("Gap between windows ({0})", ScreenName(_selected))) { Enabled = !_selected.Locked };
        foreach (var choice in GapChoices)
        {
            // Captured per item, so a click changes the screen that was selected when the menu was
            // built.
            var screen = _selected;
            gap.DropDownItems.Add(new ToolStripMenuItem(GapName(choice), null, (_, _) =>
            {
                Remember();
                screen.Gap = choice;
                ShowPlan(false, false);
                Status(L.T("Adding windows makes room {0} apart (single click: fit the open windows)", GapName(choice)), warning: false);
            })
            { Checked = NearestGap(screen.Gap) == choice });
        }

        menu.Items.Add(gap);
        menu.Items.Add(new ToolStripSeparator());
        // When there is no SaveWindowMoves value, the shown state falls back to AutoUpdateLayout.
        GearToggle(L.T("Save window moves to this layout"), settings.SaveWindowMoves ?? settings.AutoUpdateLayout, v => BeginInvoke(() =>
        {
            // The setting is read again at click time. The layout's own value is read before
            // RecordWindowMovesMode runs, so it can be compared and restored.
            bool was = _service.Settings.Load().SaveWindowMoves ?? _service.Settings.Load().AutoUpdateLayout;
            bool? perLayout = _service.Layouts.Load(_layoutName)?.SaveWindowMoves;
            Saved = SaveFlow.RecordWindowMovesMode(v, save: false, wroteNow: false, _service,
                keepOpen: true, layoutNameIfPerLayout: _layoutName);
            // Turning the option on marks ToggledOn, connects the plan and closes the wizard.
            if (v && !was)
            {
                ToggledOn = true;
                _plan.Connect = true;
                Close();
            }
            else if (!v && was)
            {
                // Turning it off: a layout that had its own value gets that value written back,
                // and the global AutoUpdateLayout is cleared. A layout without its own value is
                // reset to null.
                if (perLayout is not null)
                {
                    _service.Settings.Save(_service.Settings.Load() with
                    {
                        AutoUpdateLayout = false,
                    });
                    _service.Layouts.Save(_service.Layouts.Load(_layoutName)! with { SaveWindowMoves = perLayout });
                }
                else
                {
                    _service.Layouts.Save(_service.Layouts.Load(_layoutName)! with { SaveWindowMoves = null });
                }

                SaveFlow.ApplyToLayout(_service, _layoutName, save: false);
                SaveFlow.ApplyAutoApplyToLayout(_service, _layoutName, autoApply: false);
                // The layout is opened again, so the plan reflects what was just written.
                OpenPlan(_layoutName);
            }
            else
            {
                // No change of state: the gear menu is simply shown again.
                ShowGear();
            }
        }));
        // Each of these toggles records the flipped value against this layout, then reopens the
        // gear menu through ShowGear.
        GearToggle(L.T("Hold Shift to snap while dragging"), settings.SnapWhileDragging, v => BeginInvoke(() => { SaveFlow.RecordSnapWhileDragging(v, save: false, _service, StyledAlert, layoutNameIfPerLayout: _layoutName); ShowGear(); }));
        GearToggle(L.T("Resize neighbours with it"), settings.ResizeNeighbours, v => BeginInvoke(() => { SaveFlow.RecordResizeNeighbours(v, save: false, _service, layoutNameIfPerLayout: _layoutName); ShowGear(); }));
        GearToggle(L.T("Un-maximizing puts a window back in its spot"), settings.ZoneAfterUnmaximize, v => BeginInvoke(() => { SaveFlow.RecordZoneAfterUnmaximize(v, save: false, _service, StyledAlert, layoutNameIfPerLayout: _layoutName, showNotes: settings.MoveSavedNotes); ShowGear(); }));
        GearToggle(L.T("Minimized windows come back to their spot (when you restore them or switch layouts)"), settings.MinimizedBackToSpot, v => BeginInvoke(() => { SaveFlow.RecordMinimizedBackToSpot(v, save: false, _service); ShowGear(); }));
        // The plan's own value wins; when it is null, the value stored on the source layout is
        // shown.
        GearToggle(L.T("Open apps that aren't running (when you switch to this layout)"), _plan.RelaunchMissingApps ?? _plan.Source.RelaunchMissingApps, v => BeginInvoke(() =>
        {
            // The relaunch choice is saved right away only when the layout has its own
            // window-moves setting.
            bool has = _service.Layouts.Load(_layoutName)?.SaveWindowMoves is not null;
            SaveFlow.RecordRelaunchAppsForLayout(v, save: has, _layoutName, _service);
            ShowGear();
        }));
        menu.Closed += delegate
        {
            // For a connected plan, the live controller goes back to the settings' zone grid, and
            // both gap overrides are cleared.
            if (_plan.Connect)
            {
                LiveZoneController.GridOverride = settings.CustomGrids.FirstOrDefault(g =>
                    string.Equals(g.Name, settings.ZoneGridName, StringComparison.OrdinalIgnoreCase));
                LiveZoneController.LeftGapPxOverride = null;
                LiveZoneController.GapPxOverride = null;
            }

            // Every close records an undo entry and redraws, whatever was clicked.
            Remember();
            ShowPlan(false, false);
            InvalidateAll();
        };
        return menu;

        void GearToggle(string text, bool on, Action<bool> changed)
        {
            // The click passes the opposite of the state shown when the menu was built.
            menu.Items.Add(new ToolStripMenuItem(text, null, (_, _) => changed(!on)) { Checked = on });
        }
    }

    // The wizard is the editor that is open for a live plan; expose it so the watcher reaches back
    // (a window that moves outside the plan, or a new grid the Zones menu saves while the plan is up).
    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // From here on, the live controller calls this form through ILiveWizard.
        LiveZoneController.Wizard = this;
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Cleared only if it still points here, so a wizard registered since then stays
        // registered.
        if (LiveZoneController.Wizard == this)
        {
            LiveZoneController.Wizard = null;
        }

        base.OnFormClosed(e);
    }

    void ILiveWizard.MovedOutside(nint handle)
    {
        // Ignored while the form is disposed, while _moving is set, or when the window is not in
        // the plan or is no longer open.
        if (IsDisposed || _moving
            || _plan.Windows.FirstOrDefault(w => w.Handle == handle) is not { } plan
            || WindowEnumerator.GetOpenWindows().FirstOrDefault(o => o.Handle == handle) is not { } open)
        {
            return;
        }

        var screen = _plan.ScreenOf(open.Snapshot.MonitorDeviceName);
        // Only free-placement screens, which don't snap, are unlocked and accept the window,
        // follow outside moves.
        if (screen is null || screen.Snap || screen.Locked || !ScreenWizard.CanMove(_plan, plan, screen))
        {
            return;
        }

        var snap = open.Snapshot;
        // Bounds and monitor must both match for the window to count as unmoved.
        if (snap.State == LayoutKeeper.Core.WindowState.Minimized || (snap.NormalBounds == plan.Window.NormalBounds && plan.Monitor == snap.MonitorDeviceName))
        {
            return; // minimized, or nothing really moved
        }

        // Re-plant where the window went.
        plan.Zone = null;
        plan.Monitor = snap.MonitorDeviceName;
        plan.Window = plan.Window with
        {
            MonitorDeviceName = snap.MonitorDeviceName,
            NormalBounds = snap.NormalBounds,
            State = snap.State,
            RestoreToMaximized = snap.RestoreToMaximized,
        };

        AppLog.Info("Screen Wizard: a window moved outside it; the plan follows");
        // moveNow is false because the real window is already where the plan now puts it.
        ShowPlan(moveNow: false, changed: true);
    }

    /// <summary>
    /// Built again on every read. It returns null when the form is disposed, off screen or not
    /// connected, so callers must check for null.
    /// </summary>
    Layout ILiveWizard.LiveLayout => !IsDisposed && _plan.OnScreen && _connected
        ? ScreenWizard.Build(_plan, _layoutName)
        : null!;

    void ILiveWizard.LiveSnapped(nint handle, string monitorDeviceName, int zone)
    {
        if (IsDisposed)
        {
            return;
        }

        Remember(); // undoable, like a move in the window
        // Snapped returns null when the plan can't take the snap, and then the undo entry is
        // dropped.
        var plan = ScreenWizard.Snapped(_plan, handle, monitorDeviceName, zone);
        if (plan is not null)
        {
            Status(L.T("{0} moved to {1}", DisplayName(plan), ScreenName(_plan.ScreenOf(monitorDeviceName))), warning: false);
            // moveNow is true, so the windows are arranged to match the new spot.
            ShowPlan(moveNow: true, changed: true);
        }
        else
        {
            _undo.RemoveAt(_undo.Count - 1);
        }
    }

    void ILiveWizard.LiveMovedFree(nint handle, string monitorDeviceName, Rect normalBounds)
    {
        if (IsDisposed)
        {
            return;
        }

        Remember();
        // The window already sits where the user let it go, so the plan is redrawn without moving
        // anything.
        bool moved = ScreenWizard.MovedFree(_plan, handle, monitorDeviceName, normalBounds) is not null;
        if (moved)
        {
            ShowPlan(moveNow: false, changed: true);
        }
        else
        {
            _undo.RemoveAt(_undo.Count - 1);
        }
    }

    void ILiveWizard.LiveGridChanged(string monitorDeviceName, ScreenGrid grid)
    {
        if (IsDisposed)
        {
            return;
        }

        // Only an unlocked screen that already has a grid takes the new grid; other screens ignore
        // it.
        if (_plan.ScreenOf(monitorDeviceName) is not { Locked: false, Grid: not null } screen)
        {
            return;
        }

        Remember();
        screen.Grid = grid;
        ShowPlan(moveNow: false, changed: true);
    }

    /// <summary>
    /// Zones are counted from 0 but shown from 1, so zone 2 reads as "spot 3".
    /// </summary>
    internal string SpotName(WizardScreen screen, int zone) => L.T("spot {0} on {1}", zone + 1, ScreenName(screen));

    internal ContextMenuStrip MenuFor(WizardWindow w)
    {
        var menu = new ContextMenuStrip();
        Theme.StyleMenu(menu);
        // A note from NeedsText heads the menu as a disabled item.
        if (NeedsText(w) is { } note)
        {
            menu.Items.Add(new ToolStripMenuItem(note) { Enabled = false });
            menu.Items.Add(new ToolStripSeparator());
        }

        if (w.Minimized)
        {
            menu.Items.Add(L.T("Restore"), null, delegate { RestoreWindow(w); });
        }
        else
        {
            menu.Items.Add(L.T("Minimize"), null, delegate { MinimizeWindow(w); });
        }

        menu.Items.Add(L.T("Rename..."), null, delegate { NameWindow(w); });
        // One move item is offered for each screen except the window's own.
        foreach (var screen in _plan.Screens.Where(s => s != _plan.ScreenOf(w.Monitor)))
        {
            menu.Items.Add(L.T("Move to {0}", ScreenName(screen)), null, delegate { MoveToScreen(w, screen); });
        }

        menu.Items.Add(new ToolStripSeparator());
        // A zero handle means no open window, so the item removes the entry from the layout
        // instead of closing a window.
        menu.Items.Add(w.Handle == IntPtr.Zero ? L.T("Remove from the layout") : L.T("Close"), null, delegate { CloseWindow(w); });
        menu.Closed += delegate { ScheduleClosed(); };
        return menu;
    }

    /// <summary>An empty spot's menu: the add choices, the waiting windows, and removing the spot.</summary>
    internal ContextMenuStrip EmptySpotMenu(WizardScreen screen, int zone)
    {
        // Built on AddMenu, so it inherits the add items and the disposal on close.
        var menu = AddMenu(screen, zone);
        var waiting = WizardEdits.WaitingWindows(_plan);
        if (waiting.Count > 0)
        {
            menu.Items.Add(new ToolStripSeparator());
            foreach (var w in waiting)
            {
                // A waiting window is dropped at the centre of this spot, which places it there or
                // swaps with the occupant.
                menu.Items.Add(DisplayName(w), null, delegate { BeginInvoke(() => DropAt(w, new DropPoint(screen, zone, DropSide.Center, null))); });
            }
        }

        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(L.T("Remove this spot"), null, delegate { BeginInvoke(() => RemoveSpot(screen, zone)); })
            .Enabled = (screen.Grid?.Zones.Count ?? 0) > 1 && !screen.Locked;
        return menu;
    }

    private void RemoveSpot(WizardScreen screen, int zone)
    {
        Remember();
        // On failure, the undo entry is dropped and nothing is redrawn.
        if (!WizardEdits.RemoveSpot(_plan, screen, zone))
        {
            _undo.RemoveAt(_undo.Count - 1);
            return;
        }

        Status(L.T("Spot removed; its neighbour fills in"), warning: false);
        ShowPlan(true, true);
    }

    private void MinimizeWindow(WizardWindow w)
    {
        Remember();
        // Only the state changes, so a window in a spot keeps it.
        w.Window = w.Window with { State = LayoutKeeper.Core.WindowState.Minimized };
        Status(w.Zone is null ? L.T("{0} minimized", DisplayName(w)) : L.T("{0} minimized; it keeps its spot", DisplayName(w)), warning: false);
        ShowPlan(true, true);
    }

    internal void RestoreWindow(WizardWindow w)
    {
        Remember();
        // A waiting window stops waiting instead; its state is not changed here.
        if (w.Waiting)
        {
            WizardEdits.StopWaiting(w);
        }
        else
        {
            w.Window = w.Window with { State = LayoutKeeper.Core.WindowState.Normal };
        }

        Status(L.T("{0} restored", DisplayName(w)), warning: false);
        ShowPlan(true, true);
    }

    internal void MoveToScreen(WizardWindow w, WizardScreen screen)
    {
        // A refused move is reported as a lock on the target screen.
        if (!ScreenWizard.CanMove(_plan, w, screen))
        {
            Status(L.T("{0} is locked: it stays as saved.", ScreenName(screen)), warning: true);
            return;
        }

        Remember();
        // StopWaiting runs first, so the move starts from a placed window.
        WizardEdits.StopWaiting(w);
        ScreenWizard.MoveToScreen(_plan, w, screen);
        // On a snapping screen where the move found no free spot, the window is set to wait.
        if (screen.Snap && w.Zone is null)
        {
            WizardEdits.Wait(w, isNew: false);
        }

        Status(
            w.Waiting ? L.T("{0} went to {1}: no spot free there, so it waits", DisplayName(w), ScreenName(screen)) : L.T("{0} moved to {1}", DisplayName(w), ScreenName(screen)),
            warning: false);
        ShowPlan(true, true);
    }

    internal void NameWindow(WizardWindow w)
    {
        // The window may have been removed while its menu was open.
        if (!_plan.Windows.Contains(w))
        {
            return; // gone while the menu was open
        }

        // Clears the hover tip first, because the window could be gone from the plan after the
        // dialog.
        HoverOver(null, this, Rectangle.Empty); // the tip must not outlive its window in the plan
        // Starts from the current label; an empty answer is allowed.
        using var prompt = new TextPromptDialog(L.T("Name this window"), L.T("A name to tell this window apart (empty for none):"), w.Window.Label ?? "", [], L.T("Save"), allowEmpty: true);
        if (prompt.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        Remember();
        ScreenWizard.Rename(w, prompt.Value);
        ShowPlan(moveNow: false, changed: true);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _tips.Dispose();
            _shotTimer.Dispose();
            _closedTimer.Dispose();
            _saveTimer.Dispose();
            _renameTimer.Dispose();
            _hoverTimer.Dispose();
            _preview?.Dispose();
            _layoutPicture?.Dispose();
            foreach (var shot in _shots.Values)
            {
                shot.Dispose();
            }

            foreach (var cut in _cuts.Values)
            {
                // Entries in _cuts may be null.
                cut?.Dispose();
            }
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// A window goes where it was dropped: a spot on a screen, or free room on
    /// the screen. A spot that already holds a window is a swap, except by the
    /// edge: dropping there splits the spot, the new window taking that edge and
    /// the old one keeping the rest.
    /// </summary>
    internal void DropAt(WizardWindow w, DropPoint at)
    {
        // _armed is cleared on every drop, including drops that are refused.
        _armed = null;
        if (!_plan.Windows.Contains(w))
        {
            return; // removed while the menu was open
        }

        var screen = at.Screen;
        if (!ScreenWizard.CanMove(_plan, w, screen))
        {
            // Names the locked screen: the target if it is locked, otherwise the window's current
            // screen, or the target when that screen is unknown.
            Status(L.T("{0} is locked: it stays as saved.", ScreenName(screen.Locked ? screen : _plan.ScreenOf(w.Monitor) ?? screen)), warning: true);
            ShowPlan(false, false);
            return;
        }

        Remember();
        var name = DisplayName(w);
        bool moved = false;
        // A free-placement or gridless screen takes only drops that carry a free rectangle; any
        // other drop there moves nothing.
        if (!screen.Snap || screen.Grid is null)
        {
            if (at.Free is { } rect)
            {
                moved = WizardEdits.DropFree(_plan, w, screen, rect);
                if (moved)
                {
                    Status(L.T("{0} moved to {1}", name, ScreenName(screen)), warning: false);
                }
            }
        }
        else if (at.Zone is { } zone)
        {
            var other = ScreenWizard.InZone(_plan, screen, zone);
            // An empty spot, the window's own spot or a centre drop goes through DropOnZone; an
            // occupied spot then means a swap.
            if (other is null || other == w || at.Side == DropSide.Center)
            {
                moved = WizardEdits.DropOnZone(_plan, w, screen, zone);
                if (moved)
                {
                    Status(other is null || other == w ? L.T("{0} moved to {1}", name, SpotName(screen, zone)) : L.T("{0} and {1} swapped", name, DisplayName(other)), warning: false);
                }
            }
            else if (WizardEdits.PlanSplit(_plan, screen, zone, at.Side, w, other) is { } split)
            {
                WizardEdits.ApplySplit(_plan, screen, zone, split, w, other);
                moved = true;
                Status(L.T("{0} made room for {1}", DisplayName(other), name), warning: false);
            }
            else
            {
                Status(L.T("No room in {0}'s spot for {1} at its smallest size", DisplayName(other), name), warning: true);
            }
        }

        // Nothing moved: the undo entry is dropped, and the plan is redrawn as it was.
        if (!moved)
        {
            _undo.RemoveAt(_undo.Count - 1);
            ShowPlan(false, false);
            return;
        }

        ShowPlan(true, true);
    }
}
