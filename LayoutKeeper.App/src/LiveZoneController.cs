using System.Runtime.InteropServices;
using LayoutKeeper.Core;

namespace LayoutKeeper.App;

/// <summary>Shows the zones while a window is dragged and puts it into the one it is dropped in. Dragging a window's border moves the grid divider under it and resizes the windows beside it.</summary>
internal sealed class LiveZoneController : IDisposable
{
    /// <summary>The open Screen Wizard. While its unsaved layout fits the screens, zones are drawn from it.</summary>
    public static ILiveWizard? Wizard { get; set; }

    /// <summary>The grid, and the gaps in pixels, the Screen Wizard's menu last left for the live
    /// zones; null for the settings' own.</summary>
    public static ScreenGrid? GridOverride { get; set; }
    public static int? GapPxOverride { get; set; }
    public static int? LeftGapPxOverride { get; set; }

    private readonly List<ZoneOverlay> _overlays = [];
    private readonly LayoutService _service;
    private readonly Func<bool> _allowed;
    private nint _window;
    private bool _resizing;
    private DragContext? _drag;
    private ResizeContext? _resize;
    private DateTime _lastResize;
    private bool _wizardLive;

    public LiveZoneController(LayoutService service, UnmaximizeWatcher watcher, Func<bool> allowed)
    {
        _service = service;
        _allowed = allowed;
        watcher.MoveSizeStarted += Started;
        watcher.MoveSizeMoved += Moved;
        watcher.MoveSizeEnded += Ended;
    }

    /// <summary>The layout you are working on: the one open in the Screen Wizard right now, or the saved one the screen matches.</summary>
    private (Layout Layout, IReadOnlyList<MonitorMapping> Monitors)? OnScreen()
    {
        _wizardLive = false;
        var monitors = DisplayEnumerator.GetMonitors();
        // A wizard that cannot match the screens is not being tested on the one that is in front of the user — leave zones to the saved layout.
        var wizardLayout = Wizard?.LiveLayout;
        if (wizardLayout is not null && MonitorSetup.Fits(wizardLayout, monitors))
        {
            _wizardLive = true;
            return (wizardLayout, MonitorMapper.Map(wizardLayout.Monitors, monitors));
        }

        var name = _service.ActiveLayout ?? _service.DefaultLayout;
        if (name is null) return null;
        var layout = _service.Layouts.Load(name);
        if (layout is null || !MonitorSetup.Fits(layout, monitors)) return null;
        return (layout, MonitorMapper.Map(layout.Monitors, monitors));
    }

    private void Started(nint hwnd)
    {
        // Any drag or resize left over from a move that never reported its end is dropped before a
        // new one starts.
        Cancel();
        var settings = _service.Settings.Load();
        if (!_allowed()) return;
        if (WindowEnumerator.IsElevated(hwnd)) return;
        var screen = OnScreen();
        if (screen is null) return;
        var (layout, monitors) = screen.Value;
        var open = OnlyForTests(WindowEnumerator.GetOpenWindows());
        var window = open.FirstOrDefault(o => o.Handle == hwnd);
        if (window is null || settings.IsIgnored(window.Snapshot)) return;

        _window = hwnd;

        var (cursorX, cursorY) = LiveInput.Pointer;
        // On a border you move the edge, not the window: the window stays where it is and the neighbours give way.
        var frame = WindowPictures.VisibleFrame(hwnd);
        // A pointer within 10 pixels of a side or the bottom, or 4 of the top, counts as on a
        // border; the top gets less room so a title-bar drag near it still moves the window.
        var edge = frame is { } f ? EdgeAt(f, cursorX, cursorY) : null;
        if (edge is null)
        {
            var lossy = LiveZones.AnySnapsWithoutShift(layout);
            if (settings.SnapWhileDragging || lossy)
            {
                var (live, handles) = LiveView(layout, monitors, open, hwnd);
                _drag = new DragContext(live, monitors, open, window, handles.FirstOrDefault(p => p.Value == hwnd).Key, handles,
                    settings.SnapWhileDragging, lossy);
            }
            return;
        }

        if (!settings.ResizeNeighbours || frame is not { } far) return;
        // The monitor is the one holding the centre of the frame, so a window that overlaps two
        // screens belongs to just one of them.
        var (cx, cy) = ((far.Left + far.Right) / 2, (far.Top + far.Bottom) / 2);
        var monitor = monitors.FirstOrDefault(m => !m.IsFallback && cx >= m.Target.Bounds.Left &&
            cx < m.Target.Bounds.Right && cy >= m.Target.Bounds.Top && cy < m.Target.Bounds.Bottom);
        if (monitor is null) return;
        var setup = ScreenWizard.SetupOf(layout, monitor.Saved.DeviceName);
        if (setup?.Grid is not { } grid || setup.Locked) return;

        var area = monitor.Target.WorkArea;
        var gap = ScreenWizard.ScaledGap(setup.Gap, monitor.Target);
        // Frames count as in a zone within 16 pixels at 96 DPI, scaled with the monitor; at 150 %
        // that is 24 pixels.
        var gridded = (int)Math.Round(16 * Scale(monitor.Target));
        // Only an edge that runs along a grid divider moves it; a border on the outer edge of the
        // work area gives no divider and leaves the resize to Windows alone.
        if (LiveZones.ZoneOfResizing(grid, area, gap, far, gridded, edge.Value.Vertical, edge.Value.FarSide) is not { } zone) return;
        if (LiveZones.DividerOf(grid, grid.Zones[zone], edge.Value.Vertical, edge.Value.FarSide) is not { } divider) return;

        var matches = WindowMatcher.Match(layout.Windows, open);

        // A window's saved entry, or the window as it stands when the layout has none, put in the given zone of this monitor.
        WindowSnapshot InZone(OpenWindow candidate, int z) =>
            (matches.FirstOrDefault(m => m.Open?.Handle == candidate.Handle)?.Saved ?? candidate.Snapshot) with
            {
                Zone = z, MonitorDeviceName = monitor.Saved.DeviceName, State = WindowState.Normal, RestoreToMaximized = false,
            };

        // Every gridded window on the monitor, by the zone it lives in where the user left it. Read once, before the first move, so the order does not shift under it.
        var neighbours = new List<(WindowSnapshot, OpenWindow)>();
        foreach (var o in open)
        {
            if (o.Handle == hwnd || o.Snapshot.State != WindowState.Normal || settings.IsIgnored(o.Snapshot) ||
                WindowEnumerator.IsElevated(o.Handle)) continue;
            if (WindowPictures.VisibleFrame(o.Handle) is not { } visible) continue;
            if (LiveZones.ZoneOf(grid, area, gap, visible, gridded) is not { } z) continue;
            // The layout may have nothing for this window yet — a fresh monitor, or a match missed — and the window is still placed, in the zone it is in.
            neighbours.Add((InZone(o, z), o));
        }
        var dragged = InZone(window, zone);

        // A divider stops where a window in a zone beside it would go below the minimum size set for it.
        var minimums = LiveZones.Minimums(grid, area, divider.Vertical,
            z => MinimumOf(settings, z == zone ? dragged : neighbours.FirstOrDefault(n => n.Item1.Zone == z).Item1, monitor.Target),
            null);

        _resize = new ResizeContext(layout, monitor, setup, divider, edge.Value.FarSide, window, dragged,
            neighbours, minimums);
        _resizing = true;
    }

    private static IReadOnlyList<OpenWindow> OnlyForTests(IReadOnlyList<OpenWindow> open) => open;

    /// <summary>The layout with each open window put in the zone its frame is in now, and the rest left as saved. Together with each one's handle.</summary>
    private static (Layout Layout, IReadOnlyDictionary<WindowSnapshot, nint> Handles) LiveView(Layout layout, IReadOnlyList<MonitorMapping> monitors, IReadOnlyList<OpenWindow> open, nint dragged)
    {
        // Keyed by reference, because two saved entries can be equal by value and each needs its
        // own handle.
        var handles = new Dictionary<WindowSnapshot, nint>(ReferenceEqualityComparer.Instance);
        var windows = new List<WindowSnapshot>();
        var liveOf = WindowMatcher.Match(layout.Windows, open).Where(m => m.Open is not null)
            .ToDictionary(m => (object)m.Saved, m => m.Open!, ReferenceEqualityComparer.Instance);
        foreach (var s in layout.Windows)
        {
            // Saved windows with nothing open for them stay in the view as saved, so their zones
            // still read as taken.
            if (!liveOf.TryGetValue(s, out var o)) { windows.Add(s); continue; }
            var snap = s;
            if (o.Snapshot.State == WindowState.Normal && WindowPictures.VisibleFrame(o.Handle) is { } frame)
            {
                var (cx, cy) = ((frame.Left + frame.Right) / 2, (frame.Top + frame.Bottom) / 2);
                var monitor = monitors.FirstOrDefault(m => !m.IsFallback && cx >= m.Target.Bounds.Left &&
                    cx < m.Target.Bounds.Right && cy >= m.Target.Bounds.Top && cy < m.Target.Bounds.Bottom);
                var setup = monitor is null ? null : ScreenWizard.SetupOf(layout, monitor.Saved.DeviceName);
                if (monitor is not null && setup?.Grid is { } grid &&
                    LiveZones.ZoneOf(grid, monitor.Target.WorkArea, ScreenWizard.ScaledGap(setup.Gap, monitor.Target),
                        frame, (int)Math.Round(16 * Scale(monitor.Target))) is { } zone)
                    snap = s with { Zone = zone, MonitorDeviceName = monitor.Saved.DeviceName,
                        State = WindowState.Normal, RestoreToMaximized = false };
                // A window that stands in no zone no longer holds the one it was saved in; only the dragged window keeps it.
                else if (s.Zone is not null && o.Handle != dragged) snap = s with { Zone = null };
            }
            windows.Add(snap);
            handles[snap] = o.Handle;
        }
        return (layout with { Windows = windows }, handles);
    }

    /// <summary>
    /// A DPI of zero or less is taken as 96, a scale of 1.
    /// </summary>
    private static double Scale(MonitorSnapshot m) => (m.Dpi > 0 ? m.Dpi : 96) / 96.0;

    /// <summary>Which border of the frame the pointer is on, if any.</summary>
    private static (bool Vertical, bool FarSide)? EdgeAt(Rect frame, int x, int y)
    {
        if (Math.Abs(x - frame.Right) <= 10) return (true, true);
        if (Math.Abs(x - frame.Left) <= 10) return (true, false);
        if (Math.Abs(y - frame.Bottom) <= 10) return (false, true);
        if (Math.Abs(y - frame.Top) <= 4) return (false, false);
        return null;
    }

    private void Moved(nint hwnd)
    {
        if (hwnd != _window) return;
        if (_drag is { } drag)
        {
            if (ModeOf(drag) is { } mode) ShowOverlays(drag, mode);
            else HideOverlays();
            return;
        }
        // Neighbours are placed at most once every 40 ms while the border moves, so each step does
        // not move every window on the monitor.
        if (_resize is { } resize && DateTime.UtcNow - _lastResize > TimeSpan.FromMilliseconds(40))
        {
            _lastResize = DateTime.UtcNow;
            ResizeNeighbours(resize, final: false);
        }
    }

    private void Ended(nint hwnd)
    {
        if (hwnd != _window) return;
        var drag = _drag;
        var resize = _resize;
        var mode = drag is null ? null : ModeOf(drag);
        // A target is only taken while an overlay is showing, so a release the user saw no zone
        // for never snaps.
        var target = mode is not null && _overlays.Any(o => o.Visible) ? Target(drag, mode.Value) : null;
        Cancel();
        // The snap runs 120 ms after the drop, on a UI timer, so it lands after Windows has
        // finished its own handling of the move; the target is read before Cancel because Cancel
        // hides the overlays it depends on.
        if (drag is not null && target is not null) After(120, () => Snap(drag, target));
        // Cancel has just cleared _resize, so this holds for any drop that ended a resize; the
        // final placement waits 60 ms so the dragged window's last size has been applied before
        // its frame is read.
        if (resize is not null && _resize is null)
        {
            After(60, () => ResizeNeighbours(resize, final: true));
        }
    }

    private static void After(int milliseconds, Action action)
    {
        var timer = new System.Windows.Forms.Timer { Interval = milliseconds };
        timer.Tick += (_, _) =>
        {
            timer.Dispose();
            action();
        };
        timer.Start();
    }

    private void Cancel()
    {
        _drag = null;
        _resize = null;
        _resizing = false;
        _window = IntPtr.Zero;
        HideOverlays();
    }

    /// <summary>Shift is the Windows drop that ignores the grid; a plain release only counts where this app would have put a window anyway.</summary>
    private enum DragMode
    {
        Shift,
        Plain,
    }

    private static DragMode? ModeOf(DragContext drag)
    {
        if (LiveInput.EscapeDown) return null;
        // With Shift held a drop only counts when the Shift drop is on; Ctrl holds back a plain
        // drop so the window can be put anywhere.
        if (LiveInput.ShiftDown) return drag.ShiftAllowed ? DragMode.Shift : null;
        return drag.PlainAllowed && !LiveInput.CtrlDown ? DragMode.Plain : null;
    }

    private bool SnapsPlain(DragContext drag, MonitorMapping m) => LiveZones.SnapsWithoutShift(drag.Layout, m.Saved.DeviceName);

    /// <summary>Where the dragged window would land on this monitor, if that means anything: a zone of its grid, the free space around the pointer, or nothing.</summary>
    private DropTarget? Target(DragContext drag, DragMode mode)
    {
        if (drag is null) return null;
        var (x, y) = LiveInput.Pointer;
        var monitor = drag.Monitors.FirstOrDefault(m => !m.IsFallback && x >= m.Target.Bounds.Left && x < m.Target.Bounds.Right &&
            y >= m.Target.Bounds.Top && y < m.Target.Bounds.Bottom);
        if (monitor is null || (mode == DragMode.Plain && !SnapsPlain(drag, monitor))) return null;
        var setup = ScreenWizard.SetupOf(drag.Layout, monitor.Saved.DeviceName);
        // A locked monitor still counts as a target, so the drop is taken, but Snap then places
        // nothing there.
        if (setup?.Locked == true) return new DropTarget(monitor, null, null, true);
        if (setup?.Grid is { } grid)
        {
            return LiveZones.ZoneAt(grid, monitor.Target.WorkArea, ScreenWizard.ScaledGap(setup.Gap, monitor.Target), x, y) is { } zone
                ? new DropTarget(monitor, zone, null, false) : null;
        }
        // A monitor without a grid free-forms: the window goes into the largest free space around the pointer.
        var others = drag.Open.Where(o => o.Handle != drag.Window.Handle && o.Snapshot.State == WindowState.Normal &&
            string.Equals(o.Snapshot.MonitorDeviceName, monitor.Target.DeviceName, StringComparison.OrdinalIgnoreCase))
            .Select(o => WindowPictures.VisibleFrame(o.Handle)).OfType<Rect>().ToList();
        // Only normal windows on this monitor count as taken space; minimized and maximized ones
        // do not bound the gap.
        return LiveZones.LargestGap(monitor.Target.WorkArea, others, x, y) is not { } gap ? null : new DropTarget(monitor, null, gap, false);
    }

    private void ShowOverlays(DragContext drag, DragMode mode)
    {
        var target = Target(drag, mode);
        foreach (var mapping in drag.Monitors.Where(m => !m.IsFallback))
        {
            // In plain mode a monitor that does not snap without Shift shows no zones, and any
            // overlay already on it is hidden.
            if (mode == DragMode.Plain && !SnapsPlain(drag, mapping))
            {
                _overlays.FirstOrDefault(o => o.MonitorName == mapping.Target.DeviceName)?.Hide();
                continue;
            }
            var overlay = _overlays.FirstOrDefault(o => o.MonitorName == mapping.Target.DeviceName);
            if (overlay is null)
            {
                overlay = new ZoneOverlay(mapping.Target.DeviceName);
                _overlays.Add(overlay);
            }
            var setup = ScreenWizard.SetupOf(drag.Layout, mapping.Saved.DeviceName);
            // Windows already in a zone are named in it, so the user can see which zone is taken.
            var occupants = drag.Layout.Windows
                .Where(w => w.Zone is not null && string.Equals(w.MonitorDeviceName, mapping.Saved.DeviceName, StringComparison.OrdinalIgnoreCase))
                .GroupBy(w => w.Zone!.Value)
                .ToDictionary(g => g.Key, g => g.First().Label ?? ShellApps.NameOf(g.First()));
            // The zone or gap the pointer is in is drawn as the drop target.
            var t = target?.Monitor == mapping ? target : null;
            overlay.ShowFor(mapping.Target, setup, occupants, t?.Zone, t?.Gap);
        }
    }

    private void HideOverlays()
    {
        foreach (var overlay in _overlays) overlay.Hide();
    }

    private void Snap(DragContext drag, DropTarget target)
    {
        // The window may have closed in the delay after the drop.
        if (target.Locked || !WindowEnumerator.Exists(drag.Window.Handle)) return;
        var open = WindowEnumerator.GetOpenWindows();
        var window = open.FirstOrDefault(o => o.Handle == drag.Window.Handle);
        if (window is null) return;
        var live = _service.Settings.Load().WizardAutoSave;
        var name = Path.GetFileName(window.Snapshot.ProcessPath);

        if (target.Gap is { } gap)
        {
            var border = WindowEnumerator.FrameBorderOf(window.Handle) ?? FrameBorder.Default(target.Monitor.Target.Dpi);
            // A window not in the layout is placed from what it is now, in the gap, with no zone.
            var snap = (drag.Saved ?? window.Snapshot) with
            {
                Zone = null,
                MonitorDeviceName = target.Monitor.Saved.DeviceName,
                State = WindowState.Normal,
                RestoreToMaximized = false,
                NormalBounds = WindowPlacer.Translate(ScreenWizard.NormalBoundsFor(gap, border, target.Monitor.Target),
                    target.Monitor.Target, target.Monitor.Saved),
            };
            LayoutRestorer.PlaceOne(drag.Layout, snap, window);
            AppLog.Info($"Live zones: {name} into the gap on {target.Monitor.Target.DeviceName}");
            if (_wizardLive) Wizard?.LiveMovedFree(window.Handle, target.Monitor.Saved.DeviceName, snap.NormalBounds!);
            else if (live && drag.Saved is not null) Save(drag.Layout with { Windows = [.. drag.Layout.Windows.Select(w => ReferenceEquals(w, drag.Saved) ? snap : w)] });
            return;
        }
        int zone;
        if (target.Zone is not { } z) return;
        zone = z;

        var before = drag.Layout;
        // When the window is not in the layout, its current snapshot is put on the target monitor
        // and dropped in.
        var next = LiveZones.Snap(before, drag.Saved, drag.Saved ?? drag.Window.Snapshot with
        {
            MonitorDeviceName = target.Monitor.Saved.DeviceName,
        }, target.Monitor.Saved, zone, out var swapped);
        // The window now in the target zone is the dragged one, since the displaced one has moved
        // out of it.
        var moved = next.Windows.First(w => w.Zone == zone &&
            string.Equals(w.MonitorDeviceName, target.Monitor.Saved.DeviceName, StringComparison.OrdinalIgnoreCase));
        LayoutRestorer.PlaceOne(next, moved, window);
        PlaceAgainLater(next, moved, window.Handle);
        if (swapped is not null)
        {
            // The window that sat in the zone is put back through the layout as it now stands.
            var displaced = drag.Layout.Windows.FirstOrDefault(w => !ReferenceEquals(w, drag.Saved) && w.Zone == zone &&
                string.Equals(w.MonitorDeviceName, target.Monitor.Saved.DeviceName, StringComparison.OrdinalIgnoreCase));
            var handle = displaced is not null && drag.Handles.TryGetValue(displaced, out var h) ? h : 0;
            var displacedWindow = handle == IntPtr.Zero ? null : open.FirstOrDefault(o => o.Handle == handle);
            // An elevated window is not moved.
            if (displacedWindow is not null && !WindowEnumerator.IsElevated(displacedWindow.Handle))
            {
                LayoutRestorer.PlaceOne(next, swapped, displacedWindow);
                PlaceAgainLater(next, swapped, displacedWindow.Handle);
            }
        }
        AppLog.Info($"Live zones: {name} snapped into zone {zone + 1} on {target.Monitor.Target.DeviceName}{(swapped == null ? "" : ", swapped")}{(_wizardLive ? ", Screen Wizard follows" : live ? ", saved" : "")}");
        if (_wizardLive) Wizard?.LiveSnapped(window.Handle, target.Monitor.Saved.DeviceName, zone);
        else if (live && drag.Saved is not null) Save(next);
    }

    /// <summary>Windows resizes a window when it has to move it between monitors whose scaling differs, after the drop; once more when that has settled, so it ends where it was dropped.</summary>
    private static void PlaceAgainLater(Layout layout, WindowSnapshot saved, nint handle)
    {
        After(700, () =>
        {
            var open = WindowEnumerator.GetOpenWindows().FirstOrDefault(o => o.Handle == handle);
            if (open is null) return;
            if (LayoutRestorer.PlaceOne(layout, saved, open).Outcome == RestoreOutcome.Restored)
                AppLog.Info($"Live zones: {Path.GetFileName(open.Snapshot.ProcessPath)} was moved again after the drop (Windows' Snap); put back in its zone");
        });
    }

    /// <summary>Fires once a layout changed live has been saved.</summary>
    public event Action<Layout>? Saved;

    /// <summary>Saves a layout changed live, dropping its backup first.</summary>
    private void Save(Layout layout)
    {
        // The backup is dropped before the save, so a live change is not undone by an older
        // backup.
        _service.Layouts.DeleteBackup(layout.Name);
        var saved = layout with { SavedAt = DateTimeOffset.Now };
        _service.Layouts.Save(saved);
        Saved?.Invoke(saved);
    }

    /// <summary>
    /// Moves the divider to the dragged edge of the window and puts the windows in the zones beside it back against the moved grid. At the drop the dragged window is placed too, and the grid goes to the open Screen Wizard, or is saved when auto-save is on.
    /// </summary>
    private void ResizeNeighbours(ResizeContext resize, bool final)
    {
        if (WindowPictures.VisibleFrame(resize.Window.Handle) is not { } frame) return;
        var area = resize.Monitor.Target.WorkArea;
        var position = resize.Divider.Vertical
            ? (resize.FarSide ? frame.Right : frame.Left)
            : (resize.FarSide ? frame.Bottom : frame.Top);
        // The divider goes where the dragged edge is, as a share of the work area: an edge at 960
        // on a work area from 0 that is 1920 wide gives 0.5. A width of zero is read as 1 so the
        // division cannot fail.
        var ratio = resize.Divider.Vertical
            ? (double)(position - area.Left) / Math.Max(1, area.Width)
            : (double)(position - area.Top) / Math.Max(1, area.Height);
        // Clamped where a window beside the divider has a minimum size.
        resize.Grid = LiveZones.MoveDivider(resize.Setup.Grid, resize.Divider, ratio, resize.Minimums, false);
        // The neighbours are put back against the layout with the moved grid.
        var next = resize.Layout with
        {
            Grids = [.. resize.Layout.Grids.Select(g => ReferenceEquals(g, resize.Setup) ? g with { Grid = resize.Grid } : g)],
        };
        foreach (var (saved, open) in resize.Neighbours)
        {
            LayoutRestorer.PlaceOne(next, saved, open);
        }
        if (!final) return;
        // At the drop the dragged window is put into its zone as well.
        if (WindowEnumerator.GetOpenWindows().FirstOrDefault(o => o.Handle == resize.Window.Handle) is { } dragged)
            LayoutRestorer.PlaceOne(next, resize.Dragged, dragged);
        var live = _service.Settings.Load().WizardAutoSave;
        AppLog.Info($"Live zones: divider moved on {resize.Monitor.Target.DeviceName}{(_wizardLive ? ", Screen Wizard follows" : live ? ", saved" : "")}");
        if (_wizardLive) Wizard?.LiveGridChanged(resize.Monitor.Saved.DeviceName, resize.Grid);
        else if (live) Save(next);
    }

    public bool Busy => _resizing || _drag is not null;

    public void Dispose()
    {
        foreach (var overlay in _overlays) overlay.Dispose();
        _overlays.Clear();
    }

    /// <summary>The minimum size set for a window, scaled to the monitor, or nothing when none is set.</summary>
    private static (int, int)? MinimumOf(AppSettings settings, WindowSnapshot? window, MonitorSnapshot monitor)
    {
        if (window is null || !settings.MinimumWindowSizes.TryGetValue(ScreenWizard.MinimumKey(window), out var size) ||
            size is not { Length: 2 }) return null;
        // Sizes are stored at 96 DPI and a value that is not a pair is ignored; 400 by 300 at 144
        // DPI gives 600 by 450.
        return ((int)(size[0] * Scale(monitor)), (int)(size[1] * Scale(monitor)));
    }

    private sealed record DragContext(Layout Layout, IReadOnlyList<MonitorMapping> Monitors, IReadOnlyList<OpenWindow> Open,
        OpenWindow Window, WindowSnapshot? Saved, IReadOnlyDictionary<WindowSnapshot, nint> Handles,
        bool ShiftAllowed, bool PlainAllowed);

    private sealed record ResizeContext(Layout Layout, MonitorMapping Monitor, ScreenSetup Setup, Divider Divider,
        bool FarSide, OpenWindow Window, WindowSnapshot Dragged,
        IReadOnlyList<(WindowSnapshot Saved, OpenWindow Open)> Neighbours, IReadOnlyList<double> Minimums)
    {
        /// <summary>The grid behind the dragged window as it has been moved so far, while the drag is still on.</summary>
        public ScreenGrid Grid { get; set; } = Setup.Grid!;
    }

    private sealed record DropTarget(MonitorMapping Monitor, int? Zone, Rect? Gap, bool Locked);
}
