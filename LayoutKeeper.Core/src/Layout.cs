namespace LayoutKeeper.Core;

/// <summary>A saved monitor setup plus the windows to put back.</summary>
/// <param name="Monitors">Display arrangement recorded when the layout was saved.</param>
/// <param name="Windows">Top-level windows, bottom to top in Z order.</param>
public sealed record Layout(
    string Name,
    DateTimeOffset SavedAt,
    IReadOnlyList<MonitorSnapshot> Monitors,
    IReadOnlyList<WindowSnapshot> Windows)
{
    public IReadOnlyList<MonitorSnapshot> Monitors { get; set; } = Monitors;
    public IReadOnlyList<WindowSnapshot> Windows { get; set; } = Windows;

    /// <summary>Format written by this build.</summary>
    public const int CurrentSchemaVersion = 6;

    /// <summary>
    /// Defaults to the version this build writes, so a layout created in code is stamped current; a
    /// value given through the initializer replaces it, which is how a stored older version can be
    /// kept.
    /// </summary>
    public int SchemaVersion { get; init; } = CurrentSchemaVersion;

    /// <summary>
    /// Start apps whose windows are gone when the layout is applied. Default on; turn
    /// off for layouts that are a fixed set of windows you opened yourself (a meeting
    /// setup), so applying one never starts Calculator or other saved apps.
    /// </summary>
    public bool RelaunchMissingApps { get; set; } = true;

    /// <summary>
    /// Global shortcut that applies this layout (e.g. "Ctrl+Shift+5"), null if none.
    /// </summary>
    public string? Hotkey { get; init; }

    /// <summary>
    /// Windows removed from the layout, kept so that they can be restored later.
    /// </summary>
    public IReadOnlyList<WindowSnapshot> RemovedWindows { get; set; } = Array.Empty<WindowSnapshot>();

    /// <summary>Card color chosen by the user; null when none was chosen.</summary>
    public int? ColorIndex { get; init; }

    /// <summary>Locked against renaming and deleting from the UI.</summary>
    public bool Protected { get; init; }

    /// <summary>This layout's own choice for saving window moves; null follows the setting.</summary>
    public bool? SaveWindowMoves { get; init; }

    /// <summary>Desktop icons saved with the layout; their positions are relative to the monitors.</summary>
    public IReadOnlyList<DesktopIcon> Icons { get; init; } = Array.Empty<DesktopIcon>();

    /// <summary>
    /// Remembered FancyZones grid per screen the layout was saved on, keyed by the
    /// screen set key (<see cref="MonitorSetup.Key"/>).
    /// </summary>
    public IReadOnlyList<ScreenSetup> Grids { get; set; } = Array.Empty<ScreenSetup>();
}
