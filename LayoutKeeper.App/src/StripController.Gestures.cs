/*
 * Handles the strip's mouse gestures and the window bookkeeping they trigger: grid divider drags
 * and resets, dragging a window preview onto a grid box, another strip or a monitor, moving and
 * resizing the strip itself, hover previews and context menus. Several handlers read `_grid` once
 * into a local and work on that session throughout. Per-device track layouts go into `_tracksOf`,
 * and box membership lives in `_inBox`, `_outSince` and `_maximizedMembers`, which `CheckBoxed`
 * reconciles with the live windows. The flags `_previewDragging`, `_stripDragging`,
 * `_dividerDragging` and `_menusOpen` carry state between paired calls and suppress hover or box
 * checks while a gesture is running. `StripDragStarted` must run first, because it sets `_grab`,
 * which the later strip-drag calls read.
 */
using System.Drawing;
using System.Windows.Forms;
using LayoutKeeper.Core;
using LayoutKeeper.Core.Strip;

namespace LayoutKeeper.App;

internal sealed partial class StripController : IDisposable
{
    /// <summary>
    /// Converts a physical size to logical units by dividing by DPI/96: 1500x900 at 144 DPI gives a
    /// scale of 1.5 and so 1000x600. Implausible results are dropped, and the rest is saved under
    /// the window's key. Only IO and access errors are caught and logged; any other exception
    /// propagates.
    /// </summary>
    private void RememberMinimum(WindowSnapshot w, (int Width, int Height) size, MonitorSnapshot m)
    {
        try
        {
            // A DPI of zero or less falls back to 96, so the scale becomes 1 instead of dividing
            // by zero.
            double scale = (m.Dpi > 0 ? m.Dpi : 96) / 96d;
            int[] logical = [(int)Math.Round(size.Width / scale), (int)Math.Round(size.Height / scale)];
            if (!ScreenWizard.PlausibleMinimum(logical[0], logical[1]))
                return;
            AppSettings settings = _host.Service.Settings.Load();
            // Copies the stored map into a new dictionary, and the indexer overwrites an existing
            // entry for this window rather than throwing. The settings record is replaced through
            // `with`, not mutated.
            Dictionary<string, int[]> sizes = new(settings.MinimumWindowSizes.ToDictionary(kv => kv.Key, kv => kv.Value)) { [ScreenWizard.MinimumKey(w)] = logical };
            _host.Service.Settings.Save(settings with { MinimumWindowSizes = sizes });
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            AppLog.Error("Strip: couldn't keep a minimum size", e);
        }
    }

    /// <summary>
    /// Looks up the divider again in the current tracks by orientation, column and index, so a
    /// divider from an older layout maps onto today's. If no match is found, the drag is ignored.
    /// </summary>
    private void DividerDragged(GridDivider divider, int position, bool done)
    {
        GridSession grid = _grid;
        if (grid == null)
            return;
        GridDivider current = grid.Tracks.Dividers(grid.Inner, 8).FirstOrDefault(d =>
            d.BetweenColumns == divider.BetweenColumns && d.Column == divider.Column && d.Index == divider.Index);
        if (current is null)
            return;
        grid.Tracks = grid.Tracks.Dragged(grid.Inner, current, position, BoxMinimums(grid, -1, 0, false));
        // Keeping the tracks per device lets the layout outlive this session.
        _tracksOf[grid.Device] = grid.Tracks;
        // While this stays true, `CheckBoxed` skips its whole loop, so windows that move during
        // the drag aren't treated as having left their boxes.
        _dividerDragging = !done;
        // On release, a final retile runs, followed by the minimum and problem checks, and then
        // the resulting box sizes are logged.
        if (done)
        {
            Retile(grid, 0, true, false);
            CheckMinimumsAfterDrag(grid);
            RecheckProblem(grid);
            AppLog.Info("Strip: divider moved (" + string.Join(", ", grid.Boxes.Select(r => $"{r.Width}x{r.Height}")) + ")");
            return;
        }
        // Throttles the fuller retile to at most one per 16 ms. Moves at 0, 10 and 20 ms get it at
        // 0 and 20, and the move at 10 gets `Retile` with both flags false.
        if (DateTime.UtcNow - _lastLiveRetile >= TimeSpan.FromMilliseconds(16))
        {
            _lastLiveRetile = DateTime.UtcNow;
            Retile(grid, 0, true, true);
            return;
        }
        Retile(grid, 0, false, false);
    }

    /// <summary>
    /// The problem is cleared only when the tracks can be fitted to the current minimums; otherwise
    /// it is left as it is.
    /// </summary>
    private void RecheckProblem(GridSession grid)
    {
        if (grid.Tracks.Fitted(grid.Inner, BoxMinimums(grid, -1, 0, true)) is not null)
            grid.Bar.ClearProblem();
    }

    private void DividerReset(GridDivider divider)
    {
        GridSession grid = _grid;
        if (grid == null)
            return;
        GridDivider current = grid.Tracks.Dividers(grid.Inner, 8).FirstOrDefault(d =>
            d.BetweenColumns == divider.BetweenColumns && d.Column == divider.Column && d.Index == divider.Index);
        if (current is null)
            return;
        // Evens out the tracks around the divider. If the even layout can't be fitted to the
        // minimums, the previous tracks are kept.
        GridTracks even = grid.Tracks.Even(current);
        grid.Tracks = even.Fitted(grid.Inner, BoxMinimums(grid, -1, 0, true)) ?? grid.Tracks;
        _tracksOf[grid.Device] = grid.Tracks;
        Retile(grid, 0, true, false);
        AppLog.Info("Strip: divider put back to even");
    }

    private void CheckBoxed()
    {
        // Drops maximized marks for windows that are no longer boxed.
        _maximizedMembers.RemoveWhere(h => !_inBox.ContainsKey(h));
        // A `ToList` snapshot is taken because the loop removes entries from `_inBox`. The window
        // currently being dragged is skipped.
        foreach (var (handle, box) in _dividerDragging ? [] : _inBox.Where(b => b.Key != _windowDrag?.Item1).ToList())
        {
            // A closed window loses its box at once, with no delay.
            if (!WindowEnumerator.Exists(handle))
            {
                _inBox.Remove(handle);
                _outSince.Remove(handle);
                continue;
            }
            bool maximized = StripWindows.IsMaximized(handle);
            BoxMembership membership = GridSuggest.Membership(
                StripWindows.IsMinimized(handle), StripWindows.IsVisible(handle), maximized,
                _maximizedMembers.Contains(handle), box.Item3, WindowPictures.VisibleFrame(handle));
            // The window is marked only after `Membership` has run, so that call sees the mark
            // from the previous check.
            if (maximized)
                _maximizedMembers.Add(handle);
            // A boxed window that is no longer maximized is put back into its box frame, and its
            // marks are cleared.
            if (membership == BoxMembership.PutBack && !_dividerDragging)
            {
                StripWindows.PlaceFrame(handle, box.Item3);
                _maximizedMembers.Remove(handle);
                _outSince.Remove(handle);
                AppLog.Info($"Strip: {box.Item4} restored after being maximized; back in box {box.Item2 + 1}");
            }
            else if (membership is BoxMembership.Held or BoxMembership.Away)
            {
                // `Held` and `Away` both cancel any out-of-box timer; only `Held` also drops the
                // maximized mark.
                if (membership == BoxMembership.Held)
                    _maximizedMembers.Remove(handle);
                _outSince.Remove(handle);
            }
            else if (!_outSince.TryGetValue(handle, out DateTime since))
            {
                // On the first check outside its box, the time is recorded and `_soon` is started.
                // The window loses its box only on a later check at least `OutOfBoxDelay`
                // afterwards.
                _outSince[handle] = DateTime.UtcNow;
                _soon.Start();
            }
            else if (DateTime.UtcNow - since >= OutOfBoxDelay)
            {
                _inBox.Remove(handle);
                _outSince.Remove(handle);
            }
        }
        GridSession grid = _grid;
        if (grid != null)
        {
            // Fills each box of this session and device (device compared case-insensitively). If
            // two windows claim the same box, the name of the last one enumerated is shown.
            grid.Overlay.SetFilled(_inBox
                .Where(b => b.Value.Item5 == grid.Id && string.Equals(b.Value.Item1, grid.Device, StringComparison.OrdinalIgnoreCase))
                .GroupBy(b => b.Value.Item2)
                .ToDictionary(g => g.Key, g => g.Last().Value.Item4));
        }
    }

    public void Minimize(StripItem item)
    {
        // The placement is captured before the change, so the undo entry pushed below restores the
        // prior state. If no placement is available, nothing happens.
        StripPlacement placement = StripWindows.PlacementOf(item.Handle);
        if (placement is null)
            return;
        // Acts as a toggle: the window is restored if either the item or the live window says it
        // is minimized.
        bool restore = item.Minimized || StripWindows.IsMinimized(item.Handle);
        if (restore)
            StripWindows.Restore(item.Handle);
        else
            StripWindows.Minimize(item.Handle);
        Push(restore ? L.T("{0} restored", item.App) : L.T("{0} minimized", item.App), [placement]);
        Refresh();
    }

    public void CloseWindow(StripItem item)
    {
        WindowCloser.CloseOne(item.Handle);
        AppLog.Info("Strip: asked " + Path.GetFileName(item.Snapshot.ProcessPath) + " to close");
        // The refresh runs on the UI thread 600 ms after the close request, not immediately.
        _ui.BeginInvoke(new Action(async () =>
        {
            await Task.Delay(600);
            Refresh();
        }));
    }

    private void Refused(StripForm strip, StripItem item)
    {
        // The toast text depends on whether the window runs elevated.
        Toast(strip, WindowEnumerator.IsElevated(item.Handle)
            ? L.T("{0} runs as administrator, so LayoutKeeper can't move it.", item.App)
            : L.T("{0} couldn't be moved.", item.App), false);
    }

    public void PreviewDragStarted(StripForm strip, StripItem item)
    {
        // This flag blocks hover popups until the drag is dropped or cancelled.
        _previewDragging = true;
        HideHover();
        // Any leftover ghost is disposed before a new one is made, so only one follows the cursor.
        _ghost?.Dispose();
        _ghost = new StripGhost(item);
        LiftNew(_ghost);
        _ghost.Follow(Cursor.Position);
        GridSession grid = _grid;
        if (grid != null)
            grid.Overlay.DragFrom = -1;
    }

    public void PreviewDragMoved(Point at)
    {
        _ghost?.Follow(at);
        GridSession grid = _grid;
        if (grid != null)
            grid.Overlay.Hover(StripGrid.BoxAt(grid.Boxes, at.X, at.Y));
        // Only visible strips under the cursor get highlighted.
        foreach (StripForm strip in _strips.Values)
            strip.DropHighlight = strip.Visible && strip.Bounds.Contains(at);
    }

    /// <summary>
    /// Drop targets are tried in order: a grid box, a new grid from a selection of two or more,
    /// another strip, and finally a spot on whichever monitor contains the point.
    /// </summary>
    public void PreviewDropped(StripForm from, StripItem item, Point at)
    {
        _previewDragging = false;
        _ghost?.Dispose();
        _ghost = null;
        foreach (StripForm strip in _strips.Values)
            strip.DropHighlight = false;
        _grid?.Overlay.Hover(null);
        if (_grid != null)
            _grid.Overlay.DragFrom = null;

        GridSession grid = _grid;
        if (grid != null && StripGrid.BoxAt(grid.Boxes, at.X, at.Y) is int box)
        {
            // Swaps only when the box holds a different known window whose placement can be read;
            // otherwise the item is simply put in the box.
            if (WindowsInBoxes(grid).TryGetValue(box, out nint occupant) && occupant != item.Handle
                && _lastOpen.TryGetValue(occupant, out OpenWindow open))
            {
                StripPlacement placement = StripWindows.PlacementOf(occupant);
                if (placement is not null)
                {
                    StripItem other = ItemOf(open);
                    List<StripPlacement> undo = [placement];
                    // `TryAdd` keeps the occupant's earliest recorded placement if it already has
                    // one.
                    grid.Before.TryAdd(occupant, placement);
                    PutInBox(item, box, false, undo);
                    // The occupant is evicted and minimized only if `PutInBox` really placed the
                    // item in that box. Either way, membership is rechecked and the strip
                    // refreshed.
                    if (_inBox.TryGetValue(item.Handle, out var placed) && placed.Item2 == box)
                    {
                        _inBox.Remove(occupant);
                        _placedFrom.Remove(occupant);
                        StripWindows.Minimize(occupant);
                        SyncGroup(grid);
                        Push(L.T("{0} switched with {1}", item.App, other.App), undo);
                        RaiseBoxed(grid.Device, item.Handle, null);
                        Toast(from, L.T("{0} is in box {1}; {2} is on the strip", item.App, box + 1, other.App), true);
                        AppLog.Info($"Strip: {item.App} from the strip into box {box + 1}; {other.App} minimized to the strip");
                    }
                    CheckBoxed();
                    Refresh();
                    return;
                }
            }
            PutInBox(item, box, true, null);
            Refresh();
            return;
        }

        StripForm target = _strips.Values.FirstOrDefault(s => s.Visible && s.Bounds.Contains(at));
        // The drop builds a grid only if the dropped item is part of a selection of at least two
        // windows.
        if (target is null && _selected.Count >= 2 && _selected.Contains(item.Handle))
        {
            MonitorSnapshot monitor = DisplayEnumerator.GetMonitors().FirstOrDefault(m =>
                at.X >= m.Bounds.Left && at.X < m.Bounds.Right && at.Y >= m.Bounds.Top && at.Y < m.Bounds.Bottom);
            if (monitor is not null)
            {
                GridFromSelection(monitor);
                return;
            }
        }
        if (target is not null)
        {
            // Dropping back onto the source strip does nothing.
            if (target != from)
                MoveToScreen(from, item, target.Device);
            return;
        }
        MonitorSnapshot spot = DisplayEnumerator.GetMonitors().FirstOrDefault(m =>
            at.X >= m.Bounds.Left && at.X < m.Bounds.Right && at.Y >= m.Bounds.Top && at.Y < m.Bounds.Bottom);
        // A point outside every monitor ends the drop with no action.
        if (spot is not null)
            MoveToSpot(from, item, spot, at);
    }

    public void PreviewDragCancelled()
    {
        // Same cleanup as a drop, but the item isn't moved.
        _previewDragging = false;
        _ghost?.Dispose();
        _ghost = null;
        foreach (StripForm strip in _strips.Values)
            strip.DropHighlight = false;
        _grid?.Overlay.Hover(null);
        if (_grid != null)
            _grid.Overlay.DragFrom = null;
    }

    public void ShowHover(StripForm strip, StripItem item, Rectangle preview)
    {
        // Hover is suppressed while any drag runs or any menu is open. The popup is created once
        // and reused.
        if (!_settings.HoverPreview || _previewDragging || _stripDragging || _menusOpen > 0)
            return;
        _hover ??= new StripHoverPopup();
        _hover.ShowFor(item, preview, strip.Edge, System.Windows.Forms.Screen.FromHandle(strip.Handle).WorkingArea,
            StillOf(item.Handle), _settings.HoverSize);
    }

    public void HideHover()
    {
        _hover?.HidePopup();
        _groupHover?.HidePopup();
    }

    public void StripDragStarted(StripForm s, Point at)
    {
        _stripDragging = true;
        HideHover();
        Rectangle bounds = s.Bounds;
        // Records where the strip was grabbed. For a vertical strip taller than it is wide, this
        // is the Y fraction plus half the width; otherwise it is the X fraction plus the Y offset.
        // For example, x=300 on a strip at left 100, width 800, gives 0.25. `Max(1, …)` guards
        // zero sizes.
        _grab = StripMath.IsVertical(s.Edge) && bounds.Height > bounds.Width
            ? ((double)(at.Y - bounds.Top) / Math.Max(1, bounds.Height), bounds.Width / 2)
            : ((double)(at.X - bounds.Left) / Math.Max(1, bounds.Width), at.Y - bounds.Top);
        MonitorSnapshot monitor = Monitor(s.Device);
        if (monitor is not null)
        {
            _zones?.Dispose();
            // The second argument is true when the work area ends above the monitor's bottom.
            _zones = new StripZonesOverlay(monitor.Bounds, monitor.WorkArea.Bottom < monitor.Bounds.Bottom);
            _zones.Show();
            s.BringToFront();
        }
    }

    public void StripDragMoved(StripForm s, Point at)
    {
        MonitorSnapshot monitor = Monitor(s.Device);
        if (monitor is null)
            return;
        // The cursor is clamped inside the monitor, with `Right - 1` and `Bottom - 1` because
        // those bounds are exclusive.
        Point held = new(Math.Clamp(at.X, monitor.Bounds.Left, monitor.Bounds.Right - 1),
            Math.Clamp(at.Y, monitor.Bounds.Top, monitor.Bounds.Bottom - 1));
        int thickness = StripMath.FixedThickness(monitor.Dpi);
        s.FollowDrag(StripFloat.Held(monitor.Bounds, thickness, held.X, held.Y, _grab.Item1, _grab.Item2));
        _zones?.Highlight(StripMath.SnapEdge(held.X, held.Y, monitor.Bounds, 0.16));
    }

    public void StripDragEnded(StripForm s, Point at)
    {
        _stripDragging = false;
        _zones?.Dispose();
        _zones = null;
        MonitorSnapshot monitor = Monitor(s.Device);
        if (monitor is null)
            return;
        Point held = new(Math.Clamp(at.X, monitor.Bounds.Left, monitor.Bounds.Right - 1),
            Math.Clamp(at.Y, monitor.Bounds.Top, monitor.Bounds.Bottom - 1));
        StripEdge edge = StripMath.SnapEdge(held.X, held.Y, monitor.Bounds, 0.16);
        int thickness = StripMath.FixedThickness(monitor.Dpi);
        (double fx, double fy) = StripFloat.Keep(
            StripFloat.Held(monitor.Bounds, thickness, held.X, held.Y, _grab.Item1, _grab.Item2), monitor.Bounds);
        AppLog.Info($"Strip: moved to {edge} on {monitor.DeviceName}{(edge == StripEdge.Floating ? $" at {fx:0.00}, {fy:0.00}" : "")}");
        // Only a floating strip stores a new position; snapping to an edge changes the edge and
        // keeps the earlier float coordinates.
        Change(_settings.With(s.Key, c => edge != StripEdge.Floating
            ? c with { Edge = edge }
            : c with { Edge = edge, FloatX = fx, FloatY = fy }));
    }

    public void ResizeDragged(StripForm s, Point at)
    {
        MonitorSnapshot monitor = Monitor(s.Device);
        if (monitor is null)
            return;
        // Thickness is clamped against the monitor height for every edge, including left and
        // right.
        int thickness = StripMath.ClampThickness(StripMath.ThicknessFromDrag(s.Edge, s.ShownRect, at.X, at.Y), monitor.Bounds.Height);
        Rect shown = s.ShownRect;
        // The side on the screen edge stays fixed while the opposite side moves; any edge not
        // listed is anchored at the bottom.
        Rect rect = s.Edge switch
        {
            StripEdge.Top => shown with { Bottom = shown.Top + thickness },
            StripEdge.Left => shown with { Right = shown.Left + thickness },
            StripEdge.Right => shown with { Left = shown.Right - thickness },
            _ => shown with { Top = shown.Bottom - thickness },
        };
        s.FollowDrag(rect);
    }

    public void ResizeEnded(StripForm s, Point at)
    {
        MonitorSnapshot monitor = Monitor(s.Device);
        if (monitor is null)
            return;
        int thickness = StripMath.ClampThickness(StripMath.ThicknessFromDrag(s.Edge, s.ShownRect, at.X, at.Y), monitor.Bounds.Height);
        // Stored as a fraction of the monitor height: 54 px on 1080 gives 0.05, before clamping.
        double fraction = StripMath.ClampFraction((double)thickness / monitor.Bounds.Height);
        AppLog.Info($"Strip: thickness {fraction:P0}");
        Change(_settings.With(s.Key, c => c with { Thickness = fraction }));
    }

    private ContextMenuStrip NewMenu()
    {
        ContextMenuStrip menu = new();
        Theme.StyleMenu(menu);
        // The open-menu count blocks hover popups. The decrement is floored at zero.
        menu.Opened += (_, _) => _menusOpen++;
        menu.Closed += (_, _) =>
        {
            _menusOpen = Math.Max(0, _menusOpen - 1);
            // Disposal is deferred through `BeginInvoke` so the menu isn't disposed inside its own
            // `Closed` handler.
            _ui.BeginInvoke(new Action(menu.Dispose));
        };
        return menu;
    }

    private static void ShowMenu(ContextMenuStrip menu, StripForm s, Rectangle beside)
    {
        // Places and opens the menu on the side of the item away from the strip's screen edge; any
        // edge not listed opens upward.
        Point at = s.Edge switch
        {
            StripEdge.Top => new Point(beside.Left, beside.Bottom),
            StripEdge.Left => new Point(beside.Right, beside.Top),
            StripEdge.Right => new Point(beside.Left, beside.Top),
            _ => new Point(beside.Left, beside.Top),
        };
        ToolStripDropDownDirection direction = s.Edge switch
        {
            StripEdge.Top => ToolStripDropDownDirection.BelowRight,
            StripEdge.Left => ToolStripDropDownDirection.Right,
            StripEdge.Right => ToolStripDropDownDirection.Left,
            _ => ToolStripDropDownDirection.AboveRight,
        };
        menu.Show(s, at, direction);
    }
}
