using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using LayoutKeeper.Core;
using LayoutKeeper.Core.Strip;

namespace LayoutKeeper.App;

/// <summary>Keeps a strip on every screen, one per monitor, with a picture for each of that screen's windows.</summary>
internal sealed partial class StripController : IDisposable
{
    private readonly IStripHost _host;
    private StripWatcher _watcher;
    private bool _capturing;
    private readonly System.Windows.Forms.Control _ui = new();                       // marshals work to the UI thread
    private readonly Dictionary<string, StripForm> _strips = new(StringComparer.OrdinalIgnoreCase);
    private readonly System.Windows.Forms.Timer _refresh = new() { Interval = 2000 };              // catches anything missed
    private readonly System.Windows.Forms.Timer _soon = new() { Interval = 250 };                  // once after a burst of changes
    private readonly System.Windows.Forms.Timer _capture = new() { Interval = 700 };               // a still of what is on a screen
    private readonly Dictionary<nint, (Bitmap Image, DateTime At)> _stills = new();                       // nothing on the desktop, waiting for a picture
    private readonly Dictionary<nint, DateTime> _triedAt = new();                                  // when we decided it could not be pictured
    private Dictionary<nint, OpenWindow> _lastOpen = new();                                          // the windows as the last list saw them
    private readonly System.Windows.Forms.Timer _focus = new() { Interval = 250 };                 // looks for the window in front
    private readonly System.Windows.Forms.Timer _rebuild = new() { Interval = 1500 };              // redo the strips
    private readonly System.Windows.Forms.Timer _reposition = new() { Interval = 250 };            // a little time to settle before moving anything
    private readonly StripUndo<UndoStep> _undo = new();                                           // what can be undone and the one that can be redone
    private readonly Dictionary<nint, StripPlacement> _beforeFill = new();                         // each window's place before filling the space, to undo it
    private Dictionary<string, List<nint>> _order = new(StringComparer.OrdinalIgnoreCase);          // each strip's windows, in the order chosen
    private IReadOnlyList<MonitorSnapshot> _monitors = Array.Empty<MonitorSnapshot>();
    private StripSettings _settings = new();
    private bool _disposed;
    private int _gridSession;                                                    // marks this run of the grid, so a run slower than the key repeat can't pile up
    private DateTime _lastLiveRetile;                                            // when the grid was last re-cut while a divider is dragged
    private readonly Dictionary<string, GridTracks> _tracksOf = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<nint, (int Width, int Height)> _minimumOf = new();
    // A strip whose window is being dragged: where it is, and what to set it to.
    private readonly Dictionary<nint, (string Device, int Box, Rect Frame, string App, int Grid)> _inBox = new();
    private readonly HashSet<nint> _lifted = new();                                        // the pictures moved into the grid, by handle
    private readonly List<Form> _liftedForms = new();                                      // the same pictures, for the end of it
    private readonly HashSet<nint> _learned = new();                                       // the ones that already know they are in a grid
    private readonly Dictionary<nint, DateTime> _outSince = new();                                 // when each member was last not on a screen this grid covers
    private readonly HashSet<nint> _maximizedMembers = new();                          // windows that were maximized at some point while on the desktop
    private readonly Dictionary<nint, StripPlacement> _placedFrom = new();             // where each window was when the session began
    private GridSession _grid;
    private nint _foreground = IntPtr.Zero;
    private bool _previewDragging;                               // the mouse is on a preview
    private bool _stripDragging;                                 // a strip is being dragged
    private int _menusOpen;                                      // a menu is open: a menu closing must not hide the grid or refresh
    private StripGhost _ghost;                                   // the rectangle shown while a preview is dragged
    private StripHoverPopup _hover;                              // the window preview shown while the mouse rests on a strip
    private StripZonesOverlay _zones;                            // the other screens' strips, dimmed, only while a preview is dragged
    private bool _dividerDragging;                               // the mouse is on a divider between two splits
    private (double Fraction, int Position) _grab;               // where on it the drag began
    private StripGhost _boxGhost;                                // a faint rounded outline where a strip drawn in one of its set's boxes will come
    private (nint Window, int Splits, Rect Zone, StripPlacement From)? _windowDrag;  // the one window being moved by hand, out of a strip, while here
    private readonly System.Windows.Forms.Timer _windowDragTimer = new() { Interval = 50 };  // asks whether it has been let go
    private readonly Dictionary<int, GroupInfo> _groups = new();       // by number, as shown and matched against the window
    private readonly Dictionary<nint, WindowSnapshot> _memberSnapshot = new(); // what a group's member was last seen on, to find whichever came back
    private readonly HashSet<nint> _selected = new();                          // the strip pictures chosen with a click, for a command to act on together
    private readonly System.Windows.Forms.Timer _saveGroups = new() { Interval = 2000 };      // a little after a change, so several are written as one
    private StripGroupPopup _groupHover;                                       // a group's name, screen and window pictures, on a strip's tab
    private bool _groupsLoaded;                                                // the file is read once, when there are screens for the groups to be on
    private StripSettingsForm _settingsWindow;                                   // open, or nothing: one at a time
    private StripSuggestionPopup _suggestHover;                                // a job's name and its windows, on a strip's tab
    private readonly Dictionary<string, string> _suggestKey = new(StringComparer.OrdinalIgnoreCase); // by strip: what was last offered, for each jobs.json and the screen and the windows

    public StripController(IStripHost host)
    {
        _host = host;
        // Reading the handle forces the marshalling control to create its window on the
        // constructing thread, so later BeginInvoke calls from other threads have a target;
        // without it BeginInvoke would throw.
        _ = _ui.Handle;
    }

    public bool Hidden => _settings.Hidden;

    public bool CanUndo => _undo.CanUndo;

    public void Start()
    {
        _settings = StripSettingsStore.Load() with { Hidden = false };
        _refresh.Tick += (_, _) => Refresh();
        _focus.Tick += (_, _) => FocusChanged();
        _rebuild.Tick += (_, _) => Rebuild();
        _reposition.Tick += (_, _) => { _reposition.Stop(); PositionAll(); };
        Microsoft.Win32.SystemEvents.DisplaySettingsChanged += DisplayChanged;
        Microsoft.Win32.SystemEvents.UserPreferenceChanged += PreferenceChanged;   // the taskbar's shape or place
        _soon.Tick += (_, _) => { _soon.Stop(); Refresh(); };
        _capture.Tick += (_, _) => CaptureNext();
        _watcher = new StripWatcher();
        _watcher.Changed += WindowChanged;
        _watcher.MoveSize += MoveSizeChanged;
        _windowDragTimer.Tick += (_, _) => WindowDragTick();
        Rebuild();
        LoadGroups();
        Refresh();
        _refresh.Start();
        _focus.Start();
        _capture.Start();
        AppLog.Info("Strip: window hooks " + (_watcher.IsWatching ? "on" : "off (looks every 2 s)"));
        AppLog.Info($"Strip: started, {_strips.Count} strip(s), {_settings.All.Edge}{(_settings.KeepSpace ? ", keeps its space" : "")}");
    }

    /// <summary>
    /// SystemEvents raise this on their own thread, so the work is posted to the UI thread, and the
    /// timer is restarted rather than started so a burst of display changes ends in one rebuild 1.5
    /// s after the last.
    /// </summary>
    private void DisplayChanged(object sender, EventArgs e) => _ui.BeginInvoke(() => { _rebuild.Stop(); _rebuild.Start(); });

    /// <summary>Each strip is kept inside the monitor's usable area, not on top of the taskbar.</summary>
    private void PreferenceChanged(object sender, Microsoft.Win32.UserPreferenceChangedEventArgs e)
    {
        if (e.Category is Microsoft.Win32.UserPreferenceCategory.Desktop or Microsoft.Win32.UserPreferenceCategory.General)
            _ui.BeginInvoke(RequestReposition);
    }

    /// <summary>Moves the strips one quiet moment after a change like that — rather than
    /// several of them jumping at once while the shell is still settling.</summary>
    private void RequestReposition()
    {
        _reposition.Stop();
        _reposition.Start();
    }

    private static string KeyOf(MonitorSnapshot m) => m.Id ?? m.DeviceName;

    private MonitorSnapshot Monitor(string device)
        => LayoutKeeper.Core.DisplayEnumerator.GetMonitors().FirstOrDefault(m => string.Equals(m.DeviceName, device, StringComparison.OrdinalIgnoreCase));

    private void Rebuild()
    {
        _rebuild.Stop();
        if (_disposed) return;
        // The grid is closed first, because the strips it uses may be closed or moved under it.
        CloseGrid();                            // a strip being dragged across screens rebuilds under it
        AppBars.RemoveAll();
        // Cleared so that a strip whose registration is refused below shows as free, not as still
        // holding its old edge.
        foreach (var f in _strips.Values) f.ReservedEdge = null;   // re-registered, and if that is refused, free rather than reserved
        _monitors = LayoutKeeper.Core.DisplayEnumerator.GetMonitors();
        // The list is copied before the loop because entries are removed from the dictionary
        // inside it.
        foreach (var device in _strips.Keys.Where(d => !_monitors.Any(m => string.Equals(m.DeviceName, d, StringComparison.OrdinalIgnoreCase))).ToList())
        {
            _strips[device].Close();
            _strips[device].Dispose();
            _strips.Remove(device);
            AppLog.Info($"Strip: {device} gone, its strip removed");
        }
        foreach (var m in _monitors)
        {
            // A kept strip gets its key again, as the monitor's id can change while its device
            // name stays.
            if (_strips.TryGetValue(m.DeviceName, out var existing)) { existing.Key = KeyOf(m); continue; }
            var form = new StripForm(this, m.DeviceName, KeyOf(m));
            _strips[m.DeviceName] = form;
        }
        PositionAll();
        Refresh();
    }

    private void PositionAll()
    {
        MigrateHidden();
        foreach (var s in _strips.Values.ToList()) Position(s);
    }

    private void Position(StripForm s)
    {
        // One that has been disposed — by closing the controller — has no handle to
        // be created, and the calls below would say so instead of going quietly.
        if (_disposed || s.IsDisposed) return;
        // Hide and AppBars need a handle; a strip never shown has none yet.
        if (!s.IsHandleCreated) s.CreateControl();
        if (_settings.Hidden)
        {
            AppBars.Remove(s.Handle);
            s.ReservedEdge = null;
            s.Hide();
            return;
        }
        var monitor = Monitor(s.Device);
        if (monitor is null) return;
        var set = _settings.For(s.Key);
        var thickness = StripMath.FixedThickness(monitor.Dpi);
        var hidden = _settings.HiddenScreens.Contains(s.Key);
        // A strip that is hidden holds no room.
        var reserve = set.Edge != StripEdge.Floating && _settings.KeepSpace && !hidden;
        // A registration that no longer matches, because space is not kept or the edge changed, is
        // dropped before placing so the old reserved area is given back first.
        if (AppBars.IsRegistered(s.Handle) && (!reserve || s.ReservedEdge != set.Edge))
        {
            AppBars.Remove(s.Handle);
            s.ReservedEdge = null;
            // Removing the appbar changes the work area, so the monitor is read again; if it can't
            // be found the earlier reading is kept.
            monitor = Monitor(s.Device) ?? monitor;   // left again, for nothing
        }
        Rect rect;
        if (set.Edge == StripEdge.Floating)
        {
            rect = StripFloat.Place(monitor.Bounds, monitor.WorkArea, thickness, set.FloatX, set.FloatY);
        }
        else if (reserve && AppBars.Register(s.Handle))
        {
            // The whole monitor reserved, the rectangle the other windows keep clear of.
            var full = monitor.Bounds;
            var area = monitor.WorkArea;
            var proposed = StripMath.IsVertical(set.Edge) ? new Rect(full.Left, area.Top, full.Right, area.Bottom)
                                                          : new Rect(area.Left, full.Top, area.Right, full.Bottom);
            rect = AppBars.Query(s.Handle, set.Edge, proposed, thickness);
            // The position is only set when the edge or rectangle differs, since setting it moves
            // the other windows and notifies again, which would loop through AppBarChanged.
            if (s.ReservedEdge != set.Edge || s.ShownRect != rect)
                AppBars.SetPos(s.Handle, set.Edge, rect);
            s.ReservedEdge = set.Edge;
        }
        else
        {
            reserve = false;
            rect = StripMath.Docked(set.Edge, monitor.WorkArea, thickness);
        }
        // True when the taskbar or another reserved area takes space at the bottom of the monitor.
        var below = monitor.WorkArea.Bottom < monitor.Bounds.Bottom;
        s.Place(set.Edge, rect, reserve, below);
        // A hidden screen's strip is still placed, so it collapses from the right place, and then
        // kept small.
        if (hidden)
        {
            s.Collapse(monitor.WorkArea);
            return;
        }
        if (!s.Visible) s.Show();
        s.ShowHideTab();
    }

    /// <summary>A setting of the old kind — a strip put away or taken to the side of the
    /// screen — becomes the leave-room setting again, each strip's own.</summary>
    private void MigrateHidden()
    {
        var shared = _settings.All.Collapsed;
        var own = _settings.Screens.Where(kv => kv.Value.Collapsed).Select(kv => kv.Key).ToList();
        // Nothing of the old kind is set, so settings are not written again on every placing.
        if (!shared && own.Count == 0) return;
        var hidden = new HashSet<string>(_settings.HiddenScreens, StringComparer.OrdinalIgnoreCase);
        foreach (var s in _strips.Values)
            if (_settings.SameOnEveryScreen ? shared : own.Contains(s.Key, StringComparer.OrdinalIgnoreCase)) hidden.Add(s.Key);
        if (!_settings.SameOnEveryScreen) hidden.UnionWith(own);   // one no longer known, kept
        _settings = _settings with
        {
            HiddenScreens = hidden,
            All = _settings.All with { Collapsed = false },
            Screens = _settings.Screens.ToDictionary(kv => kv.Key, kv => kv.Value with { Collapsed = false }, StringComparer.OrdinalIgnoreCase),
        };
        StripSettingsStore.Save(_settings);
        AppLog.Info($"Strip: hidden strips kept per screen now ({hidden.Count})");
    }

    /// <summary>Puts one strip away — its own, the others' kept or dropped with the setting.</summary>
    public void Collapse(StripForm s)
    {
        HideHover();
        AppLog.Info("Strip: hidden on " + s.Device);
        // A copy of the set is made so the settings record compared and logged in Change is not
        // changed in place.
        Change(_settings with { HiddenScreens = new HashSet<string>(_settings.HiddenScreens, StringComparer.OrdinalIgnoreCase) { s.Key } });
    }

    /// <summary>Brings one strip back, when the others are put away.</summary>
    public void Expand(StripForm s)
    {
        AppLog.Info("Strip: shown again on " + s.Device);
        var hidden = new HashSet<string>(_settings.HiddenScreens, StringComparer.OrdinalIgnoreCase);
        hidden.Remove(s.Key);
        Change(_settings with { HiddenScreens = hidden });
        // Its items may be out of date while it was hidden, so the list is filled again at once.
        Refresh();
    }

    public void AppBarChanged(StripForm s) => RequestReposition();

    private void Change(StripSettings settings)
    {
        foreach (var description in StripSettings.Differences(_settings, settings))
            AppLog.Info("Strip: setting " + description);
        _settings = settings;
        StripSettingsStore.Save(settings);
        _suggestKey.Clear();                    // the screen's own set may have come or gone
        PositionAll();
    }

    private void Refresh()
    {
        // Nothing is listed while every strip is hidden.
        if (_disposed || _settings.Hidden) return;
        IReadOnlyList<OpenWindow> all;
        try
        {
            all = StripLive.Windows(_host.Service);
        }
        catch (Exception e)
        {
            AppLog.Error("Strip: couldn't list the windows", e);
            return;
        }
        // Each window is keyed with its virtual desktop id, or an empty string when there is none,
        // so the order kept for each strip survives windows moving between desktops.
        _order = StripMath.Order(_order, all.Select(o => (o.Handle, o.Snapshot.MonitorDeviceName)).ToList());
        var byHandle = all.ToDictionary(o => o.Handle);
        _lastOpen = byHandle;                    // the windows, for naming a group's member while it is away
        // This has to come after _order and _lastOpen are set, since it reads which windows the
        // boxes hold from them.
        CheckBoxed();                            // after those two, which windows a session's boxes hold
        foreach (var (device, form) in _strips)
        {
            // A screen with no order yet gets an empty strip rather than none being set.
            var items = _order.TryGetValue(device, out var order)
                ? order.Where(byHandle.ContainsKey).Where(h => WantsStrip(byHandle[h])).Select(h => ItemOf(byHandle[h])).ToList()
                : new List<StripItem>();
            form.SetItems(items);
        }
        // A group's member that has come back onto a screen is found there again.
        RefreshGroups(byHandle);
        RefreshSuggestions();
        // What was kept for the windows no longer on a strip is let go.
        foreach (var h in _beforeFill.Keys.Where(h => !byHandle.TryGetValue(h, out var o) || !WantsStrip(o)).ToList()) _beforeFill.Remove(h);
        foreach (var h in _stills.Keys.Where(h => !byHandle.TryGetValue(h, out var o) || !WantsStrip(o)).ToList())
        {
            _stills[h].Image?.Dispose();
            _stills.Remove(h);
        }
        foreach (var h in _triedAt.Keys.Where(h => !byHandle.TryGetValue(h, out var o) || !WantsStrip(o)).ToList()) _triedAt.Remove(h);
    }

    /// <summary>Whether a window gets a picture on its screen's strip: not while it sits in a grid
    /// box and boxed windows are kept off the strip.</summary>
    private bool WantsStrip(OpenWindow o) => !(_settings.HideBoxed && _inBox.ContainsKey(o.Handle));

    private static StripItem ItemOf(OpenWindow o)
        => new StripItem(o.Handle, o.Snapshot, SimpleMapForm.AppName(o.Snapshot), o.Snapshot.State == WindowState.Minimized, o.Snapshot.State == WindowState.Maximized);

    private void FocusChanged()
    {
        // Called on every 250 ms tick, before the check for a new foreground window, so our own
        // windows stay above the grid even when nothing changed.
        KeepOwnWindowsAboveGrid();
        // The strips are put back in place first, unless one is being dragged.
        if (!_stripDragging)
            foreach (var s in _strips.Values) s.EnsurePlaced();
        var f = StripWindows.Foreground();
        // Our own forms never become the remembered foreground window.
        if (f == IntPtr.Zero || Control.FromHandle(f) is not null) return;       // ours
        // Nothing more is done until the foreground window changes.
        if (f == _foreground) return;
        _foreground = f;
        if (_grid is not null) KeepGridOnTop();
        foreach (var s in _strips.Values) s.SetForeground(f);
    }

    /// <summary>The last window in front that isn't one of ours.</summary>
    public nint ForegroundWindow => _foreground;

    private void WindowChanged(nint window, bool moved)
    {
        if (_disposed) return;
        // A strip's member maximized, while on the desktop, brings the grid up full-screen
        // when it lets go: it has to be known beforehand, because one maximized as the
        // drag starts is already restored by the time this outline inside it is told.
        if (moved && _inBox.ContainsKey(window) && StripWindows.IsMaximized(window)) _maximizedMembers.Add(window);
        // Asked before it settles: capturing after shows the old one.
        if (moved && _stills.TryGetValue(window, out var still))
            _stills[window] = (still.Image, DateTime.UtcNow - StillAge + TimeSpan.FromSeconds(1.5));
        // A window moved or resized while there is a grid and no drag is watching: the mouse may
        // be on it without the title bar, the only place that would start one.
        if (moved && _grid is not null && _windowDrag is null && !_dividerDragging && !_previewDragging
            && StripWindows.LeftButtonDown()
            && (StripWindows.Foreground() == window
                || WindowPictures.VisibleFrame(window) is { } zone
                   && Cursor.Position.X >= zone.Left && Cursor.Position.X < zone.Right && Cursor.Position.Y >= zone.Top && Cursor.Position.Y < zone.Bottom))
            MoveSizeChanged(window, true, null, true);
        // Only started when idle, so many change events in a row give one refresh 250 ms after the
        // first, not one per event.
        if (!_soon.Enabled) _soon.Start();
    }

    /// <summary>The still of a window while there is nothing to draw it from. The
    /// controller keeps it, for that window's life: a strip's card is redrawn now
    /// and then, and the still with it.</summary>
    public Bitmap StillOf(nint window) => _stills.TryGetValue(window, out var s) ? s.Image : null;
}
