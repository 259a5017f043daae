/*
 * Normalizes data loaded from disk and screens imported windows. FileRepair rebuilds layouts,
 * remembered windows, settings and user files as copies: a null collection becomes empty, null
 * items and keys are dropped, null strings become "", out-of-range numbers are reset or clamped,
 * and duplicates keep their first entry. ImportSafety then drops saved open-with values and
 * browser profiles that could start a program, and turns off relaunch for network paths. Clean
 * reads Windows, RemovedWindows and ProcessPath without null checks, which holds for Repair's
 * output.
 */
namespace LayoutKeeper.Core;

using System.Linq;

/// <summary>
/// Files on disk can be edited, truncated, or copied from another profile. This repairs
/// every file before use, deleting only what is unusable: an item of the wrong shape,
/// a duplicate, an icon without a name.
/// </summary>
public static class FileRepair
{
    public static Layout? Repair(Layout? layout, string? fallbackName = null)
    {
        if (layout is null) return null;
        // A blank stored name falls back to the caller's name; with both blank the layout is
        // unusable and null is returned.
        string? name = string.IsNullOrWhiteSpace(layout.Name) ? fallbackName : layout.Name;
        if (string.IsNullOrWhiteSpace(name)) return null;

        // Each collection is rebuilt with OfType, which drops null elements; icons without a name
        // are dropped, and NaN or infinite icon coordinates become 0.
        return layout with
        {
            Name = name,
            Monitors = (layout.Monitors ?? Enumerable.Empty<MonitorSnapshot>()).OfType<MonitorSnapshot>().Select(Repair).ToList(),
            Windows = Windows(layout.Windows),
            RemovedWindows = Windows(layout.RemovedWindows),
            Icons = (layout.Icons ?? Enumerable.Empty<DesktopIcon>()).OfType<DesktopIcon>()
                .Where(i => i.Name is not null)
                .Select(i => i with
                {
                    MonitorDeviceName = i.MonitorDeviceName ?? "",
                    X = Finite(i.X),
                    Y = Finite(i.Y)
                }).ToList(),
            Grids = (layout.Grids ?? Enumerable.Empty<ScreenSetup>()).OfType<ScreenSetup>()
                .Where(g => !string.IsNullOrEmpty(g.MonitorDeviceName))
                .Select(g =>
                {
                    // The grid entry is copied first so that setting Grid below does not change
                    // the loaded object.
                    var copy = g with { };
                    var grid = g.Grid;
                    // A grid survives only with a zone list, no null zone and a passing IsValid
                    // check; otherwise the entry keeps its monitor and gap with no grid.
                    copy.Grid = grid is { Zones: { } } && grid.Zones.All(z => z is not null)
                                && grid.IsValid() ? grid with { } : null;
                    // A saved fraction list that does not fit the grid is discarded.
                    if (copy.Grid is not null)
                    {
                        // Fractions are read from the loaded grid and kept only when FractionsOk
                        // accepts them for its column or row count.
                        copy.Grid.ColumnFractions = ScreenGrid.FractionsOk(grid!.ColumnFractions, grid.Cols) ? grid.ColumnFractions : null;
                        copy.Grid.RowFractions = ScreenGrid.FractionsOk(grid.RowFractions, grid.Rows) ? grid.RowFractions : null;
                    }
                    // For example, a gap of -5 becomes 0 and 100 becomes 64.
                    copy.Gap = Math.Clamp(g.Gap, 0, 64);
                    return copy;
                }).ToList()
        };
    }

    public static RememberedWindows? Repair(RememberedWindows? remembered)
    {
        // A missing record or a layout that fails repair yields null; "(memory)" gives a nameless
        // remembered layout a name.
        Layout? layout = remembered is null ? null : Repair(remembered.Layout, "(memory)");
        if (layout is null) return null;
        return remembered with { SetupKey = remembered.SetupKey ?? "", Layout = layout };
    }

    public static AppSettings Repair(AppSettings settings)
    {
        var repaired = settings with
        {
            IgnoredApps = Texts(settings.IgnoredApps),
            LayoutOrder = Texts(settings.LayoutOrder),
            AppTriggers = Map(settings.AppTriggers),
            LastLayoutBySetup = Map(settings.LastLayoutBySetup)
        };
        // Unlike Map, this dictionary uses the default case-sensitive comparer.
        repaired.ConnectTo = (settings.ConnectTo ??
                              new Dictionary<string, ConnectChoice>()).Where(kv => kv.Key is not null && kv.Value is not null)
            .ToDictionary(kv => kv.Key, kv => kv.Value);
        repaired.AutoUpdateMinutes = Math.Max(0, settings.AutoUpdateMinutes);
        // Zero or a negative value means "unset" and becomes 10 minutes.
        repaired.RemoteAwayMinutes = settings.RemoteAwayMinutes > 0 ? settings.RemoteAwayMinutes : 10;
        // An entry needs exactly two values, each 0 to 10000, not both zero, and accepted by
        // PlausibleMinimum; keys differing only in case keep the first entry.
        repaired.MinimumWindowSizes = (settings.MinimumWindowSizes ??
                                       new Dictionary<string, int[]>()).Where(kv =>
                               kv.Key is not null && kv.Value is { Length: 2 } s
                               && s[0] is >= 0 and <= 10000 && s[1] is >= 0 and <= 10000
                               && kv.Value[0] + kv.Value[1] > 0
                               && ScreenWizard.PlausibleMinimum(kv.Value[0], kv.Value[1]))
                           .GroupBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase)
                           .ToDictionary(g => g.Key, g => g.First().Value, StringComparer.OrdinalIgnoreCase);

        // Names are trimmed and compared case-insensitively, so " Wide " and "wide" become one
        // grid named "Wide", taken from the first.
        repaired.CustomGrids = new List<ScreenGrid>((settings.CustomGrids ?? Enumerable.Empty<ScreenGrid>()).Where(g =>
                g is not null && g.Zones is not null && !string.IsNullOrWhiteSpace(g.Name)
                && GridBuilder.CanSave(g))
            .GroupBy(g => g.Name.Trim(), StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First() with { Name = g.Key })
            .ToList());
        return repaired;
    }

    /// <summary>
    /// Users without an Id are dropped, repeated Ids (case-sensitive) keep the first, a blank name
    /// is replaced by the Id, and a missing current user becomes "main".
    /// </summary>
    public static UsersFile Repair(UsersFile file) => file with
    {
        Users = (file.Users ?? Enumerable.Empty<UserProfile>()).OfType<UserProfile>()
            .Where(u => u.Id is not null)
            .GroupBy(u => u.Id, StringComparer.Ordinal)
            .Select(g => g.First())
            .Select(u => string.IsNullOrWhiteSpace(u.Name) ? u with { Name = u.Id } : u)
            .ToList(),
        Current = file.Current ?? "main"
    };

    /// <summary>
    /// A DPI outside 1 to 2000 is stored as 0.
    /// </summary>
    private static MonitorSnapshot Repair(MonitorSnapshot m) => m with
    {
        DeviceName = m.DeviceName ?? "",
        Dpi = m.Dpi is > 0 and <= 2000 ? m.Dpi : 0
    };

    /// <summary>
    /// A pan value outside 0 to 1 becomes null; NaN fails both comparisons, so it is nulled too.
    /// </summary>
    private static List<WindowSnapshot> Windows(IReadOnlyList<WindowSnapshot> windows)
        => (windows ?? Array.Empty<WindowSnapshot>()).OfType<WindowSnapshot>().Select(w =>
        {
            var repaired = w with
            {
                ProcessPath = w.ProcessPath ?? "",
                Title = w.Title ?? "",
                ClassName = w.ClassName ?? "",
                MonitorDeviceName = w.MonitorDeviceName ?? "",
                Pages = (w.Pages ?? Array.Empty<string>()).OfType<string>().ToList(),
                Label = ScreenWizard.CleanLabel(w.Label)
            };
            (repaired.PanX, repaired.PanY) = (
                (w.PanX is { } x and >= 0 and <= 1 ? x : (double?)null),
                (w.PanY is { } y and >= 0 and <= 1 ? y : (double?)null));
            return repaired;
        }).ToList();

    private static List<string> Texts(IReadOnlyList<string> list)
        => (list ?? Array.Empty<string>()).OfType<string>().ToList();

    /// <summary>
    /// Keys are case-insensitive and the first of two keys differing only in case wins.
    /// </summary>
    private static Dictionary<string, string> Map(IReadOnlyDictionary<string, string> map)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var kv in map ?? new Dictionary<string, string>())
        {
            // The ContainsKey check prevents Add from throwing when two source keys differ only in
            // case.
            if (kv.Key is not null && kv.Value is not null && !result.ContainsKey(kv.Key))
                result.Add(kv.Key, kv.Value);
        }
        return result;
    }

    private static double Finite(double value)
        => double.IsNaN(value) || double.IsInfinity(value) ? 0 : value;
}

/// <summary>
/// Removes the parts of an imported layout that would launch something other than the saved
/// window's own program or document.
/// </summary>
public static class ImportSafety
{
    /// <summary>
    /// File names compared, ignoring case, with the last segment of a window's process path.
    /// </summary>
    private static readonly string[] Runners =
    {
        "cmd.exe", "powershell.exe", "powershell_ise.exe", "pwsh.exe", "wscript.exe",
        "cscript.exe", "mshta.exe", "rundll32.exe", "regsvr32.exe", "msiexec.exe",
        "conhost.exe", "wt.exe", "bash.exe", "wsl.exe", "python.exe", "pythonw.exe",
        "py.exe", "node.exe", "java.exe", "javaw.exe", "schtasks.exe", "reg.exe",
        "regedit.exe", "certutil.exe", "bitsadmin.exe", "msbuild.exe", "installutil.exe",
        "cmstp.exe", "forfiles.exe", "wmic.exe", "hh.exe", "control.exe", "mmc.exe",
        "msdt.exe", "pcalua.exe", "scriptrunner.exe", "msxsl.exe", "odbcconf.exe",
        "regasm.exe", "regsvcs.exe", "ieexec.exe", "dotnet.exe", "curl.exe"
    };

    public static Layout Clean(Layout layout)
        => layout with { Windows = layout.Windows.Select(Clean).ToList(), RemovedWindows = layout.RemovedWindows.Select(Clean).ToList() };

    internal static WindowSnapshot Clean(WindowSnapshot w)
    {
        // A process path starting with two slashes of either kind is a network path; such windows
        // keep their data but lose Relaunch.
        bool unc = w.ProcessPath.StartsWith("\\\\", StringComparison.Ordinal)
                   || w.ProcessPath.StartsWith("//", StringComparison.Ordinal);
        bool runner = Array.Exists(Runners, r => string.Equals(r, Path.GetFileName(w.ProcessPath), StringComparison.OrdinalIgnoreCase));
        // Checked in order: a null value stays null, one exact fixed argument string is kept, a
        // runner drops it, an Explorer window keeps it only if IsSafeToOpen accepts it, and any
        // other window keeps it only if it is a document path.
        string? openWith = w.OpenWith is null ? null
            : w.OpenWith == "--app=https://remotedesktop.google.com/access" ? w.OpenWith
            : runner ? null
            : ExplorerFolders.IsExplorerWindow(w) ? (ExplorerFolders.IsSafeToOpen(w.OpenWith) ? w.OpenWith : null)
            : IsDocument(w.OpenWith) ? w.OpenWith : null;
        // Unlike Repair, which nulls out-of-range pan values, this clamps them: 1.5 becomes 1 and
        // -0.2 becomes 0; only NaN and infinities become null.
        var cleaned = w with
        {
            Relaunch = w.Relaunch && !unc,
            OpenWith = openWith,
            Pages = BrowserPages.Clean(w.Pages),
            Label = ScreenWizard.CleanLabel(w.Label),
            PanX = w.PanX is { } x && !double.IsNaN(x) && !double.IsInfinity(x) ? Math.Clamp(x, 0d, 1d) : (double?)null,
            PanY = w.PanY is { } y && !double.IsNaN(y) && !double.IsInfinity(y) ? Math.Clamp(y, 0d, 1d) : (double?)null
        };
        // A browser profile is kept only when it names a safe directory.
        string? profile = w.BrowserProfile is { } p && BrowserProfiles.IsSafeDirectory(p) ? p : null;
        // BrowserProfileChosen is only true when the profile itself was kept.
        return cleaned with
        {
            BrowserProfile = profile,
            BrowserProfileChosen = profile is not null && w.BrowserProfileChosen
        };
    }

    /// <summary>
    /// A saved open-with value names the document to launch. It must be one plain path:
    /// no command arguments, and not a program, which is what would turn opening a saved
    /// layout into running a command that was merely stored there.
    /// </summary>
    internal static bool IsDocument(string openWith)
    {
        // Trims, then strips one pair of surrounding quotes; a quote left inside means arguments,
        // and a relative path or a runnable file is rejected.
        string path = Unquote(openWith.Trim());
        return path.Length > 0 && !path.Contains('"') && Path.IsPathFullyQualified(path)
               && !ExplorerFolders.IsRunnable(path);
    }

    /// <summary>
    /// Requires two characters, so a lone quote mark is returned unchanged.
    /// </summary>
    internal static string Unquote(string text)
        => text.Length >= 2 && text[0] == '"' && text[^1] == '"' ? text[1..^1] : text;
}
