namespace LayoutKeeper.Core;

/// <summary>Captures the current desktop configuration as a <see cref="Layout"/>.</summary>
public static class LayoutCapture
{
    /// <param name="ignore">Predicate deciding windows left out of the capture.</param>
    /// <param name="handles">If not null, receives the handle of each captured window, in capture order.</param>
    public static Layout Capture(string name, Func<WindowSnapshot, bool>? ignore = null, List<nint>? handles = null, bool icons = false)
    {
        var windows = WindowEnumerator.GetOpenWindows().Where(w => ignore is null || !ignore(w.Snapshot)).ToList();

        // Explorer folder lookup runs only when at least one captured window is an Explorer
        // window; otherwise an empty map stands in.
        var snapshots = windows.Any(w => ExplorerFolders.IsExplorerWindow(w.Snapshot))
            ? ExplorerFolders.GetByWindow()
            : new Dictionary<nint, IReadOnlyList<ExplorerTab>>();

        var captured = windows.Select(w => ExplorerFolders.IsExplorerWindow(w.Snapshot)
                && snapshots.TryGetValue(w.Handle, out var tabs)
                && ExplorerFolders.Pick(w.Snapshot.Title, tabs) is { } folder
            ? w.Snapshot with { OpenWith = folder }
            : w.Snapshot)
            .Select(s => RemoteDesktop.IsRemote(s)
                ? s with { OpenWith = "--app=https://remotedesktop.google.com/access", OpenWithOrigin = OpenWithOrigin.Chosen }
                : s)
            .ToList();

        // Handles are added in the same order as the captured snapshots, so index i in the list
        // matches window i.
        handles?.AddRange(windows.Select(w => w.Handle));
        var monitors = DisplayEnumerator.GetMonitors();
        // Icon positions are read only when asked and a read succeeds; otherwise the layout
        // carries no icons.
        IReadOnlyList<DesktopIcon> icon = icons && DesktopIcons.Read() is { } layout
            ? DesktopIconLayout.Save(layout, monitors)
            : [];
        // DocumentDetector receives both the live windows and their snapshots, paired by position.
        return new Layout(name, DateTimeOffset.Now, monitors, DocumentDetector.Fill(windows, captured)) { Icons = icon };
    }
}
