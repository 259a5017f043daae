namespace LayoutKeeper.Core;

/// <summary>
/// What shows on one screen when a layout is built: the windows a source layout had on a
/// source screen, a remote desktop, or nothing.
/// </summary>
public sealed record ScreenChoice(
    MonitorSnapshot Target, Layout? Source = null, MonitorSnapshot? SourceMonitor = null,
    bool Remote = false)
{
    /// <summary>Nothing on it.</summary>
    public bool IsEmpty => Source is null && !Remote;
}

/// <summary>
/// Builds a layout from a choice for each screen.
/// </summary>
public static class LayoutBuilder
{
    /// <summary>
    /// Moved windows are appended after every screen's own windows; the screens become the layout's
    /// monitors in the order of the choices.
    /// </summary>
    public static Layout Build(string name, IReadOnlyList<ScreenChoice> choices,
                               string? browser, IReadOnlyList<WindowSnapshot>? moved = null)
        => new(name, DateTimeOffset.Now,
               choices.Select(c => c.Target).ToList(),
               [.. choices.SelectMany(c => WindowsOf(c, browser)), .. moved ?? []]);

    /// <summary>
    /// Moves the windows of screens that were not remote desktops in `before` but are in
    /// `choices` onto the screens that are not remote desktops, the least loaded first.
    /// </summary>
    public static IReadOnlyList<WindowSnapshot> MoveOffRemoteScreens(
        IReadOnlyList<ScreenChoice> before, IReadOnlyList<ScreenChoice> choices)
    {
        var moved = new List<WindowSnapshot>();
        // Primary screens come first so that the stable OrderBy below sends ties to them.
        var kept = choices.Where(c => !c.Remote).OrderByDescending(c => c.Target.IsPrimary).ToList();
        // With every screen remote there is nowhere to move windows, so nothing is moved.
        if (kept.Count == 0) return moved;

        // How many windows each remaining screen already holds.
        var load = kept.ToDictionary(c => c.Target.DeviceName, c => LayoutBuilder.WindowsOf(c, null).Count);

        // Only screens that just turned remote are emptied; a screen that was already remote, or
        // had no source, has nothing to move.
        foreach (var old in before.Where(b => !b.Remote && b.Source is not null
                                              && choices.Any(c => c.Remote && c.Target.DeviceName == b.Target.DeviceName)))
        {
            // The windows are taken from the source screen, not the target, because that is where
            // the source layout placed them.
            foreach (var window in old.Source!.Windows
                                      .Where(w => w.MonitorDeviceName == old.SourceMonitor!.DeviceName))
            {
                // The screen with the fewest windows wins; ties go to the primary.
                var now = kept.OrderBy(c => load[c.Target.DeviceName]).First().Target;
                // Counting each placement spreads a run of windows out: with loads 2 and 3, three
                // windows go to the first screen, then the second, then the first again.
                load[now.DeviceName]++;

                // A maximized window's normal bounds are brought onto its screen first.
                var shown = window.State == WindowState.Maximized || window.RestoreToMaximized
                    ? WindowPlacer.MoveOntoMonitor(window.NormalBounds, old.SourceMonitor!)
                    : window.NormalBounds;
                // Placed windows are shown normal and not set to restore maximized, so they keep
                // their translated size rather than filling the new screen.
                moved.Add(window with
                {
                    NormalBounds = WindowPlacer.Translate(shown, old.SourceMonitor!, now),
                    MonitorDeviceName = now.DeviceName,
                    State = window.State == WindowState.Maximized ? WindowState.Normal : window.State,
                    RestoreToMaximized = false,
                });
            }
        }
        // A screen without a source monitor would throw above; callers must pair Source with
        // SourceMonitor.
        return moved;
    }

    /// <summary>
    /// The windows a screen carries: those its source layout had on its source screen, moved
    /// onto this screen.
    ///
    /// A remote desktop carries a single remote desktop window when a browser is given, and
    /// nothing otherwise.
    /// </summary>
    public static IReadOnlyList<WindowSnapshot> WindowsOf(ScreenChoice choice, string? browser)
    {
        // A remote screen shows none of its source windows even when a source is set.
        if (choice.Remote)
            return browser is null ? [] : [RemoteDesktop.WindowFor(choice.Target, browser)];

        // A source without a source screen, or the other way round, gives an empty screen.
        if (choice.Source is not { } source || choice.SourceMonitor is not { } from)
            return [];

        return [.. source.Windows
            .Where(w => w.MonitorDeviceName == from.DeviceName)
            .Select(w =>
            {
                // A maximized window's normal bounds are brought onto its screen first.
                var shown = w.State == WindowState.Maximized || w.RestoreToMaximized
                    ? WindowPlacer.MoveOntoMonitor(w.NormalBounds, from)
                    : w.NormalBounds;
                // The state is kept here, unlike in moving off remote screens, because the window
                // stays on the screen it was chosen for.
                return w with
                {
                    NormalBounds = WindowPlacer.Translate(shown, from, choice.Target),
                    MonitorDeviceName = choice.Target.DeviceName,
                };
            })];
    }

    /// <summary>
    /// Where a layout should start being edited.
    ///
    /// Every connected screen that maps onto a screen of the layout begins with that screen's
    /// windows, or as a remote desktop if it held only remote desktops. Every other screen,
    /// and every screen when there is no layout, begins empty.
    /// </summary>
    public static IReadOnlyList<ScreenChoice> StartFrom(
        Layout? layout, IReadOnlyList<MonitorSnapshot> connected)
    {
        // Fallback mappings are skipped, so a screen that matched only by guesswork starts empty
        // instead of inheriting another screen's windows.
        var mapping = layout is null
            ? []
            : MonitorMapper.Map(layout.Monitors, connected).Where(m => !m.IsFallback).ToList();

        return [.. connected.Select(monitor =>
        {
            // If several saved screens map to one connected screen, only the first is used.
            var from = mapping.FirstOrDefault(m => m.Target.DeviceName == monitor.DeviceName);
            if (from is null)
                return new ScreenChoice(monitor);   // not in the layout: an empty screen

            // A screen with no windows at all starts from its source, not as a remote desktop,
            // because All is true on an empty list.
            var windows = layout!.Windows.Where(w => w.MonitorDeviceName == from.Saved.DeviceName).ToList();
            // A single ordinary window among remote desktops keeps the screen as a source screen.
            return windows.Count > 0 && windows.All(RemoteDesktop.IsRemote)
                ? new ScreenChoice(monitor, Remote: true)   // only remote desktops on it
                : new ScreenChoice(monitor, layout, from.Saved);
        })];
    }

    /// <summary>
    /// One window of each application, among those that may show a document, that the
    /// choices put on more than one screen.
    /// </summary>
    public static IReadOnlyList<WindowSnapshot> AppsOnSeveralScreens(IReadOnlyList<ScreenChoice> choices) =>
        [.. choices.SelectMany(c => LayoutBuilder.WindowsOf(c, null).Select(w => (Window: w, c.Target.DeviceName)))
                    .Where(x => !ExplorerFolders.IsExplorerWindow(x.Window)
                                && DocumentDetector.MightShowDocument(x.Window))
                    .GroupBy(x => AppLauncher.AppKey(x.Window), StringComparer.OrdinalIgnoreCase)
                    .Where(g => g.Select(x => x.DeviceName).Distinct().Count() > 1)
                    .Select(g => g.First().Window)];
}
