using System.Text.Json.Serialization;

namespace LayoutKeeper.Core;

/// <summary>
/// Preferences that survive restarts.
/// </summary>
public sealed record AppSettings
{
    /// <summary>
    /// Apps to leave alone, one per entry. An entry holding a backslash is a full program
    /// path and matches only that program. An entry without one is a file name (or an app
    /// user model id) and matches every program carrying it.
    /// </summary>
    public IReadOnlyList<string> IgnoredApps { get; init; } = [];

    /// <summary>
    /// What happens automatically with saved layouts (see <see cref="AutoRestoreMode"/>).
    /// </summary>
    public AutoRestoreMode AutoRestore { get; init; }

    /// <summary>
    /// The default layout's name. <c>null</c> while none is set.
    /// </summary>
    public string? DefaultLayout { get; init; }

    /// <summary>
    /// True once the trial-ended notice has been shown.
    /// </summary>
    public bool TrialEndedNoticeShown { get; init; }

    /// <summary>
    /// True once the license-ended notice has been shown.
    /// </summary>
    public bool LicenseEndedNoticeShown { get; init; }

    /// <summary>
    /// The license whose notice the user dismissed.
    /// </summary>
    public string? ReviewedLicense { get; init; }

    /// <summary>Language override, or nothing to follow the system.</summary>
    public string? Language { get; init; }

    /// <summary>Layout names in the order the user set.</summary>
    public IReadOnlyList<string> LayoutOrder { get; init; } = [];

    /// <summary>Close windows a layout didn't keep — <c>true</c> closes them — or `null` while not yet decided.</summary>
    public bool? CloseOtherWindows { get; init; }

    /// <summary>
    /// How closing documents not kept by the chosen layout applies (see <see cref="CloseDocumentsMode"/>).
    /// </summary>
    public CloseDocumentsMode CloseDocuments { get; init; }

    /// <summary>
    /// After sign-in, how many seconds before a layout is put back, or <c>null</c> for the
    /// automatic delay (see <see cref="SignInDelay"/>).
    /// </summary>
    public int? SignInDelaySeconds { get; init; }

    /// <summary>
    /// The clamp applies to this automatic value as well as to a stored one, so it must stay within
    /// 1–7200. Worked numbers: an unset SignInDelaySeconds gives 5 seconds, 0 or any negative value
    /// gives 1 second, and 10000 gives 7200 seconds (two hours). A stored value is never rewritten;
    /// only the SignInDelay read is clamped. As a const this value is not a property, so
    /// System.Text.Json never writes it to the settings file. Changing it shifts the delay for
    /// every user who left the setting unset.
    /// </summary>
    private const int AutomaticSignInDelaySeconds = 5;

    /// <summary><see cref="SignInDelaySeconds"/>, or the automatic delay when unset, clamped to 1–7200 seconds.</summary>
    [JsonIgnore]
    public TimeSpan SignInDelay => TimeSpan.FromSeconds(Math.Clamp(
        SignInDelaySeconds ?? AutomaticSignInDelaySeconds, 1, 7200));

    /// <summary>Show the saved window pictures on the layout switcher. On by default.</summary>
    public bool ShowScreenshots { get; init; } = true;

    /// <summary>
    /// Keep the layout updated with the windows on screen. Off by default.
    /// </summary>
    public bool AutoUpdateLayout { get; init; }

    /// <summary>How often the layout is updated periodically, in minutes.</summary>
    public int AutoUpdateMinutes { get; set; }

    /// <summary>
    /// What happens with minimized windows (see <see cref="MinimizedWindowsMode"/>).
    /// </summary>
    public MinimizedWindowsMode MinimizedWindows { get; init; }

    /// <summary>
    /// Place each opened app's windows in their layout slot as they show up. On by default.
    /// </summary>
    public bool PlaceOpenedApps { get; init; } = true;

    /// <summary>
    /// Triggers by program.
    /// </summary>
    public IReadOnlyDictionary<string, string> AppTriggers { get; init; } = new Dictionary<string, string>();

    /// <summary>Also set the desktop icons. On by default.</summary>
    public bool DesktopIcons { get; init; } = true;

    /// <summary>How many times the icons-only notice has been shown.</summary>
    public int IconsOnlyNoticeCount { get; init; }

    /// <summary>When the icons-only notice was last shown.</summary>
    public DateTimeOffset? IconsOnlyNoticeAt { get; init; }

    /// <summary>
    /// Leave an unmaximised window in its zone instead of putting it back where it was
    /// maximised from. On by default.
    /// </summary>
    public bool ZoneAfterUnmaximize { get; init; } = true;

    /// <summary>Check for updates. On by default.</summary>
    public bool CheckForUpdates { get; init; } = true;

    // -- Sync --

    /// <summary>
    /// Where the settings and layouts go (see <see cref="Sync.SyncMode"/>), or `null` while
    /// unchosen. Read with <see cref="EffectiveSyncMode"/>.
    /// </summary>
    public Sync.SyncMode? SyncMode { get; init; }

    /// <summary>The folder the synced copy goes to.</summary>
    public string? SyncFolder { get; init; }

    /// <summary>
    /// Connect choices by name.
    /// </summary>
    public IReadOnlyDictionary<string, ConnectChoice> ConnectTo { get; set; } = new Dictionary<string, ConnectChoice>();

    /// <summary>
    /// <see cref="SyncMode"/>, or when unset <see cref="Sync.SyncMode.Cloud"/> while the machine
    /// is licensed and <see cref="Sync.SyncMode.Off"/> otherwise.
    /// </summary>
    public Sync.SyncMode EffectiveSyncMode(bool licensed)
        => SyncMode ?? (licensed ? Sync.SyncMode.Cloud : Sync.SyncMode.Off);

    // -- Global shortcuts --

    /// <summary>The layout switcher's default shortcut.</summary>
    public const string DefaultSwitcherHotkey = "Ctrl+Alt+L";

    /// <summary>The layout switcher's shortcut, in its own "Ctrl+Alt+L" form.</summary>
    public string? SwitcherHotkey { get; init; }

    /// <summary>Close Remote Desktop connections after <see cref="RemoteAwayMinutes"/> idle minutes. On by default.</summary>
    public bool DisconnectRemoteWhenAway { get; init; } = true;

    /// <summary>How long a remote machine may be left idle before its connection is closed, in minutes; 10 by default.</summary>
    public int RemoteAwayMinutes { get; set; } = RemotePrivacy.DefaultAwayMinutes;

    /// <summary>The privacy cover's shortcut, or null.</summary>
    public string? PrivacyCoverHotkey { get; init; }

    /// <summary>
    /// True once the one-time setup question has been asked, whatever the answer was.
    /// </summary>
    public bool FirstRunDone { get; init; }

    /// <summary>Remember current windows across restarts. On by default.</summary>
    public bool RememberWindows { get; init; } = true;

    /// <summary>
    /// Save automatically from the screen wizard. Off by default.
    /// </summary>
    public bool WizardAutoSave { get; init; }

    /// <summary>
    /// Save window moves, or <c>null</c> while not yet decided.
    /// </summary>
    public bool? SaveWindowMoves { get; init; }

    /// <summary>A copy with <see cref="SaveWindowMoves"/>, <see cref="WizardAutoSave"/> and <see cref="AutoUpdateLayout"/> all set to <paramref name="on"/>.</summary>
    public AppSettings WithSaveWindowMoves(bool on) => this with
    {
        SaveWindowMoves = on,
        WizardAutoSave = on,
        AutoUpdateLayout = on,
    };

    /// <summary>Saved notes move with window moves. On by default.</summary>
    public bool MoveSavedNotes { get; init; } = true;

    /// <summary>
    /// Zones light up while a window is being dragged. On by default.
    /// </summary>
    public bool SnapWhileDragging { get; init; } = true;

    /// <summary>
    /// Put windows back in their layout spot. Off by default.
    /// </summary>
    public bool SnapToLayout { get; init; }

    /// <summary>True once <see cref="SnapToLayout"/> has been migrated.</summary>
    public bool SnapMigrated { get; init; }

    /// <summary>
    /// A minimised window comes back to its exact spot. On by default.
    /// </summary>
    public bool MinimizedBackToSpot { get; init; } = true;

    /// <summary>Custom screen grids.</summary>
    public IReadOnlyList<ScreenGrid> CustomGrids { get; set; } = [];

    /// <summary>The grid of one's own the live zones use, by name; null for none.</summary>
    public string? ZoneGridName { get; init; }

    /// <summary>When a window's size changes inside its zone, the windows beside it are resized to what's left.
    /// On by default.</summary>
    public bool ResizeNeighbours { get; init; } = true;

    /// <summary>Minimum window sizes by key.</summary>
    public IReadOnlyDictionary<string, int[]> MinimumWindowSizes { get; set; }
        = new Dictionary<string, int[]>();

    /// <summary>The screen wizard's size, or null.</summary>
    public int[]? ScreenWizardSize { get; init; }

    /// <summary>
    /// The layout last chosen or applied, per setup.
    /// </summary>
    public IReadOnlyDictionary<string, string> LastLayoutBySetup { get; init; } = new Dictionary<string, string>();

    /// <summary>Whether <paramref name="window"/> matches an <see cref="IgnoredApps"/> entry: a location (one holding a backslash) only that exact program, a bare file name or app id any program wearing it. Case-insensitive.</summary>
    public bool IsIgnored(WindowSnapshot window) => IgnoredApps.Any(entry => Matches(entry, window));

    internal static bool Matches(string entry, WindowSnapshot window)
        => entry.Contains('\\')
            ? string.Equals(entry, window.ProcessPath, StringComparison.OrdinalIgnoreCase)
            : string.Equals(entry, Path.GetFileName(window.ProcessPath), StringComparison.OrdinalIgnoreCase)
              || string.Equals(entry, window.AppUserModelId, StringComparison.OrdinalIgnoreCase);
}
