namespace LayoutKeeper.Core;

/// <summary>
/// Refreshes an automatic layout from a fresh capture. Nobody is asked anything; the layout is
/// replaced in place.
/// </summary>
public static class LayoutAutoUpdate
{
    /// <summary>
    /// The longest of the interval choices that is not longer than the given minutes.
    /// </summary>
    public static int Interval(int minutes)
        => IntervalChoices.Where(c => c <= minutes).DefaultIfEmpty(0).Max();

    /// <summary>Minutes a screen has to stay the same before the layout is refreshed.</summary>
    public static readonly int[] IntervalChoices = [0, 5, 15, 30, 60];

    /// <summary>
    /// Adds whatever is on screen now to a layout without throwing anything away, and without
    /// asking anything.
    ///
    /// `tooNew` keeps out captured windows that the layout does not already hold.
    /// </summary>
    public static Layout Merge(Layout saved, Layout captured,
                               Func<WindowSnapshot, bool>? tooNew = null)
    {
        // Removed windows are dropped first, so a window the user took out of the layout does not
        // come back just because it is still open.
        captured = captured with { Windows = WithoutRemoved(saved, captured.Windows) };
        if (tooNew != null)
        {
            // Each captured window is wrapped so the matcher can pair it with a saved one; the
            // first argument of zero is the same for every wrapper.
            var open = captured.Windows.Select(w => new OpenWindow(0, w)).ToList();
            // Matches are compared by reference, so two captured windows with equal contents still
            // count as separate windows.
            var known = new HashSet<OpenWindow>(WindowMatcher.Match(saved.Windows, open)
                .Select(m => m.Open)!, ReferenceEqualityComparer.Instance);
            captured = captured with
            {
                Windows = open.Where(w => known.Contains(w) || !tooNew(w.Snapshot))
                              .Select(w => w.Snapshot).ToList(),
            };
        }

        // The captured device name of each screen, by the screen's identity.
        var deviceNames = new Dictionary<string, string>();
        // When two captured screens share an identity, the later one's device name wins.
        foreach (var monitor in captured.Monitors)
            deviceNames[Identity(monitor)] = monitor.DeviceName;

        // A saved remote desktop is kept unless the capture holds one; any other saved window
        // is kept unless the capture holds a window of the same application.
        bool Keep(WindowSnapshot w) => RemoteDesktop.IsRemote(w)
            ? !captured.Windows.Any(RemoteDesktop.IsRemote)
            : !captured.Windows.Any(c => !RemoteDesktop.IsRemote(c) && WindowMatcher.SameApp(w, c));

        // Saved screen names can go stale when screens are renumbered, so a saved window follows
        // its screen by identity; if no saved or captured screen matches, the old name stays.
        string ScreenAsCaptured(string deviceName)
        {
            var connected = saved.Monitors.FirstOrDefault(m => m.DeviceName == deviceName);
            return connected is not null && deviceNames.TryGetValue(Identity(connected), out var n)
                ? n : deviceName;
        }

        // Saved windows the capture did not see, on their screens as the capture names them.
        var fresh = saved.Windows
            .Where(Keep)
            .Select(w => w with { MonitorDeviceName = ScreenAsCaptured(w.MonitorDeviceName) });

        // Captured windows come first, carrying over the saved edits; saved windows that were not
        // seen follow them, so nothing saved is lost unless it was replaced.
        return saved with
        {
            SavedAt = captured.SavedAt,
            Monitors = captured.Monitors,
            Windows = [.. LayoutService.CarryOverEdits(saved.Windows, captured.Windows), .. fresh],
        };
    }

    /// <summary>
    /// The captured windows, less those the layout does not hold but lists as removed.
    /// </summary>
    private static List<WindowSnapshot> WithoutRemoved(
        Layout saved, IReadOnlyList<WindowSnapshot> open)
    {
        // Local so that both matching passes wrap windows the same way.
        static List<OpenWindow> Wrap(IEnumerable<WindowSnapshot> windows)
            => windows.Select(w => new OpenWindow(0, w)).ToList();

        var openNow = Wrap(open);
        var inLayout = new HashSet<OpenWindow>(
            WindowMatcher.Match(saved.Windows, openNow).Select(m => m.Open)!,
            ReferenceEqualityComparer.Instance);

        // Only windows the layout does not hold are matched against its removed ones.
        var closedNow = openNow.Where(w => !inLayout.Contains(w)).ToList();
        // Removed entries can only claim captured windows that are not already matched to a window
        // of the layout, so a window both held and listed as removed is kept.
        var removed = new HashSet<OpenWindow>(
            WindowMatcher.Match(saved.RemovedWindows, closedNow).Select(m => m.Open)!,
            ReferenceEqualityComparer.Instance);

        return openNow.Where(w => !removed.Contains(w))
                      .Select(w => w.Snapshot).ToList();
    }

    /// <summary>
    /// Same windows in the same places, checked by matching rather than by order: a refresh
    /// writes each one fresh, which is exactly what reorders a layout left alone.
    /// </summary>
    public static bool SamePlaces(Layout a, Layout b)
    {
        // Counts are checked first; the matching below only walks the windows of a and would miss
        // extra windows in b.
        if (a.Windows.Count != b.Windows.Count || a.Monitors.Count != b.Monitors.Count)
            return false;
        // Screens are compared by name, bounds and work area, ignoring order, so a screen that
        // changed size counts as a move.
        if (!a.Monitors.All(m => b.Monitors.Any(o => o.DeviceName == m.DeviceName
                                                  && o.Bounds == m.Bounds && o.WorkArea == m.WorkArea)))
            return false;

        // A saved window with no match makes the result false.
        return WindowMatcher.Match(a.Windows, [.. b.Windows.Select(w => new OpenWindow(0, w))])
            .All(match => match.Open is { Snapshot: var snapshot }
                          && match.Saved.NormalBounds == snapshot.NormalBounds
                          && match.Saved.State == snapshot.State
                          && match.Saved.MonitorDeviceName == snapshot.MonitorDeviceName
                          && match.Saved.OpenWith == snapshot.OpenWith);
    }

    /// <summary>
    /// True when nothing has moved between the last look and this one.
    /// </summary>
    public static bool HasSettled(Layout? lastSeen, Layout now)
        => lastSeen is not null && SamePlaces(lastSeen, now);

    /// <summary>
    /// The stable id is preferred, then the EDID id, then the device name, which can change when
    /// screens are replugged.
    /// </summary>
    private static string Identity(MonitorSnapshot monitor)
        => monitor.Id ?? monitor.EdidId ?? monitor.DeviceName;
}
