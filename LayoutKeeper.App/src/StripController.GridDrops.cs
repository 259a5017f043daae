using LayoutKeeper.Core;
using LayoutKeeper.Core.Strip;

namespace LayoutKeeper.App;

/// <summary>
/// The open grid: windows dropped on it, dragged about in it and taken out of it.
/// </summary>
internal sealed partial class StripController
{
  /// <summary>
  /// A window dropped on the open grid, over a box or past it: placed, swapped, taken out or left
  /// where it was.
  /// </summary>
  private void GridWindowDropped(GridSession grid, nint window, int fromBox, Point at, bool byWindow, StripPlacement? startedAt)
  {
    if(!_lastOpen.TryGetValue(window, out var open)) return;
    var strips = _strips.Values.Where(s => s.Visible).Select(s => new Rect(s.Left, s.Top, s.Right, s.Bottom)).ToList();
    var held = WindowsInBoxes(grid);
    var (kind, index) = GridDrop.Decide(at.X, at.Y, fromBox, grid.Boxes, [.. held.Keys], strips);
    var name = ItemOf(open);
    AppLog.Info($"Strip: {name.App} let go from box {fromBox + 1}: {kind}{(index >= 0 ? $" {index + 1}" : "")}{(byWindow ? " (dragged by its title bar)" : "")}");
    if((kind == GridDropKind.Swap || kind == GridDropKind.Move) && fromBox >= 0)
    {
      // Placing or swapping a window that came from a box is checked against the box it lands in
      // first; a window from outside the grid (fromBox below zero) skips the size check.
      var fit = DropFit(grid, fromBox, index);
      if(!fit.Fits)
      {
        var header = DoesntFit(fit);
        AppLog.Info($"Strip: refused: {header}; suggests {string.Join(", ", fit.Suggestions.Select(StripGrid.Name))}");
        grid.Overlay.ShowRefusal(index, header);
        // The switch-grid suggestions are offered only while the source box is still within the
        // grid's tracks and the screen still has a strip, capped at three.
        if(fromBox < grid.Tracks.Count && _strips.TryGetValue(grid.Device, out var strip))
          grid.Bar.ShowProblem(header, fit.Suggestions.Take(3).Select(shape => (L.T(StripGrid.Name(shape)), (Action)(() => SwitchGrid(strip, shape, fromBox, window)))).ToList());
        // A refused title-bar drag has already moved the real window, so it is put back into its
        // old box; a drag from the strip moved nothing and needs no reset.
        if(byWindow) PutInBox(name, fromBox, false);
        KeepGridOnTop();
        return;
      }
      // Only when the fit needs different bars than the grid has are the tracks swapped in and
      // everything retiled, before the switch below places the window into the reshaped boxes;
      // retiling on every drop would move windows needlessly.
      if(fit.Tracks is { } tracks && !SameBoxes(tracks.Boxes(grid.Inner), grid.Boxes))
      {
        grid.Tracks = tracks;
        _tracksOf[grid.Device] = tracks;
        AppLog.Info("Strip: bars shifted for the drop (" + string.Join(", ", grid.Boxes.Select(r => $"{r.Width}x{r.Height}")) + ")");
        Retile(grid, 0, place: true, live: false);
      }
    }
    switch(kind)
    {
      case GridDropKind.Back:
        if(byWindow) PutInBox(name, fromBox, false);
        break;
      case GridDropKind.Move:
        var placeBefore = new List<StripPlacement>();
        PutInBox(name, index, false, placeBefore);
        PushDrop(L.T("{0} → box {1}", name.App, index + 1), placeBefore, window, startedAt);
        RaiseBoxed(grid.Device, window, null);
        break;
      case GridDropKind.Swap:
        if(held.TryGetValue(index, out var other) && _lastOpen.TryGetValue(other, out var otherOpen))
        {
          var swapBefore = new List<StripPlacement>();
          var otherItem = ItemOf(otherOpen);
          var otherPlacedFrom = _placedFrom.TryGetValue(other, out var h) ? h : null;
          PutInBox(name, index, false, swapBefore);
          if(fromBox >= 0) PutInBox(otherItem, fromBox, false, swapBefore);
          // The swap's PutInBox calls can clear or overwrite the other window's placed-from
          // record, so it is put back after both moves; without this, taking it out later would
          // minimize it instead of returning it to where it was before the grid.
          if(otherPlacedFrom is not null) _placedFrom[other] = otherPlacedFrom;
          PushDrop(L.T("{0} ⇄ {1}", name.App, otherItem.App), swapBefore, window, startedAt);
          RaiseBoxed(grid.Device, window, null);
          if(_strips.TryGetValue(grid.Device, out var onGrid))
            Toast(onGrid, fromBox >= 0 ? L.T("{0} and {1} changed places", name.App, otherItem.App) : L.T("{0} → box {1}", name.App, index + 1));
        }
        break;
      case GridDropKind.ToStrip:
        TakeOut(grid, window, fromBox, _strips.Values.FirstOrDefault(s => s.Visible && s.Bounds.Contains(at)), startedAt);
        break;
      case GridDropKind.Leave:
        if(byWindow)
        {
          _inBox.Remove(window);
          _placedFrom.Remove(window);
          SyncGroup(grid);
          CheckBoxed();
          RecheckProblem(grid);
          if(startedAt is not null) Push(L.T("{0} out of the grid", name.App), [startedAt]);
        }
        break;
    }
    KeepGridOnTop();
    Refresh();
  }

  public StripItem? ItemFor(nint window) => _lastOpen.TryGetValue(window, out var open) ? ItemOf(open) : null;

  /// <summary>
  /// A window dropped on a screen row. In a grid tile when it started there; on a screen, or back at
  /// the very place it was dragged from, when it started somewhere else.
  /// </summary>
  public void GroupWindowDropped(StripForm from, StripItem item, Point at)
  {
    var window = item.Handle;
    // A drag of a window boxed in the open grid is handled as a grid drop, with no title-bar drag
    // and no starting place, so no window reset happens on a refusal.
    if(_grid is { } grid && _inBox.TryGetValue(window, out var origin) && origin.Grid == grid.Id)
    {
      PreviewDragCancelled();
      GridWindowDropped(grid, window, origin.Box, at, byWindow: false, startedAt: null);
      return;
    }
    var onto = _strips.Values.FirstOrDefault(s => s.Visible && s.Bounds.Contains(at));
    if(onto is not null)
    {
      PreviewDragCancelled();
      var placed = StripWindows.PlacementOf(window);
      if(placed is null) return;
      var wasInBox = _inBox.TryGetValue(window, out var box) ? box.App : item.App;
      _inBox.Remove(window);
      // A window with a recorded placed-from goes back there; one that came to the grid without it
      // is minimized, so it leaves the screen either way.
      if(_placedFrom.Remove(window, out var back)) StripWindows.Apply(back);
      else StripWindows.Minimize(window);
      Push(L.T("{0} out of the grid", wasInBox), [placed]);
      Toast(onto, L.T("{0} is back on the strip", wasInBox));
      AppLog.Info($"Strip: {wasInBox} dragged out of its grid tile onto the strip, {(back is null ? "minimized" : "back where it was")}");
      SaveGroupsSoon();
      Refresh();
      return;
    }
    _inBox.Remove(window);
    _placedFrom.Remove(window);
    SaveGroupsSoon();
    AppLog.Info($"Strip: {item.App} dragged out of its grid tile onto a screen");
    PreviewDropped(from, item, at);
    Refresh();
  }

  /// <summary>
  /// The open grid's app windows back where their boxes are, and in front, in the order the boxes
  /// stack. A window still in its box is left where it is.
  /// </summary>
  private void BringGridForward(GridSession grid)
  {
    var held = WindowsInBoxes(grid).OrderBy(b => b.Key).ToList();
    var boxes = grid.Boxes;
    foreach(var (box, window) in held)
    {
      // A box index past the current box count can be left over after the grid changed shape, and
      // a closed window cannot be placed; both are skipped.
      if(box >= boxes.Count || !WindowEnumerator.Exists(window)) continue;
      if(StripWindows.IsMinimized(window) || StripWindows.IsMaximized(window)) StripWindows.Restore(window);
      // A window still within its box is left untouched, so opening the grid does not nudge
      // windows that never moved.
      if(WindowPictures.VisibleFrame(window) is not { } still || !StripBoxes.StillHeld(boxes[box], still))
        StripWindows.PlaceFrame(window, boxes[box]);
      // The seated frame is stored so a later drag seen only by button polling is measured from
      // where the box actually holds the window.
      if(WindowPictures.VisibleFrame(window) is { } seated && _inBox.TryGetValue(window, out var inBox))
        _inBox[window] = inBox with { Frame = seated };
    }
    RaiseBoxed(grid.Device, held.Select(m => m.Value).FirstOrDefault(), grid.Id);
    AppLog.Info($"Strip: grid {grid.Id} opened for editing; {held.Count} window(s) brought to the front in their boxes");
  }

  /// <summary>The screen's other windows minimized as its grid opens, each with where it stood, so
  /// Cancel can put them back; the grid's own windows stay.</summary>
  private void MinimizeOthers(GridSession grid)
  {
    foreach(var o in StripLive.Windows(_host.Service).Where(o => string.Equals(o.Snapshot.MonitorDeviceName, grid.Device, StringComparison.OrdinalIgnoreCase)
      && !grid.InBoxBefore.ContainsKey(o.Handle) && !StripWindows.IsMinimized(o.Handle)))
    {
      if(StripWindows.PlacementOf(o.Handle) is not { } was) continue;
      grid.MinimizedByGrid.Add((o.Handle, was));
      StripWindows.Minimize(o.Handle);
    }
  }

  /// <summary>The windows the grid minimized when it opened, back where they were, the last one first.</summary>
  private static void RestoreMinimizedByGrid(GridSession grid)
  {
    // Restored in reverse of the order they were minimized, so the first one ends on top, as it
    // was before the grid opened.
    foreach(var (window, placement) in Enumerable.Reverse(grid.MinimizedByGrid))
    {
      if(!WindowEnumerator.Exists(window)) continue;
      StripWindows.Apply(placement);
      StripWindows.Raise(window);
    }
  }

  /// <summary>
  /// A window moved to a screen from elsewhere: that screen's strip shown, and the window's tile lit
  /// once it turns up there.
  /// </summary>
  public void RevealTile(nint window, string monitorDevice)
  {
    if(!_strips.TryGetValue(monitorDevice, out var strip)) return;
    if(_settings.HiddenScreens.Contains(strip.Key)) Expand(strip);
    Refresh();
    var tries = 0;
    var timer = new System.Windows.Forms.Timer { Interval = 250 };
    timer.Tick += (_, _) =>
    {
      Refresh();
      // Polled every 250 ms until the tile flashes or twelve tries pass, about three seconds,
      // since the moved window may not show on that strip at once.
      if(!strip.Flash(window) && ++tries < 12) return;
      timer.Dispose();
      AppLog.Info($"Strip: a window moved to {monitorDevice} from the Wizard, its tile {(tries >= 12 ? "not seen there" : "lit")}");
    };
    timer.Start();
  }

  /// <summary>An undo step for a drop, with the dragged window's place taken from where the drag began.</summary>
  private void PushDrop(string what, List<StripPlacement> before, nint window, StripPlacement? startedAt)
  {
    // The undo step records the dragged window at the place its drag began, not where PutInBox
    // found it mid-drag, so undo returns it to its true start.
    if(startedAt is not null) before = before.Select(p => p.Window == window ? startedAt : p).ToList();
    Push(what, before);
  }

  /// <summary>A window out of the grid, with the place it was dragged away from seeded if it got the grid first.</summary>
  private void TakeOut(GridSession grid, nint window, int box, StripForm? onto, StripPlacement? startedAt)
  {
    var where = StripWindows.PlacementOf(window);
    if(where is null) return;
    var app = _inBox.TryGetValue(window, out var inBox) ? inBox.App : "";
    // TryAdd keeps the first place recorded for a window during this grid session; a later
    // take-out never overwrites the earlier starting place.
    grid.Before.TryAdd(window, startedAt ?? where);
    _inBox.Remove(window);
    if(_placedFrom.Remove(window, out var back)) StripWindows.Apply(back);
    else StripWindows.Minimize(window);
    SyncGroup(grid);
    CheckBoxed();
    RecheckProblem(grid);
    Push(L.T("{0} out of the grid", app), [startedAt ?? where]);
    if(onto is not null) Toast(onto, L.T("{0} is back on the strip", app));
    AppLog.Info($"Strip: {app} taken out of box {box + 1} ({StripGrid.Name(grid.Shape)}), {(back is null ? "minimized" : "back where it was")}");
  }

  /// <summary>
  /// A move or resize of a window. Where one starts in a box, that window is being dragged; where it
  /// ends, it may have been dropped somewhere.
  /// </summary>
  private void MoveSizeChanged(nint window, bool started) => MoveSizeChanged(window, started, null);

  /// <param name="at">Where the window was let go; the cursor's position when omitted.</param>
  /// <param name="quietIfOutside">
  /// For a drag seen moving with the button down rather than reported: a window outside the grid is
  /// passed over without a log line, and the drag is measured from the frame its box recorded.
  /// </param>
  private void MoveSizeChanged(nint window, bool started, Point? at, bool quietIfOutside = false)
  {
    if(started)
    {
      if(_grid is not { } grid || WindowPictures.VisibleFrame(window) is not { } frame
        || StripWindows.PlacementOf(window) is not { } placed) return;
      var from = WindowsInBoxes(grid).Where(b => b.Value == window).Select(b => (int?)b.Key).FirstOrDefault();
      if(from is null)
      {
        if(quietIfOutside) return;                          // not one of the grid's windows
        AppLog.Info("Strip: a window not in the open grid is being moved (" + (_lastOpen.TryGetValue(window, out var o) ? Path.GetFileName(o.Snapshot.ProcessPath) : "?") + ")");
        return;
      }
      // When the drag was caught by polling, the window has already moved, so its current frame
      // would hide the drag; the box's recorded frame is used instead.
      if(quietIfOutside && _inBox.TryGetValue(window, out var inBox))
        frame = inBox.Frame;                                // measured from where its box last had it
      AppLog.Info($"Strip: the window in box {from + 1} is being dragged{(quietIfOutside ? " (seen moving with the button down)" : "")}");
      _windowDrag = (window, from.Value, frame, placed);
      grid.Overlay.DragFrom = from.Value;
      _windowDragTimer.Start();
      return;
    }
    // An end only counts for the window whose start was recorded; ends for other windows, or with
    // no drag under way, are ignored.
    if(_windowDrag is not ({ } dragging, var fromBox, var fromFrame, var placedAt) || dragging != window) return;
    _windowDrag = null;
    _windowDragTimer.Stop();
    foreach(var s in _strips.Values) s.DropHighlight = false;
    _grid?.Overlay.Hover(null);
    if(_grid is { } showing) showing.Overlay.DragFrom = null;
    if(_grid is not { } live || WindowPictures.VisibleFrame(window) is not { } ended) return;
    // A title-bar end that left the window where it was, or only resized it, is not treated as a
    // drop.
    if(!GridDrop.WasMoved(fromFrame, ended))
    {
      AppLog.Info($"Strip: the window from box {fromBox + 1} was resized or let go where it was ({fromFrame.Width}x{fromFrame.Height} -> {ended.Width}x{ended.Height}); not a drop");
      return;
    }
    GridWindowDropped(live, window, fromBox, at ?? Cursor.Position, byWindow: true, startedAt: placedAt);
  }

  /// <summary>
  /// A title bar being dragged, on each tick: the box under the cursor lit and the strip under it
  /// highlighted. Once the button is up, the drag ends here.
  /// </summary>
  private void WindowDragTick()
  {
    if(_windowDrag is null || _grid is not { } grid) return;
    // Without a reported move end, the released button is what ends the drag, at the cursor's
    // current position.
    if(!StripWindows.LeftButtonDown() && _windowDrag is { } dragging)
    {
      MoveSizeChanged(dragging.Window, started: false, Cursor.Position);
      return;
    }
    var cursor = Cursor.Position;
    grid.Overlay.Hover(StripGrid.BoxAt(grid.Boxes, cursor.X, cursor.Y));
    foreach(var strip in _strips.Values)
      strip.DropHighlight = strip.Visible && strip.Bounds.Contains(cursor);
  }

  /// <summary>
  /// Esc: with another of our forms or a file or folder picker in front, that one is cancelled and the
  /// grid stays; otherwise the grid is cancelled.
  /// </summary>
  private void EscapePressed()
  {
    var foreground = StripWindows.Foreground();
    // Our own forms other than strips and the grid's overlay and bar take Esc first; only a modal
    // one is closed, and the grid stays either way.
    if(Control.FromHandle(foreground) is Form form and not StripForm && form != _grid?.Overlay && form != _grid?.Bar)
    {
      AppLog.Info($"Strip: Esc with {form.GetType().Name} in front; the grid stays");
      if(form.Modal) form.DialogResult = DialogResult.Cancel;
      return;
    }
    // A window of this process with no WinForms control behind it is a system dialog such as a
    // file or folder picker.
    if(Control.FromHandle(foreground) is null && StripWindows.IsOwn(foreground))
    {
      AppLog.Info("Strip: Esc with a file or folder picker in front; the grid stays");
      StripWindows.CancelDialog(foreground);
      return;
    }
    CancelGrid();
  }
}
