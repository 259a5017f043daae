using System.Diagnostics.CodeAnalysis;

namespace LayoutKeeper.Core;

/// <summary>
/// The service the app, the layout manager, and the on-screen menu all use.
/// The service stays alive while the app runs; the layout manager borrows it
/// in-process. Keeping track of the active layout is what lets the menu put a
/// tickmark on the one you're using.
/// </summary>
[SuppressMessage("Reliability", "CA1001:Types that own disposable fields should be disposable",
    Justification = "UseFolder replaces the stores between tests; both wait on their own lock, so a lost reference just ends its watcher on the next save.")]
public sealed class LayoutService
{
    /// <summary>The folder the stores live in.</summary>
    public LayoutStore Layouts { get; private set; } = null!;
    /// <summary>The folder the app's settings live in.</summary>
    public SettingsStore Settings { get; private set; } = null!;
    /// <summary>The folder windows remembered before layouts switched live in.</summary>
    public WindowMemory Memory { get; private set; } = null!;

    /// <summary>Path the stores live in. Tests use this to stay away from real data.</summary>
    public void UseFolder(string directory)
    {
        Layouts = new LayoutStore(Path.Combine(directory, "layouts"));
        Settings = new SettingsStore(Path.Combine(directory, "settings.json"));
        Memory = new WindowMemory(Path.Combine(directory, "memory"));
        // This starts the drop count over for the new stores.
        _dropChecks = 0;
        // A new folder begins with no active layout, and this also resets the backup flag and the
        // last capture.
        SetActive(null);
    }

    /// <summary>
    /// Keep the windows as they are this instant, for this setup of screens, so a
    /// switch away leaves nothing behind. Two rules keep it from going wrong:
    /// a drop from many windows to a handful has to repeat before it's believed
    /// (a switch that landed too soon, or a window still opening, looks exactly
    /// the same), and an older record is never put over the same thing again.
    /// Nothing is kept when stillGood says the moment has passed.
    /// </summary>
    public RememberedWindows? RememberNow(Func<bool>? stillGood = null)
    {
        var memory = Memory;
        var settings = Settings;
        var setup = MonitorSetup.Key(DisplayEnumerator.GetMonitors());
        var app = settings.Load();
        var captured = LayoutCapture.Capture("(memory)", app.IsIgnored, icons: app.DesktopIcons);
        // The screens themselves usually change before anything else does, so what
        // gets captured may belong to the screens being switched away from.
        if (captured.Windows.Count == 0 || MonitorSetup.Key(DisplayEnumerator.GetMonitors()) != setup)
        {
            return null;
        }
        var existing = memory.Load(setup);
        // A sudden drop is believed only when it repeats. The first two calls in a row that see it
        // return null, and the third goes on to save. Any capture that gets past this point resets
        // the count, so the drops have to be consecutive.
        if (existing is not null && WindowMemory.IsSuddenDrop(existing.Layout.Windows.Count, captured.Windows.Count)
            && ++_dropChecks < 3)
        {
            return null;
        }
        _dropChecks = 0;
        // Nothing is written when the layout in use and every window and icon place match what is
        // already kept. This is what keeps an older record from being written over the same state.
        if (existing is not null && existing.ActiveLayout == ActiveLayout
            && LayoutAutoUpdate.SamePlaces(existing.Layout, captured)
            && DesktopIconLayout.SamePlaces(existing.Layout.Icons, captured.Icons))
        {
            return null;
        }
        // This is checked as late as possible, just before saving, so a capture that took a while
        // can still be dropped.
        if (stillGood is not null && !stillGood())
        {
            return null;
        }
        var kept = new RememberedWindows(setup, DateTimeOffset.Now, captured, ActiveLayout, DefaultLayout);
        // UseFolder may have swapped the stores while the capture ran. Saving into the store read
        // at the start would then write into a folder that is no longer in use, so nothing is
        // kept.
        if (memory != Memory)
        {
            return null;
        }
        memory.Save(kept);
        return kept;
    }

    /// <summary>Save what's on screen now under a name, keeping the edits made to that layout.</summary>
    public Layout SaveCurrent(string name)
    {
        name = name.Trim();
        ThrowIfProtected(name);
        // A save made by hand drops the backup taken for automatic updates, so the next automatic
        // change backs up this new version.
        Layouts.DeleteBackup(name);
        // This is counted before the save below. The first layout ever saved becomes the default.
        var first = Layouts.LoadAll().Count == 0;
        var existing = Layouts.Load(name);
        var captured = LayoutCapture.Capture(name, Settings.Load().IsIgnored, icons: Settings.Load().DesktopIcons);
        var layout = captured with
        {
            Windows = existing is null ? captured.Windows : CarryOverEdits(existing.Windows, captured.Windows),
            // A window the saved one knew about and this one doesn't. What the
            // two share can simply differ - the title in a browser tab, the size
            // after a resize - and it seems familiar anyway.
            RemovedWindows = existing is null
                ? new List<WindowSnapshot>()
                : WindowMatcher.Match(existing.RemovedWindows, captured.Windows.Select(c => new OpenWindow(0, c)).ToList())
                    .Where(m => m.Open is null).Select(m => m.Saved).ToList(),
            RelaunchMissingApps = existing?.RelaunchMissingApps ?? true,
            Hotkey = existing?.Hotkey,
            ColorIndex = existing?.ColorIndex ?? NextColor(Layouts.LoadAll())
        };
        if (existing is not null)
        {
            // Screen settings from the saved layout carry over onto the fresh capture.
            layout = ScreenWizard.KeepScreens(existing, layout);
        }
        Layouts.Save(layout);
        if (first)
        {
            SetDefault(layout.Name);
        }
        SetActive(layout.Name);
        return layout;
    }

    /// <summary>The layout in use right now, or null when none is.</summary>
    public string? ActiveLayout { get; private set; }

    /// <summary>Whether this is the layout in use, or the default when none is.</summary>
    public bool IsOnScreen(string name) =>
        string.Equals(name, ActiveLayout ?? DefaultLayout, StringComparison.OrdinalIgnoreCase);

    public void SetActive(string? name)
    {
        ActiveLayout = name;
        // A new active layout starts without a backup and without an earlier capture to settle
        // against.
        _backedUp = false;
        _lastSeen = null;
    }

    /// <summary>How long a window has to have been open before its place is saved.</summary>
    public TimeSpan NewWindowAge { get; set; }

    /// <summary>Whether the last update held back because windows were still moving.</summary>
    public bool WaitingToSettle { get; private set; }

    /// <summary>
    /// Once only: a screen grid snaps when it has a grid and a window of the
    /// layout sits in one of its zones.
    /// </summary>
    public void MigrateSnap()
    {
        if (Settings.Load().SnapMigrated)
        {
            return;
        }
        foreach (var layout in Layouts.LoadAll().Where(l => l.Grids.Count > 0))
        {
            var grids = layout.Grids
                .Select(g => g with
                {
                    Snap = g.Grid is not null && layout.Windows.Any(w =>
                        w.Zone.HasValue && string.Equals(w.MonitorDeviceName, g.MonitorDeviceName, StringComparison.OrdinalIgnoreCase))
                })
                .ToList();
            if (!grids.SequenceEqual(layout.Grids))
            {
                Layouts.Save(layout with { Grids = grids });
            }
        }
        // Settings are read again so the flag is written onto the latest values.
        Settings.Save(Settings.Load() with { SnapMigrated = true });
    }

    /// <summary>
    /// Once only: saving window moves is on when either older setting had it on,
    /// or when there are no layouts yet.
    /// </summary>
    public void MigrateSaveWindowMoves()
    {
        var settings = Settings.Load();
        // A stored value, on or off, means this has already run.
        if (settings.SaveWindowMoves.HasValue)
        {
            return;
        }
        var on = settings.WizardAutoSave || settings.AutoUpdateLayout || Layouts.LoadAll().Count == 0;
        Settings.Save(settings.WithSaveWindowMoves(on));
    }

    /// <summary>While set, the active layout isn't updated from the screen.</summary>
    public bool PauseAutoUpdates { get; set; }

    /// <summary>
    /// Save where the windows of the active layout are now, when they have moved.
    /// Protected layouts and ones that don't fit the screens are left alone, and
    /// the layout as it was is backed up once before the first change.
    /// Returns the updated layout, or null when nothing was saved.
    /// </summary>
    public Layout? UpdateActiveIfMoved(bool waitToSettle = false)
    {
        WaitingToSettle = false;
        if (PauseAutoUpdates)
        {
            return null;
        }
        var layouts = Layouts;
        var name = ActiveLayout;
        if (name is null || layouts.Load(name) is not { Protected: false } saved
            || !MonitorSetup.Fits(saved, DisplayEnumerator.GetMonitors()))
        {
            return null;
        }
        var handles = new List<IntPtr>();
        var captured = LayoutCapture.Capture(name, Settings.Load().IsIgnored, handles, Settings.Load().DesktopIcons);
        var tooNew = TooNew(captured, handles);
        var updated = LayoutAutoUpdate.Merge(saved, captured, w => tooNew.Contains(w));
        // When this capture has no icons, for example because icons are off, the saved icons are
        // kept instead of being wiped.
        updated = ScreenWizard.KeepScreens(saved, updated with { Icons = captured.Icons.Count > 0 ? captured.Icons : saved.Icons });
        // _lastSeen is updated before any early return, so HasSettled always compares two captures
        // taken one after the other.
        var settled = LayoutAutoUpdate.HasSettled(_lastSeen, updated);
        _lastSeen = updated;
        if (LayoutAutoUpdate.SamePlaces(saved, updated))
        {
            return null;
        }
        if (waitToSettle && !settled)
        {
            WaitingToSettle = true;
            return null;
        }
        // UseFolder may have replaced the stores during the capture. The save is skipped rather
        // than landing in the folder that was replaced.
        if (layouts != Layouts)
        {
            return null;
        }
        // The backup is taken once per active layout. SetActive clears the flag, so each layout
        // switch gets one fresh backup of the layout as it was before its first automatic change.
        if (!_backedUp)
        {
            layouts.SaveBackup(saved);
            _backedUp = true;
        }
        layouts.Save(updated);
        return updated;
    }

    internal static IReadOnlyList<WindowSnapshot> CarryOverEdits(IReadOnlyList<WindowSnapshot> previous, IReadOnlyList<WindowSnapshot> captured)
    {
        var matches = WindowMatcher.Match(previous, captured.Select(c => new OpenWindow(0, c)).ToList());
        // Matching is by reference, so two captured windows with equal values still get their own
        // earlier record.
        var previousFor = new Dictionary<WindowSnapshot, WindowSnapshot>(ReferenceEqualityComparer.Instance);
        foreach (var match in matches)
        {
            if (match.Open is { } open)
            {
                previousFor[open.Snapshot] = match.Saved;
            }
        }
        return captured
            .Select(c =>
            {
                if (!previousFor.TryGetValue(c, out var before))
                {
                    return c;
                }
                return c with
                {
                    Relaunch = before.Relaunch,
                    Label = before.Label,
                    PanX = before.PanX,
                    PanY = before.PanY,
                    ShowWhole = before.ShowWhole,
                    Pages = before.Pages,
                    BrowserProfile = before.BrowserProfileChosen ? before.BrowserProfile : c.BrowserProfile ?? before.BrowserProfile,
                    BrowserProfileChosen = before.BrowserProfileChosen,
                    OpenWith = TakesCaptured(c, before) ? c.OpenWith : before.OpenWith,
                    OpenWithOrigin = TakesCaptured(c, before) ? c.OpenWithOrigin : before.OpenWithOrigin
                };
            })
            .ToList();
    }

    // Explorer's own folder always wins; otherwise a detected program gives way
    // to the captured one, a chosen one stays, and an empty one is filled in.
    private static bool TakesCaptured(WindowSnapshot captured, WindowSnapshot before) =>
        ExplorerFolders.IsExplorerWindow(captured) ||
        (before.OpenWithOrigin == OpenWithOrigin.Detected
            ? true
            : before.OpenWithOrigin == OpenWithOrigin.Chosen ? false : before.OpenWith is null);

    /// <summary>Write a layout out as a file someone else can bring in.</summary>
    public void Export(Layout layout, string path) =>
        File.WriteAllText(path, System.Text.Json.JsonSerializer.Serialize(layout, LayoutStore.JsonOptions));

    /// <summary>
    /// Bring in a layout file from another PC or from backup. The name is made
    /// unique first, so importing never overwrites one already here.
    /// </summary>
    public Layout Import(string path)
    {
        Layout? layout;
        try
        {
            layout = System.Text.Json.JsonSerializer.Deserialize<Layout>(File.ReadAllText(path), LayoutStore.JsonOptions);
        }
        catch (System.Text.Json.JsonException e)
        {
            throw new InvalidDataException(L.T("\"{0}\" isn't a LayoutKeeper layout.", Path.GetFileName(path)), e);
        }
        // Missing windows, monitors or name, or a layout that can't be repaired, all count as not
        // a layout.
        return layout is { Windows: not null, Monitors: not null } && !string.IsNullOrWhiteSpace(layout.Name)
                && FileRepair.Repair(layout) is { } repaired
            ? ImportLayout(repaired)
            : throw new InvalidDataException(L.T("\"{0}\" isn't a LayoutKeeper layout.", Path.GetFileName(path)));
    }

    /// <summary>
    /// Bring in a layout from elsewhere: cleaned, renamed if the name is taken,
    /// with no hotkey and unprotected. A picture that comes with it becomes its
    /// screenshot when screenshots are shown.
    /// </summary>
    public Layout ImportLayout(Layout layout, byte[]? picture = null)
    {
        layout = FileRepair.Repair(layout)
            ?? throw new InvalidDataException(L.T("\"{0}\" isn't a LayoutKeeper layout.", layout.Name ?? ""));
        layout = ImportSafety.Clean(layout);
        // The name is made unique after trimming, so " Work" and "Work" count as the same name.
        layout = layout with
        {
            Name = UniqueName(layout.Name.Trim()),
            Hotkey = null,
            ColorIndex = NextColor(Layouts.LoadAll()),
            // A layout from elsewhere isn't one you've protected yourself.
            Protected = false
        };
        Layouts.Save(layout);
        // The picture is written only once the layout has been saved under its final, unique name,
        // because the screenshot path comes from that name.
        if (picture is { Length: > 0 } && Settings.Load().ShowScreenshots)
        {
            var file = Layouts.ScreenshotPath(layout.Name);
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllBytes(file, picture);
        }
        return layout;
    }

    /// <summary>Every saved layout, with the screenshot that goes with each, for syncing.</summary>
    public IReadOnlyList<LayoutKeeper.Core.Sync.LocalLayout> LayoutsToSync() =>
        Layouts.LoadAll().Select(l => new LayoutKeeper.Core.Sync.LocalLayout(l, ReadPicture(Layouts.ScreenshotPath(l.Name)))).ToList();

    private static byte[]? ReadPicture(string path)
    {
        try { return File.Exists(path) ? File.ReadAllBytes(path) : null; }
        catch (IOException) { return null; }
    }

    /// <summary>
    /// This PC's sync ID, made the first time it's asked for and kept in a file
    /// beside the layouts, so it stays the same ever after.
    /// </summary>
    public string SyncPcId
    {
        get
        {
            var file = Path.Combine(Path.GetDirectoryName(Layouts.LayoutsDirectory)!, "sync-id.txt");
            try
            {
                if (File.Exists(file))
                {
                    var saved = File.ReadAllText(file).Trim();
                    // Only 32 lowercase hex characters, the form Guid "N" writes, are taken.
                    // Anything else is replaced with a new ID.
                    if (saved.Length == 32 && saved.All(char.IsAsciiHexDigitLower))
                    {
                        return saved;
                    }
                }
            }
            catch (IOException) { }
            var id = Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllText(file, id);
            return id;
        }
    }

    public string UniqueName(string name)
    {
        if (!Layouts.Exists(name)) return name;
        // Numbering starts at 2: "Work" becomes "Work (2)", then "Work (3)".
        for (var n = 2; ; n++)
        {
            var candidate = $"{name} ({n})";
            if (!Layouts.Exists(candidate)) return candidate;
        }
    }

    /// <summary>Put the layout back. Returns what it managed and what it couldn't.</summary>
    public RestoreReport Restore(Layout layout, bool dryRun = false, bool? relaunch = null, System.IProgress<string>? progress = null)
    {
        var report = LayoutRestorer.Restore(layout, dryRun, relaunch, progress, Settings.Load().IsIgnored,
            Settings.Load().MinimizedWindows == MinimizedWindowsMode.LeaveMinimized);
        if (!dryRun)
        {
            PutIconsBack(layout);
        }
        return report;
    }

    /// <summary>
    /// The plan for the desktop icons right now, from the layout you're using (or
    /// the default) or the last set of windows LayoutKeeper kept, whichever is there
    /// and still fits the screens. Null when there isn't one: a save from one screen
    /// setup isn't copied onto another, and a fresh install has neither.
    /// </summary>
    public Layout? IconsToPutBack()
    {
        var monitors = DisplayEnumerator.GetMonitors();
        // The active layout is tried first and then the default. It is used only if it has icons
        // and fits the screens now connected.
        if ((ActiveLayout ?? DefaultLayout) is { } name && Layouts.Load(name) is { Icons.Count: > 0 } saved && MonitorSetup.Fits(saved, monitors))
        {
            return saved;
        }
        return Memory.FindFor(monitors)?.Layout is { Icons.Count: > 0 } remembered ? remembered : null;
    }

    /// <summary>Sets the desktop icons where the layout keeps them. Returns how many moved.</summary>
    public int PutIconsBack(Layout layout)
    {
        if (!Settings.Load().DesktopIcons || layout.Icons.Count == 0)
        {
            return 0;
        }
        // A null read means the icons can't be placed, so nothing is moved.
        if (DesktopIcons.Read(false) is not { } spots)
        {
            AppLog.Info("Desktop icons: not put back (Windows arranges them itself, or the desktop can't be reached)");
            return 0;
        }
        var moved = DesktopIcons.Move(DesktopIconLayout.Plan(layout.Icons, layout.Monitors, spots, DisplayEnumerator.GetMonitors()));
        if (moved > 0)
        {
            AppLog.Info($"Desktop icons: {moved} put back ({layout.Name})");
        }
        return moved;
    }

    /// <summary>Finds the layout saved for the monitors currently connected.</summary>
    public Layout? FindLayoutForCurrentMonitors()
    {
        var monitors = DisplayEnumerator.GetMonitors();
        var settings = Settings.Load();
        // When no layout is kept for this setup, remembered stays null and FindLayoutFor gets
        // null.
        settings.LastLayoutBySetup.TryGetValue(MonitorSetup.Key(monitors), out var remembered);
        return MonitorSetup.FindLayoutFor(monitors, Layouts.LoadAll(), remembered, settings.DefaultLayout);
    }

    /// <summary>
    /// A main-screens-off layout, for when the screens you left no longer match
    /// the one you were using (undocking, for one). You didn't ask for one, so
    /// it only comes up when nothing full does.
    /// </summary>
    public Layout? FindPartLayoutForCurrentMonitors()
    {
        var settings = Settings.Load();
        return MonitorSetup.FindPartLayoutFor(DisplayEnumerator.GetMonitors(), Layouts.LoadAll(), ActiveLayout, settings.DefaultLayout);
    }

    /// <summary>How many tile colours there are.</summary>
    public const int TileColorCount = 4;

    public LayoutService()
    {
        _lastSeen = null;
        _backedUp = false;
        _watch = [];
        UseFolder(AppPaths.DataDirectory);
    }

    private int _dropChecks;
    private bool _backedUp;
    private Layout? _lastSeen;
    private readonly Dictionary<IntPtr, DateTime> _watch;

    /// <summary>Whichever colour has the fewest layouts on it.</summary>
    internal static int NextColor(IEnumerable<Layout> layouts)
    {
        var counts = new int[TileColorCount];
        foreach (var layout in layouts)
        {
            if (layout.ColorIndex is { } colour)
            {
                // This brings any stored index into 0..3, negatives included. For example, -1
                // gives ((-1 % 4) + 4) % 4 = 3.
                counts[((colour % TileColorCount) + TileColorCount) % TileColorCount]++;
            }
        }
        // Ties go to the lowest index. For example, counts [1,0,0,2] give 1.
        return Array.IndexOf(counts, counts.Min());
    }

    /// <summary>
    /// Give every saved layout a colour, spreading them out, and keep the ones
    /// already chosen.
    /// </summary>
    public IReadOnlyList<Layout> AssignColors()
    {
        var layouts = Layouts.LoadAll().ToList();
        for (var i = 0; i < layouts.Count; i++)
        {
            if (layouts[i].ColorIndex is null)
            {
                // The list passed in already holds the colours given earlier in this loop, so the
                // new colours spread out instead of all landing on the same one.
                layouts[i] = layouts[i] with { ColorIndex = NextColor(layouts) };
                Layouts.Save(layouts[i]);
            }
        }
        return layouts;
    }

    /// <summary>The layout you've picked as default. What the menu puts first.</summary>
    public string? DefaultLayout => Settings.Load().DefaultLayout;

    public void SetDefault(string? name)
    {
        var settings = Settings.Load();
        if (name is null)
        {
            Settings.Save(settings with { DefaultLayout = null });
            return;
        }
        // The default goes first on the menu; the others keep their order.
        var others = Arrange(Layouts.LoadAll(), settings.LayoutOrder, settings.DefaultLayout)
            .Select(l => l.Name)
            .Where(n => !string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
        Settings.Save(settings with { DefaultLayout = name, LayoutOrder = [name, .. others] });
    }

    /// <summary>Every layout, the one you've picked first, then your own order.</summary>
    public IReadOnlyList<Layout> LoadAllDefaultFirst()
    {
        var settings = Settings.Load();
        return Arrange(Layouts.LoadAll(), settings.LayoutOrder, settings.DefaultLayout);
    }

    /// <summary>
    /// The layout you've picked goes first, then the order you've put them in.
    /// Ones that haven't been placed yet come after those, by name.
    /// </summary>
    internal static IReadOnlyList<Layout> Arrange(IEnumerable<Layout> layouts, IReadOnlyList<string> order, string? defaultName) =>
        layouts
            .OrderByDescending(l => string.Equals(l.Name, defaultName, StringComparison.OrdinalIgnoreCase))
            .ThenBy(layout =>
            {
                // Names not in the saved order sort after all placed ones, and the name order
                // below then decides among them.
                var placed = order.ToList().FindIndex(name => string.Equals(name, layout.Name, StringComparison.OrdinalIgnoreCase));
                return placed >= 0 ? placed : int.MaxValue;
            })
            .ThenBy(l => l.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

    /// <summary>
    /// Move a layout to another row. <paramref name="index"/> is counted with
    /// the layout still in its old place, the way a drag over the tiles counts it.
    /// </summary>
    public void MoveLayout(string name, int index)
    {
        var settings = Settings.Load();
        var names = Arrange(Layouts.LoadAll(), settings.LayoutOrder, settings.DefaultLayout).Select(l => l.Name).ToList();
        var from = names.FindIndex(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
        if (from < 0)
        {
            return;
        }
        var moved = names[from];
        names.RemoveAt(from);
        // The index counts the layout still in its old place, so moving it down needs one taken
        // off after removal. For example, A,B,C,D with A dropped at index 3 becomes B,C,A,D. The
        // clamp keeps out-of-range drops at either end.
        names.Insert(Math.Clamp(from < index ? index - 1 : index, 0, names.Count), moved);
        Settings.Save(settings with
        {
            LayoutOrder = names,
            // When there is a default, it's whichever layout is first now.
            DefaultLayout = settings.DefaultLayout is null ? null : names[0]
        });
    }


    public bool Delete(string name)
    {
        var deleted = Layouts.Delete(name);
        // The active layout is cleared whenever the name matches, even when nothing was deleted.
        if (string.Equals(ActiveLayout, name, StringComparison.OrdinalIgnoreCase))
        {
            SetActive(null);
        }
        if (deleted)
        {
            var current = Settings.Load();
            if (current.AppTriggers.Values.Contains(name, StringComparer.OrdinalIgnoreCase))
            {
                Settings.Save(current with { AppTriggers = AppTriggers.Without(current.AppTriggers, name) });
            }
        }
        if (deleted && string.Equals(DefaultLayout, name, StringComparison.OrdinalIgnoreCase))
        {
            // The next default is the first layout in menu order, or null when none are left.
            SetDefault(LoadAllDefaultFirst().FirstOrDefault()?.Name);
        }
        return deleted;
    }

    /// <summary>Remember this layout choice for the connected screen setup.</summary>
    public void RememberForCurrentMonitors(string layoutName)
    {
        var setupKey = MonitorSetup.Key(DisplayEnumerator.GetMonitors());
        var settings = Settings.Load();
        var map = settings.LastLayoutBySetup.ToDictionary(kv => kv.Key, kv => kv.Value);
        map[setupKey] = layoutName;
        Settings.Save(settings with { LastLayoutBySetup = map });
    }

    /// <summary>
    /// Rename a layout and everything that points at it: the active layout, the
    /// default, app triggers, the menu order and the layouts remembered per setup.
    /// </summary>
    public Layout Rename(string oldName, string newName)
    {
        var renamed = Layouts.Rename(oldName, newName);
        if (string.Equals(ActiveLayout, oldName, StringComparison.OrdinalIgnoreCase))
        {
            // This is set directly instead of through SetActive, so the backup flag and the last
            // capture survive a rename.
            ActiveLayout = renamed.Name;
        }
        var settings = Settings.Load();
        if (string.Equals(settings.DefaultLayout, oldName, StringComparison.OrdinalIgnoreCase))
        {
            // Each step saves and then carries the updated settings forward, so later saves keep
            // the earlier changes.
            settings = settings with { DefaultLayout = renamed.Name };
            Settings.Save(settings);
        }
        if (settings.AppTriggers.Values.Contains(oldName, StringComparer.OrdinalIgnoreCase))
        {
            settings = settings with { AppTriggers = AppTriggers.Renamed(settings.AppTriggers, oldName, renamed.Name) };
            Settings.Save(settings);
        }
        if (settings.LayoutOrder.Contains(oldName, StringComparer.OrdinalIgnoreCase))
        {
            settings = settings with
            {
                LayoutOrder = settings.LayoutOrder
                    .Select(n => string.Equals(n, oldName, StringComparison.OrdinalIgnoreCase) ? renamed.Name : n)
                    .ToList()
            };
            Settings.Save(settings);
        }
        if (settings.LastLayoutBySetup.Values.Any(v => string.Equals(v, oldName, StringComparison.OrdinalIgnoreCase)))
        {
            var map = settings.LastLayoutBySetup.ToDictionary(
                kv => kv.Key,
                kv => string.Equals(kv.Value, oldName, StringComparison.OrdinalIgnoreCase) ? renamed.Name : kv.Value);
            Settings.Save(settings with { LastLayoutBySetup = map });
        }
        return renamed;
    }

    /// <summary>
    /// Whether this layout is protected from being deleted, renamed or saved
    /// over. Anyone can still make their own. Off by default.
    /// </summary>
    public bool IsProtected(string name) =>
        Layouts.Load(name.Trim())?.Protected == true;

    public void ThrowIfProtected(string name)
    {
        if (IsProtected(name))
        {
            throw new LayoutProtectedException(name.Trim());
        }
    }

    /// <summary>Turn the protection on or off. Returns the changed layout, or null when nothing changed.</summary>
    public Layout? SetProtected(string name, bool on)
    {
        var current = Layouts.Load(name);
        if (current is null || current.Protected == on)
        {
            return null;
        }
        var protectedLayout = current with { Protected = on };
        Layouts.Save(protectedLayout);
        return protectedLayout;
    }

    /// <summary>
    /// Lock or unlock one screen of a layout. Returns the changed layout, or null
    /// when nothing changed.
    /// </summary>
    public Layout? SetScreenLocked(string name, string monitorDeviceName, bool on)
    {
        var current = Layouts.Load(name);
        if (current is null || ScreenWizard.IsLocked(current, monitorDeviceName) == on)
        {
            return null;
        }
        var locked = ScreenWizard.WithLock(current, monitorDeviceName, on);
        Layouts.Save(locked);
        return locked;
    }

    /// <summary>
    /// A window that wasn't there before is being caught mid-move until it has
    /// been here for a little while (<see cref="NewWindowAge"/>). Forget the
    /// windows that have closed, and admit a new window only once it has been
    /// there for longer than that.
    /// </summary>
    private HashSet<WindowSnapshot> TooNew(Layout captured, IReadOnlyList<IntPtr> handles)
    {
        var now = DateTime.UtcNow;
        lock (_watch)
        {
            // The handles of closed windows are dropped. That keeps the table small, and a handle
            // that gets reused later starts a fresh age.
            foreach (var closed in _watch.Keys.Except(handles).ToList())
            {
                _watch.Remove(closed);
            }
            var ignored = new HashSet<WindowSnapshot>(ReferenceEqualityComparer.Instance);
            // Handles and captured windows are paired by position and bounded by the shorter list.
            // This relies on Capture filling the two lists in the same order.
            for (var i = 0; i < handles.Count && i < captured.Windows.Count; i++)
            {
                if (!_watch.TryGetValue(handles[i], out var firstSeen))
                {
                    _watch[handles[i]] = firstSeen = now;
                }
                // With NewWindowAge left at zero this is never true, so no window is held back.
                if (now - firstSeen < NewWindowAge)
                {
                    ignored.Add(captured.Windows[i]);
                }
            }
            return ignored;
        }
    }

    /// <summary>
    /// Keep the windows as they are right now aside before switching to another
    /// layout, so the switch can be undone.
    /// </summary>
    public void KeepBeforeSwitch()
    {
        if (!Settings.Load().RememberWindows)
        {
            return;
        }
        var setup = MonitorSetup.Key(DisplayEnumerator.GetMonitors());
        Memory.SaveBeforeSwitch(new RememberedWindows(setup, DateTimeOffset.Now,
            LayoutCapture.Capture("(memory)", Settings.Load().IsIgnored, icons: Settings.Load().DesktopIcons), ActiveLayout, DefaultLayout));
    }

}

/// <summary>
/// Refused on a layout that's protected: deleting it,
/// renaming it, or saving over it.
/// </summary>
public sealed class LayoutProtectedException(string layoutName) : InvalidOperationException(
    L.T("“{0}” is protected. Right-click it and untick Protect before you change it.", layoutName))
{
    public string LayoutName { get; } = layoutName;
}
