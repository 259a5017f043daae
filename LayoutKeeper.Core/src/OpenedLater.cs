namespace LayoutKeeper.Core;

/// <summary>
/// Places a window that opens after a layout has been applied in the spot the layout keeps for it.
/// </summary>
public static class OpenedLater
{
    /// <summary>
    /// The spot a window belongs in. The saved windows that the other open windows already match
    /// are set aside, and the opened window is matched against the rest. Null when no saved window
    /// is left or none of them matches.
    /// </summary>
    public static WindowSnapshot? FindSpot(Layout layout, IReadOnlyList<OpenWindow> open, OpenWindow opened)
    {
        // The opened window is left out, or it would claim its own spot and be matched against
        // what is left.
        var others = open.Where(o => o.Handle != opened.Handle).ToList();
        var taken = new HashSet<WindowSnapshot>(
            WindowMatcher.Match(layout.Windows, others).Where(m => m.Open is not null).Select(m => m.Saved),
            ReferenceEqualityComparer.Instance);
        // Compared by reference, so two saved windows that are equal as records still count as two
        // spots.
        var free = layout.Windows.Where(w => !taken.Contains(w)).ToList();
        // Matching against the free spots only keeps a second copy of a program from landing on
        // top of the first.
        return free.Count == 0 ? null : WindowMatcher.Match(free, new[] { opened }).FirstOrDefault(m => m.Open is not null)?.Saved;
    }

    /// <summary>
    /// Gives a window that has just opened the spot it belongs in, exactly as restore does — the
    /// shared part is LayoutRestorer.PlaceOne. A spot saved minimized is handed over open instead:
    /// maximized when it was to be restored maximized, otherwise normal.
    /// </summary>
    public static RestoreResult Place(Layout layout, WindowSnapshot spot, OpenWindow opened) =>
        LayoutRestorer.PlaceOne(layout,
            spot.State == WindowState.Minimized
                ? spot with { State = spot.RestoreToMaximized ? WindowState.Maximized : WindowState.Normal }
                : spot,
            opened);
}
