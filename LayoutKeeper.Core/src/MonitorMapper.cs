namespace LayoutKeeper.Core;

/// <summary>Which current monitor stands in for a monitor that was saved.</summary>
public sealed record MonitorMapping(MonitorSnapshot Saved, MonitorSnapshot Target, bool IsFallback);

/// <summary>
/// Assigns saved monitors to currently connected ones, so a layout saved on a dock
/// (HDMI0, HDMI1, eDP-1) still applies when the monitors come back named differently
/// (HDMI-A-1, HDMI-A-2) and at another arrangement.
/// </summary>
public static class MonitorMapper
{
    /// <summary>
    /// Target for every saved monitor, one each when possible. Saved monitors without a
    /// real counterpart (a third display that detached) fall back to the primary.
    /// </summary>
    public static IReadOnlyList<MonitorMapping> Map(
        IReadOnlyList<MonitorSnapshot> saved, IReadOnlyList<MonitorSnapshot> current)
    {
        // With nothing attached there is no primary to fall back on, so the result is empty even
        // when monitors were saved; callers test the count first.
        if (current.Count == 0) return Array.Empty<MonitorMapping>();

        // Every pair that scores above zero is a candidate; the best scores are assigned first.
        var candidates = new List<(int Score, int SavedIdx, int CurIdx)>();
        // Every saved monitor is tried against every current one, so the work grows as saved times
        // current, which is fine for a handful of displays.
        for (var s = 0; s < saved.Count; s++)
            for (var c = 0; c < current.Count; c++)
                if (Score(saved[s], current[c]) is var score && score > 0)
                    candidates.Add((score, s, c));

        var assigned = new MonitorSnapshot?[saved.Count];
        var taken = new bool[current.Count];
        // Greedy by score: the strongest pairs are claimed first. Ties go to the lower saved
        // index, then the lower current index, so the same input always gives the same mapping.
        foreach (var (_, s, c) in candidates.OrderByDescending(x => x.Score).ThenBy(x => x.SavedIdx).ThenBy(x => x.CurIdx))
        {
            // A saved monitor that is already placed, or a current one already claimed, is
            // skipped. This keeps the mapping one-to-one.
            if (assigned[s] != null || taken[c]) continue;   // pairwise: each stands in for one, and only one
            assigned[s] = current[c];
            taken[c] = true;
        }

        // With no monitor marked primary, the first current monitor takes the fallbacks.
        var primary = current.FirstOrDefault(m => m.IsPrimary) ?? current[0];
        return saved.Select((monitor, i) => assigned[i] is { } target
            ? new MonitorMapping(monitor, target, false)
            : new MonitorMapping(monitor, primary, true)).ToList();
    }

    /// <summary>
    /// A zero score means the pair is never a candidate. Same Id, EDID and bounds scores 100 + 40 +
    /// 20 = 160. A match on connector name alone scores 10.
    /// </summary>
    internal static int Score(MonitorSnapshot saved, MonitorSnapshot current)
    {
        // When both sides carry an EDID identity and they differ, that rules the pair out.
        // Matching identities matter most (device path, EDID), then geometry,
        // then connector name.
        if (saved.EdidId != null && current.EdidId != null && saved.EdidId != current.EdidId) return 0;

        var score = 0;
        if (saved.Id != null && string.Equals(saved.Id, current.Id, StringComparison.OrdinalIgnoreCase)) score += 100;
        if (saved.EdidId != null && saved.EdidId == current.EdidId) score += 40;
        if (saved.Bounds == current.Bounds) score += 20;
        // Two null device names compare equal here and also add 10.
        if (string.Equals(saved.DeviceName, current.DeviceName, StringComparison.OrdinalIgnoreCase)) score += 10;
        if (saved.IsPrimary && current.IsPrimary) score += 5;
        return score;
    }
}

/// <summary>
/// Which monitors are attached, and which saved layout belongs to them.
/// </summary>
public static class MonitorSetup
{
    /// <summary>Stable key over attached monitors (Id when the driver gave one).</summary>
    public static string Key(IEnumerable<MonitorSnapshot> monitors) =>
        string.Join("|", monitors.Select(m => m.Id ?? m.EdidId ?? m.DeviceName).Order(StringComparer.OrdinalIgnoreCase));

    /// <summary>
    /// Layout that fits this exact screen set: the default layout when it fits, else the
    /// preferred name, else the one with the most identically sized monitors, most
    /// recently saved first.
    /// </summary>
    public static Layout? FindLayoutFor(
        IReadOnlyList<MonitorSnapshot> current,
        IReadOnlyList<Layout> layouts,
        string preferredName,
        string? defaultName = null)
    {
        // Only layouts with the same monitor count and no fallback mapping make it into this list.
        var fitting = layouts.Select(l => (Layout: l, Map: Fit(l, current)))
                             .Where(x => x.Map is not null)
                             .ToList();
        // FirstOrDefault on the tuples gives a default tuple whose Layout is null when nothing
        // matches, so each ?? falls through to the next rule. A null defaultName never matches a
        // real name.
        return fitting.FirstOrDefault(x => string.Equals(x.Layout.Name, defaultName, StringComparison.OrdinalIgnoreCase)).Layout
            ?? fitting.FirstOrDefault(x => string.Equals(x.Layout.Name, preferredName, StringComparison.OrdinalIgnoreCase)).Layout
            ?? fitting.OrderByDescending(x => x.Map!.Count(m => m.Saved.Bounds == m.Target.Bounds))
              .ThenByDescending(x => x.Layout.SavedAt)
              .Select(x => x.Layout)
              .FirstOrDefault();
    }

    /// <summary>
    /// Layout saved on more monitors than are attached now, of which all current ones
    /// are part: the default layout when it fits, else the preferred name, else the one
    /// with the fewest monitors, most recently saved first.
    /// </summary>
    public static Layout? FindPartLayoutFor(
        IReadOnlyList<MonitorSnapshot> current,
        IReadOnlyList<Layout> layouts,
        string preferredName,
        string? defaultName = null)
    {
        // With no monitors attached, no part layout applies.
        if (current.Count == 0) return null;

        var fitting = layouts.Where(l => FitsInPart(l, current)).ToList();
        return fitting.FirstOrDefault(l => string.Equals(l.Name, defaultName, StringComparison.OrdinalIgnoreCase))
            ?? fitting.FirstOrDefault(l => string.Equals(l.Name, preferredName, StringComparison.OrdinalIgnoreCase))
            ?? fitting.OrderBy(l => l.Monitors.Count).ThenByDescending(l => l.SavedAt).FirstOrDefault();
    }

    /// <summary>
    /// Saved layout has more screens than are attached, and every attached screen is a real match for one of them.
    /// </summary>
    public static bool FitsInPart(Layout layout, IReadOnlyList<MonitorSnapshot> current) =>
        current.Count > 0 && layout.Monitors.Count > current.Count
        && MonitorMapper.Map(layout.Monitors, current).Count(m => !m.IsFallback) == current.Count;

    /// <summary>
    /// A layout only "fits" when every saved monitor has a real counterpart and all of
    /// them are present: running on the primary alone never counts as a layout's setup.
    /// </summary>
    public static bool Fits(Layout layout, IReadOnlyList<MonitorSnapshot> current)
        => Fit(layout, current) is not null;

    /// <summary>
    /// The mapping when the monitor counts match exactly and every saved monitor has a
    /// real counterpart now; otherwise null.
    /// </summary>
    private static IReadOnlyList<MonitorMapping>? Fit(Layout layout, IReadOnlyList<MonitorSnapshot> current)
    {
        // Counts must be equal first: with fewer current monitors, at least one saved monitor
        // would have to fall back; with more, some current monitor would be left without a saved
        // one.
        if (current.Count == 0 || layout.Monitors.Count != current.Count) return null;
        var map = MonitorMapper.Map(layout.Monitors, current);
        return map.All(m => !m.IsFallback) ? map : null;
    }
}
