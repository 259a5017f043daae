using LayoutKeeper.Core;
using LayoutKeeper.Core.Strip;

namespace LayoutKeeper.App;

/// <summary>
/// Everything in the strip: the opening scan, which screens get a strip, the frames that
/// follow a screen, and finding a window again when it walks off.
/// </summary>
internal sealed partial class StripController : IDisposable
{
    private void CaptureNext()
    {
        if (_capturing || _disposed || _settings.Hidden) return;

        var now = DateTime.UtcNow;
        // Windows in boxes whose tabs are not in a strip are included through their last known
        // snapshot. Duplicates by handle are dropped and minimised windows skipped, since they
        // have nothing to show.
        var items = _strips.Values.SelectMany(s => s.Items)
            .Concat(_inBox.Keys.Where(_lastOpen.ContainsKey).Select(h => ItemOf(_lastOpen[h])))
            .Where(i => !i.Minimized)
            .GroupBy(i => i.Handle).Select(g => g.First()).ToList();

        var target = StripPreviews.NextStill(items,
            i => _stills.TryGetValue(i.Handle, out var s) ? s.At : null,
            i => _triedAt.TryGetValue(i.Handle, out var t) ? t : null,
            now, StillAge);
        // A still ready to be taken is worth a sooner look than one merely getting old.
        _capture.Interval = items.Any(i => !_stills.ContainsKey(i.Handle)) ? 250 : 700;
        if (target is null) return;

        // Only one capture runs at a time; the flag is cleared in the continuation whether the
        // capture succeeded, failed or timed out.
        _capturing = true;
        var handle = target.Handle;
        // The attempt time is noted before capturing, so a window that hangs is not chosen again
        // on every tick.
        _triedAt[handle] = now;
        // Capturing runs off the UI thread, and the continuation comes back to it so the strips
        // and dictionaries are touched on one thread only.
        var work = Task.Run(() => StripStill.Capture(handle, 360));
        // A window that doesn't come back within three seconds gets no still.
        Task.WhenAny(work, Task.Delay(3000)).ContinueWith(_ =>
        {
            _capturing = false;
            if (!_disposed && work.Status == TaskStatus.RanToCompletion && work.Result is { } bmp)
            {
                // The replaced bitmap is disposed here because nothing else holds it after the
                // swap.
                if (_stills.TryGetValue(handle, out var old)) old.Image?.Dispose();
                _stills[handle] = (bmp, DateTime.UtcNow);
                foreach (var s in _strips.Values) s.StillChanged(handle);
            }
            else if (_stills.TryGetValue(handle, out var kept))
            {
                // Keeping the old image under a fresh time makes it count as new, so retries wait
                // for StillAge instead of going every tick.
                _stills[handle] = (kept.Image, DateTime.UtcNow);   // back off before trying again
            }
        }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    /// <summary>
    /// The number a screen goes by for the user: its place in reading order, counting
    /// from 1, rather than its device name.
    /// </summary>
    private int ScreenNumber(string device)
    {
        // ReadingOrder fixes the numbering, so screen numbers follow layout rather than device
        // names. A device not in the list yields default (0) plus 1, so an unknown screen reads as
        // Screen 1.
        var ordered = LayoutPreview.ReadingOrder(_monitors).Select((m, i) => (m, i));
        return ordered.FirstOrDefault(p => string.Equals(p.m.DeviceName, device, StringComparison.OrdinalIgnoreCase)).i + 1;
    }

    /// <summary>
    /// The part of a screen a window may fill: its work area, less what a visible strip
    /// on that screen takes.
    /// </summary>
    private Rect FillAreaOf(MonitorSnapshot m)
    {
        var behind = _strips.TryGetValue(m.DeviceName, out var s) && s.Visible
            ? StripMath.FillArea(m.WorkArea, s.Edge, s.ShownRect, s.Reserved)
            : m.WorkArea;
        return behind;
    }

    /// <summary>What this app needs as a smallest size on that screen, if it has been seen to need one.</summary>
    private (int W, int H)? MinimumFor(WindowSnapshot w, MonitorSnapshot m)
    {
        if (_host.Service.Settings.Load().MinimumWindowSizes
                .TryGetValue(ScreenWizard.MinimumKey(w), out var got) && got is { Length: 2 }
          && ScreenWizard.PlausibleMinimum(got[0], got[1]))
        {
            return StripMath.ScaleMinimum((got[0], got[1]), m.Dpi);
        }
        return null;
    }

    /// <summary>
    /// The rectangle a window wants when it isn't maximised: the normal frame its picture
    /// knows, or else Windows' restore rectangle. That one is counted from the work area,
    /// so on a known screen it is moved by the work area's offset into screen coordinates.
    /// </summary>
    private static Rect NormalFrame(StripItem item, MonitorSnapshot m)
    {
        if (WindowPictures.NormalFrame(item.Handle) is { } pictured) return pictured;

        // A missing picture falls back to the live placement, and failing that to the snapshot's
        // bounds.
        var n = StripWindows.PlacementOf(item.Handle)?.Normal ?? item.Snapshot.NormalBounds;
        // With no known screen the rectangle is returned without shifting, still in work-area
        // coordinates.
        if (m is null) return n;
        var dx = m.WorkArea.Left - m.Bounds.Left;
        var dy = m.WorkArea.Top - m.Bounds.Top;
        return new Rect(n.Left + dx, n.Top + dy, n.Right + dx, n.Bottom + dy);
    }

    /// <summary>
    /// Clicking a tab is how its window comes forward. One that belongs in a grid box is
    /// put back into that box first.
    /// </summary>
    public void Click(StripItem item)
    {
        // A window that has a box goes back to it and is activated there, so it is not activated a
        // second time here.
        if (RestoreIntoBox(item.Handle)) return;  // a click fetches one back
        StripWindows.Activate(item.Handle);
        _foreground = item.Handle;
        foreach (var s in _strips.Values) s.SetForeground(item.Handle);
    }

    private bool RestoreIntoBox(IntPtr window)
    {
        if (!_inBox.TryGetValue(window, out var home) || !WindowEnumerator.Exists(window)) return false;
        var taken = StripWindows.PlacementOf(window);
        // Without a readable placement no undo step can be recorded, so nothing is moved.
        if (taken is null) return false;
        if (StripWindows.IsMinimized(window) || StripWindows.IsMaximized(window))
            StripWindows.Restore(window);
        StripWindows.PlaceFrame(window, home.Frame);
        StripWindows.Raise(window);
        StripWindows.Activate(window);
        _foreground = window;
        foreach (var s in _strips.Values) s.SetForeground(window);

        var label = L.T("{0} back in its box", home.App);
        Push(label, new Restored<StripPlacement>(taken));
        AppLog.Info($"Strip: {home.App} back in box {home.Box + 1} of its grid");
        Refresh();
        return true;
    }

    /// <summary>
    /// Fills or puts back. A window that belongs in a grid box goes back into it; otherwise
    /// it fills the area of the screen the strip shows, and doing it again on a window it
    /// filled puts it down where it stood.
    /// </summary>
    public void Fill(StripForm strip, StripItem item)
    {
        var h = item.Handle;
        var m = Monitor(strip.Device);
        if (m is null || !WindowEnumerator.Exists(h)) return;
        if (RestoreIntoBox(h)) return;

        var area = FillAreaOf(m);
        // It is only put back when it still covers the area; a window moved by hand after filling
        // is filled again, and its earlier record is replaced.
        if (_beforeFill.TryGetValue(h, out var earlier) && IsFilled(h, area))
        {
            // Putting it back. What it stands as then gives Ctrl+Z something to put away.
            var now = StripWindows.PlacementOf(h);
            // Ctrl+Z after putting back would restore the filled state again.
            StripWindows.Apply(earlier);
            _beforeFill.Remove(h);
            if (now is not null) Push(L.T("{0} put back", item.App), new Restored<StripPlacement>(now));
            Toast(strip, L.T("{0} put back", item.App), false);
            AppLog.Info($"Strip: {Path.GetFileName(item.Snapshot.ProcessPath)} put back");
            Refresh();
            return;
        }

        var was = StripWindows.PlacementOf(h);
        if (was is null) return;
        _beforeFill[h] = was;       // what the second click puts back

        // Maximising fits exactly when the strip takes no room; otherwise maximise would cover the
        // strip, so an explicit frame is used.
        if (area == m.WorkArea)
        {
            // Coming from another screen, it is first put down in the middle of this one,
            // so that maximising happens here.
            if (!SameMonitor(h, m))
            {
                // Maximize acts on the screen the window is on, so it is moved to the middle at
                // half size first.
                StripWindows.PlaceFrame(h, StripMath.CentredAt(
                    (area.Left + area.Right) / 2,
                    (area.Top + area.Bottom) / 2,
                    area.Width / 2, area.Height / 2, area, null));
            }
            StripWindows.Maximize(h);
        }
        else
        {
            // The strip takes part of the screen: the window is placed over what is left.
            if (!StripWindows.PlaceFrame(h, area)) { Refused(strip, item); return; }
        }
        StripWindows.Activate(h);

        var label = L.T("{0} fills Screen {1}", item.App, ScreenNumber(m.DeviceName));
        Push(label, new Restored<StripPlacement>(was));
        Toast(strip, label, true);
        AppLog.Info($"Strip: {Path.GetFileName(item.Snapshot.ProcessPath)} fills {m.DeviceName}");
        Refresh();
    }

    private static bool SameMonitor(IntPtr h, MonitorSnapshot m) =>
        StripWindows.MonitorBoundsOf(h) == m.Bounds;

    /// <summary>
    /// Filled means covering the area: maximised, or with its visible frame within four
    /// pixels of the area at every edge.
    /// </summary>
    private static bool IsFilled(IntPtr h, Rect area)
    {
        if (StripWindows.IsMaximized(h)) return true;
        if (WindowPictures.VisibleFrame(h) is { } r)
            return Math.Abs(r.Left - area.Left) <= 4 && Math.Abs(r.Top - area.Top) <= 4
                && Math.Abs(r.Right - area.Right) <= 4 && Math.Abs(r.Bottom - area.Bottom) <= 4;
        return false;
    }

    /// <summary>
    /// Sends a window to another screen: the size it wants is mapped from the fill area of
    /// the screen it stands on to that of the other, and a maximised window is maximised
    /// there again.
    /// </summary>
    public void MoveToScreen(StripForm from, StripItem item, string device)
    {
        var target = Monitor(device);
        if (target is null || StripWindows.PlacementOf(item.Handle) is not { } was) return;
        // The screen from its snapshot is tried first; the strip the tab was on serves as
        // fallback.
        var source = Monitor(item.Snapshot.MonitorDeviceName) ?? Monitor(from.Device);
        var maximised = StripWindows.IsMaximized(item.Handle);

        var wanted = NormalFrame(item, source);
        var frame = StripMath.MapToScreen(wanted,
            source is null ? wanted : FillAreaOf(source),
            FillAreaOf(target),
            minimum: MinimumFor(item.Snapshot, target));

        // What it stood as before this is what undo brings back.
        if (!StripWindows.PlaceFrame(item.Handle, frame)) { Refused(from, item); return; }
        // Maximised after placing, so it maximises on the target screen and keeps the mapped frame
        // as its normal size.
        if (maximised) StripWindows.Maximize(item.Handle);
        _beforeFill.Remove(item.Handle);    // it no longer stands as filled

        var label = L.T("{0} → Screen {1}", item.App, ScreenNumber(device));
        Push(label, new Restored<StripPlacement>(was));
        Toast(_strips.GetValueOrDefault(device) ?? from, label, true);
        AppLog.Info($"Strip: {Path.GetFileName(item.Snapshot.ProcessPath)} moved to {device}");
        Refresh();
    }

    /// <summary>
    /// Dragging a tab out and dropping it on a screen. The window is centred on the drop
    /// point at the size it wants, kept within that screen's fill area.
    /// </summary>
    public void MoveToSpot(StripForm from, StripItem item, MonitorSnapshot m, Point at)
    {
        if (StripWindows.PlacementOf(item.Handle) is not { } was) return;
        var want = NormalFrame(item, Monitor(item.Snapshot.MonitorDeviceName));
        var frame = StripMath.CentredAt(at.X, at.Y, want.Width, want.Height, FillAreaOf(m),
            minimum: MinimumFor(item.Snapshot, m));
        if (!StripWindows.PlaceFrame(item.Handle, frame)) { Refused(from, item); return; }
        StripWindows.Activate(item.Handle);

        _beforeFill.Remove(item.Handle);
        var label = L.T("{0} moved", item.App);
        Push(label, new Restored<StripPlacement>(was));
        Toast(_strips.GetValueOrDefault(m.DeviceName) ?? from, label, true);
        AppLog.Info($"Strip: {Path.GetFileName(item.Snapshot.ProcessPath)} dropped on {m.DeviceName}");
        Refresh();
    }

    /// <summary>
    /// Puts a window into a box of the active grid. When the window stands larger than its
    /// box, what it needs is learned and remembered and the grid makes room for it.
    ///
    /// Called with <paramref name="collect"/>, the placement it stood at goes into that list
    /// instead of onto the undo stack, so many moves can undo as one step.
    /// </summary>
    private void PutInBox(StripItem item, int box, bool toast = true,
        List<StripPlacement> collect = null)
    {
        var grid = _grid;
        if (grid is null || box < 0 || box >= grid.Boxes.Count) return;
        var m = Monitor(grid.Device);
        if (m is null) return;

        // What it stands as now is recorded once, and never overwritten by a later move
        // within the same grid: undo walks back to where the window stood before it
        // joined the grid at all.
        if (StripWindows.PlacementOf(item.Handle) is not { } was) return;
        // TryAdd keeps the first placement: a window moved from box to box in one grid still
        // undoes to where it stood before the grid.
        grid.Before.TryAdd(item.Handle, was);

        // Where it stands in another grid, recorded once for the same reason: restoring
        // that grid later puts it back there.
        if (_inBox.TryGetValue(item.Handle, out var onto) && onto.Grid != grid.Id
            && onto.Grid != grid.CarriedFrom && !grid.InBoxBefore.ContainsKey(item.Handle))
        {
            grid.TakenFrom.TryAdd(item.Handle, onto);
            if (_groups.TryGetValue(onto.Grid, out var fromGroup))
                grid.TakenGroups.TryAdd(onto.Grid, fromGroup);
        }

        // While a window is sitting in a box, the place it keeps is the free spot it had
        // when it went in, not its box. If it wasn't sitting in a box, this placement is it.
        if (!_inBox.ContainsKey(item.Handle))
            _placedFrom[item.Handle] =
                grid.MinimizedByGrid.FirstOrDefault(mm => mm.Handle == item.Handle).Place ?? was;

        _strips.TryGetValue(grid.Device, out var strip);
        // A minimum from settings is tried when this window has none of its own yet, or
        // only one that was learned.
        (int W, int H)? minimum = null;
        // A minimum this window showed on its own is kept over settings; only a missing or merely
        // learned one is replaced by the stored value, and the local entries are cleared so the
        // placement below can relearn.
        if (!_minimumOf.ContainsKey(item.Handle) || _learned.Contains(item.Handle))
            if (MinimumFor(item.Snapshot, m) is { } known)
            {
                minimum = known;
                _minimumOf.Remove(item.Handle);
                _learned.Remove(item.Handle);
            }
        var fit = Refit(grid, box, item.Handle, item.App);
        // Where the refit failed, the box is fitted to what this window is known to need.
        var area = fit ? grid.Boxes[box]
            : StripMath.FitBox(grid.Boxes[box], FillAreaOf(m), _minimumOf.TryGetValue(item.Handle, out var learnedMinimum) ? learnedMinimum : null);

        if (StripWindows.IsMaximized(item.Handle) || StripWindows.IsMinimized(item.Handle))
            StripWindows.Restore(item.Handle);
        if (!StripWindows.PlaceFrame(item.Handle, area)) { if (strip is not null) Refused(strip, item); return; }

        var first = WindowPictures.VisibleFrame(item.Handle);
        // One deliberate settle and a second command for an app that only applies the
        // placement the second time, then the one reading.
        if (!StripBoxes.Landed(area, first))
        {
            Thread.Sleep(120);
            StripWindows.PlaceFrame(item.Handle, area);
            first = WindowPictures.VisibleFrame(item.Handle);
        }
        var name = Path.GetFileName(item.Snapshot.ProcessPath);

        // Standing larger than the box it was fitted into: what it took is what it needs.
        if (fit && first is { } seen
            && (seen.Width > area.Width + 8 || seen.Height > area.Height + 8))
        {
            // A learned value is not passed on as a floor, so the new reading may replace it in
            // full.
            var needed = StripBoxes.SeenMinimum(area, seen,
                _learned.Contains(item.Handle) ? null : _minimumOf.GetValueOrDefault(item.Handle));
            _minimumOf[item.Handle] = needed;
            _learned.Remove(item.Handle);
            RememberMinimum(item.Snapshot, needed, m);
            AppLog.Info($"Strip: {name} needs at least {needed.Item1} x {needed.Item2}; making room in the grid");

            // The grid makes room at that size, and the window is placed again.
            if (Refit(grid, box, item.Handle, item.App))
            {
                area = grid.Boxes[box];
                StripWindows.PlaceFrame(item.Handle, area);
                first = WindowPictures.VisibleFrame(item.Handle);
            }
        }

        // A remembered minimum the window landed well under was wrong and is forgotten;
        // otherwise it is kept as learned.
        if (minimum is { } remembered && !_minimumOf.ContainsKey(item.Handle))
        {
            // Landing well under a remembered minimum proves it too large. For example, a box 700
            // wide that the window took while 800 was remembered: 700 < 792, so the minimum is
            // forgotten.
            if (StripBoxes.Landed(area, first)
                && (area.Width < remembered.W - 8 || area.Height < remembered.H - 8))
            {
                AppLog.Info($"Strip: {name} took {area.Width} x {area.Height}, under its remembered minimum {remembered.W} x {remembered.H}; forgotten");
                ForgetMinimum(item.Handle);
            }
            else
            {
                _minimumOf[item.Handle] = remembered;
                _learned.Add(item.Handle);
            }
        }

        if (!StripBoxes.Landed(area, first))
            AppLog.Info($"Strip: {name} didn't take box {box + 1}: wanted {area}, it's at {first?.ToString() ?? "nowhere"}");
        // The message only follows a refit that worked, since then the box was sized for the
        // window and the miss is the app's doing.
        if (!StripBoxes.Landed(area, first) && strip is not null && toast && fit)
        {
            // After a refit that still didn't land, it is the app that chose its own size.
            Toast(strip, L.T("{0} didn't fit box {1} (the app chose its own size).", item.App, box + 1), false);
        }
        _beforeFill.Remove(item.Handle);    // the undo takes over the recording

        // This box's window leaves its box, if it had one.
        foreach (var other in _inBox.Where(b => b.Value.Box == box && b.Value.Grid == grid.Id
            && string.Equals(b.Value.Device, grid.Device, StringComparison.OrdinalIgnoreCase)
            && b.Key != item.Handle).Select(b => b.Key).ToList())
            _inBox.Remove(other);

        // It is recorded only when its frame could be read; with no frame it is not counted as
        // being in the box.
        if (first is not null) _inBox[item.Handle] = (grid.Device, box, first.Value, item.App, grid.Id);
        SyncGroup(grid);
        grid.Overlay.Fill(box, item.App);

        var there = L.T("{0} → box {1}", item.App, box + 1);
        // With collect the caller pushes a single undo step for the whole batch and does its own
        // raising.
        if (collect is not null) collect.Add(was);
        else
        {
            Push(there, new Restored<StripPlacement>(was));
            RaiseBoxed(grid.Device, item.Handle);   // the front window first, its tabs above it
        }
        if (toast && strip is not null) Toast(strip, there, true);
        AppLog.Info($"Strip: {name} into box {box + 1} ({StripGrid.Name(grid.Shape)}){(StripBoxes.Landed(area, first) ? "" : ", not exactly")}");
    }

    /// <summary>
    /// Raises the windows sitting in boxes on a screen, highest box first, optionally only
    /// those of one grid. <paramref name="front"/>, when given, is raised last and brought
    /// forward; the grid's own windows and the strips' tabs then go back on top.
    /// </summary>
    private void RaiseBoxed(string device, IntPtr front, int? group = null)
    {
        // Raising from the highest box down leaves box 1 on top.
        foreach (var (w, (_, _, _, _, _)) in _inBox
            .Where(b => string.Equals(b.Value.Device, device, StringComparison.OrdinalIgnoreCase)
                     && (group is null || b.Value.Grid == group))
            .OrderByDescending(b => b.Value.Box).ToList())
            StripWindows.Raise(w);
        // nint.Zero means no window is brought to the front.
        if (front != IntPtr.Zero) { StripWindows.Raise(front); StripWindows.Activate(front); }
        KeepGridOnTop();
    }

    /// <summary>
    /// Keeps the active grid's own windows on top: the catcher, the overlay and the bar,
    /// then each strip's tabs.
    /// </summary>
    private void KeepGridOnTop()
    {
        if (_grid is { } g)
        {
            if (g.Overlay.CatcherHandle != IntPtr.Zero) StripWindows.KeepOnTop(g.Overlay.CatcherHandle);
            if (g.Overlay.IsHandleCreated) StripWindows.KeepOnTop(g.Overlay.Handle);
            if (g.Bar.IsHandleCreated) StripWindows.KeepOnTop(g.Bar.Handle);
            LiftOwnWindows(g);
        }
        foreach (var strip in _strips.Values) strip.KeepTabOnTop();
    }
}
