using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Text.Json;
using System.Text.Json.Serialization;
using LayoutKeeper.Core;
using LayoutKeeper.Core.Strip;
using static LayoutKeeper.Core.Strip.StripLive;

namespace LayoutKeeper.App;

/// <summary>The strip's one brain, built once at startup: every strip, every gesture, one undo. The
/// forms only paint and point.</summary>
internal sealed partial class StripController : IDisposable
{
    private static readonly TimeSpan StillAge = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan OutOfBoxDelay = TimeSpan.FromSeconds(1.2);

    /// <summary>Kept grids: which grid each screen has, what it is cut to, what sits in it.</summary>
    private static readonly JsonSerializerOptions GroupJson = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    private sealed partial record UndoStep(string What, IReadOnlyList<StripPlacement> Before, Action? Then = null);

    private void SaveGroups()
    {
        // Stopping the timer first means one pending save runs once, not again on the next tick.
        _saveGroups.Stop();
        try
        {
            // Only windows still open are kept; a grid whose members have all closed is dropped,
            // so the file never holds an empty grid.
            var open = Windows(_host.Service).ToDictionary(o => o.Handle);
            var keep = _groups.Values.Select(g => new SavedGroup(
                g.MonitorKey, g.Tracks.Shape, [.. g.Tracks.Columns],
                [.. g.Tracks.Rows.Select(r => (double[])[.. r])], g.Gap, g.Margin,
                [.. MembersOf(g.Id).Where(m => open.ContainsKey(m.Window)).Select(m =>
                    new SavedMember(m.Box, open[m.Window].Snapshot))],
                g.Tracks.RowMajor)).Where(g => g.Members.Count > 0).ToList();
            Directory.CreateDirectory(AppPaths.DataDirectory);
            var partial = GroupsFile + ".tmp";
            File.WriteAllText(partial, System.Text.Json.JsonSerializer.Serialize(keep, GroupJson));
            // The grid file is written to a side file first and then moved over the real one, so a
            // failed or interrupted write leaves the previous grids readable instead of a
            // half-written file.
            File.Move(partial, GroupsFile, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppLog.Error("Strip: couldn't keep the grids", ex);
        }
    }

    private void LoadGroups()
    {
        _groupsLoaded = true;
        // The save timer is wired here, after loading starts, so no save can overwrite the file
        // before the kept grids are read from it.
        _saveGroups.Tick += (_, _) => SaveGroups();
        List<SavedGroup>? saved = null;
        try
        {
            if (File.Exists(GroupsFile))
                saved = System.Text.Json.JsonSerializer.Deserialize<List<SavedGroup>>(File.ReadAllText(GroupsFile), GroupJson);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            AppLog.Error("Strip: couldn't read the kept grids", ex);
        }
        // A missing, unreadable or empty file just means no grids come back; nothing else in
        // loading depends on it.
        if (saved is not { Count: > 0 }) return;
        var open = Windows(_host.Service);
        // Windows already in a box are taken, and each restored window is added as it is placed,
        // so one window never lands in two grids.
        var taken = new HashSet<nint>(_inBox.Keys);
        var restored = 0;
        foreach (var sg in saved)
        {
            if (sg?.Members is null) continue;
            var screen = _monitors.FirstOrDefault(m => string.Equals(KeyOf(m), sg.MonitorKey, StringComparison.OrdinalIgnoreCase));
            if (screen is null) continue;
            // Saved column and row sizes are used only when their orientation still matches the
            // shape's; otherwise the shape's default tracks are used. Negative gap or margin read
            // from the file is clamped to zero.
            var g = new GroupInfo(++_gridSession, screen.DeviceName, sg.MonitorKey,
                sg.RowMajor == GridTracks.RowsFirst(sg.Shape)
                    ? GridTracks.From(sg.Shape, sg.Columns, sg.Rows) : GridTracks.For(sg.Shape),
                Math.Max(0, sg.Gap), Math.Max(0, sg.Margin));
            var boxes = BoxesOf(g);
            var unheld = open.Where(o => !taken.Contains(o.Handle)).ToList();
            var matched = WindowMatcher.Match(sg.Members.Select(x => x.Window).ToList(), unheld);
            for (var i = 0; i < matched.Count; i++)
            {
                // A match with no open window, or a box number beyond what this grid has, is
                // skipped rather than failing the whole grid.
                var o = matched[i].Open; if (o is null || sg.Members[i].Box >= boxes.Count) continue;
                var frame = boxes[sg.Members[i].Box];
                var real = WindowPictures.VisibleFrame(o.Handle);
                // A window that has moved out of its box since the last run is left alone; a
                // minimized one has no usable frame, so it is restored into the box anyway.
                if (!StripWindows.IsMinimized(o.Handle) && !StripBoxes.StillInBox(frame, real, false)) continue;
                taken.Add(o.Handle);
                _inBox[o.Handle] = (g.Device, sg.Members[i].Box, real ?? frame, SimpleMapForm.AppName(o.Snapshot), g.Id);
            }
            // A grid comes back only if at least one window was put in it.
            if (MembersOf(g.Id).Count > 0)
            {
                _groups[g.Id] = g;
                restored++;
            }
        }
        AppLog.Info($"Strip: {restored} kept grid(s) back");
    }

    /// <summary>The windows that go into what is suggested, in the order they would sit: the grid's
    /// own first, then whatever will fill it, in the order the screen has them.</summary>
    private List<OpenWindow> WindowsForGrid(string device, StripForm strip, out int? gridId)
    {
        gridId = GridOfScreen(device);
        var ofGrid = gridId is int id ? MembersOf(id).Select(x => x.Window).ToList() : [];
        // Windows already boxed are left out, so the grid's own members are not counted twice.
        var onScreen = strip.Items.Where(i => !_inBox.ContainsKey(i.Handle)).ToList();
        var others = StripMath.AutoFill(onScreen.Select(i => (i.Handle, i.Minimized)).ToList(), onScreen.Count);
        var closed = _lastOpen.Keys.ToHashSet();
        return GridSuggest.RealWindows(others, ofGrid, closed).Select(h => _lastOpen[h]).ToList();
    }

    /// <summary>Walks every strip's suggestion list. Refresh runs a lot and comes from unrelated
    /// places - a window opening on another screen is enough - but the grids rarely change, and
    /// rebuilding the cards each time starts the screen's capture over again and they flash until it
    /// has a frame. So a screen's cards are the same test as everything else: nothing inside its box
    /// has moved, and the same windows are there.</summary>
    private void RefreshSuggestions()
    {
        foreach (var (device, strip) in _strips)
        {
            var screen = Monitor(device);
            var windows = WindowsForGrid(device, strip, out var gridId);
            var shownGrid = gridId is int id && _groups.TryGetValue(id, out var g) ? g.Tracks.Shape : (GridShape?)null;
            var off = !_settings.SuggestGrids || screen is null ||
                      string.Equals(_grid?.Device, device, StringComparison.OrdinalIgnoreCase) || windows.Count < 2;
            var area = screen is null ? default : FillAreaOf(screen);
            var key = off ? "-" : $"{area}|{shownGrid}|" + string.Join(",",
                windows.Select(o => $"{o.Handle:X}{(StripWindows.IsMinimized(o.Handle) ? "m" : "")}"));
            // The key holds the fill area, the shown grid and each window with its minimized
            // state; cards are rebuilt only when it changes, which keeps the capture from
            // restarting. A screen that is off gets "-" so it too is set only once.
            if (_suggestKey.TryGetValue(device, out var was) && was == key) continue;
            _suggestKey[device] = key;
            if (off) { strip.SetSuggestions([], area); continue; }
            var minimums = windows.Select(o => MinimumFor(o.Snapshot, screen!)).ToList();
            var suggested = GridSuggest.ForScreen(windows.Count, shownGrid, area, minimums);
            strip.SetSuggestions(suggested.Select(s => (s.Shape,
                (IReadOnlyList<string>)[.. windows.Take(StripGrid.Boxes(s.Shape, area).Count).Select(o => SimpleMapForm.AppName(o.Snapshot))],
                s.Current)).ToList(), area);
        }
    }

    public void ApplySuggestion(StripForm s, GridShape shape)
    {
        HideSuggestionHover();
        // Nothing is applied while a grid is open for editing.
        if (_grid is not null) return;
        var device = s.Device;
        var windows = WindowsForGrid(device, s, out var gridId);
        // Choosing the shape the screen already has opens that grid for editing instead of
        // rebuilding it.
        if (gridId is int id && _groups.TryGetValue(id, out var kept) && kept.Tracks.Shape == shape) { EditGroup(id); return; }
        AppLog.Info($"Strip: suggested grid {shape} applied on {device}" + (gridId is null ? "" : $" (was {StripGrid.Name(_groups[gridId.Value].Tracks.Shape)})"));
        // The undo snapshot covers every window on the screen, every window about to be placed and
        // every boxed window, so undo can put all of them back.
        var before = Windows(_host.Service).Where(o => string.Equals(o.Snapshot.MonitorDeviceName, device, StringComparison.OrdinalIgnoreCase))
            .Select(o => o.Handle).Concat(windows.Select(o => o.Handle))
            .Concat(_inBox.Where(b => b.Value.Device.Equals(device, StringComparison.OrdinalIgnoreCase)).Select(b => b.Key)).Distinct()
            .Select(StripWindows.PlacementOf).OfType<StripPlacement>().ToList();
        var inBoxBefore = _inBox.Where(b => b.Value.Device.Equals(device, StringComparison.OrdinalIgnoreCase))
                                .ToDictionary(b => b.Key, b => b.Value);
        var groupsBefore = _groups.Values.Where(g => g.Device.Equals(device, StringComparison.OrdinalIgnoreCase)).ToList();
        // Steps pushed while the grid was shown are trimmed back to this depth below, leaving one
        // undo step for the whole apply.
        var root = _undo.Count;
        ShowGrid(s, shape, autoPlace: false);
        var entering = _grid;
        // ShowGrid can refuse; it has already told the user why.
        if (entering is null) return;   // whatever stopped it was already said
        var put = 0;
        // Windows beyond the grid's box count stay on the strip; only windows that really landed
        // in the new grid count as placed.
        for (var i = 0; i < windows.Count && i < entering.Boxes.Count; i++)
        {
            PutInBox(ItemOf(windows[i]), i, false, []);
            if (_inBox.TryGetValue(windows[i].Handle, out var b) && b.Grid == entering.Id) put++;
        }
        // These windows now sit in the new grid, so this screen's old grid goes: keeping it would make
        // the next refresh suggest the screen's own grid back to it.
        var gid = entering.Id;
        if (gridId is int old)
        {
            foreach (var h in _inBox.Where(b => b.Value.Grid == old).Select(b => b.Key).ToList()) _inBox.Remove(h);
            _groups.Remove(old);
        }
        RaiseBoxed(device, windows.Count > 0 ? windows[0].Handle : 0, gid);
        CloseGrid();
        SaveGroupsSoon();
        _undo.TrimTo(root);
        _undo.Push(new UndoStep(L.T("Grid applied"), before, () =>
        {
            // Undo removes what is in this screen's current grid and puts back exactly what the
            // previous grid held: another grid stays another grid, and an earlier suggested layout is
            // not resurrected just because it happened to be on the stack.
            foreach (var h in _inBox.Where(b => b.Value.Device.Equals(device, StringComparison.OrdinalIgnoreCase)).Select(b => b.Key).ToList()) _inBox.Remove(h);
            // A window closed since the apply is not put back; the others keep their old box but
            // with their current frame when one can be read.
            foreach (var (h, b) in inBoxBefore) if (WindowEnumerator.Exists(h)) _inBox[h] = b with { Frame = WindowPictures.VisibleFrame(h) ?? b.Frame };
            foreach (var g in _groups.Values.Where(g => g.Device.Equals(device, StringComparison.OrdinalIgnoreCase)).ToList()) _groups.Remove(g.Id);
            foreach (var g in groupsBefore) _groups[g.Id] = g;
            SaveGroupsSoon();
        }));
        AppLog.Info($"Strip: grid {StripGrid.Name(shape)} applied: {put} window(s) placed, {Math.Max(0, windows.Count - put)} left on the strip");
        SimpleToast.ShowAt(ToastPlace(s), L.T("Grid applied"), 6000,
            (L.T("Undo"), () => Undo()), (L.T("Edit"), () => EditGroup(gid)));
        // Refreshing after placement lets the strip drop the windows now in boxes.
        Refresh();   // those windows have just left the strip
    }

    /// <summary>Every grid pattern for this one screen, under its own button.</summary>
    public void ShowMoreGrids(StripForm s, Rectangle link) => ShowGridPicker(s, s.RectangleToScreen(link));

    public void ShowSuggestionHover(StripForm strip, Rectangle suggestion, GridShape shape,
        IReadOnlyList<string> apps, Rect area, bool active)
    {
        // The hover is not shown during a drag or while a menu is open, so it never covers what
        // the user is handling.
        if (_previewDragging || _stripDragging || _menusOpen > 0) return;
        HideHover();
        _suggestHover ??= new StripSuggestionPopup();
        _suggestHover.ShowFor(suggestion, strip.Edge, Screen.FromHandle(strip.Handle).WorkingArea,
                              shape, apps, area, active);
    }

    public void HideSuggestionHover() => _suggestHover?.HidePopup();

}
