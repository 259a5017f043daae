using System.Diagnostics;
using System.Drawing.Imaging;
using System.IO;
using System.Text.RegularExpressions;
using LayoutKeeper.Core;
using LayoutKeeper.Core.Licensing;
using LayoutKeeper.Core.Strip;
using Microsoft.Win32;

namespace LayoutKeeper.App;

internal sealed partial class TrayApplicationContext : ApplicationContext, ISimpleHost, IStripHost
{
    private readonly LayoutService _service = new();
    private readonly WindowShownWatcher _shownWindows = new();
    private readonly UnmaximizeWatcher _unmaximized = new();
    private readonly LiveZoneController _liveZones;
    private readonly HashSet<nint> _placedWindows = new();
    private DateTime _lastRestoreEnded = DateTime.MinValue;
    /// <summary>App triggers wait until the sign-in restore has had time to finish.</summary>
    private DateTime _triggersFrom = DateTime.MinValue;
    private readonly ILicensing _licensing = LicensingFactory.Create();
    private readonly NotifyIcon _tray;
    private readonly HotkeyManager _hotkeys = new();
    private readonly Control _ui = new();
    private readonly DisplayWatcher _displays;
    private readonly NamedSignal[] _signals;
    private readonly System.Windows.Forms.Timer _licenseTimer = new() { Interval = (int)LicenseRefreshInterval.TotalMilliseconds };
    private readonly System.Windows.Forms.Timer _autoUpdateTimer = new() { Interval = 30000 };
    private readonly System.Windows.Forms.Timer _memoryTimer = new() { Interval = 60000 };
    private readonly System.Windows.Forms.Timer _awayTimer = new() { Interval = DevRemoteAway() is null ? 30000 : 1000 };
    private readonly System.Windows.Forms.Timer _syncTimer = new() { Interval = 30000 };
    private SyncRunner? _sync;
    private readonly List<PrivacyCover> _covers = new();
    private bool _awayHandled;
    private bool _remembering;
    private DateTime _memoryStatsSince = DateTime.UtcNow;
    private int _memoryChecks;
    private int _memorySaves;
    private long _memorySlowest;
    /// <summary>When the monitors or the power changed last.</summary>
    private DateTime _lastDisplayChange = DateTime.MinValue;
    private bool _autoUpdating;
    private DateTime _autoUpdateDue;
    /// <summary>The screen won't be watched while it's locked or the PC is going down.</summary>
    private bool _screenLocked;
    private bool _sessionEnding;
    private bool _exiting;
    private SettingsForm? _settings;
    private AskRestoreForm? _ask;
    private FirstRunForm? _firstRun;
    private TrialEndedForm? _trialEnded;
    private bool _restoring;
    private bool _licenseNoticeShown;
    private readonly UpdateFlow _updates;
    /// <summary>What the current balloon does when clicked. Only valid until the next one.</summary>
    private Action? _balloonClicked;
    private readonly UserStore _users = new(null);
    /// <summary>Who had LayoutKeeper unlocked, and when.</summary>
    private string? _unlockedUser;
    /// <summary>Several menu clicks at once must not stack several prompts.</summary>
    private bool _asking;
    /// <summary>Locked on purpose, not by the unlock running out.</summary>
    private bool _locked;
    private string? _switcherKey;
    private DateTime _unlockedAt = DateTime.MinValue;
    /// <summary>Waits for the last move before anything is saved.</summary>
    private readonly System.Windows.Forms.Timer _movedTimer = new() { Interval = 2000 };
    private LayoutSwitcherForm? _switcher;
    /// <summary>A restore asked for while another is running goes here.</summary>
    private Layout? _nextRestore;
    /// <summary>An auto-restore asked for while another is running is answered after it.</summary>
    private bool _autoRestoreAfter;
    private readonly SimpleHistory _history = new();
    /// <summary>Windows that were moved on a locked screen, with their layout and where the move ended.</summary>
    private readonly Dictionary<nint, (string Layout, Point Centre)> _pending = new();
    private readonly System.Windows.Forms.Timer _pendingTimer = new() { Interval = 2000 };
    private SimpleMapForm? _map;
    private bool _savingMoves;
    private Point _lastMoveAt;
    /// <summary>Shared with the classic build: if this runs, the other doesn't.</summary>
    private const string RegularMutex = "Local\\LayoutKeeper.Instance";
    private const string SimpleMutex = "Local\\LayoutKeeper.Instance-Simple";
    private readonly System.Windows.Forms.Timer _othersTimer = new() { Interval = 5000 };
    /// <summary>The strips: the only way this build is used in the Simple release.</summary>
    private StripController? _strips;
    private bool? _othersWere;
    private bool _othersNoteShown;

    public const string ShowSettingsEventName = "Local\\LayoutKeeper.ShowSettings";
    public const string CheckMonitorsEventName = "Local\\LayoutKeeper.CheckMonitors";
    public const string ExitEventName = "Local\\LayoutKeeper.Exit";
    public const string RestoreRequestEventName = "Local\\LayoutKeeper.RestoreRequest";
    public const string AutoUpdateNowEventName = "Local\\LayoutKeeper.AutoUpdateNow";
    public const string RememberNowEventName = "Local\\LayoutKeeper.RememberNow";
    public const string AutoUpdateCheckEventName = "Local\\LayoutKeeper.AutoUpdateCheck";
    /// <summary>
    /// The name of the restore a LayoutKeeper desktop shortcut asked for.
    ///
    /// A signal carries no data, so the shortcut writes the name where every run can read it, and
    /// signals this.
    /// </summary>
    private static readonly string RestoreRequestPath = Path.Combine(AppPaths.DataDirectory, "restore-request.txt");
    private static readonly TimeSpan LicenseRefreshInterval = TimeSpan.FromHours(6);
    private static readonly TimeSpan DisplayQuietTime = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan PictureAfterRestore = TimeSpan.FromMilliseconds(500);
    private static readonly TimeSpan ExitPictureLimit = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan AfterRestoreQuiet = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan UnlockedFor = TimeSpan.FromMinutes(5);

    /// <param name="restoreAtStart">Restores that layout as soon as this starts, then stays.</param>
    public TrayApplicationContext(bool startedWithWindows, string? restoreAtStart = null)
    {
        _service.NewWindowAge = DevNewWindowAge() ?? TimeSpan.FromMinutes(2);
        // Reading Handle creates the hidden control's window now, on this thread, so BeginInvoke
        // and the named signals that post to it work from the start.
        _ = _ui.Handle;

        // The user's folder must be in place before anything below loads settings or layouts, or
        // the first user's files would be read for whoever is current.
        UseUser(_users.Current);
        var menu = new ContextMenuStrip();
        Theme.StyleMenu(menu);
        // Built when it opens, not once at startup: switching user changes what it shows.
        menu.Opening += (_, e) => { BuildMenu(menu); e.Cancel = false; };

        _tray = new NotifyIcon
        {
            Icon = AppIcon.Small,
            Text = "LayoutKeeper",
            ContextMenuStrip = menu,
            Visible = true,
        };
        UpdateTrayText();

        _tray.MouseClick += (_, e) =>
        {
            if (e.Button == MouseButtons.Left)
            {
                ShowSettings();
            }
        };

        _tray.BalloonTipClicked += (_, _) => _balloonClicked?.Invoke();

        // An update balloon always installs when clicked; other balloons pass their own action to
        // Notify.
        _updates = new UpdateFlow(_service, (title, text, icon) => Notify(title, text, icon, InstallUpdate));

        _hotkeys.Pressed += name => RestoreByName(name, "hotkey");
        _hotkeys.SwitcherPressed += ShowSwitcher;
        _hotkeys.CoverPressed += ToggleCover;
        _shownWindows.Shown += WindowShown;
        // The 250 ms wait lets the window finish leaving its maximized or minimized state before
        // it is sent back to its zone.
        _unmaximized.Unmaximized += hwnd => After(250, () => BackToZone(hwnd));
        _unmaximized.Unminimized += hwnd => After(250, () => BackToZone(hwnd, unminimized: true));
        _unmaximized.MoveSizeEnded += WindowMoveEnded;
        // The timer is one-shot: it stops itself first, so each burst of moves ends in one save.
        _movedTimer.Tick += (_, _) => { _movedTimer.Stop(); SimpleSaveMovesAsync(); };
        // A failed migration only logs; the app still starts with whatever settings are there.
        try
        {
            _service.MigrateSnap();
            _service.MigrateSaveWindowMoves();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppLog.Error("Couldn't bring the snap settings over", ex);
        }
        // The zones are built after the migration above, so they read the settings it brought
        // over.
        _liveZones = new LiveZoneController(_service, _unmaximized, () => !_restoring && !_screenLocked);
        // SimpleStart runs before the strips start, so a fitting default layout is already active
        // when they first ask.
        SimpleStart();
        StripStart();
        _liveZones.Saved += LiveZonesSaved;
        RegisterHotkeys(notifyFailures: true);
        AppLog.Info($"{_service.Layouts.LoadAll().Count} saved layout(s) in {_service.Layouts.LayoutsDirectory}; "
                    + $"{DisplayEnumerator.GetMonitors().Count} monitor(s) connected; license {_licensing.Status.Describe()}");

        _displays = new DisplayWatcher(_ui);
        // This clears the active layout first, so the auto-restore below never treats the old
        // screen's layout as current.
        _displays.MonitorsChanged += () =>
        {
            // The layout on screen was for the old monitors; nothing is "the current one" until one is chosen or shown.
            _service.SetActive(null);
            AutoRestore(atSignIn: false);
        };

        SystemEvents.DisplaySettingsChanged += DisplayChanged;
        SystemEvents.PowerModeChanged += PowerChanged;
        SystemEvents.SessionSwitch += SessionSwitched;
        SystemEvents.SessionEnding += SessionEnding;

        _autoUpdateTimer.Tick += (_, _) => AutoUpdateAsync("timer");
        _autoUpdateTimer.Start();

        _memoryTimer.Tick += (_, _) => RememberAsync();
        _memoryTimer.Start();

        _awayTimer.Tick += (_, _) => CheckAway();
        _awayTimer.Start();

        _sync = new SyncRunner(_service, _licensing);
        _syncTimer.Tick += (_, _) =>
        {
            // The first tick comes after 30 seconds; from then on every 5 minutes.
            _syncTimer.Interval = (int)TimeSpan.FromMinutes(5).TotalMilliseconds;
            // A sync is skipped while windows are moving or the screen is locked, and tried again
            // on the next tick.
            if (!_restoring && !_screenLocked)
            {
                _ = _sync.SyncNowAsync("timer");
            }
        };
        _syncTimer.Start();

        // Each signal's action runs on _ui, so it is on the UI thread like the rest of this class.
        _signals =
        [
            new NamedSignal(ShowSettingsEventName, _ui, AlreadyRunning),
            new NamedSignal(CheckMonitorsEventName, _ui, _displays.SimulateChange),
            new NamedSignal(ExitEventName, _ui, ExitAfterPicture),
            new NamedSignal(RestoreRequestEventName, _ui, RestoreRequested),
            new NamedSignal(AutoUpdateNowEventName, _ui, () => AutoUpdateAsync("signal")),
            new NamedSignal(AutoUpdateCheckEventName, _ui, () => AutoUpdateAsync("timer")),
            new NamedSignal(RememberNowEventName, _ui, () => RememberAsync()),
        ];

        // StatusChanged can be raised from another thread, so its work is posted to the UI thread.
        _licensing.StatusChanged += () => _ui.BeginInvoke(() =>
        {
            _settings?.RefreshLicense();
            if (_licensing.Status.LicenseEnded)
            {
                AnnounceTrialEnd();
            }
        });
        _licenseTimer.Tick += (_, _) =>
        {
            _licensing.RefreshAsync();
            AnnounceTrialEnd();
        };
        _licenseTimer.Start();
        // The refresh is not awaited; the StatusChanged handler deals with its result.
        _licensing.RefreshAsync();
        // Posted, not called: it runs once the message loop is going, after the constructor has
        // returned.
        _ui.BeginInvoke(AnnounceTrialEnd);

        if (restoreAtStart is not null)
        {
            // From a desktop shortcut: no sign-in wait, no question about who is chosen.
            RestoreByName(restoreAtStart, "desktop shortcut");
        }
        else if (startedWithWindows)
        {
            if (_service.Settings.Load().RememberWindows)
            {
                // This keeps what was open before this sign-in as the last session, before the
                // memory timer can overwrite it with this session's first windows.
                _service.Memory.KeepAsLastSession();
            }

            var delay = _service.Settings.Load().SignInDelay;
            AppLog.Info($"Sign-in: restoring in {delay.TotalSeconds:0} s");

            // Example: a 30 s sign-in delay keeps app triggers off for 90 s, so apps starting at
            // sign-in don't each switch layouts.
            _triggersFrom = DateTime.UtcNow + delay + TimeSpan.FromMinutes(1);
            // A delay of zero would make an invalid Interval; SignInDelay is taken as at least one
            // millisecond.
            var signInTimer = new System.Windows.Forms.Timer { Interval = (int)delay.TotalMilliseconds };
            // Read once here, so a settings change during the delay doesn't change what happens at
            // sign-in.
            var askWho = _users.HasSeveral && _users.Load().AskAtSignIn;
            signInTimer.Tick += (_, _) =>
            {
                // A one-shot timer: disposing it in its own Tick stops any further tick.
                signInTimer.Dispose();
                if (askWho)
                {
                    // Who is chosen is settled before anything is put anywhere.
                    AppLog.Info("Sign-in: asking who's using this PC");
                    ShowSwitcher(chooseUser: true);
                }
                else
                {
                    AutoRestore(atSignIn: true);
                }
            };
            signInTimer.Start();
        }
        else if (Environment.GetCommandLineArgs().Contains("--updated"))
        {
            Notify(L.T("LayoutKeeper updated to {0}", UpdateFlow.Current.ToString(3)),
                   L.T("Your layouts and settings were kept."));
        }
        else
        {
            Notify(L.T("LayoutKeeper is running"), L.T("Right-click the tray icon to save or restore a window layout."));
        }

        // Runs after the balloons above so the first-run window is posted behind them, not shown
        // inside the constructor.
        if (WantsFirstRun(restoreAtStart))
        {
            _ui.BeginInvoke(ShowFirstRun);
        }
    }

    /// <summary>
    /// First run only when started plainly, not updated, not marked done, and with no layouts at
    /// all.
    /// </summary>
    private bool WantsFirstRun(string? restoreAtStart) =>
        restoreAtStart is null
        && !Environment.GetCommandLineArgs().Contains("--updated")
        && !_service.Settings.Load().FirstRunDone
        && _service.Layouts.LoadAll().Count == 0;

    public void ShowFirstRun()
    {
        if (_firstRun is not null)
        {
            _firstRun.Activate();
            return;
        }

        if (!_licensing.Status.CanRestore)
        {
            // Without a way to restore, "try a demo layout" would fail on its first step.
            return;
        }

        // The demo restore goes through RestoreCore with remember off, so it changes no default,
        // takes no undo copy and doesn't wait in line.
        _firstRun = new FirstRunForm(_service, layout => RestoreCore(
            layout, L.T("Restored \"{0}\"", layout.Name), remember: false), () => _restoring);
        // Captured in a local because _firstRun is null by the time FormClosed reads
        // WantsScreenTour.
        var firstRun = _firstRun;
        _firstRun.FormClosed += (_, _) =>
        {
            _firstRun = null;
            // Marked done however the window was closed, so it is not offered again.
            _service.Settings.Save(_service.Settings.Load() with { FirstRunDone = true });
            _settings?.RefreshLayouts();
            if (firstRun.WantsScreenTour)
            {
                ShowFullSettings();
                // Posted, so the tour starts after the first-run window has gone.
                _settings?.BeginInvoke(() => _settings?.StartScreenTour());
            }
        };
        _firstRun.Show();
    }

    /// <summary>
    /// A change only restarts the quiet period; auto-update and memory wait DisplayQuietTime after
    /// it.
    /// </summary>
    private void DisplayChanged(object? sender, EventArgs e) => _lastDisplayChange = DateTime.UtcNow;

    private void PowerChanged(object? sender, PowerModeChangedEventArgs e)
    {
        if (e.Mode == PowerModes.Resume)
        {
            _lastDisplayChange = DateTime.UtcNow;
        }
    }

    /// <summary>Locking the screen, or a session being disconnected, stops the watching.</summary>
    private void SessionSwitched(object? sender, SessionSwitchEventArgs e)
    {
        switch (e.Reason)
        {
            case SessionSwitchReason.SessionLock:
            // A disconnected session is treated like a locked one: nothing on it is watched or
            // saved.
            case SessionSwitchReason.RemoteDisconnect:
            case SessionSwitchReason.ConsoleDisconnect:
                _screenLocked = true;
                if (e.Reason == SessionSwitchReason.SessionLock)
                {
                    // Only a real lock disconnects remote windows; a disconnect has nothing left
                    // on screen to cover.
                    DisconnectRemote("the PC locked");
                }
                break;
            case SessionSwitchReason.SessionUnlock:
            case SessionSwitchReason.RemoteConnect:
            case SessionSwitchReason.ConsoleConnect:
                _screenLocked = false;
                // What the unlocked screen shows is not what the copy was copying.
                _lastDisplayChange = DateTime.UtcNow;
                break;
        }
    }

    private void SessionEnding(object? sender, SessionEndingEventArgs e) => _sessionEnding = true;

    /// <summary>
    /// Keeps the active layout's copy in step with the windows. Windows move every which way in normal
    /// work, and a layout that isn't updated quietly stops being what gets restored.
    /// </summary>
    private async Task<bool> AutoUpdateAsync(string trigger)
    {
        var settings = _service.Settings.Load();
        // The "switch" trigger is let through during a restore because RestoreCore itself calls
        // it, with _restoring already set, to keep the layout being left.
        if (!settings.AutoUpdateLayout || _autoUpdating
            || (_restoring && trigger != "switch")
            || _screenLocked || _sessionEnding || DateTime.UtcNow - _lastDisplayChange < DisplayQuietTime)
        {
            return false;
        }

        // With 0 minutes it is checked on every tick.
        var minutes = LayoutAutoUpdate.Interval(settings.AutoUpdateMinutes);
        if (trigger == "timer" && minutes > 0 && DateTime.UtcNow < _autoUpdateDue)
        {
            return false;
        }

        // Set before the first await and cleared in finally, so two calls can never run an update
        // at once.
        _autoUpdating = true;
        var clock = Stopwatch.StartNew();
        try
        {
            // The timer flag is passed along; other triggers are treated as the user's own moves.
            var updated = await Task.Run(() => _service.UpdateActiveIfMoved(trigger == "timer"));

            // Nothing is timed while a restore is still being put back.
            if (trigger == "timer" && !_service.WaitingToSettle)
            {
                // The next timed check is due after the full interval, counted from the end of
                // this one.
                _autoUpdateDue = DateTime.UtcNow + TimeSpan.FromMinutes(minutes);
            }

            if (updated is null)
            {
                if (trigger == "signal")
                {
                    // Only the signal trigger logs a no-op, since timer ticks would fill the log.
                    AppLog.Info($"Auto-update ({trigger}): nothing to save for \"{_service.ActiveLayout}\" ({clock.ElapsedMilliseconds} ms)");
                }
                return false;
            }

            var checkedIn = clock.ElapsedMilliseconds;
            await LayoutPicture.TakeAsync(_service, updated);
            // If the settings window is showing this layout, show what it just saved.
            _settings?.ShowUpdatedLayout(updated);
            SimpleLayoutsChanged();
            AppLog.Info($"Auto-update ({trigger}): saved \"{updated.Name}\", {updated.Windows.Count} window(s); "
                        + $"{checkedIn} ms, {clock.ElapsedMilliseconds} ms with the picture");
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppLog.Error($"Auto-update ({trigger}) failed", ex);
            return false;
        }
        finally
        {
            _autoUpdating = false;
        }
    }

    /// <summary>A snap saved the layout: its picture follows.</summary>
    private async void LiveZonesSaved(Layout layout)
    {
        try
        {
            // The 600 ms wait lets the snapped window finish drawing before the picture is taken.
            await LayoutPicture.TakeAsync(_service, layout, TimeSpan.FromMilliseconds(600));
            // Reloaded because the snap saved a newer copy than the one passed in; the passed copy
            // is kept if it can't be loaded.
            _settings?.ShowUpdatedLayout(_service.Layouts.Load(layout.Name) ?? layout);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppLog.Error("Couldn't take the layout's picture after a snap", ex);
        }
    }

    /// <summary>
    /// A window left its maximized or minimized state: it goes back to its spot in the layout on
    /// screen, when the setting for that asks for it and no restore or strip grid is placing it.
    /// </summary>
    private void BackToZone(nint hwnd, bool unminimized = false)
    {
        var settings = _service.Settings.Load();
        if (!(unminimized ? settings.MinimizedBackToSpot : settings.ZoneAfterUnmaximize)
            || _restoring || _strips?.GridShowing == true || _strips?.Holds(hwnd) == true
            || _screenLocked || _sessionEnding
            || _service.ActiveLayout is not { } name || _service.Layouts.Load(name) is not { } layout
            || !MonitorSetup.Fits(layout, DisplayEnumerator.GetMonitors()))
        {
            return;
        }

        var open = WindowEnumerator.GetOpenWindows();
        // Only a window the layout keeps in a normal spot; a maximized one is where it belongs.
        if (open.FirstOrDefault(o => o.Handle == hwnd) is { } now
            && WindowMatcher.Match(layout.Windows, open).FirstOrDefault(m => m.Open?.Handle == hwnd)?.Saved
                is { State: WindowState.Normal } saved)
        {
            LayoutRestorer.PlaceOne(layout, saved, now);
        }
    }

    /// <summary>The user stopped moving or sizing a window.</summary>
    private void WindowMoveEnded(nint hwnd) => SimpleMoveEnded(hwnd);

    /// <summary>A move ended: in Simple, a window for the map and a save once the moves stop.</summary>
    private void SimpleMoveEnded(nint hwnd)
    {
        var settings = _service.Settings.Load();
        // Moves made by a restore, or on a locked or ending session, are never saved.
        if (settings is null || !settings.AutoUpdateLayout || _restoring || _screenLocked || _sessionEnding)
        {
            return;
        }

        var name = _service.ActiveLayout;
        var layout = name is not null ? _service.Layouts.Load(name) : null;
        if (layout is null)
        {
            return;
        }

        var current = DisplayEnumerator.GetMonitors();
        // A layout for other monitors is left alone, so a move can't write this desk's places into
        // it.
        if (!MonitorSetup.Fits(layout, current))
        {
            return;
        }

        // Loaded again, since the layout lookups above can take long enough for settings to
        // change.
        settings = _service.Settings.Load();
        var open = WindowEnumerator.GetOpenWindows().Where(o => !settings.IsIgnored(o.Snapshot)).ToList();
        var moved = open.FirstOrDefault(o => o.Handle == hwnd);
        if (moved is null)
        {
            return;
        }
        // Taken before anything returns, so the toasts appear where the move ended.
        _lastMoveAt = Centre(hwnd);

        var match = WindowMatcher.Match(layout.Windows, open).FirstOrDefault(m => m.Open?.Handle == hwnd);
        var saved = match?.Saved;
        // Fallback mappings are dropped: a screen only stands in for another when the mapping
        // really matches it.
        var mapping = MonitorMapper.Map(layout.Monitors, current).Where(m => !m.IsFallback).ToList();
        var savedScreen = mapping.FirstOrDefault(m => string.Equals(m.Target.DeviceName,
            moved.Snapshot.MonitorDeviceName, StringComparison.OrdinalIgnoreCase))?.Saved.DeviceName;
        // The saved screen is checked first; then the screen the window now sits on, mapped back
        // to the layout's own screen.
        var lockedScreen = saved is not null && ScreenWizard.IsLocked(layout, saved.MonitorDeviceName)
            ? saved.MonitorDeviceName
            : saved is not null && savedScreen is not null && ScreenWizard.IsLocked(layout, savedScreen)
                ? savedScreen
                : null;
        if (lockedScreen is not null && saved is not null)
        {
            if (AtSavedSpot(layout, saved, moved, mapping))
            {
                _pending.Remove(hwnd);   // back in its own place: nothing was moved after all
                SimpleLayoutsChanged();
                return;
            }

            // The pending entry keeps the layout's name, so CheckPending can drop it once another
            // layout is on screen.
            _pending[hwnd] = (name!, _lastMoveAt);
            _pendingTimer.Start();
            var screen = L.T("Screen {0}", ScreenNumber(layout, lockedScreen));
            var app = AppName(saved);
            AppLog.Info($"Simple: {Path.GetFileName(saved.ProcessPath)} moved on a locked screen of \"{name}\"; not saved");
            SimpleToast.Show(_lastMoveAt, L.T("{0} is locked. Moving {1} isn't saved to {2}.", screen, app, name!),
                12000, true,
                (L.T("Put it back"), () => ((ISimpleHost)this).PutBack(hwnd)),
                (L.T("Unlock and save"), () => ((ISimpleHost)this).UnlockAndSave(hwnd)));
            SimpleLayoutsChanged();
            return;
        }

        // Windows are still landing and snapping, so wait until every move has stopped before saving.
        _movedTimer.Stop();
        _movedTimer.Start();
        SimpleLayoutsChanged();
    }

    private async Task SimpleSaveMovesAsync()
    {
        var name = _service.ActiveLayout;
        var before = name is not null ? _service.Layouts.Load(name) : null;
        if (before is null)
        {
            return;
        }

        // The flag is set before the await so SavingMoves reads true during the whole save.
        _savingMoves = true;
        try
        {
            if (!await AutoUpdateAsync("moved"))
            {
                return;
            }

            var now = _service.Layouts.Load(name!);
            // Nothing is pushed to the undo history when the save didn't really change a place.
            if (now is null || LayoutAutoUpdate.SamePlaces(before, now))
            {
                return;
            }

            // The undo keeps the layout as it was before this save.
            _history.Push(before, L.T("Window moved"));
            if (_service.Settings.Load().MoveSavedNotes)
            {
                SimpleToast.Show(_lastMoveAt, L.T("Saved to {0}", name!), 4000, false,
                                 (L.T("Undo"), () => ((ISimpleHost)this).UndoAsync()));
            }
        }
        finally
        {
            _savingMoves = false;
            // The map shows the saved state again.
            SimpleLayoutsChanged();
        }
    }

    /// <remarks>The same frame a move is taken against.</remarks>
    private static Point Centre(nint hwnd)
    {
        if (WindowPictures.VisibleFrame(hwnd) is not { } r)
        {
            // Without a visible frame the cursor is the nearest spot to the move.
            return Cursor.Position;
        }
        // Example: a frame from (100, 50) to (900, 650) gives the centre (500, 350).
        return new Point((r.Left + r.Right) / 2, (r.Top + r.Bottom) / 2);
    }

    /// <summary>As it is shown on the map, so it can be found again there.</summary>
    private static string AppName(WindowSnapshot w) => SimpleMapForm.AppName(w);

    /// <remarks>Same numbering as the map and its labels, so what the toast says matches them.</remarks>
    private static int ScreenNumber(Layout layout, string? savedDevice) =>
        LayoutPreview.ReadingOrder(layout.Monitors)
            .Select((m, i) => (m, i))
            .FirstOrDefault(p => string.Equals(p.m.DeviceName, savedDevice, StringComparison.OrdinalIgnoreCase))
            .i + 1;

    /// <summary>
    /// Whether a window that moved is already where its saved entry says it belongs. The spot is judged
    /// per monitor, not whole desktop, so a restore that put a window in the same relative place on a
    /// different monitor doesn't read as a move.
    /// </summary>
    private static bool AtSavedSpot(Layout layout, WindowSnapshot saved, OpenWindow open,
        IReadOnlyList<MonitorMapping> mapping)
    {
        // The saved screen is mapped to where it is now; a window on another monitor, or in
        // another state, isn't at its spot.
        if (!string.Equals(
                mapping.FirstOrDefault(m => string.Equals(m.Saved.DeviceName, saved.MonitorDeviceName,
                    StringComparison.OrdinalIgnoreCase))?.Target.DeviceName,
                open.Snapshot.MonitorDeviceName, StringComparison.OrdinalIgnoreCase)
            || open.Snapshot.State != saved.State)
        {
            return false;
        }

        // A maximized or minimized window on the right monitor is at its spot whatever its normal
        // bounds are.
        if (saved.State != WindowState.Normal)
        {
            return true;
        }

        var a = saved.NormalBounds;
        var b = open.Snapshot.NormalBounds;
        // Example: saved left 100, now 103: within 4 pixels, so still at its spot; 105 is a move.
        const int tolerance = 4;
        return Math.Abs(a.Left - b.Left) <= tolerance && Math.Abs(a.Top - b.Top) <= tolerance
            && Math.Abs(a.Right - b.Right) <= tolerance && Math.Abs(a.Bottom - b.Bottom) <= tolerance;
    }

    /// <summary>Drops windows that are back in their spot, gone, or no longer on the layout on screen.</summary>
    private void CheckPending()
    {
        if (_pending.Count == 0)
        {
            _pendingTimer.Stop();
            return;
        }

        var moved = false;
        var open = WindowEnumerator.GetOpenWindows();
        var monitors = DisplayEnumerator.GetMonitors();
        // A copy is looped over so entries can be removed while going through it.
        foreach (var (hwnd, (layoutName, _)) in _pending.ToList())
        {
            var o = open.FirstOrDefault(w => w.Handle == hwnd);
            var layout = _service.Layouts.Load(layoutName);
            var backAtSpot = o is not null && layout is not null
                && WindowMatcher.Match(layout.Windows, open).FirstOrDefault(m => m.Open?.Handle == hwnd)?.Saved
                    is { } saved
                && AtSavedSpot(layout, saved, o,
                    MonitorMapper.Map(layout.Monitors, monitors).Where(m => !m.IsFallback).ToList());
            // A window is dropped when it closed, its layout is gone, it is back in place, or
            // another layout is now active.
            if (o is null || layout is null || backAtSpot
                || !string.Equals(layoutName, _service.ActiveLayout, StringComparison.OrdinalIgnoreCase))
            {
                _pending.Remove(hwnd);
                moved = true;
            }
        }

        if (moved)
        {
            SimpleLayoutsChanged();
        }
    }

    private async Task RememberAsync()
    {
        if (!_service.Settings.Load().RememberWindows || _remembering || _restoring || _exiting
            || _screenLocked || _sessionEnding || DateTime.UtcNow - _lastDisplayChange < DisplayQuietTime)
        {
            return;
        }

        _remembering = true;
        var clock = Stopwatch.StartNew();
        // The change time is captured so RememberNow can stop when a display change arrives while
        // it runs in the background.
        var displayChange = _lastDisplayChange;
        try
        {
            var kept = await Task.Run(() => _service.RememberNow(() => displayChange == _lastDisplayChange));
            _memoryChecks++;
            _memorySlowest = Math.Max(_memorySlowest, clock.ElapsedMilliseconds);
            if (kept is not null)
            {
                // "Checked" says nothing about whether anything was done.
                _memorySaves++;
            }
            // Example: every 30 minutes, 30 one-minute checks are summed into one log line, then
            // the counts start again.
            if (DateTime.UtcNow - _memoryStatsSince >= TimeSpan.FromMinutes(30))
            {
                AppLog.Info($"Memory: {_memoryChecks} check(s), {_memorySaves} kept, slowest {_memorySlowest} ms");
                _memoryStatsSince = DateTime.UtcNow;
                _memoryChecks = _memorySaves = 0;
                _memorySlowest = 0;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppLog.Error("Memory: couldn't keep the windows", ex);
        }
        finally
        {
            _remembering = false;
        }
    }

    /// <summary>A fresh picture of the active layout.</summary>
    private async Task TakeCurrentPictureAsync()
    {
        // No picture while windows are moving, the screen is locked or the session ends, since it
        // would show the wrong screen.
        if (_restoring || _screenLocked || _sessionEnding || _service.ActiveLayout is not { } name
            || _service.Layouts.Load(name) is not { } layout)
        {
            return;
        }
        await LayoutPicture.TakeAsync(_service, layout);
        _settings?.ShowUpdatedLayout(layout);
    }

    private async void ExitAfterPicture()
    {
        if (_exiting)
        {
            return;
        }
        // Set before the wait so a second exit signal, or Quit from a strip, returns at once.
        _exiting = true;

        // The stored layout is already right; the picture is only a nicety, so it must not block quitting.
        try
        {
            // Example: a picture that takes 5 s is given up after 3 s and the app exits anyway.
            await Task.WhenAny(PictureBeforeExitAsync(), Task.Delay(ExitPictureLimit));
        }
        finally
        {
            // In finally, so the app exits even if taking the picture throws.
            ExitThread();
        }
    }

    private async Task PictureBeforeExitAsync()
    {
        if (!await AutoUpdateAsync("exit"))
        {
            // A picture is only taken when the update didn't save, because a save takes its own
            // picture.
            await TakeCurrentPictureAsync();
        }
    }

    private void AutoRestore(bool atSignIn)
    {
        // When the other build runs it does the restoring, so this one does none.
        if (StripLeavesItToOthers("auto-restore (" + (atSignIn ? "sign-in" : "monitor change") + ")"))
        {
            return;
        }
        var mode = _service.Settings.Load().AutoRestore;
        var trigger = atSignIn ? "sign-in" : "monitor change";

        if (mode == AutoRestoreMode.Off)
        {
            AppLog.Info($"Auto-restore ({trigger}): skipped, setting is Do nothing");
            return;
        }

        // Two triggers can fire one after the other, so the second waits for the first.
        if (_restoring)
        {
            // Only one waiting auto-restore is kept; it runs once the current restore ends.
            _autoRestoreAfter = true;
            AppLog.Info($"Auto-restore ({trigger}): waits for the restore in progress");
            return;
        }

        var remember = _service.Settings.Load().RememberWindows;

        // At sign-in with nothing saved: put back what was open last time.
        if (atSignIn && remember && _service.Layouts.LoadAll().Count == 0)
        {
            var last = _service.Memory.LastSession;
            if (last is not null)
            {
                AppLog.Info($"Auto-restore ({trigger}): no layouts saved, putting back the last session; mode {mode}");
                OfferRestore(last.Layout, mode, L.T("Windows put back"),
                    L.T("Put back what you had open?"), relaunch: null, activeAfter: last.ActiveLayout);
                return;
            }
        }

        var monitors = DisplayEnumerator.GetMonitors();
        var layout = _service.FindLayoutForCurrentMonitors();

        // On a monitor change, before a saved name: remember what the windows looked like when this
        // exact set of monitors was last connected, so the same desk always ends up the same way.
        // A sign-in is left to the named layout below.
        if (!atSignIn && remember)
        {
            // The partly-matching memory is used only when no saved layout fits every monitor.
            var remembered = _service.Memory.FindFor(monitors) ?? (layout is null ? _service.Memory.FindPartFor(monitors) : null);
            if (remembered is not null)
            {
                AppLog.Info($"Auto-restore ({trigger}): putting back how the windows were at {remembered.SavedAt:yyyy-MM-dd HH:mm}; mode {mode}; license {_licensing.Status.Describe()}");
                OfferRestore(remembered.Layout, mode, L.T("Monitors changed: windows put back"),
                    L.T("Your monitors changed. Put your windows back?"), relaunch: false, remembered.ActiveLayout);
                return;
            }
        }

        // A layout that fits only some of the monitors still beats leaving the windows scattered.
        var partLayout = layout is null && !atSignIn ? _service.FindPartLayoutForCurrentMonitors() : null;
        layout ??= partLayout;

        if (layout is null)
        {
            var connected = DisplayEnumerator.GetMonitors();
            var saved = string.Join(", ", _service.Layouts.LoadAll().Select(l => $"\"{l.Name}\" ({l.Monitors.Count} monitors)"));
            AppLog.Info($"Auto-restore ({trigger}): no saved layout fits the {connected.Count} connected monitors. "
                        + $"Connected: {MonitorSetup.Key(connected)}. Saved layouts in {_service.Layouts.LayoutsDirectory}: {(saved.Length == 0 ? "none" : saved)}");
            // Only on a monitor change, and only if there are layouts to choose from, so a user
            // with none gets no balloon.
            if (!atSignIn && saved.Length > 0)
            {
                Notify(L.T("Monitors changed"),
                    L.T("No saved layout matches these monitors, so your windows weren't moved. Click to choose a layout."),
                    onClick: () => ShowSettings());
            }
            return;
        }

        AppLog.Info($"Auto-restore ({trigger}): \"{layout.Name}\" {(partLayout is null ? "fits" : "fits in part, some of its monitors are missing")}; mode {mode}; license {_licensing.Status.Describe()}; connected: {MonitorSetup.Key(monitors)}");
        OfferRestore(layout, mode,
            atSignIn ? L.T("Restored \"{0}\"", layout.Name) : L.T("Monitors changed: restored \"{0}\"", layout.Name),
            atSignIn ? L.T("Restore your \"{0}\" window layout?", layout.Name)
                     : L.T("Your monitors changed. Restore the \"{0}\" window layout?", layout.Name),
            relaunch: atSignIn || (!remember && partLayout is null) ? null : false, layout.Name);
    }

    /// <param name="relaunch">See <see cref="LayoutService.Restore"/>.</param>
    /// <param name="activeAfter">The layout to mark active when a remembered state is restored.</param>
    private void OfferRestore(Layout layout, AutoRestoreMode mode, string title, string question, bool? relaunch,
        string? activeAfter)
    {
        // Without a license only the icons are put back, and no question is asked.
        if (!_licensing.Status.CanRestore)
        {
            IconsWithoutWindows(layout, userAsked: false);
            return;
        }

        if (mode == AutoRestoreMode.Auto)
        {
            _ = RestoreCore(layout, title, remember: false, relaunch, activeAfter, closeOthers: true, onClick: null);
            return;
        }

        // Only one question is shown; an older one is closed so an answer can't restore for
        // monitors that changed.
        _ask?.Close();
        _ask = new AskRestoreForm(question);
        _ask.RestoreClicked += () => RestoreCore(layout, title, remember: false, relaunch, activeAfter, closeOthers: true, onClick: null);
        _ask.FormClosed += (_, _) => _ask = null;
        _ask.Show();
    }

    /// <summary>Back to how the windows were before the last switch.</summary>
    public void UndoSwitch()
    {
        if (_service.Memory.BeforeSwitch is not { } saved)
        {
            return;
        }
        // Forgotten before restoring, so this undo can only be used once.
        _service.Memory.ForgetBeforeSwitch();

        AppLog.Info($"Undo layout switch: back to {saved.SavedAt:HH:mm}");
        // The default goes back too, so a sign-in after the undo uses the layout that came before
        // the switch.
        _service.SetDefault(saved.DefaultLayout);
        _settings?.RefreshLayouts();
        _ = RestoreCore(saved.Layout, L.T("Windows put back"), remember: false, relaunch: true,
            activeAfter: saved.ActiveLayout);
    }

    /// <summary>Back to what was last seen before LayoutKeeper shut down. One use, like the undo.</summary>
    public void PutBackLastSession()
    {
        if (_service.Memory.LastSession is not { } saved)
        {
            return;
        }
        // Forgotten first, so it can be used only once even if the restore fails.
        _service.Memory.ForgetLastSession();

        AppLog.Info($"Putting back the last session, from {saved.SavedAt:yyyy-MM-dd HH:mm}");
        _ = RestoreCore(saved.Layout, L.T("Windows put back"), remember: false, relaunch: true,
            activeAfter: saved.ActiveLayout);
    }

    /// <summary>"Put back what I had open at ..." when a last session exists, else null.</summary>
    public string? LastSessionLabel()
    {
        if (!_service.Settings.Load().RememberWindows || _service.Memory.LastSession is not { } saved)
        {
            return null;
        }
        var time = saved.SavedAt.LocalDateTime;
        // Today's time is shown without the date; an older one shows the date too.
        return L.T("Put back what I had open at {0}",
            time.Date == DateTime.Today ? time.ToString("t") : time.ToString("g"));
    }

    public bool CanUndoSwitch => _service.Settings.Load().RememberWindows && _service.Memory.BeforeSwitch is not null;

    private void BuildMenu(ContextMenuStrip menu)
    {
        menu.Items.Clear();

        var status = _licensing.Status;
        // Only unlicensed status shows the banner and the key entry.
        if (status.Kind != LicenseKind.Licensed)
        {
            // A banner explaining which mode is active and where to turn.
            menu.Items.Add(new ToolStripMenuItem(status.Describe()) { Enabled = false });
            menu.Items.Add(L.T("Enter license key..."), null, (_, _) => ShowSettings("License"));
            menu.Items.Add(new ToolStripSeparator());
        }

        if (_updates.Available is { } update)
        {
            menu.Items.Add(new ToolStripMenuItem(L.T("Update to LayoutKeeper {0}...", update.Version),
                null, (_, _) => InstallUpdate())
            {
                Font = new Font(menu.Font, FontStyle.Bold),
            });
            menu.Items.Add(new ToolStripSeparator());
        }

        StripMenuItems(menu);

        menu.Items.Add(L.T("Save current layout..."), null, (_, _) =>
        {
            // Saving is password-gated; the menu itself is not.
            if (AskIfLocked())
            {
                SaveCurrentLayout();
            }
        });

        menu.Items.Add(new ToolStripMenuItem(L.T("Choose a layout..."), null, (_, _) => ShowSwitcher())
        {
            ShortcutKeyDisplayString = _switcherKey,
        });

        // Only someone who has set up a second user sees this.
        if (_users.HasSeveral)
        {
            var profiles = _users.Load();
            var switchUser = new ToolStripMenuItem(L.T("Switch user"));
            foreach (var user in profiles.Users)
            {
                // What is chosen right now is visibly so, rather than clicking it doing nothing without a reason.
                switchUser.DropDownItems.Add(new ToolStripMenuItem(
                    EscapeMenuText(user.Name) + (user.HasPasscode ? "  🔒" : ""), null, (_, _) =>
                        // Off this menu's own call stack: the switch rebuilds what the click came from.
                        _ui.BeginInvoke(() => AskAndSwitch(null, user)))
                { Checked = user.Id == profiles.Current });
            }

            switchUser.DropDown.Renderer = menu.Renderer;
            switchUser.DropDown.BackColor = Theme.Panel;
            switchUser.DropDown.ForeColor = Theme.Text;
            menu.Items.Add(switchUser);
        }

        var layouts = _service.LoadAllDefaultFirst();
        var defaultName = _service.DefaultLayout;
        if (layouts.Count > 0)
        {
            menu.Items.Add(new ToolStripSeparator());
            // While a restore runs the header says so, and the layout items are greyed out.
            menu.Items.Add(new ToolStripMenuItem(_restoring ? L.T("Restoring...") : L.T("Restore:")) { Enabled = false });
            foreach (var layout in layouts)
            {
                var isDefault = string.Equals(layout.Name, defaultName, StringComparison.OrdinalIgnoreCase);
                var item = new ToolStripMenuItem(EscapeMenuText(isDefault ? L.T("{0} (Default)", layout.Name) : layout.Name))
                {
                    ShortcutKeyDisplayString = layout.Hotkey,
                    Enabled = !_restoring && status.CanRestore,
                };
                // Restore queues the choice if a restore is already running.
                item.Click += (_, _) => Restore(layout, "tray menu");
                menu.Items.Add(item);
            }
        }

        var undoSwitch = CanUndoSwitch;
        var lastSession = LastSessionLabel();
        if (undoSwitch || lastSession is not null)
        {
            menu.Items.Add(new ToolStripSeparator());
            if (undoSwitch)
            {
                menu.Items.Add(new ToolStripMenuItem(L.T("Undo layout switch"), null, (_, _) => UndoSwitch())
                {
                    Enabled = !_restoring && status.CanRestore,
                });
            }
            if (lastSession is not null)
            {
                menu.Items.Add(new ToolStripMenuItem(EscapeMenuText(lastSession), null, (_, _) => PutBackLastSession())
                {
                    Enabled = !_restoring && status.CanRestore,
                });
            }
        }

        if (_service.Settings.Load().DesktopIcons)
        {
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(new ToolStripMenuItem(L.T("Put desktop icons back"), null,
                                                 (_, _) => PutDesktopIconsBack())
            {
                Enabled = !_restoring,
            });
        }

        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(ReportProblemForm.MenuText, null, (_, _) => ReportProblem(null));
        menu.Items.Add(L.T("Settings..."), null, (_, _) => ShowSettings());
        menu.Items.Add(L.T("Open log"), null, (_, _) => OpenLog());
        menu.Items.Add(L.T("Exit"), null, (_, _) => { if (AskIfLocked()) ExitAfterPicture(); });
    }

    public static void OpenLog()
    {
        // Writes a line first, so there is a log to open.
        if (!File.Exists(AppLog.FilePath))
        {
            AppLog.Info("Log opened from the menu");
        }
        // Disposed at once: only the started viewer matters, not the handle to it.
        using var _ = Process.Start(new ProcessStartInfo(AppLog.FilePath) { UseShellExecute = true });
    }

    /// <remarks>The same save the hotkey and the switcher ask for, with the same prompt.</remarks>
    private async void SaveCurrentLayout()
    {
        try
        {
            if (SaveFlow.PromptAndSave(null, _service) is { } saved)
            {
                _settings?.RefreshLayouts();
                await LayoutPicture.TakeAsync(_service, saved);
                _settings?.ShowUpdatedLayout(saved);

                Notify(L.T("Saved \"{0}\"", saved.Name), L.T("{0} windows on {1} monitor(s).", saved.Windows.Count, saved.Monitors.Count));
            }
        }
        catch (IOException ex)
        {
            Notify(L.T("Couldn't save the layout"), ex.Message, ToolTipIcon.Error);
        }
    }

    /// <summary>Sent by a desktop shortcut; read by the copy that is already running.</summary>
    public static void WriteRestoreRequest(string layoutName)
    {
        // The folder may not exist yet on a fresh machine.
        Directory.CreateDirectory(AppPaths.DataDirectory);
        File.WriteAllText(RestoreRequestPath, layoutName);
    }

    private void RestoreRequested()
    {
        string name;
        try
        {
            // Read and deleted together, so one request is acted on once.
            name = File.ReadAllText(RestoreRequestPath).Trim();
            File.Delete(RestoreRequestPath);
        }
        catch (IOException)
        {
            return;   // another run read it first
        }

        AppLog.Info($"Desktop shortcut: restore \"{name}\"");
        // An empty name is logged but not restored.
        if (name.Length > 0)
        {
            RestoreByName(name, "desktop shortcut");
        }
    }

    private void InstallUpdate() => _updates.InstallAsync(_settings);

    private void WindowShown(nint hwnd)
    {
        // A window already placed once is never placed again, even if it is shown again.
        if (_placedWindows.Contains(hwnd))
        {
            return;
        }

        // Let it finish painting and settle before judging it: an app still starting up reports near-empty bounds.
        After(700, () => PlaceOpened(hwnd, attempt: 1));
    }

    private void PlaceOpened(nint hwnd, int attempt)
    {
        if (StripLeavesItToOthers(null))
        {
            return;
        }
        // New windows are left alone for 15 s after a restore, since they may be the restore's own
        // relaunches.
        if (_placedWindows.Contains(hwnd) || _restoring || _screenLocked || _sessionEnding
            || DateTime.UtcNow - _lastRestoreEnded < AfterRestoreQuiet || !_licensing.Status.CanRestore)
        {
            return;
        }

        var settings = _service.Settings.Load();
        if (!settings.PlaceOpenedApps && settings.AppTriggers.Count == 0)
        {
            return;
        }

        var open = WindowEnumerator.GetOpenWindows();
        var opened = open.FirstOrDefault(o => o.Handle == hwnd);
        if (opened is null)
        {
            // A window that hasn't painted yet isn't listed yet.
            if (attempt < 3 && WindowEnumerator.Exists(hwnd))
            {
                After(1_000, () => PlaceOpened(hwnd, attempt + 1));
            }
            return;
        }

        // Placement rules are per app, like the ignore list: ignored once, ignored everywhere.
        if (settings.IsIgnored(opened.Snapshot))
        {
            return;
        }

        // Example: past 500 handles, the ones of closed windows are removed so the set doesn't
        // grow forever.
        if (_placedWindows.Count > 500)
        {
            _placedWindows.RemoveWhere(h => !WindowEnumerator.Exists(h));
        }
        // Added before the trigger and the placing, so a failed placement is not retried.
        _placedWindows.Add(hwnd);

        // An app the user ties to a layout wins over the rule for where windows open.
        if (TriggeredLayout(settings, open, opened) is { } triggered)
        {
            SwitchForApp(triggered, opened);
            return;
        }

        if (!settings.PlaceOpenedApps)
        {
            return;
        }

        // The layout on screen: the one named, or else the default.
        var name = _service.ActiveLayout ?? _service.DefaultLayout;
        if (name is null || _service.Layouts.Load(name) is not { } layout
            || !MonitorSetup.Fits(layout, DisplayEnumerator.GetMonitors()))
        {
            return;
        }

        var spot = OpenedLater.FindSpot(layout, open, opened);
        if (spot is null)
        {
            return;
        }

        var result = OpenedLater.Place(layout, spot, opened);
        var app = Path.GetFileName(opened.Snapshot.ProcessPath);
        AppLog.Info($"Opened later: {app} put in its spot in \"{name}\" ({result.Outcome})");

        // Some apps move their window themselves right after opening: put back if it still sits
        // where it was put.
        var openedAt = opened.Snapshot.NormalBounds;
        const int afterSeconds = 2;
        // Checked again after 2 s; it is only placed again if it hasn't moved since, so the user's
        // own moves are kept.
        After(afterSeconds * 1000, () =>
        {
            if (WindowEnumerator.GetOpenWindows().FirstOrDefault(o => o.Handle == hwnd) is not { } now
                || now.Snapshot.NormalBounds != openedAt)
            {
                return;
            }

            var r = OpenedLater.Place(layout, spot, now);
            if (r.Outcome == RestoreOutcome.Restored)
            {
                AppLog.Info($"Opened later: {app} had moved itself; put back");
            }
        });
    }

    private void CheckAway()
    {
        var settings = _service.Settings.Load();
        if (!settings.DisconnectRemoteWhenAway)
        {
            return;
        }

        var away = DevRemoteAway() ?? TimeSpan.FromMinutes(settings.RemoteAwayMinutes);
        if (!RemotePrivacy.IsAway(RemotePrivacy.IdleTime(), away))
        {
            // Reset once the user is back, so the next time away disconnects again.
            _awayHandled = false;   // the next time the PC is left, this runs again
            return;
        }

        if (_awayHandled)
        {
            return;
        }
        // Set before disconnecting so a long stay away disconnects once, not on every tick.
        _awayHandled = true;
        DisconnectRemote($"nobody used the PC for {away.TotalMinutes:0.#} min");
    }

    /// <summary>Disconnects the remote sessions that are on screen right now.</summary>
    private void DisconnectRemote(string why)
    {
        if (!_service.Settings.Load().DisconnectRemoteWhenAway)
        {
            return;
        }

        var remote = RemotePrivacy.RemoteWindows(WindowEnumerator.GetOpenWindows(), DevRemoteStandIn());
        if (remote.Count == 0)
        {
            return;
        }
        foreach (var w in remote)
        {
            RemotePrivacy.Disconnect(w);
        }
        AppLog.Info($"Remote screen: disconnected {remote.Count} window(s), {why}");
    }

    /// <summary>
    /// Covers what remote sessions show right now. Turning it off again only removes the covers: the
    /// sessions themselves were never touched.
    /// </summary>
    private void ToggleCover()
    {
        // Covers closed some other way are dropped first, so a closed set doesn't count as on.
        _covers.RemoveAll(c => c.IsDisposed);
        if (_covers.Count > 0)
        {
            foreach (var c in _covers.ToList())
            {
                c.Close();
            }
            _covers.Clear();
            AppLog.Info("Privacy cover: off");
            return;
        }

        var windows = RemotePrivacy.RemoteWindows(WindowEnumerator.GetOpenWindows(), DevRemoteStandIn());
        if (windows.Count == 0)
        {
            Notify(L.T("Privacy cover"), L.T("No remote screen is open."));
            return;
        }

        var key = _service.Settings.Load().PrivacyCoverHotkey;
        AppLog.Info($"Privacy cover: on, over {windows.Count} window(s)");
        foreach (var w in windows)
        {
            var cover = new PrivacyCover(w.Handle, key);
            cover.FormClosed += (_, _) => _covers.Remove(cover);
            _covers.Add(cover);
            cover.Show();
        }
    }

    private static TimeSpan? DevNewWindowAge() => null;

    private static TimeSpan? DevRemoteAway() => null;

    private static Func<WindowSnapshot, bool>? DevRemoteStandIn() => null;

    /// <summary>
    /// The layout an opened app's trigger asks for, or null: null when the app isn't tied to one, the layout
    /// wanted is missing or doesn't fit the monitors, or this isn't the window that just opened the app.
    /// </summary>
    private Layout? TriggeredLayout(AppSettings settings, IReadOnlyList<OpenWindow> open, OpenWindow opened)
    {
        // No triggers until the sign-in restore has had its time.
        if (settings.AppTriggers.Count == 0 || DateTime.UtcNow < _triggersFrom)
        {
            return null;
        }

        var layouts = _service.Layouts.LoadAll();
        var name = AppTriggers.LayoutFor(settings.AppTriggers, opened.Snapshot, layouts.Select(l => l.Name));
        // Only the window that just started the app counts, so each new window of it doesn't
        // switch again.
        if (name is null || !AppTriggers.JustStarted(open, opened))
        {
            return null;
        }

        var app = Path.GetFileName(opened.Snapshot.ProcessPath);
        if (_service.IsOnScreen(name))
        {
            AppLog.Info($"App trigger: {app} started; \"{name}\" is already on screen");
            return null;
        }

        // First is sure to find it, since LayoutFor only names layouts from this list.
        var layout = layouts.First(l => string.Equals(l.Name, name, StringComparison.OrdinalIgnoreCase));
        if (!MonitorSetup.Fits(layout, DisplayEnumerator.GetMonitors()))
        {
            AppLog.Info($"App trigger: {app} started; \"{name}\" doesn't fit these monitors");
            return null;
        }

        return layout;
    }

    /// <summary>Replaces the screen layout with the one <paramref name="opened"/>'s app asks for, and says so; the same undo as a switch.</summary>
    private void SwitchForApp(Layout layout, OpenWindow opened)
    {
        var app = ShellApps.NameOf(opened.Snapshot);
        AppLog.Info($"App trigger: {Path.GetFileName(opened.Snapshot.ProcessPath)} started, switching to \"{layout.Name}\"");

        // The undo copy is taken before the restore changes anything.
        KeepBeforeSwitch();
        _ = RestoreCore(layout, L.T("{0} opened: switched to \"{1}\"", app, layout.Name),
            closeOthers: false, remember: true,
            onClick: CanUndoSwitch ? UndoSwitch : null);
    }

    private void After(int milliseconds, Action action)
    {
        // A one-shot WinForms timer, so the action runs on the UI thread.
        var timer = new System.Windows.Forms.Timer { Interval = milliseconds };
        timer.Tick += (_, _) =>
        {
            timer.Dispose();
            action();
        };
        timer.Start();
    }

    private void ShowSwitcher() => ShowSwitcher(chooseUser: false);

    /// <param name="chooseUser">Open on the question of who's using this PC instead of on the layouts.</param>
    private void ShowSwitcher(bool chooseUser)
    {
        if (_switcher is { IsDisposed: false } open)
        {
            open.SelectNext();   // hotkey again selects the one below, desktop-switcher style
            return;
        }

        // The switcher opened with an empty list would look broken.
        if (!_users.HasSeveral && _service.Layouts.LoadAll().Count == 0)
        {
            Notify(L.T("No layouts yet"), L.T("Save a layout first: right-click the tray icon, or open Settings."));
            return;
        }

        _switcher = new LayoutSwitcherForm(_service, _users, SwitchUser, chooseUser);
        _switcher.Chosen += layout => Restore(layout, "LK Hotkey");
        _switcher.ReloadHotkeys = () => RegisterHotkeys(notifyFailures: false);
        _switcher.HotkeysOwned = () => !OthersRunning();
        _switcher.LayoutsChanged += () => _settings?.BeginInvoke(() => _settings?.RefreshLayouts());
        _switcher.FormClosed += (_, _) => _switcher = null;
        _switcher.Show();
    }

    /// <summary>Points LayoutKeeper at this user's own layouts folder, and tells the licensing code who is on.</summary>
    private void UseUser(UserProfile user)
    {
        var folder = _users.DirectoryOf(user.Id);
        // Example: "main" in the default folder is left as is; any other user or folder is moved.
        if (user.Id != "main" || _service.Layouts.LayoutsDirectory != LayoutStore.DefaultDirectory)
        {
            _service.UseFolder(folder);
        }
        LicensingFactory.UseUser(user, folder);
    }

    /// <summary>Changes who is using LayoutKeeper, after its part has been confirmed. False if it was put off.</summary>
    public bool SwitchUser(UserProfile user)
    {
        // Choosing the user already in use counts as done.
        if (user.Id == _users.Load().Current)
        {
            return true;
        }

        if (_restoring)
        {
            Notify(L.T("Restoring..."), L.T("Try again when the restore is done."));
            return false;
        }

        // Swapping the folder while windows are being saved, or under an open dialog, would mix up the
        // users' layouts, so the switch is put off and the reason is shown.
        if (_autoUpdating || _remembering || Application.OpenForms.Cast<Form>().Any(f => f.Modal))
        {
            AppLog.Info($"User: switch to \"{user.Name}\" put off: " + (_autoUpdating || _remembering
                ? "saving windows" : "a dialog is open"));
            Notify(L.T("Switch user"), L.T("LayoutKeeper is busy for a moment. Try again in a few seconds, with its other windows closed."));
            return false;
        }

        _ask?.Close();   // a question that appeared a moment ago was about the other user's windows
        // The new user is told about their own license state once.
        _licenseNoticeShown = false;

        _users.SetCurrent(user.Id);
        UseUser(user);
        _unlockedUser = user.Id;
        _unlockedAt = DateTime.UtcNow;
        _locked = false;

        var settings = _service.Settings.Load();
        L.Use(settings.Language);
        AppLog.Info($"User: \"{user.Name}\" is using LayoutKeeper now; {_service.Layouts.LoadAll().Count} layout(s), license {_licensing.Status.Describe()}");

        // The new user's layouts bring their own hotkeys.
        RegisterHotkeys(notifyFailures: true);
        UpdateTrayText();
        _licensing.RefreshAsync();

        // What is open now was for the other user: closed and reopened on theirs.
        if (_settings is { IsDisposed: false } f)
        {
            _settings.Close();
            ShowFullSettings();
        }
        return true;
    }

    /// <summary>The tray icon's tooltip says whose copy it is.</summary>
    private void UpdateTrayText() =>
        _tray.Text = _users.HasSeveral ? Truncate("LayoutKeeper™: " + _users.Current.Name, 63) : "LayoutKeeper™";

    /// <summary>The simple map, when it's open: a switch elsewhere changes what is wanted on screen.</summary>
    private void SimpleLayoutsChanged()
    {
        if (_map is { IsDisposed: false } f)
        {
            // Posted, since this can be called while the map is part-way through its own work.
            f.BeginInvoke(f.LayoutsChanged);
        }
    }

    private void SimpleDispose()
    {
        _pendingTimer.Dispose();
        _map?.Close();
    }

    /// <summary>The strips: the one way this build is used in the Simple release.</summary>
    private void StripStart()
    {
        _strips = new StripController(this);
        _strips.Start();
        _othersTimer.Tick += (_, _) => CheckOthers();
        _othersTimer.Start();
        _ui.BeginInvoke(CheckOthers);
    }

    private void StripDispose()
    {
        _othersTimer.Dispose();
        _strips?.Dispose();
        _strips = null;
        // A monitor should never be left with space reserved only because the app was closed.
        AppBars.RemoveAll();
    }

    /// <remarks>The map entry and exit, shared with the tray and the strips menu alike.</remarks>
    private void StripMenuItems(ContextMenuStrip menu)
    {
        if (_strips is not { } strips)
        {
            return;
        }

        menu.Items.Add(new ToolStripMenuItem(L.T("Open Wizard"), null, (_, _) => ShowMap()) { Font = new Font(menu.Font, FontStyle.Bold) });
        menu.Items.Add(L.T("Quit LayoutKeeper™"), null, (_, _) => ((IStripHost)this).Quit());
        menu.Items.Add(new ToolStripMenuItem(L.T("Undo"), null, (_, _) => strips.Undo()) { Enabled = strips.CanUndo });
        menu.Items.Add(new ToolStripSeparator());
    }

    /// <summary>
    /// Example: a 70-character name is cut to its first 63 characters.
    /// </summary>
    private static string Truncate(string text, int length) => text.Length <= length ? text : text[..length];

    /// <param name="owner">The Settings window when one is what's asking, so the form is centred on it.</param>
    private void ReportProblem(IWin32Window? owner)
    {
        AppLog.Info("Report a problem: opened");
        using var form = new ReportProblemForm(ReportProblemForm.Gather(_service, _users, _licensing));
        form.ShowDialog(owner);
    }

    private void ShowUsers(IWin32Window? owner)
    {
        using var form = new UsersForm(_users);
        form.Changed += UpdateTrayText;
        form.ShowDialog(owner);

        // Later, so the form is gone before Settings is asked to close.
        if (form.SwitchAfter is { } chosen)
        {
            // The switch may close Settings, so it is posted to run once this dialog has gone.
            _ui.BeginInvoke(() => SwitchUser(chosen));
        }
    }

    /// <summary>Takes the password when there is one, then switches. False if either was refused.</summary>
    private bool AskAndSwitch(IWin32Window? owner, UserProfile user) =>
        PasscodePrompt.Ask(owner, _users, user) && SwitchUser(user);

    private void RestoreByName(string name, string source)
    {
        var layout = _service.Layouts.Load(name);
        if (layout is not null)
        {
            Restore(layout, source);
        }
        else
        {
            Notify(L.T("Layout not found"), L.T("There is no saved layout named \"{0}\" any more.", name), ToolTipIcon.Warning);
        }
    }

    public Task Restore(Layout layout, string source = "Settings")
    {
        AppLog.Info($"Chosen: \"{layout.Name}\" ({source})");

        // Without a license nothing is kept or made the default; RestoreCore explains why.
        if (_licensing.Status.CanRestore)
        {
            if (!_restoring)
            {
                // Kept before anything changes, for the undo. A restore lined up onto a running one keeps the first copy.
                KeepBeforeSwitch();
            }
            // The chosen layout wins at sign-in too.
            _service.SetDefault(layout.Name);
            AppLog.Info($"Default layout: \"{layout.Name}\"");
            _settings?.BeginInvoke(() => _settings?.RefreshLayouts(layout.Name));
        }

        return RestoreCore(layout, L.T("Restored \"{0}\"", layout.Name), remember: true);
    }

    /// <summary>
    /// Takes the undo's copy of the windows being left. Better without it than interrupting the restore.
    /// </summary>
    private void KeepBeforeSwitch()
    {
        try
        {
            // A failed undo copy is logged, and the restore goes on.
            _service.KeepBeforeSwitch();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppLog.Error("Couldn't keep the windows for an undo", ex);
        }
    }

    private async Task RestoreCore(Layout layout, string title, bool remember, bool? relaunch = null,
        string? activeAfter = null, bool closeOthers = true, Action? onClick = null, bool quiet = false)
    {
        if (_restoring)
        {
            // A switch asked while another restore is running waits for it.
            if (remember)
            {
                _nextRestore = layout;   // only the last choice waits, not every click ever made
                AppLog.Info($"Restore of \"{layout.Name}\" waits for the one in progress");
            }
            return;
        }

        if (!_licensing.Status.CanRestore)
        {
            if (_licensing.Status.Kind == LicenseKind.Trial)
            {
                ShowTrialEnded();
            }
            else
            {
                NotifyLicenseBalloon();
            }
            IconsWithoutWindows(layout, userAsked: true);
            return;
        }

        // Set before the first await, so anything asked meanwhile queues or waits.
        _restoring = true;
        try
        {
            if (remember && _service.ActiveLayout is { } priorName
                && !string.Equals(priorName, layout.Name, StringComparison.OrdinalIgnoreCase))
            {
                // Keep whatever the windows of the layout being left have moved, so going back doesn't throw it away.
                await AutoUpdateAsync("switch");
            }

            // No layout is active while restoring, so windows opening now aren't saved into one.
            _service.SetActive(null);   // new windows opened during the restore belong to no layout yet

            var closed = remember && closeOthers ? await CloseOtherWindowsAsync(layout) : null;

            AppLog.Info($"Restoring \"{layout.Name}\"");
            var report = await Task.Run(() => _service.Restore(layout, false, relaunch, null));

            if (layout.Icons.Count > 0)
            {
                // Not awaited: the icons are put back again in three seconds while this goes on.
                IconsFollowUpAsync(layout);
            }

            // A remembered state is named "(memory)" and marks the layout it came from as active,
            // not itself.
            _service.SetActive(layout.Name == "(memory)" ? activeAfter : layout.Name);
            if (remember)
            {
                _service.RememberForCurrentMonitors(layout.Name);
            }

            // No picture when another restore is already queued, since the screen is about to
            // change.
            if (remember && _nextRestore is null)
            {
                await LayoutPicture.TakeAsync(_service, layout, PictureAfterRestore);
                _settings?.ShowUpdatedLayout(layout);
            }
            AppLog.Info($"Restored \"{layout.Name}\": {report.Summarize()}");
            foreach (var w in report.Windows.Where(r => r.Detail is not null))
            {
                AppLog.Info($"  {Path.GetFileName(w.Saved.ProcessPath)}: {w.Outcome}, {w.Detail}");
            }

            // A Chrome Remote Desktop link that was opened may still ask the user to sign in.
            var remoteScreen = report.Windows.Any(r => r.Launched && RemoteDesktop.IsRemote(r.Saved));
            // Quiet restores only speak up for problems or for a remote screen that needs sign-in.
            if (!quiet || report.HasProblems || remoteScreen)
            {
                Notify(title, remoteScreen
                    ? L.T("Chrome Remote Desktop is open on its screen. If Google asks, sign in there, then choose your PC.")
                    : report.Summarize(),
                    report.HasProblems ? ToolTipIcon.Warning : ToolTipIcon.Info, onClick);
            }
            ReportWindowsLeftOpen(closed);
        }
        catch (Exception ex)
        {
            AppLog.Error($"Restoring \"{layout.Name}\" failed", ex);
            Notify(L.T("Couldn't restore \"{0}\"", layout.Name), ex.Message, ToolTipIcon.Error);
        }
        finally
        {
            // Cleared in finally so a failed restore doesn't block every later one.
            _restoring = false;
            _lastRestoreEnded = DateTime.UtcNow;
            SimpleLayoutsChanged();
            // A queued choice runs before a queued auto-restore, and the auto-restore flag stays
            // set for after it.
            if (_nextRestore is { } waiting)
            {
                _nextRestore = null;
                Restore(waiting, "Settings");
            }
            else if (_autoRestoreAfter)
            {
                _autoRestoreAfter = false;
                AutoRestore(atSignIn: false);
            }
        }
    }

    /// <summary>
    /// Closes the windows that aren't in the layout being switched to, when the setting allows it. The first
    /// time, the user is asked and the answer is kept.
    /// </summary>
    private async Task<CloseResult?> CloseOtherWindowsAsync(Layout layout)
    {
        var settings = _service.Settings.Load();
        // False skips closing; null means the user hasn't been asked yet.
        if (settings.CloseOtherWindows == false)
        {
            return null;
        }

        var windows = LayoutSwitch.WindowsToClose(layout, WindowEnumerator.GetOpenWindows(), settings.IsIgnored)
            .Where(w => AllowedToClose(w.Snapshot)).ToList();
        if (windows.Count == 0)
        {
            return null;
        }

        if (settings.CloseOtherWindows is null)
        {
            var close = ThemedMessage.Show(null,
                L.T("Choosing a layout can close the windows that aren't in it, so your screens show only that layout.\n\nApps still ask before closing a document with unsaved changes. You can change this in Settings.\n\nClose them?"),
                "LayoutKeeper", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) == DialogResult.Yes;
            // The answer is saved at once, so the question comes only once.
            _service.Settings.Save(_service.Settings.Load() with { CloseOtherWindows = close });
            _settings?.LoadSettings();
            if (!close)
            {
                return null;
            }
        }

        // The CloseDocuments setting read before the question is used; the question only sets
        // CloseOtherWindows.
        var closed = await Task.Run(() => WindowCloser.Close(windows, settings.CloseDocuments));
        AppLog.Info($"Closing: asked {windows.Count} window(s); {closed.StillOpen.Count} still open, {closed.WaitingForDialog.Count} showing a save window");
        return closed;
    }

    internal static bool AllowedToClose(WindowSnapshot w) => true;

    /// <summary>Says which windows didn't close, and brings one of them forward.</summary>
    private void ReportWindowsLeftOpen(CloseResult? closed)
    {
        if (closed is null)
        {
            return;
        }

        var waiting = closed.WaitingForDialog;
        if (waiting.Count > 0)
        {
            // Not awaited: windows showing a save prompt close on their own once it's answered.
            _ = WindowCloser.CloseWhenDialogsEndAsync(waiting);
        }
        var stillOpen = closed.StillOpen.Concat(waiting).ToList();
        if (stillOpen.Count == 0)
        {
            return;
        }

        // The last one in the list is brought forward so the user sees at least one.
        WindowCloser.BringForward(stillOpen[^1]);
        Notify(L.T("Some windows are still open"),
            stillOpen.Count == 1
                ? L.T("A window stayed open. It may be asking you to save your work.")
                : L.T("{0} windows stayed open. They may be asking you to save your work.", stillOpen.Count),
            ToolTipIcon.Warning);
    }

    /// <summary>Says once that the trial or the license has ended.</summary>
    private void AnnounceTrialEnd()
    {
        var status = _licensing.Status;
        var settings = _service.Settings.Load();

        // Cleared when the license comes back.
        if (status.Kind == LicenseKind.Licensed && settings.LicenseEndedNoticeShown)
        {
            _service.Settings.Save(settings with { LicenseEndedNoticeShown = false });
        }

        // Trial and license ends have separate flags; each is shown once.
        if (status.Kind != LicenseKind.TrialEnded || (status.LicenseEnded ? settings.LicenseEndedNoticeShown : settings.TrialEndedNoticeShown))
        {
            return;   // not ended, or already announced
        }

        _service.Settings.Save(status.LicenseEnded
            ? settings with { LicenseEndedNoticeShown = true }
            : settings with { TrialEndedNoticeShown = true });

        ShowTrialEnded();
    }

    /// <summary>Shown now, for a restore that was just asked for. The restore itself stays blocked.</summary>
    private void ShowTrialEnded()
    {
        // A balloon right after this would say the same thing.
        _licenseNoticeShown = true;
        if (_trialEnded is not null)
        {
            _trialEnded.Activate();   // still open: bring it forward instead of a second one
            return;
        }
        var ended = _licensing.Status.LicenseEnded;
        AppLog.Info(ended ? "License: showed that the license has ended" : "License: showed that the Trial Version has ended");
        _trialEnded = new TrialEndedForm(ended);
        _trialEnded.FormClosed += (_, _) => _trialEnded = null;
        _trialEnded.EnterKeyClicked += () => ShowSettings("License");
        _trialEnded.BuyClicked += () =>
        {
            ShowSettings("License");
            using var _ = Process.Start(new ProcessStartInfo("https://shop.example/#pricing") { UseShellExecute = true });
        };
        _trialEnded.Show();
    }

    /// <summary>Puts the desktop icons back where the saved icon places have them.</summary>
    public async void PutDesktopIconsBack()
    {
        if (_service.IconsToPutBack() is not { } placed)
        {
            Notify(L.T("Desktop icons"), L.T("No icon places saved yet. Save a layout, or wait a minute while LayoutKeeper remembers them."), ToolTipIcon.Info);
            return;
        }

        var count = await PutIconsBackAsync(placed);
        Notify(L.T("Desktop icons"),
            DesktopIcons.IsAutoArranged() ? L.T("Windows arranges your icons itself. Turn off View > Auto arrange icons on the desktop to keep them where you put them.")
            : count == 0 ? L.T("Your desktop icons are already in place.")
            : L.T("{0} desktop icons put back.", count),
            ToolTipIcon.Info);
    }

    /// <summary>Off the UI thread: a full layout can wait for its icons to appear for quite a while.</summary>
    private async Task<int> PutIconsBackAsync(Layout layout)
    {
        try
        {
            return await Task.Run(() => _service.PutIconsBack(layout));
        }
        catch (Exception ex)
        {
            AppLog.Error("Putting desktop icons back failed", ex);
            return 0;
        }
    }

    /// <summary>
    /// Puts the icons back again three seconds from now: the apps just restored may have moved them.
    /// </summary>
    private async Task IconsFollowUpAsync(Layout layout)
    {
        await Task.Delay(TimeSpan.FromSeconds(3));
        await PutIconsBackAsync(layout);
    }

    /// <summary>Without a license only the desktop icons are put back.</summary>
    private async void IconsWithoutWindows(Layout layout, bool userAsked)
    {
        var restored = layout.Icons.Count > 0 ? await PutIconsBackAsync(layout) : 0;
        if (userAsked)
        {
            return;
        }

        // After a trial, once the icons are back, one short balloon, at most once a week and never more than three.
        var settings = _service.Settings.Load();
        // Example: the third notice shown eight days after the second is the last; a fourth never
        // appears.
        if (restored > 0 && _licensing.Status.Kind == LicenseKind.Trial
            && settings.IconsOnlyNoticeCount < 3
            && (settings.IconsOnlyNoticeAt is not { } last
                || DateTimeOffset.Now - last > TimeSpan.FromDays(7)))
        {
            _service.Settings.Save(settings with
            {
                IconsOnlyNoticeCount = settings.IconsOnlyNoticeCount + 1,
                IconsOnlyNoticeAt = DateTimeOffset.Now,
            });
            // Stops a license balloon right after this one.
            _licenseNoticeShown = true;   // this balloon already says what's wrong: no second one right after it
            AppLog.Info($"Desktop icons put back after the trial ({restored}); showed the windows notice");
            Notify(L.T("Your desktop icons are back"), L.T("Want your windows back too? Click to see the plans."),
                ToolTipIcon.Info, onClick: () =>
                {
                    ShowSettings("License");
                    using var _ = Process.Start(new ProcessStartInfo("https://shop.example/#pricing") { UseShellExecute = true });
                });
            return;
        }

        // One license balloon until a user switch resets it.
        if (!_licenseNoticeShown)
        {
            NotifyLicenseBalloon();
        }
    }

    /// <summary>Says why a restore was blocked and where to get a license.</summary>
    private void NotifyLicenseBalloon()
    {
        _licenseNoticeShown = true;
        var status = _licensing.Status;
        var title = status.Kind == LicenseKind.CheckNeeded
            ? L.T("LayoutKeeper needs to check your license")
            : status.LicenseEnded ? L.T("Your license has ended") : L.T("Your Trial Version has ended");
        var text = status.Kind == LicenseKind.CheckNeeded
            ? status.Detail ?? L.T("Connect to the internet so LayoutKeeper can check your license.")
            : L.T("Saving layouts still works. Restoring them needs a license; click here to enter or buy one.");
        Notify(title, text, ToolTipIcon.Warning, () => ShowSettings("License"));
    }

    /// <remarks>
    /// Registration fails per hotkey: one hotkey another app already has doesn't stop the others.
    /// </remarks>
    /// <returns>The combinations that are already taken, for a message that names them.</returns>
    public IReadOnlyList<string> RegisterHotkeys(bool notifyFailures)
    {
        // Another running LayoutKeeper keeps the hotkeys.
        if (StripLeavesItToOthers("hotkeys"))
        {
            // All hotkeys are given up while the other build runs.
            _hotkeys.RegisterAll([], null, null);
            _switcherKey = null;
            return [];
        }

        var layouts = _service.Layouts.LoadAll();
        var bindings = layouts
            .Where(l => l.Hotkey is not null)
            .Select(l => (Name: l.Name, Hotkey: l.Hotkey!));

        // Read from a new settings store rather than the current user's service.
        var switcher = LayoutSwitcher.HotkeyInEffect(new SettingsStore().Load());
        if (switcher is not null)
        {
            var clash = layouts.FirstOrDefault(l => l.Hotkey == switcher);
            if (clash is not null)
            {
                // With several users, the layout loses its hotkey to the switcher; with one, the
                // switcher loses it.
                if (_users.HasSeveral)
                {
                    // With several users the switcher is needed to switch, so it keeps the hotkey.
                    AppLog.Info($"Hotkey {switcher} of \"{clash.Name}\" not registered: it's the LK Hotkey");
                    bindings = bindings.Where(b => b.Hotkey != switcher);
                }
                else
                {
                    AppLog.Info($"LK Hotkey {switcher} not registered: \"{clash.Name}\" uses it");
                    switcher = null;
                }
            }
        }

        // Taken last: the layout hotkeys and the switcher's both win over it.
        var cover = _service.Settings.Load().PrivacyCoverHotkey;
        if (cover is not null && (cover == switcher || layouts.Any(l => l.Hotkey == cover)))
        {
            AppLog.Info($"Privacy cover hotkey {cover} not registered: it's taken");
            cover = null;
        }

        var failed = _hotkeys.RegisterAll(bindings, switcher, cover);
        // The switcher key shown in the menu is only one that really registered.
        _switcherKey = switcher is not null && !failed.Contains(switcher) ? switcher : null;

        if (notifyFailures && failed.Count > 0)
        {
            Notify(L.T("Some hotkeys are taken"),
                L.T("{0}: another app is using them. Choose different ones in Settings.", string.Join(", ", failed)),
                ToolTipIcon.Warning);
        }

        return failed;
    }

    /// <summary>
    /// <c>true</c> when LayoutKeeper may carry on: it is unlocked, or this answers its password now.
    /// <para>
    /// Not one prompt at a time: a second one brings the prompt that is already asking forward instead.
    /// </para>
    /// </summary>
    private bool AskIfLocked()
    {
        var user = _users.Current;
        // Asked when locked, or with no Settings open once five minutes have passed or someone
        // else unlocked it.
        if (user.HasPasscode && (_locked
            || (_settings is null
                && (_unlockedUser != user.Id || DateTime.UtcNow - _unlockedAt >= UnlockedFor))))
        {
            // A second ask brings the open prompt forward and refuses, so prompts never stack.
            if (_asking)
            {
                PasscodePrompt.BringOpenOneForward();
                return false;
            }
            _asking = true;
            try
            {
                // Owned by a visible Settings window, so the prompt appears over it.
                if (!PasscodePrompt.Ask(_settings is { IsDisposed: false } f && f.Visible ? _settings : null, _users, user))
                {
                    return false;
                }
            }
            finally
            {
                _asking = false;
            }
        }

        // Remembered only once they really are unlocked, so opening the menu again a moment later
        // doesn't ask once more.
        _unlockedUser = user.Id;
        _unlockedAt = DateTime.UtcNow;
        if (_locked)
        {
            _locked = false;
            AppLog.Info($"User: \"{user.Name}\" unlocked LayoutKeeper");
            _settings?.ShowLocked(false);
        }
        return true;
    }

    /// <summary>Locks LayoutKeeper ahead of walking away.</summary>
    private void LockNow()
    {
        var user = _users.Current;
        if (!user.HasPasscode)
        {
            return;   // nothing to answer with, so nothing gained by locking
        }
        _locked = true;
        _unlockedUser = null;
        AppLog.Info($"User: \"{user.Name}\" locked LayoutKeeper");
        _settings?.ShowLocked(true);
    }

    /// <summary>
    /// Opens Settings, focused on <paramref name="tab"/> (e.g. "License", "Hotkeys"), or on "Settings" if no tab is given.
    /// </summary>
    private void ShowSettings(string? tab = null)
    {
        // With the strips running Settings opens on a strip; a refused passcode falls through to
        // the full window, which asks again.
        if (_strips is not null && AskIfLocked())
        {
            // In this build Settings opens over the strip instead of in a window of its own.
            _strips.OpenSettingsHere();
            return;
        }
        tab ??= "Settings";
        ShowFullSettings(tab);
    }

    /// <summary>The real window, for the case in which the machine has no strips at all.</summary>
    private void ShowFullSettings(string? tab = null)
    {
        if (_settings is null)
        {
            // Asked here too, so the window can't be opened around a lock.
            if (!AskIfLocked())
            {
                return;
            }

            _settings = new SettingsForm(_service, _licensing, _updates,
                layout => Restore(layout), () => RegisterHotkeys(notifyFailures: false), _sync)
            {
                CanUndoSwitch = () => CanUndoSwitch,
                UndoSwitch = UndoSwitch,
                LastSessionLabel = LastSessionLabel,
                PutBackLastSession = PutBackLastSession,
                ShowFirstRun = ShowFirstRun,
                Users = _users,
                LockNow = LockNow,
                Unlock = AskIfLocked,
                ShowUsers = owner => ShowUsers(owner),
                SwitchToUser = (owner, user) => AskAndSwitch(owner, user),
                ReportProblem = owner => ReportProblem(owner),
            };
            _settings.FormClosed += (_, _) =>
            {
                _settings = null;
                // Everything asks again a few minutes from now, not when the window was opened.
                if (_unlockedUser == _users.Load().Current)
                {
                    _unlockedAt = DateTime.UtcNow;
                }
            };

            // A new language applies to this window's texts, and nothing is lost by showing it again.
            _settings.LanguageChanged += () =>
            {
                _settings?.Close();
                ShowFullSettings();
            };
        }

        _settings.Show();

        if (_settings.WindowState == FormWindowState.Minimized)
        {
            _settings.WindowState = FormWindowState.Normal;
        }
        _settings.Activate();

        if (tab is not null)
        {
            _settings.SelectTab(tab);
        }
    }

    /// <summary>
    /// Shows a balloon. <paramref name="onClick"/> runs if it's clicked, and is cleared before the next one is
    /// shown: a stale click from an earlier balloon must not perform a new balloon's action.
    /// </summary>
    private void Notify(string title, string text, ToolTipIcon icon = ToolTipIcon.Info, Action? onClick = null)
    {
        // Set before showing, replacing any earlier action, so an old balloon's click can't run a
        // new action.
        _balloonClicked = onClick;
        _tray.ShowBalloonTip(5000, title, text, icon);
    }

    /// <summary>
    /// A layout name goes into a menu as literal text, so a real `&` in it becomes two.
    /// </summary>
    private static string EscapeMenuText(string text) => text.Replace("&", "&&");

    protected override void ExitThreadCore()
    {
        // The signals are disposed first, so no outside request starts work while shutting down.
        foreach (var signal in _signals)
        {
            signal.Dispose();
        }
        _licenseTimer.Dispose();
        _autoUpdateTimer.Dispose();
        _awayTimer.Dispose();
        _syncTimer.Dispose();
        // A copy is looped over because each cover removes itself from the list as it closes.
        foreach (var cover in _covers.ToList())
        {
            cover.Close();
        }
        SystemEvents.DisplaySettingsChanged -= DisplayChanged;
        SystemEvents.PowerModeChanged -= PowerChanged;
        SystemEvents.SessionSwitch -= SessionSwitched;
        SystemEvents.SessionEnding -= SessionEnding;
        _updates.Dispose();
        _displays.Dispose();
        _ask?.Close();
        _trialEnded?.Close();
        _settings?.Close();
        _tray.Visible = false;
        _tray.Dispose();
        _hotkeys.Dispose();
        _shownWindows.Dispose();
        _unmaximized.Dispose();
        _liveZones.Dispose();
        SimpleDispose();
        StripDispose();
        // The UI control goes last, since the other parts above may still post to it while
        // closing.
        _ui.Dispose();
        base.ExitThreadCore();
    }

    /// <summary>Takes the default layout as the one on screen when it fits, and starts watching pending moves.</summary>
    private void SimpleStart()
    {
        // Only when nothing is active yet, and the default fits these monitors.
        if (_service.ActiveLayout is null && _service.DefaultLayout is { } name
            && _service.Layouts.Load(name) is { } layout
            && MonitorSetup.Fits(layout, DisplayEnumerator.GetMonitors()))
        {
            _service.SetActive(name);
            AppLog.Info($"Simple: \"{name}\" taken as the layout on screen");
        }

        _pendingTimer.Tick += (_, _) => CheckPending();
    }

    /// <remarks>The map handles layouts and screens.</remarks>
    private void ShowMap()
    {
        if (_map is null || _map.IsDisposed)
        {
            // The same password gate as the other tools: the map can restore and change layouts.
            if (!AskIfLocked())
            {
                return;
            }

            _map = new SimpleMapForm(this);
            _map.FormClosed += (_, _) => _map = null;
            _strips?.LiftNew(_map);   // over a screen's strip like every other window
        }

        _map.Show();
        if (_map.WindowState == FormWindowState.Minimized)
        {
            _map.WindowState = FormWindowState.Normal;
        }
        _map.Activate();
    }

    LayoutService ISimpleHost.Service => _service;
    SimpleHistory ISimpleHost.History => _history;
    string? ISimpleHost.OnScreenLayout => _service.ActiveLayout;
    Task ISimpleHost.SwitchTo(Layout layout) => Restore(layout, "Simple map");
    IReadOnlyList<string> ISimpleHost.ReloadHotkeys() => RegisterHotkeys(notifyFailures: false);
    void ISimpleHost.MoreSettings() => ShowFullSettings();

    IReadOnlyCollection<nint> ISimpleHost.PendingLocked => _pending.Keys;
    bool ISimpleHost.SavingMoves => _movedTimer.Enabled || _savingMoves;

    async Task ISimpleHost.UndoAsync()
    {
        if (_history.Pop() is not { } step)
        {
            return;
        }
        var before = step.Before;
        try
        {
            // The backup is deleted before saving so the old copy becomes current without a new
            // backup of it.
            _service.Layouts.DeleteBackup(before.Name);

            _service.Layouts.Save(before);
            AppLog.Info($"Simple: undid \"{step.What}\" in \"{before.Name}\"");

            if (string.Equals(_service.ActiveLayout, before.Name, StringComparison.OrdinalIgnoreCase)
                && MonitorSetup.Fits(before, DisplayEnumerator.GetMonitors()))
            {
                var settings = _service.Settings.Load();
                await Task.Run(() =>
                {
                    // The same matching the restore does, run over what is on screen now.
                    var open = WindowEnumerator.GetOpenWindows().Where(o => !settings.IsIgnored(o.Snapshot)).ToList();
                    foreach (var m in WindowMatcher.Match(before.Windows, open))
                    {
                        if (m.Open is { } o)
                        {
                            LayoutRestorer.PlaceOne(before, m.Saved, o);
                            // A minimized saved window is minimized again, since placing it alone
                            // may not.
                            if (m.Saved.State == WindowState.Minimized && !WindowPictures.IsMinimized(o.Handle))
                            {
                                WindowCloser.Minimize(o.Handle);
                            }
                        }
                    }
                });
                _pending.Clear();   // put somewhere the layout says: the yellow dot is no longer right
                _ = LayoutPicture.TakeAsync(_service, before, TimeSpan.FromMilliseconds(400));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppLog.Error("Simple: couldn't undo", ex);
        }
        SimpleLayoutsChanged();
    }

    /// <summary>A window on a locked screen goes back to where the layout has it.</summary>
    void ISimpleHost.PutBack(nint window)
    {
        // Removed even when the layout is gone, so a stale entry can't stay pending.
        if (!_pending.Remove(window, out var pending) || _service.Layouts.Load(pending.Layout) is not { } layout)
        {
            return;
        }

        var open = WindowEnumerator.GetOpenWindows();
        if (open.FirstOrDefault(o => o.Handle == window) is { } now
            && WindowMatcher.Match(layout.Windows, open).FirstOrDefault(m => m.Open?.Handle == window)?.Saved is { } saved)
        {
            _ = Task.Run(() => LayoutRestorer.PlaceOne(layout, saved, now))
                .ContinueWith(_ => SimpleLayoutsChanged(), TaskScheduler.FromCurrentSynchronizationContext());
            AppLog.Info($"Simple: {Path.GetFileName(saved.ProcessPath)} put back on its locked screen");
        }
    }

    /// <summary>Brings <paramref name="window"/> into view on its strip.</summary>
    void ISimpleHost.RevealTile(nint window, string monitorDevice)
    {
        _strips?.RevealTile(window, monitorDevice);
    }

    /// <summary>Unlocks the screens the window was moved between, then saves the move.</summary>
    void ISimpleHost.UnlockAndSave(nint window)
    {
        if (!_pending.Remove(window, out var pending) || _service.Layouts.Load(pending.Layout) is not { } layout)
        {
            return;
        }
        var open = WindowEnumerator.GetOpenWindows();
        var monitors = DisplayEnumerator.GetMonitors();
        var mapping = MonitorMapper.Map(layout.Monitors, monitors).Where(m => !m.IsFallback).ToList();
        var match = WindowMatcher.Match(layout.Windows, open).FirstOrDefault(m => m.Open?.Handle == window);
        var saved = match?.Saved;
        var nowDevice = open.FirstOrDefault(o => o.Handle == window)?.Snapshot.MonitorDeviceName;
        var screen = mapping.FirstOrDefault(m => string.Equals(m.Target.DeviceName, nowDevice, StringComparison.OrdinalIgnoreCase))?.Saved.DeviceName;
        var locked = layout;
        // Both the screen it was saved on and the screen it moved to are unlocked, each only once.
        foreach (var device in new[] { saved?.MonitorDeviceName, screen }.OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (ScreenWizard.IsLocked(locked, device))
            {
                locked = ScreenWizard.WithLock(locked, device, false);
            }
        }
        // A new layout object means something was unlocked; that is saved and can be undone.
        if (!ReferenceEquals(locked, layout))
        {
            _service.Layouts.Save(locked);
            _history.Push(layout, L.T("Screen unlocked"));
            AppLog.Info($"Simple: unlocked for a move in \"{layout.Name}\"");
        }

        _lastMoveAt = Centre(window);
        _ = SimpleSaveMovesAsync();
    }

    /// <summary>Whether either build is already running.</summary>
    private static bool OthersRunning() => MutexExists(RegularMutex) || MutexExists(SimpleMutex);

    private static bool MutexExists(string name)
    {
        // Being denied access means someone owns it, so it exists all the same.
        try
        {
            // TryOpenExisting only looks; a mutex it opens is released at once.
            if (!Mutex.TryOpenExisting(name, out var mutex))
            {
                return false;
            }
            mutex.Dispose();
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            return true;
        }
    }

    private bool StripLeavesItToOthers(string? what)
    {
        if (!OthersRunning())
        {
            return false;
        }
        if (what is not null)
        {
            AppLog.Info($"Strip: {what} left to the LayoutKeeper that's running");
        }
        return true;
    }

    private void CheckOthers()
    {
        var running = OthersRunning();
        // Only a change between running and not running acts; _othersWere starts null so the first
        // check always does.
        if (_othersWere == running)
        {
            return;
        }
        _othersWere = running;

        // Drops or takes back the hotkeys, quietly: the switcher shows whichever is live.
        RegisterHotkeys(notifyFailures: false);
        AppLog.Info(running
            ? "Strip: LayoutKeeper is running too; restores on screen changes and hotkeys left to it"
            : "Strip: no other LayoutKeeper running; restores and hotkeys back on");

        // Said once, where the person is using the strips right now.
        if (running && !_othersNoteShown)
        {
            _othersNoteShown = true;
            SimpleToast.Show(Cursor.Position,
                L.T("LayoutKeeper is running too, so this one leaves restoring on screen changes and hotkeys to it. The strips work as usual."),
                9000, false);
        }
    }

    LayoutService IStripHost.Service => _service;
    bool IStripHost.Restoring => _restoring;
    bool IStripHost.CanRestore => _licensing.Status.CanRestore;
    Task IStripHost.RestoreLayout(Layout layout)
    {
        AppLog.Info($"Chosen: \"{layout.Name}\" (strip)");
        // quiet: the strips' own activity is the answer to an on-screen drop.
        return RestoreCore(layout, L.T("Restored \"{0}\"", layout.Name),
                           remember: true, closeOthers: false, quiet: true);
    }
    void IStripHost.OpenWizard() => ShowMap();

    /// <summary>
    /// LayoutKeeper was started again while this copy runs: say so instead of opening Settings.
    /// </summary>
    private void AlreadyRunning()
    {
        AppLog.Info("Strip: started again while running; said so (no Settings)");
        Notify(L.T("LayoutKeeper™ is already running"),
            L.T("Its strips are on your screens. Settings: the gear on a strip, or the tray icon."));
    }
    void IStripHost.ShowLayoutSwitcher() => ShowSwitcher();
    ILicensing IStripHost.Licensing => _licensing;
    IReadOnlyList<string> IStripHost.ReloadHotkeys() => RegisterHotkeys(notifyFailures: false);
    void IStripHost.MoreSettings() => ShowFullSettings();
    void IStripHost.LayoutsChanged()
    {
        RegisterHotkeys(notifyFailures: false);
        _settings?.BeginInvoke(() => _settings?.RefreshLayouts());
    }
    void IStripHost.Quit()
    {
        if (!AskIfLocked())
        {
            return;
        }
        AppLog.Info("Strip: quit from its menu");
        // Through the picture first, so the layout's last picture is up to date.
        ExitAfterPicture();
    }
}
