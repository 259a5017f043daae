/*
 * Handles the strip's grid actions: editing, ungrouping and saving a grid as a layout, the grid
 * hover popup, building a new grid from windows selected across strips, the add menu that launches
 * an app, file or folder, and spacing changes that re-fit and re-place every grid. Grids live in
 * _groups by id and their windows' box entries in _inBox, while _grid is the editing session that
 * may be open. _selected holds picked windows and _settings the gap and margin. Actions that
 * change grids mostly end with SaveGroupsSoon and Refresh so the change is stored and every strip
 * redraws.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using LayoutKeeper.Core;
using LayoutKeeper.Core.Strip;

namespace LayoutKeeper.App;

internal sealed partial class StripController : IDisposable
{
    /// <summary>
    /// Quietly does nothing if the grid is gone or its screen has no strip. Otherwise it opens the
    /// editor with the grid's own tracks and id, so edits land on that grid rather than starting a
    /// new session.
    /// </summary>
    private void EditGroup(int id)
    {
        if (!_groups.TryGetValue(id, out GroupInfo group) || !_strips.TryGetValue(group.Device, out StripForm? strip))
        {
            return;
        }

        HideHover();
        AppLog.Info($"Strip: grid {id} opened for editing");
        ShowGridCore(strip, group.Tracks, group.Id);
    }

    /// <summary>The newest grid on a screen that still holds windows, or null.</summary>
    private int? GridOfScreen(string device) =>
        _groups.Values
            .Where(g => string.Equals(g.Device, device, StringComparison.OrdinalIgnoreCase) && MembersOf(g.Id).Count > 0)
            .OrderByDescending(g => g.Id)
            .Select(g => (int?)g.Id)
            .FirstOrDefault();

    /// <summary>
    /// Builds the grid tile's context menu and shows it at the screen point converted to strip
    /// coordinates.
    /// </summary>
    public void ShowGroupMenu(StripForm s, StripGroupTile tile, Point at)
    {
        HideHover();
        ContextMenuStrip menu = NewMenu();
        menu.Items.Add(L.T("Edit grid"), null, (_, _) => EditGroup(tile));

        // Only boxes flagged Counts are counted; the disabled item that follows is a header
        // showing that count.
        int counted = tile.Boxes.Count(b => b.Counts);
        menu.Items.Add(new ToolStripMenuItem(L.T("Grid · {0} windows", counted)) { Enabled = false });

        // Shrinking is offered only when the grid has spare boxes and at least two counted
        // windows, e.g. 3 windows in a 4-box grid. It also needs the strip's screen to be a known
        // monitor.
        if (counted >= 2 && counted < tile.Boxes.Count && Monitor(s.Device) is { } monitor)
        {
            // Passes one minimum size per counted window, or null where a box has no snapshot, so
            // a suggested shape can respect windows that can't get smaller.
            IReadOnlyList<GridShape>? shapes = GridSuggest.For(
                counted,
                FillAreaOf(monitor),
                tile.Boxes.Where(b => b.Counts)
                    .Select<StripGroupBox, (int, int)?>(b => b.Snapshot is { } snapshot ? MinimumFor(snapshot, monitor) : null)
                    .ToList(),
                1);
            // The shrink entry appears only when exactly one shape comes back.
            if (shapes is { Count: 1 })
            {
                GridShape smaller = shapes[0];
                menu.Items.Add(L.T("Shrink grid to {0} ({1})", counted, L.T(StripGrid.Name(smaller))), null,
                    (_, _) => ApplySuggestion(s, smaller));
            }
        }

        menu.Items.Add(L.T("Bring to the front"), null, (_, _) => GroupClicked(tile));
        menu.Items.Add(L.T("Ungroup"), null, (_, _) => Ungroup(tile.Id));
        menu.Items.Add(L.T("Save as layout..."), null, (_, _) => SaveGroupAsLayout(s, tile));
        menu.Show(s, s.PointToClient(at));
    }

    /// <summary>
    /// Drops each member's box entry before removing the grid itself. The windows are not moved;
    /// they just stop belonging to a grid.
    /// </summary>
    private void Ungroup(int id)
    {
        foreach ((_, nint window) in MembersOf(id))
        {
            _inBox.Remove(window);
        }

        _groups.Remove(id);
        // If this grid is the one open in the editor, the editor is closed as well, since its grid
        // no longer exists.
        if (_grid?.Id == id)
        {
            CloseGrid();
        }

        SaveGroupsSoon();
        AppLog.Info($"Strip: grid {id} ungrouped");
        Refresh();
    }

    private void SaveGroupAsLayout(StripForm s, StripGroupTile tile)
    {
        // Only members that are still open windows get a live snapshot. If none are left, nothing
        // is saved and no prompt is shown.
        HashSet<nint> handles = MembersOf(tile.Id).Select(m => m.Item2).ToHashSet();
        List<WindowSnapshot> windows = StripLive.Windows(_host.Service)
            .Where(o => handles.Contains(o.Handle))
            .Select(o => o.Snapshot)
            .ToList();
        if (windows.Count == 0)
        {
            return;
        }

        // Suggests the lowest "Grid N" that no saved layout already uses, ignoring case. With
        // "Grid 1" and "Grid 2" taken, the default is "Grid 3".
        List<string> names = _host.Service.Layouts.LoadAll().Select(l => l.Name).ToList();
        int number = 1;
        while (names.Contains(L.T("Grid {0}", number), StringComparer.OrdinalIgnoreCase))
        {
            number++;
        }

        // The strip stays busy across the modal prompt and the save. finally clears it on cancel,
        // on success and on a caught error.
        s.Busy = true;
        try
        {
            using var prompt = new TextPromptDialog(
                L.T("Save grid as layout"),
                L.T("Name (the same name replaces that layout):"),
                L.T("Grid {0}", number),
                names,
                L.T("Save"),
                false);
            // An empty name counts as a cancel.
            if (prompt.ShowDialog() != DialogResult.OK || prompt.Value.Length == 0)
            {
                return;
            }

            // The layout records the current monitors next to the windows' snapshots.
            var layout = new Layout(prompt.Value, DateTimeOffset.Now, DisplayEnumerator.GetMonitors(), windows);
            _host.Service.Layouts.Save(layout);
            _host.LayoutsChanged();
            AppLog.Info($"Strip: grid saved as \"{layout.Name}\", {windows.Count} window(s)");
            Toast(s, L.T("Saved \"{0}\" ({1} windows)", layout.Name, windows.Count), false);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            ThemedMessage.Show(null, e.Message, L.T("Couldn't save the layout"),
                MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
        }
        finally
        {
            s.Busy = false;
        }
    }

    public void ShowGroupHover(StripForm strip, StripGroupTile tile, Rectangle preview)
    {
        // No grid preview while the setting is off, while a preview or the strip is being dragged,
        // or while any menu is open.
        if (!_settings.HoverPreview || _previewDragging || _stripDragging || _menusOpen > 0)
        {
            return;
        }

        // The single-window hover is hidden first so only one popup shows. The grid popup is
        // created once and then reused.
        _hover?.HidePopup();
        _groupHover ??= new StripGroupPopup();
        _groupHover.ShowFor(tile, preview, strip.Edge, Screen.FromHandle(strip.Handle).WorkingArea, StillOf);
    }

    public bool IsSelected(nint window) => _selected.Contains(window);

    public void ToggleSelected(nint window)
    {
        // Remove returns false when the window wasn't selected, and then it is added, so each call
        // flips the state.
        if (!_selected.Remove(window))
        {
            _selected.Add(window);
        }

        // Every strip is told, because a selection can span windows on several screens.
        foreach (StripForm strip in _strips.Values)
        {
            strip.SelectionChanged();
        }
    }

    public void ClearSelection()
    {
        // Skips repainting the strips when there is nothing to clear.
        if (_selected.Count == 0)
        {
            return;
        }

        _selected.Clear();
        foreach (StripForm strip in _strips.Values)
        {
            strip.SelectionChanged();
        }
    }

    private void GridFromSelection(MonitorSnapshot m)
    {
        // Each screen's strip handles are gathered in monitor reading order, with an empty list
        // for screens without a strip. They go to StripGroups.SelectionOrder with the selection,
        // and at most six of the result are kept.
        List<nint> picked = StripGroups.SelectionOrder(
                LayoutPreview.ReadingOrder(_monitors)
                    .Select<MonitorSnapshot, IReadOnlyList<nint>>(x =>
                        _strips.TryGetValue(x.DeviceName, out StripForm? onScreen)
                            ? onScreen.Items.Select(i => i.Handle).ToList()
                            : Array.Empty<nint>())
                    .ToList(),
                _selected)
            .Take(6)
            .ToList();
        // Does nothing with an empty pick or when the target screen has no strip.
        if (picked.Count == 0 || !_strips.TryGetValue(m.DeviceName, out StripForm? strip))
        {
            return;
        }

        Dictionary<nint, OpenWindow> open = StripLive.Windows(_host.Service).ToDictionary(o => o.Handle);
        GridShape shape = StripGroups.ShapeForCount(picked.Count);
        // Each selection grid gets a fresh session id from the incremented _gridSession. The shape
        // comes from the count picked.
        ShowGridCore(strip, GridTracks.For(shape), ++_gridSession);

        var placements = new List<StripPlacement>();
        // A window's box is its position in the picked list. Windows that closed meanwhile are
        // skipped but keep their index, so their box stays empty.
        for (int box = 0; box < picked.Count; box++)
        {
            if (open.TryGetValue(picked[box], out OpenWindow? window))
            {
                PutInBox(ItemOf(window), box, false, placements);
            }
        }

        if (_grid is { } grid)
        {
            RaiseBoxed(grid.Device, picked[0], null);
        }

        // The count shown and logged is the number of windows actually placed, which can be lower
        // than the number picked.
        string text = L.T("Grid of {0} windows", placements.Count);
        Push(text, placements);
        // The grid is closed right after its placements are pushed, and the selection is cleared,
        // so the new grid is not left open for editing.
        ClearSelection();
        CloseGrid();
        AppLog.Info($"Strip: grid of {placements.Count} window(s) from the selection on {m.DeviceName} ({StripGrid.Name(shape)})");
        Toast(strip, text, true);
        Refresh();
    }

    public void ShowAddMenu(StripForm s, Rectangle button)
    {
        HideHover();
        ContextMenuStrip menu = NewMenu();
        menu.Items.Add(L.T("App..."), null, (_, _) => AddThing(s, AddKind.App));
        menu.Items.Add(L.T("File..."), null, (_, _) => AddThing(s, AddKind.File));
        menu.Items.Add(L.T("Folder..."), null, (_, _) => AddThing(s, AddKind.Folder));
        ShowMenu(menu, s, button);
    }

    /// <summary>
    /// Runs as a menu click handler. Nothing happens if the strip's screen is not a known monitor.
    /// </summary>
    private async void AddThing(StripForm s, AddKind kind)
    {
        if (Monitor(s.Device) is not { } m)
        {
            return;
        }

        WindowSnapshot? what = null;
        // Busy covers only the dialogs; finally clears it before the launch, which may take a
        // while.
        s.Busy = true;
        try
        {
            switch (kind)
            {
                case AddKind.App:
                    using (var form = new AddProgramForm(Array.Empty<string>(), L.T("Choose an app to open")))
                    {
                        // OK with neither a path nor an app id yields nothing. With only an app
                        // id, explorer.exe is passed as the path.
                        if (form.ShowDialog(s) == DialogResult.OK && (form.ChosenPath != null || form.ChosenAppId != null))
                        {
                            what = ScreenWizard.NewApp(form.ChosenPath ?? "explorer.exe", form.ChosenAppId, m, null, null);
                        }
                    }

                    break;

                case AddKind.File:
                    using (var files = new OpenFileDialog
                           {
                               Title = L.T("Choose a file to open"),
                               Filter = L.T("All files") + "|*.*",
                           })
                    {
                        if (files.ShowDialog(s) != DialogResult.OK)
                        {
                            // break inside the using block leaves the switch after the dialog is
                            // disposed, leaving what null.
                            break;
                        }

                        (string? path, string? appId) = DocumentDetector.DefaultAppFor(files.FileName);
                        // When no default app is found for the file, the user picks one.
                        // Cancelling, or choosing neither a path nor an app id, adds nothing.
                        if (path == null && appId == null)
                        {
                            using var chooser = new AddProgramForm(Array.Empty<string>(), L.T("Choose the app to open it with"));
                            if (chooser.ShowDialog(s) != DialogResult.OK || chooser.ChosenPath == null && chooser.ChosenAppId == null)
                            {
                                break;
                            }

                            path = chooser.ChosenPath;
                            appId = chooser.ChosenAppId;
                        }

                        what = ScreenWizard.NewFile(files.FileName, path, appId, m);
                    }

                    break;

                default:
                    using (var folders = new FolderBrowserDialog
                           {
                               Description = L.T("Choose a folder to open"),
                           })
                    {
                        if (folders.ShowDialog(s) == DialogResult.OK)
                        {
                            what = ScreenWizard.NewFolder(folders.SelectedPath, m);
                        }
                    }

                    break;
            }
        }
        finally
        {
            s.Busy = false;
        }

        if (what is null)
        {
            return;
        }

        WindowSnapshot chosen = what;
        AppLog.Info($"Strip: + Add {kind}: {Path.GetFileName(chosen.ProcessPath)} on {m.DeviceName}");
        // The launch runs on the thread pool so the UI thread stays free; the code after await
        // continues on the UI thread.
        OpenWindow? opened = await Task.Run(() => AppLauncher.StartOne(chosen, null));
        if (opened is null)
        {
            Toast(s, L.T("{0} didn't open a window.", SimpleMapForm.AppName(chosen)), false);
            return;
        }

        StripItem item = ItemOf(opened);
        bool boxed = false;
        // If a grid is open for editing on this strip's screen, the window goes into the lowest
        // box that has no window. For example, with 4 boxes and 0 and 2 filled, it gets box 1;
        // with all filled the value is -1.
        if (_grid is { } grid && string.Equals(grid.Device, s.Device, StringComparison.OrdinalIgnoreCase))
        {
            int box = Enumerable.Range(0, grid.Tracks.Count).FirstOrDefault(b => !WindowsInBoxes(grid).ContainsKey(b), -1);
            if (box >= 0)
            {
                PutInBox(item, box, true, null);
                boxed = true;
            }
        }

        // With no free box, the window is centred in the fill area at three fifths of its size,
        // e.g. a 1920x1040 area gives 1152x624. The size is never below the window's minimum.
        if (!boxed)
        {
            Rect area = FillAreaOf(m);
            Rect frame = StripMath.CentredAt(
                (area.Left + area.Right) / 2,
                (area.Top + area.Bottom) / 2,
                area.Width * 3 / 5,
                area.Height * 3 / 5,
                area,
                MinimumFor(opened.Snapshot, m));
            StripWindows.PlaceFrame(opened.Handle, frame);
            StripWindows.Activate(opened.Handle);
            Toast(s, L.T("{0} opened", item.App), false);
        }

        Refresh();
    }

    public void ShowSpacingMenu(StripForm s, Rectangle button)
    {
        HideHover();
        ContextMenuStrip menu = NewMenu();

        menu.Items.Add(new ToolStripMenuItem(L.T("Gap between windows")) { Enabled = false });
        // Offers 0 to 16 px in steps of 4 and ticks the current value. Each item passes null for
        // the other setting so it stays as it is.
        foreach (int px in new[] { 0, 4, 8, 12, 16 })
        {
            menu.Items.Add(Choice(px == 0 ? L.T("None") : L.T("{0} px", px), _settings.Gap == px, () => SetSpacing(px, null)));
        }

        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(new ToolStripMenuItem(L.T("Margin at the screen's edges")) { Enabled = false });
        foreach (int px in new[] { 0, 4, 8, 12, 16 })
        {
            menu.Items.Add(Choice(px == 0 ? L.T("None") : L.T("{0} px", px), _settings.Margin == px, () => SetSpacing(null, px)));
        }

        ShowMenu(menu, s, button);

        static ToolStripMenuItem Choice(string text, bool isChecked, Action apply)
        {
            var item = new ToolStripMenuItem(text) { Checked = isChecked };
            item.Click += (_, _) => apply();
            return item;
        }
    }

    public void SetSpacing(int? gap, int? margin)
    {
        // A null argument keeps the current value and both are clamped to 0..64, so SetSpacing(80,
        // null) stores a gap of 64. Settings are saved before anything moves.
        _settings = _settings with
        {
            Gap = Math.Clamp(gap ?? _settings.Gap, 0, 64),
            Margin = Math.Clamp(margin ?? _settings.Margin, 0, 64),
        };
        StripSettingsStore.Save(_settings);

        int placed = 0;
        // Walks a copy because each grid's entry is replaced inside the loop. Grids whose screen
        // is not a known monitor keep their old spacing.
        foreach (GroupInfo group in _groups.Values.ToList())
        {
            if (Monitor(group.Device) is not { } monitor)
            {
                continue;
            }

            // Gap and margin are converted to pixels per monitor, so grids on screens with
            // different scaling get different pixel values.
            int gapPx = ScreenWizard.ScaledGap(_settings.Gap, monitor);
            int marginPx = ScreenWizard.ScaledGap(_settings.Margin, monitor);
            Rect inner = StripGroups.Inner(FillAreaOf(monitor), marginPx);
            IReadOnlyList<(int, nint)> members = MembersOf(group.Id);
            List<(int, int)?> minimums = Enumerable.Range(0, group.Tracks.Count)
                .Select(box =>
                {
                    // A box with no member gives the default tuple, whose handle is 0. Such boxes,
                    // and windows with no known minimum, get no size limit; other minimums are
                    // widened by the gap.
                    nint at = members.FirstOrDefault(x => x.Item1 == box).Item2;
                    return at == 0 || !_minimumOf.TryGetValue(at, out (int, int) minimum)
                        ? null
                        : StripGroups.WithGap(minimum, gapPx);
                })
                .ToList();
            // When the tracks can't be fitted into the new inner area, the grid keeps its old
            // tracks but still takes the new gap and margin.
            GridTracks tracks = group.Tracks.Fitted(inner, minimums) ?? group.Tracks;
            GroupInfo updated = group with { Tracks = tracks, Gap = gapPx, Margin = marginPx };
            _groups[group.Id] = updated;

            // If this grid is open in the editor, its session and overlay dividers are updated
            // too, so the overlay matches the moved windows.
            if (_grid is { } editing && editing.Id == group.Id)
            {
                editing.Gap = gapPx;
                editing.Margin = marginPx;
                editing.Tracks = tracks;
                editing.Overlay.SetBoxes(editing.Boxes, editing.Tracks.Dividers(editing.Inner, editing.Overlay.LogicalToDeviceUnits(8)));
            }

            IReadOnlyList<Rect> boxes = BoxesOf(updated);
            foreach ((int box, nint window) in members)
            {
                // Minimized windows and members whose box index is past the grid's box count are
                // not placed or counted.
                if (box >= boxes.Count || StripWindows.IsMinimized(window))
                {
                    continue;
                }

                StripWindows.PlaceFrame(window, boxes[box]);
                if (_inBox.TryGetValue(window, out var entry))
                {
                    // The stored frame is what is actually visible after placing, with the box
                    // itself as fallback when that can't be read.
                    entry.Item3 = WindowPictures.VisibleFrame(window) ?? boxes[box];
                    _inBox[window] = entry;
                }

                placed++;
            }
        }

        // An open editing session that isn't a saved grid yet is re-spaced too and retiled in
        // place.
        if (_grid is { } session && !_groups.ContainsKey(session.Id) && Monitor(session.Device) is { } screen)
        {
            session.Gap = ScreenWizard.ScaledGap(_settings.Gap, screen);
            session.Margin = ScreenWizard.ScaledGap(_settings.Margin, screen);
            Retile(session, 0, false, false);
        }

        SaveGroupsSoon();
        AppLog.Info($"Strip: spacing gap {_settings.Gap}, margin {_settings.Margin}; {placed} window(s) in {_groups.Count} grid(s) placed again");
        Refresh();
    }

    public StripSettings CurrentSettings => _settings;

    public void ApplySettings(StripSettings settings) => Change(settings);

    public void OpenSettings(StripForm s, Rectangle button)
    {
        HideHover();
        // Only one settings window exists at a time. Asking again activates it, and closing it
        // clears the field so the next call builds a new one.
        if (_settingsWindow is { IsDisposed: false } open)
        {
            open.Activate();
            return;
        }

        _settingsWindow = new StripSettingsForm(this, _host, s.Key, s.DeviceDpi);
        _settingsWindow.FormClosed += (_, _) => _settingsWindow = null;
        if (_grid != null)
        {
            LiftNew(_settingsWindow);
        }

        _settingsWindow.ShowBeside(s, button);
        AppLog.Info("Strip: Settings opened on " + s.Device);
    }

    public void OpenSettingsHere()
    {
        Point at = Cursor.Position;
        // Uses the strip on the screen under the cursor, or else any strip. The window is anchored
        // at the strip's centre, since no button was clicked.
        StripForm? strip = _strips.Values.FirstOrDefault(x => Screen.FromHandle(x.Handle).Bounds.Contains(at))
                           ?? _strips.Values.FirstOrDefault();
        if (strip is not null)
        {
            OpenSettings(strip, new Rectangle(strip.Width / 2, strip.Height / 2, 1, 1));
        }
    }

    public void Exit() => _host.Quit();

    public void ShowLayoutSwitcher()
    {
        HideHover();
        _host.ShowLayoutSwitcher();
    }
}
