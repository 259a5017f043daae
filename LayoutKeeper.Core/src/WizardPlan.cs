namespace LayoutKeeper.Core;

/// <summary>A window in an editing session: the recorded snapshot plus the user's choices for it.</summary>
public sealed class WizardWindow(WindowSnapshot window, nint handle)
{
    public WindowSnapshot Window { get; set; } = window;
    public nint Handle { get; set; } = handle;
    public bool Added { get; set; }
    /// <summary>The monitor the window is placed on.</summary>
    public string Monitor { get; set; } = window.MonitorDeviceName;
    /// <summary>The recorded zone, or null when there is none.</summary>
    public int? Zone { get; set; } = window.Zone;
    /// <summary>
    /// Follows the current Window, so replacing the snapshot can change this.
    /// </summary>
    public bool Minimized => Window.State == WindowState.Minimized;
    /// <summary>Remembered free position of the window.</summary>
    public Rect? FreeSpot { get; set; }
    public bool Waiting { get; set; }
    /// <summary>Added since the session opened (not in the saved layout).</summary>
    public bool New { get; set; }
}

/// <summary>
/// One screen in an editing session: its recorded monitor plus the grid, gap, lock and snap choices
/// for it.
/// </summary>
public sealed class WizardScreen(MonitorSnapshot monitor, ScreenSetup? setup)
{
    public MonitorSnapshot Monitor { get; } = monitor;
    /// <summary>The working grid, or null for Free.</summary>
    public ScreenGrid? Grid { get; set; } = setup?.Grid;
    /// <summary>
    /// Without a saved setup a screen starts with no gap, unlocked and without snapping.
    /// </summary>
    public int Gap { get; set; } = setup?.Gap ?? 0;
    public bool Locked { get; set; } = setup?.Locked ?? false;
    public bool Snap { get; set; } = setup?.Snap ?? false;
    /// <summary>The last grid used, so switching back from Free can restore it.</summary>
    public ScreenGrid? LastGrid { get; set; } = setup?.Grid;
}

/// <summary>Mutable state of a save editing session: the recorded layout plus the user's per-screen and per-window choices.</summary>
public sealed class WizardPlan
{
    /// <summary>The loaded layout.</summary>
    public Layout? Source { get; init; }
    public System.Collections.Generic.IReadOnlyList<WizardScreen> Screens { get; init; } = System.Array.Empty<WizardScreen>();
    /// <summary>
    /// Holds added windows too, so only the New flag tells them apart from saved ones.
    /// </summary>
    public System.Collections.Generic.List<WizardWindow> Windows { get; init; } = [];
    /// <summary>Saved windows that are no longer present.</summary>
    public System.Collections.Generic.List<WindowSnapshot> Removed { get; } = [];
    /// <summary>Session-overridable relaunch choice. Null = inherit the default.</summary>
    public bool? RelaunchMissingApps { get; set; }
    /// <summary>Minimum window sizes, keyed case-insensitively.</summary>
    public System.Collections.Generic.Dictionary<string, (int Width, int Height)> MinimumSizes { get; } = new(System.StringComparer.OrdinalIgnoreCase);
    public bool OnScreen { get; init; }
    /// <summary>The plan is handed to the live zones when its editor closes.</summary>
    public bool Connect { get; set; }

    /// <summary>
    /// Matches device names case-insensitively and returns the first match, or null when no screen
    /// has that name.
    /// </summary>
    public WizardScreen? ScreenOf(string monitor) => Screens.FirstOrDefault(s => string.Equals(s.Monitor.DeviceName, monitor, System.StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Filters on the window's chosen Monitor rather than its recorded one, so moving a window to
    /// another screen moves it here too.
    /// </summary>
    public System.Collections.Generic.IEnumerable<WizardWindow> On(string monitor) => Windows.Where(w => string.Equals(w.Monitor, monitor, System.StringComparison.OrdinalIgnoreCase));
}
