using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using LayoutKeeper.Core;
using LayoutKeeper.Core.Strip;

namespace LayoutKeeper.App;

/// <summary>Runs the strip: bars on every monitor, the group gallery, the buttons.</summary>
internal sealed partial class StripController : IDisposable
{
    /// <summary>Lifts our own windows above the grid's catcher so a bar or a box is reachable, and saves who was above what.</summary>
    private void LiftOwnWindows(GridSession grid)
    {
        // Handles not yet created go in as zero, so the overlay, the bar and the catcher are left
        // where they are and only the other own windows get lifted.
        var skip = new HashSet<nint>
        {
            grid.Overlay.IsHandleCreated ? grid.Overlay.Handle : IntPtr.Zero,
            grid.Bar.IsHandleCreated ? grid.Bar.Handle : IntPtr.Zero,
            grid.Overlay.CatcherHandle,
        };
        // From the bottom up, so the gallery and the drop zone keep their order: each lift puts the window on top.
        foreach (var w in StripWindows.OwnWindows().Where(h => !skip.Contains(h)).Reverse())
        {
            // A window already topmost before the grid is never added to _lifted, so DropLifted
            // leaves it topmost.
            if (StripWindows.IsTopmost(w))
            {
                // Already topmost: raised once more, nothing to put back later.
                StripWindows.KeepOnTop(w);
                continue;
            }
            // Recorded before the lift so DropLifted can take it back down even when the lift
            // below doesn't hold.
            _lifted.Add(w);
            // The owner right under it stays in the loop, else it would land above our window.
            var owner = StripWindows.OwnerOf(w);
            // A topmost owner is left alone and not recorded, so it stays topmost afterwards.
            if (owner != IntPtr.Zero && !StripWindows.IsTopmost(owner))
            {
                _lifted.Add(owner);
                StripWindows.KeepOnTop(owner);
            }
            StripWindows.KeepOnTop(w);
            // When the native lift held there is nothing more to do; otherwise the form's own
            // TopMost is set, since the framework may put a form's z-order back to its property.
            if (StripWindows.IsTopmost(w))
                continue;
            if (Control.FromHandle(w) is Form form && !form.TopMost)
            {
                form.TopMost = true;
                _liftedForms.Add(form);
            }
        }
    }

    /// <summary>Puts the grid back on top when our own windows no longer stand in order above its overlay.</summary>
    private void KeepOwnWindowsAboveGrid()
    {
        // Nothing to check before the overlay has a handle: its index would be meaningless.
        if (_grid is not { } grid || !grid.Overlay.IsHandleCreated)
            return;
        nint catcher = grid.Overlay.CatcherHandle;
        var own = StripWindows.OwnWindows().Where(h => h != catcher).ToList();
        int overlayAt = own.IndexOf(grid.Overlay.Handle);
        // Anything but the bar standing after the overlay in OwnWindows' order means the order
        // broke, so the grid is raised again.
        if (overlayAt >= 0 && own.Skip(overlayAt + 1).Any(h => h != grid.Bar.Handle))
        {
            KeepGridOnTop();
            return;
        }
        // The bar must come before the overlay; with overlayAt at -1 any found bar triggers the
        // raise too.
        if (grid.Bar.IsHandleCreated && own.IndexOf(grid.Bar.Handle) > overlayAt)
            KeepGridOnTop();
    }

    /// <summary>Lifts a form opened while a grid is shown, so it stays reachable; DropLifted puts it back.</summary>
    internal void LiftNew(Form form)
    {
        // A form already topmost is not recorded, so DropLifted never clears a TopMost it didn't
        // set.
        if (_grid is null || form.TopMost)
            return;
        form.TopMost = true;
        _liftedForms.Add(form);
    }

    /// <summary>Puts back what LiftOwnWindows saved.</summary>
    private void DropLifted()
    {
        foreach (var w in _lifted)
        {
            var owner = StripWindows.OwnerOf(w);
            // A window whose owner is still topmost and wasn't lifted by us stays topmost, so it
            // doesn't sink below its owner.
            if (owner == IntPtr.Zero || _lifted.Contains(owner) || !StripWindows.IsTopmost(owner))
            {
                // A window closed meanwhile is skipped rather than restyled.
                if (WindowEnumerator.Exists(w))
                    StripWindows.NotTopmost(w);
            }
        }
        _lifted.Clear();
        // Disposed forms are skipped, since setting TopMost on them would throw.
        foreach (var form in _liftedForms.Where(f => !f.IsDisposed))
            form.TopMost = false;
        _liftedForms.Clear();
    }

    /// <summary>The tiler's windows and where it has put them, box by box: a minimized one is not in a box.</summary>
    private Dictionary<int, nint> WindowsInBoxes(GridSession grid) => _inBox
        .Where(b => b.Value.Grid == grid.Id
                    && string.Equals(b.Value.Device, grid.Device, StringComparison.OrdinalIgnoreCase))
        .GroupBy(b => b.Value.Box)
        .ToDictionary(g => g.Key, g => g.Last().Key);

    /// <summary>What a box of the open grid is called in a message: its window's app, or its number.</summary>
    private string BoxName(int box) => _grid is { } grid && WindowsInBoxes(grid).TryGetValue(box, out var w) && _inBox.TryGetValue(w, out var b)
        ? b.App : L.T("Box {0}", box + 1);

    /// <summary>What each box needs, including the window being refit; a problem window takes what it really needs.</summary>
    private List<(int Width, int Height)?> BoxMinimums(GridSession grid, int box = -1, nint window = 0, bool learned = true)
    {
        // When a window is being refit it is taken out of any other box first, so it counts once,
        // in the box it is being fitted to.
        var inBoxes = WindowsInBoxes(grid);
        if (box >= 0)
        {
            foreach (var b in inBoxes.Where(b => b.Value == window).Select(b => b.Key).ToList())
                inBoxes.Remove(b);
            inBoxes[box] = window;
        }

        // With learned false, a window whose minimum came only from learning counts as having
        // none, so its box takes no minimum.
        return Enumerable.Range(0, grid.Tracks.Count).Select(b =>
            inBoxes.TryGetValue(b, out var w) && (learned || !_learned.Contains(w)) && _minimumOf.TryGetValue(w, out var m) ? ((int Width, int Height)?)StripGroups.WithGap(m, grid.Gap) : null).ToList();
    }

    /// <summary>
    /// Pixels a window may overshoot its box before it counts as refusing it; smaller misses are
    /// treated as rounding or frame slack.
    /// </summary>
    private const int StepBackTolerance = 8;

    /// <summary>After a bar moved: a window that stayed bigger than its box has a minimum, and the grid makes room for it.</summary>
    private void CheckMinimumsAfterDrag(GridSession grid)
    {
        foreach (var (b, w) in WindowsInBoxes(grid).ToList())
        {
            // A box index past the current boxes belongs to a grid that has shrunk; minimized or
            // unreadable windows give nothing to learn from.
            if (b >= grid.Boxes.Count || StripWindows.IsMinimized(w)
                || WindowPictures.VisibleFrame(w) is not { } now)
            {
                continue;
            }
            string app = _inBox.TryGetValue(w, out var at) ? at.App : "";
            // Checked before the overshoot test: an app fitting under its learned minimum means
            // that minimum was wrong.
            if (_learned.Contains(w) && _minimumOf.TryGetValue(w, out var old) && StripBoxes.TookSmaller(grid.Boxes[b], now, old))
            {
                // Not the user: the app refusing them again. Forget the learned minimum instead of pinning worse.
                AppLog.Info($"Strip: {app} took {grid.Boxes[b].Width} x {grid.Boxes[b].Height}, under its learned minimum {old.Width} x {old.Height}; forgotten");
                ForgetMinimum(w);
                continue;
            }
            if (now.Width <= grid.Boxes[b].Width + StepBackTolerance && now.Height <= grid.Boxes[b].Height + StepBackTolerance)
                continue;
            if (Monitor(grid.Device) is not { } monitorAtDrop || !_lastOpen.TryGetValue(w, out var entry))
                continue;
            // An earlier minimum passes in only when the user set it, not when it was learned, so
            // a learned guess never feeds the next one.
            var learned = StripBoxes.SeenMinimum(
                grid.Boxes[b],
                now,
                _learned.Contains(w) ? null : _minimumOf.GetValueOrDefault(w));
            // The minimum is stored as not learned, since it was seen just now.
            _minimumOf[w] = learned;
            _learned.Remove(w);
            RememberMinimum(entry.Snapshot, learned, monitorAtDrop);
            AppLog.Info($"Strip: {app} needs at least {learned.Width} x {learned.Height} (seen after a bar moved); making room");
            Refit(grid, b, w, app);
        }
    }

    /// <summary>Forget a learned minimum: the app that set it came back smaller: memory here, file below.</summary>
    private void ForgetMinimum(nint window)
    {
        _minimumOf.Remove(window);
        _learned.Remove(window);
        if (!_lastOpen.TryGetValue(window, out var open))
            return;
        try
        {
            var settings = _host.Service.Settings.Load();
            string key = ScreenWizard.MinimumKey(open.Snapshot);
            // With no saved entry there is nothing to rewrite, and the settings file is left
            // untouched.
            if (!settings.MinimumWindowSizes.ContainsKey(key))
                return;
            // The copy keeps the ignore-case comparer so that keys differing only in case stay the
            // same entry.
            var wellSizes = settings.MinimumWindowSizes.ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase);
            wellSizes.Remove(key);
            _host.Service.Settings.Save(settings with { MinimumWindowSizes = wellSizes });
            AppLog.Info($"Strip: minimum size of {Path.GetFileName(open.Snapshot.ProcessPath)} forgotten");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            AppLog.Error("Strip: couldn't forget a minimum size", e);
        }
    }

    /// <summary>A menu on the box's label: forget what its window learned it needs.</summary>
    private void LabelMenu(int box, Point at)
    {
        if (_grid is not { } grid || !WindowsInBoxes(grid).TryGetValue(box, out var window))
            return;
        string app = _inBox.TryGetValue(window, out var entry) ? entry.App : "";
        var context = NewMenu();
        string learned = _minimumOf.TryGetValue(window, out var m) ? $" ({m.Width} x {m.Height})" : "";
        var forget = new ToolStripMenuItem(L.T("Forget {0}'s minimum size", app) + learned) { Enabled = _minimumOf.ContainsKey(window) };
        forget.Click += (_, _) =>
        {
            // The menu may outlive its grid; a click on another grid must not forget or recheck
            // against it.
            if (!ReferenceEquals(_grid, grid))
                return; // the grid moved between open and click
            ForgetMinimum(window);
            RecheckProblem(grid);
            if (_strips.TryGetValue(grid.Device, out var strip))
                Toast(strip, L.T("{0}'s minimum size forgotten: slide the bars to try smaller", app), false);
        };
        context.Items.Add(forget);
        context.Show(at);
    }

    /// <summary>Makes room for the window at <paramref name="box"/> that grew: dividers within the grid first, else the
    /// suggested grid shapes on the bar; true when it fits now.</summary>
    private bool Refit(GridSession grid, int box, nint window, string app)
    {
        // The refit window's own box is set to its new minimum, which may move it out of a box it
        // held before.
        var minimums = BoxMinimums(grid, box, window);
        if (grid.Tracks.Fitted(grid.Inner, minimums) is not { } resized)
        {
            var names = Enumerable.Range(0, grid.Tracks.Count).Select(i => ((string, (int Width, int Height)?)?)(BoxName(i), minimums[i])).ToList();
            string problem = GridFit.Problem(grid.Tracks, grid.Inner, names) ?? L.T("These windows don't fit this grid.");
            // The refit window's own need is left out of the suggestions, and nulls are filtered,
            // so only the other boxes' minimums shape them.
            var smaller = minimums.Where((m, i) => m is not null && i != box).ToList();
            var suggestions = GridFit.Suggestions(grid.Shape, grid.Inner, smaller!);
            AppLog.Info($"Strip: grid can't fit: {problem}; suggests {string.Join(", ", suggestions.Select(StripGrid.Name))}");
            if (_strips.TryGetValue(grid.Device, out var strip))
            {
                // At most three shapes are offered, in the order Suggestions gives them.
                grid.Bar.ShowProblem(problem,
                    [.. suggestions.Take(3).Select(s => (L.T("Switch to grid {0}", L.T(StripGrid.Name(s))), (Action)(() => SwitchGrid(strip, s, box, window))))]);
            }
            return false;
        }
        grid.Bar.ClearProblem();
        // The tracks are replaced and windows moved only when a box really changes, which avoids
        // needless moves.
        if (!SameBoxes(resized.Boxes(grid.Inner), grid.Tracks.Boxes(grid.Inner)))
        {
            grid.Tracks = resized;
            _tracksOf[grid.Device] = resized;
            AppLog.Info($"Strip: dividers moved to make room ({string.Join(", ", grid.Boxes.Select(r => $"{r.Width}x{r.Height}"))})");
            // The grown window is left out, since it is already at the size it chose.
            Retile(grid, window);
        }
        return true;
    }

    private static bool SameBoxes(IReadOnlyList<Rect> a, IReadOnlyList<Rect> b) => a.Count == b.Count && a.Zip(b).All(p => p.First == p.Second);

    /// <summary>Shows the grid's own chrome (dividers and the whole-grid zone) and puts the tiled windows back where it
    /// says. Place false while a divider is dragged: the bounding box resizes live, its contents wait.</summary>
    private void Retile(GridSession grid, nint except = 0, bool place = true, bool live = false)
    {
        // The divider width of 8 is given in logical units and scaled to the overlay's DPI.
        grid.Overlay.SetBoxes(grid.Boxes, grid.Tracks.Dividers(grid.Inner, grid.Overlay.LogicalToDeviceUnits(8)));
        SyncGroup(grid);
        // With both false only the chrome is updated, which is the case while a divider is being
        // dragged.
        if (!place && !live)
            return;
        var boxes = grid.Boxes;
        var moves = WindowsInBoxes(grid)
            .Where(b => b.Value != except && b.Key < boxes.Count && WindowEnumerator.Exists(b.Value))
            .Select(b => (Window: b.Value, Frame: boxes[b.Key]))
            .ToList();
        // While a divider is dragged the windows move together; the frames handed out are recorded
        // as given, without reading them back.
        if (live)
        {
            // All at once while the divider moves; the frames we gave are kept as they are
            StripWindows.MoveMany(moves.Select(m => (m.Window, m.Frame)).ToList());
            foreach (var (moved, frame) in moves)
            {
                if (_inBox.TryGetValue(moved, out var entry))
                {
                    entry.Frame = frame;
                    _inBox[moved] = entry;
                }
            }
            return;
        }
        foreach (var (placed, frame) in moves)
        {
            StripWindows.PlaceFrame(placed, frame);
            if (_inBox.TryGetValue(placed, out var entry))
            {
                // After a normal placement the window's real visible frame is recorded, since an
                // app may not take the frame it was given.
                entry.Frame = WindowPictures.VisibleFrame(placed) ?? frame;
                _inBox[placed] = entry;
            }
        }
    }

    /// <summary>Takes the current grid for another shape that fits the windows, whichever box sits at a hole's side.</summary>
    private void SwitchGrid(StripForm s, GridShape shape, int box, nint window)
    {
        if (_grid is not { } old)
            return;
        // The refit window keeps its box number, and the rest keep their order; it becomes the
        // index of each one's box in the new shape.
        var order = WindowsInBoxes(old)
            .Where(b => b.Value != window)
            .Select(b => (Box: b.Key, W: b.Value))
            .Append((Box: box, W: window))
            .OrderBy(p => p.Box)
            .Select(p => p.W)
            .ToList();
        AppLog.Info($"Strip: switching to the suggested grid {StripGrid.Name(shape)}");
        // ShowGrid may hand back the same grid; the state carried below moves over only when it is
        // a new one.
        ShowGrid(s, shape, false); // rebuild only: no groups of their own until the gallery placement, not redone at every pass
        if (_grid is { } fresh && !ReferenceEquals(fresh, old))
        {
            // The old grid's windows were returned into ITS belongings; the fresh grid's own belongings must not keep a
            // minimized grid window: the dangling instruction would bring it into a grid it never joined.
            fresh.MinimizedByGrid.RemoveAll(m => old.Before.ContainsKey(m.Handle) || order.Contains(m.Handle));
            foreach (var (handle, before) in old.Before)
                fresh.Before[handle] = before;
            // the old grid's still-placed members move with the new grid: restoring must bring them out of it too
            fresh.MinimizedByGrid.InsertRange(0, old.MinimizedByGrid.Where(m => fresh.MinimizedByGrid.All(n => n.Handle != m.Handle)));
            foreach (var (handle, spot) in old.TakenFrom)
                fresh.TakenFrom.TryAdd(handle, spot);
            foreach (var (handle, info) in old.TakenGroups)
                fresh.TakenGroups.TryAdd(handle, info);
            // the boxes a carried-over member stood in stay its restore places: present puts it back where it was
            fresh.InBoxBefore = old.InBoxBefore;
            fresh.GroupBefore = old.GroupBefore;
            fresh.CarriedFrom = old.Id;
        }
        var rows = StripLive.Windows(_host.Service).ToDictionary(o => o.Handle);
        var nowPlaced = new List<StripPlacement>();
        // Windows beyond the new shape's box count are left unplaced.
        for (int i = 0; i < order.Count && i < (_grid?.Tracks.Count ?? 0); i++)
            if (rows.TryGetValue(order[i], out var o))
                PutInBox(ItemOf(o), i, false, nowPlaced); // a plain layout: the suggested grid's own shape
        Push(L.T("Grid {0}", L.T(StripGrid.Name(shape))), nowPlaced); // undo puts the old grid back; redo takes the new one again
        if (_grid is { } gridAfterSwitch)
            RaiseBoxed(gridAfterSwitch.Device, window);
        Refresh();
    }
}
