using System.Threading.Tasks;
using LayoutKeeper.Core;
using LayoutKeeper.Core.Interop;
using LayoutKeeper.Core.Strip;
using Microsoft.Win32;
using WinFormsApplication = System.Windows.Forms.Application;
using WinFormsTimer = System.Windows.Forms.Timer;

namespace LayoutKeeper.App;

internal sealed partial class StripController : IDisposable
{
	/// <summary>Put the windows back the way they were before the grid</summary>
	public void CancelGrid()
	{
		var grid = _grid;
		if (grid is null) return;
		var id = grid.Id;

		// As before, in reverse: so several undone at once end up like before too
		foreach (var placement in grid.Before.Values.Reverse())
		{
			// Each placement is applied newest first, so a window recorded more than once finishes
			// at its oldest position, the one it had before the grid opened.
			StripWindows.Apply(placement);
			// Once the window is back where it was, its pre-fill record is dropped so nothing
			// later restores it a second time.
			_beforeFill.Remove(placement.Window);
		}
		RestoreMinimizedByGrid(grid);

		// The ones the grid picked up leave their boxes
		foreach (var b in _inBox.Where(
			b => b.Value.Grid == id || b.Value.Grid == grid.CarriedFrom).Select(b => b.Key).ToList())
			_inBox.Remove(b);

		// Windows that still exist go back into the boxes they were in before
		foreach (var (window, entry) in grid.InBoxBefore)
			if (WindowEnumerator.Exists(window))
				_inBox[window] = entry with
				{ Frame = WindowPictures.VisibleFrame(window) ?? entry.Frame };
		// This runs after InBoxBefore, so a window listed in both keeps its earlier box; the
		// ContainsKey check stops TakenFrom from overwriting it.
		foreach (var (window, entry) in grid.TakenFrom)
			if (WindowEnumerator.Exists(window) && !_inBox.ContainsKey(window))
				_inBox[window] = entry with
				{ Frame = WindowPictures.VisibleFrame(window) ?? entry.Frame };

		// Groups the grid took over from come back
		foreach (var (groupId, kind) in grid.TakenGroups) _groups.TryAdd(groupId, kind);
		// The grid's own group is removed before the older one is handled, so a cancelled grid
		// never survives as a group.
		_groups.Remove(id);
		// A grid that started as an earlier one gets that one back, not gone
		if (grid.CarriedFrom is { } earlier)
		{
			// The group this grid continued from is dropped here and comes back from GroupBefore
			// below, in the state it had before the grid.
			_groups.Remove(earlier);
		}
		// Written last, so the saved shape of the earlier group wins over anything added by
		// TakenGroups under the same id.
		if (grid.GroupBefore is { } was) _groups[was.Id] = was;

		// The grid closes only after every box and group has been put back, and the save is queued
		// after it, so the file gets the final state.
		CloseGrid();
		SaveGroupsSoon();
		AppLog.Info($"Strip: grid {StripGrid.Name(grid.Shape)} cancelled; " +
			$"{grid.Before.Count} window(s) put back{(grid.GroupBefore is null ? "" : ", the grid as it was")}");
		if (_strips.TryGetValue(grid.Device, out var strip))
			Toast(strip, L.T("Grid cancelled: windows put back"));
		Refresh();
	}

	/// <summary>Whether a grid is open right now</summary>
	public bool GridShowing => _grid is not null;

	/// <summary>Whether a grid box holds the window; the strips keep it there.</summary>
	public bool Holds(nint window) => _inBox.ContainsKey(window);

	/// <summary>Fills the grid's boxes with the windows on the strip.</summary>
	private void AutoFill(bool placedAtOnce = false)
	{
		var grid = _grid;
		if (grid is null || !_strips.TryGetValue(grid.Device, out var strip)) return;
		// Windows this grid minimized itself still count as in use. Only windows that were already
		// minimized count as free in the pool.
		var minimizedByGrid = grid.MinimizedByGrid.Select(m => m.Handle).ToHashSet();
		var pool = strip.Items.Where(i => WindowEnumerator.Exists(i.Handle))
			.Select(i => (Item: i, Free: i.Minimized && !minimizedByGrid.Contains(i.Handle))).ToList();
		// As current data, so a window on the strip that was closed since doesn't cost
		// any of the boxes
		var picked = StripMath.AutoFill(pool, grid.Boxes.Count);
		var placed = new List<StripPlacement>();
		for (var i = 0; i < picked.Count; i++)
			PutInBox(picked[i], i, false, placed);
		AppLog.Info($"Strip: {(placedAtOnce ? "grid picked" : "auto-fill")}: " +
			$"{placed.Count} window(s) placed, {Math.Max(0, pool.Count - picked.Count)} left on the strip");

		// Nothing put anywhere, so nothing to undo and no point in saying something
		// happened
		if (placed.Count == 0) return;
		var done = placedAtOnce
			? L.T("{0} window(s) placed: drag boxes to switch them", placed.Count)
			: L.T("Auto-filled {0} window(s)", placed.Count);
		Push(done, placed);
		// IntPtr.Zero means there is no window to raise. This branch is only reached when
		// something was placed, so picked is not empty here.
		RaiseBoxed(grid.Device, picked.Count > 0 ? picked[0].Handle : IntPtr.Zero);
		Toast(strip, done, undo: true);
		Refresh();
	}

	/// <summary>One saved layout</summary>
	private async Task RestoreLayout(StripForm s, Layout layout)
	{
		// Read before the restore runs, because the restore itself can change it. Undo is offered
		// only when restoring was allowed at the start.
		var allowed = _host.CanRestore;
		// Placements are taken before the restore, so undo puts back the windows as they were just
		// before it. Windows with no placement are left out.
		var before = WindowEnumerator.GetOpenWindows().Select(o => StripWindows.PlacementOf(o.Handle))
			.OfType<StripPlacement>().ToList();
		await _host.RestoreLayout(layout);
		if (!allowed) return;
		var done = L.T("Layout \"{0}\" restored", layout.Name);
		Push(done, before);
		Toast(s, done, undo: true);
		Refresh();
	}

	/// <summary>Open the wizard</summary>
	public void OpenWizard()
	{
		HideHover();
		AppLog.Info("Strip: wizard opened");
		_host.OpenWizard();
	}

	/// <summary>Save the windows as a new layout</summary>
	public void Save(StripForm s)
	{
		HideHover();
		var service = _host.Service;
		var names = service.Layouts.LoadAll().Select(l => l.Name).ToList();
		var n = 1;
		while (names.Contains(L.T("Layout {0}", n), StringComparer.OrdinalIgnoreCase)) n++;
		s.Busy = true;
		try
		{
			using var dialog = new TextPromptDialog(L.T("Save layout"),
				L.T("Name (the same name replaces that layout):"), L.T("Layout {0}", n), names, L.T("Save"));
			if (dialog.ShowDialog() is not System.Windows.Forms.DialogResult.OK
				|| dialog.Value.Length == 0) return;
			// Reusing an existing name replaces that layout. A protected layout throws
			// LayoutProtectedException instead.
			var layout = service.SaveCurrent(dialog.Value);
			AppLog.Info($"Strip: saved \"{layout.Name}\", {layout.Windows.Count} window(s)");
			// Not awaited, so the picture is taken in the background while the toast appears
			// straight away.
			LayoutPicture.TakeAsync(service, layout);
			_host.LayoutsChanged();
			Toast(s, L.T("Saved \"{0}\" ({1} windows)", layout.Name, layout.Windows.Count));
		}
		catch (LayoutProtectedException)
		{
			ThemedMessage.Show(null, 
				L.T("That layout is kept as saved, so its windows don't change. Choose another name, or allow changes to it in More settings."),
				L.T("Save layout"));
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
		{
			AppLog.Error("Strip: couldn't save the layout", ex);
			ThemedMessage.Show(null, ex.Message, L.T("Couldn't save the layout"),
				icon: System.Windows.Forms.MessageBoxIcon.Information);
		}
		finally
		{
			s.Busy = false;
		}
	}

	/// <summary>Ask for a new name and rename the layout</summary>
	private void Rename(StripForm s, Layout layout)
	{
		s.Busy = true;
		try
		{
			using var dialog = new TextPromptDialog(L.T("Rename layout"), L.T("New name:"),
				layout.Name, [], L.T("Rename"));
			if (dialog.ShowDialog() is not System.Windows.Forms.DialogResult.OK
				|| dialog.Value.Length == 0 || dialog.Value == layout.Name) return;
			_host.Service.Rename(layout.Name, dialog.Value);
			_host.LayoutsChanged();
			Toast(s, L.T("Renamed to \"{0}\"", dialog.Value));
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
			or ArgumentException or InvalidOperationException)
		{
			ThemedMessage.Show(null, ex.Message, L.T("Couldn't rename the layout"),
				icon: System.Windows.Forms.MessageBoxIcon.Information);
		}
		finally
		{
			s.Busy = false;
		}
	}

	/// <summary>Ask first, because a deleted layout has to be re-taken to come back</summary>
	private void Delete(StripForm s, Layout layout)
	{
		s.Busy = true;
		try
		{
			if (ThemedMessage.Show(null, 
				L.T("Delete the layout \"{0}\"? Your windows stay as they are.", layout.Name),
				L.T("Delete layout"), System.Windows.Forms.MessageBoxButtons.YesNo,
				System.Windows.Forms.MessageBoxIcon.Warning) != System.Windows.Forms.DialogResult.Yes) return;
			_host.Service.Delete(layout.Name);
			_host.LayoutsChanged();
			Toast(s, L.T("Deleted \"{0}\"", layout.Name));
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			ThemedMessage.Show(null, ex.Message, L.T("Couldn't delete the layout"),
				icon: System.Windows.Forms.MessageBoxIcon.Information);
		}
		finally
		{
			s.Busy = false;
		}
	}

	/// <summary>Remember a step to undo, unless it changed no window</summary>
	private void Push(string what, IReadOnlyList<StripPlacement> before)
	{
		// A step that recorded no windows is never pushed, so Undo never pops an empty step.
		if (before.Count > 0) _undo.Push(new UndoStep(what, before));
	}
	/// <summary>Put the latest undoable step back</summary>
	public void Undo()
	{
		var step = _undo.Pop();
		if (step is null) return; // nothing left to undo
		// Back out of the box too
		foreach (var placement in step.Before.Reverse())
		{
			StripWindows.Apply(placement);
			_beforeFill.Remove(placement.Window);
			// Undo also takes the windows out of their boxes, so a grid no longer claims windows
			// that have left it.
			_inBox.Remove(placement.Window);
		}
		step.Then?.Invoke();
		AppLog.Info($"Strip: undid \"{step.What}\" ({step.Before.Count} window(s))");
		// The toast goes to the strip under the cursor, or else to the first visible strip. With
		// no visible strip, no toast is shown.
		var s = _strips.Values.FirstOrDefault(s => s.Visible && s.Bounds.Contains(Cursor.Position))
			?? _strips.Values.FirstOrDefault(s => s.Visible);
		if (s is not null) Toast(s, L.T("Undone: {0}", step.What));
		Refresh();
	}
	/// <summary>Where the toast goes: left of that strip, or right of it where the left is out of room</summary>
	private static Func<System.Drawing.Size, System.Drawing.Point> ToastPlace(StripForm s)
	{
		var r = s.Bounds; var gap = s.LogicalToDeviceUnits(10);
		// The toast is measured against the monitor's working area, so a strip at the left edge
		// puts it on its right side.
		return size => r.X - size.Width - gap >= System.Windows.Forms.Screen.FromControl(s).WorkingArea.Left
			? new System.Drawing.Point(r.X - size.Width - gap, r.Y)
			: new System.Drawing.Point(r.Right + gap, r.Y);
	}

	/// <summary>A short note next to the strip, with an Undo button for an undoable step</summary>
	private void Toast(StripForm s, string text, bool undo = false)
	{
		if (undo)
		SimpleToast.ShowAt(ToastPlace(s), text, 4000, (L.T("Undo"), Undo));
		else SimpleToast.ShowAt(ToastPlace(s), text);
	}

	public void Dispose()
	{
		if (_disposed) return;
		_disposed = true;
		SystemEvents.DisplaySettingsChanged -= DisplayChanged;
		SystemEvents.UserPreferenceChanged -= PreferenceChanged;
		_refresh.Dispose(); _soon.Dispose(); _capture.Dispose(); _watcher?.Dispose();
		foreach (var still in _stills.Values) still.Image?.Dispose();
		_stills.Clear();
		_focus.Dispose(); _windowDragTimer.Dispose(); _rebuild.Dispose(); _reposition.Dispose();
		CloseGrid();
		_ghost?.Dispose(); _hover?.Dispose(); _groupHover?.Dispose(); _suggestHover?.Dispose();
		_settingsWindow?.Close();
		// Any save still waiting on the timer is written now, before that timer is disposed. The
		// _groupsLoaded check keeps an unloaded, empty set from being written over the file.
		if (_groupsLoaded) SaveGroups();
		_saveGroups.Dispose(); _zones?.Dispose();
		foreach (var strip in _strips.Values)
		{
			// A strip that was never shown has no window to tell the shell about
			if (strip.IsHandleCreated) AppBars.Remove(strip.Handle);
			strip.Close();
			strip.Dispose();
		}
		_strips.Clear();
		// Runs after each strip has been removed one by one, to clear any registrations still
		// left.
		AppBars.RemoveAll();
		_ui.Dispose();
	}

	/// <summary>Where the strip's grids are saved.</summary>
	private static string GroupsFile =>
		Path.Combine(AppPaths.DataDirectory, "strip-groups.json");

	/// <summary>Keep the open grid as a group and save it soon.</summary>
	private void SyncGroup(GridSession grid)
	{
		var g = Monitor(grid.Device);
		// If the monitor can't be found now, the device name is used as the key in place of the
		// monitor key.
		var key = g is not null ? KeyOf(g) : grid.Device;
		_groups[grid.Id] = new GroupInfo(grid.Id, grid.Device, key, grid.Tracks, grid.Gap, grid.Margin);
		SaveGroupsSoon();
	}

	/// <summary>So a burst of things doesn't rewrite the file once each.</summary>
	private void SaveGroupsSoon()
	{
		// Nothing is saved until the groups have been loaded, so an empty set never overwrites the
		// saved file.
		if (!_groupsLoaded) return;
		// Stopping and then starting the timer pushes the save back, so a burst of changes ends in
		// a single write.
		_saveGroups.Stop();
		_saveGroups.Start();
	}

	/// <summary>The group's windows, by their box</summary>
	private IReadOnlyList<(int Box, nint Window)> MembersOf(int id) =>
		_inBox.Where(b => b.Value.Grid == id).Select(b => (b.Value.Box, b.Key)).OrderBy(b => b.Item1).ToList();

	/// <summary>The work area a group fills</summary>
	private Rect AreaOf(GroupInfo g)
	{
		var m = Monitor(g.Device);
		// An unknown monitor gives an empty area, so the group's boxes come out empty rather than
		// throwing.
		return m is null ? default : FillAreaOf(m);
	}

	/// <summary>Its boxes, for where it sits</summary>
	private IReadOnlyList<Rect> BoxesOf(GroupInfo g)
	{
		var area = StripGroups.Inner(AreaOf(g), g.Margin);
		return StripGroups.Spaced(g.Tracks.Boxes(area), area, g.Gap);
	}

	/// <summary>Clears the ones that have no windows left and shows the rest on their strips</summary>
	private void RefreshGroups(IReadOnlyDictionary<nint, OpenWindow> open)
	{
		// A group with no windows on it has nothing to show, but only once the grid that's
		// drawing it has closed
		foreach (var id in _groups.Keys.Where(id => MembersOf(id).Count == 0 && _grid?.Id != id).ToList())
		{
			_groups.Remove(id);
			SaveGroupsSoon();
		}
		foreach (var (device, strip) in _strips)
		{
			var tiles = new List<StripGroupTile>();
			foreach (var g in _groups.Values.Where(g => string.Equals(g.Device,
				device, StringComparison.OrdinalIgnoreCase)).OrderBy(g => g.Id))
			{
				// If two windows claim the same box, only the first is shown in that box.
				var members = MembersOf(g.Id).GroupBy(b => b.Box).ToDictionary(b => b.Key, b => b.First().Window);
				if (members.Count == 0) continue;
				var windows = BoxesOf(g).Select((r, i) =>
				{
					if (!members.TryGetValue(i, out var w))
						return new StripGroupBox(r, IntPtr.Zero, "", null, false, true);
					// The last snapshot of each member is cached, so a window that isn't in the
					// open list still shows its last picture.
					if (open.TryGetValue(w, out var o)) _memberSnapshot[w] = o.Snapshot;
					return new StripGroupBox(r, w,
						_inBox.TryGetValue(w, out var b) ? b.App : "",
						o?.Snapshot ?? _memberSnapshot.GetValueOrDefault(w),
						StripWindows.IsMinimized(w), o is not null);
				}).ToList();
				// Every box that has a window in it has a minimized one
				var allMinimized = windows.Where(b => b.Window != IntPtr.Zero).All(b => b.Minimized);
				// The key changes whenever the shape, a box's window or its minimized state
				// changes, so the strip can tell when a tile needs redrawing.
				var key = $"{g.Id}|{g.Tracks.Shape}|{string.Join(";", windows.Select(
					b => $"{b.Box}:{b.Window}:{b.Minimized}"))}";
				tiles.Add(new StripGroupTile(g.Id, AreaOf(g), windows, allMinimized, key));
			}
			strip.SetGroups(tiles);
		}
	}

	/// <summary>Bring a group's windows to the front</summary>
	public void GroupClicked(StripGroupTile tile)
	{
		if (!_groups.TryGetValue(tile.Id, out var g)) return;
		var boxes = BoxesOf(g);
		var before = new List<StripPlacement>();
		foreach (var (index, window) in MembersOf(g.Id))
		{
			// A window whose box index is past the current number of boxes is left where it is.
			if (index >= boxes.Count) continue; // the shape was changed without it having been redone
			var was = StripWindows.PlacementOf(window);
			if (was is null) continue; // it closed since the strip last looked
			before.Add(was);
			if (StripWindows.IsMinimized(window)) StripWindows.Restore(window);
			StripWindows.PlaceFrame(window, boxes[index]);
			// Remember the frame it actually got
			if (WindowPictures.VisibleFrame(window) is { } got && _inBox.TryGetValue(window, out var where))
				_inBox[window] = where with { Frame = got };
		}
		RaiseBoxed(g.Device, MembersOf(g.Id).Select(m => m.Window).FirstOrDefault(), g.Id);
		Push(L.T("Grid brought to the front"), before);
		AppLog.Info($"Strip: grid {g.Id} ({StripGrid.Name(g.Tracks.Shape)}) brought to the front, {before.Count} window(s)");
		Refresh();
	}

	/// <summary>Edit the grid behind a tile on the strip</summary>
	public void EditGroup(StripGroupTile tile) => EditGroup(tile.Id);
}
