namespace LayoutKeeper.Core;

/// <summary>
/// One saved window paired with the open window chosen for it; Open is null when nothing was left
/// to pair it with.
/// </summary>
public sealed record WindowMatch(WindowSnapshot Saved, OpenWindow Open);

public static class WindowMatcher
{
    /// <summary>
    /// Greedy pairing: the strongest scores claim first, and nearer centres break ties, so two
    /// equal windows keep their sides. Each open window is used at most once, and the result has
    /// one entry per saved window, in saved order.
    /// </summary>
    public static IReadOnlyList<WindowMatch> Match(IReadOnlyList<WindowSnapshot> saved, IReadOnlyList<OpenWindow> open)
    {
        var pairs = new List<(int Score, int SavedIndex, int OpenIndex)>();
        for (var s = 0; s < saved.Count; s++)
        {
            for (var o = 0; o < open.Count; o++)
            {
                var score = Score(saved[s], open[o].Snapshot);
                // A score of zero means it cannot be the same window, so that pair is never
                // considered.
                if (score > 0) pairs.Add((score, s, o));
            }
        }

        var assigned = new OpenWindow?[saved.Count];
        var used = new bool[open.Count];
        // Ordering by index last makes the pairing the same from run to run when score and
        // distance tie.
        foreach (var pair in pairs.OrderByDescending(p => p.Score).ThenBy(p => Distance(saved[p.SavedIndex], open[p.OpenIndex].Snapshot)).ThenBy(p => p.SavedIndex).ThenBy(p => p.OpenIndex))
        {
            if (assigned[pair.SavedIndex] is not null || used[pair.OpenIndex]) continue;
            assigned[pair.SavedIndex] = open[pair.OpenIndex];
            used[pair.OpenIndex] = true;
        }

        // The null-forgiving operator only silences the compiler; a saved window that found no
        // match still carries null here.
        return saved.Select((window, i) => new WindowMatch(window, assigned[i]!)).ToList();
    }

    /// <summary>
    /// The app model ID wins when both have one; otherwise only a readable, non-empty path can
    /// prove the same executable, so two empty paths never count as one app.
    /// </summary>
    public static bool SameApp(WindowSnapshot a, WindowSnapshot b)
        => a.AppUserModelId is not null && b.AppUserModelId is not null
            ? string.Equals(a.AppUserModelId, b.AppUserModelId, StringComparison.OrdinalIgnoreCase)
            : a.ProcessPath.Length > 0 && string.Equals(a.ProcessPath, b.ProcessPath, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Squared distance between the centres of the two normal frames. It is widened to long first,
    /// so summing and squaring large screen coordinates cannot overflow. Example: centres (100,100)
    /// and (103,104) give 9+16=25.
    /// </summary>
    internal static long Distance(WindowSnapshot saved, WindowSnapshot open)
    {
        var dx = (long)(saved.NormalBounds.Left + saved.NormalBounds.Right) / 2 - (open.NormalBounds.Left + open.NormalBounds.Right) / 2;
        var dy = (long)(saved.NormalBounds.Top + saved.NormalBounds.Bottom) / 2 - (open.NormalBounds.Top + open.NormalBounds.Bottom) / 2;
        return dx * dx + dy * dy;
    }

    internal static int Score(WindowSnapshot saved, WindowSnapshot open)
    {
        // A window on the desktop can never be the same window as one in a remote session.
        if (RemoteDesktop.IsRemote(saved) != RemoteDesktop.IsRemote(open)) return 0;

        // A browser keeps the windows of all its profiles in the same process;
        // a window of one profile isn't the same window as another.
        if (saved.BrowserProfile is var savedProfile && savedProfile is not null &&
            open.BrowserProfile is { } openProfile &&
            !string.Equals(savedProfile, openProfile, StringComparison.OrdinalIgnoreCase))
            return 0;

        var sameTitle = string.Equals(saved.Title, open.Title, StringComparison.Ordinal);
        var sameClass = string.Equals(saved.ClassName, open.ClassName, StringComparison.Ordinal);

        if (!SameApp(saved, open))
        {
            // Same class and same title, but no proof of the same executable: an elevated
            // process whose path couldn't be read. Same class alone is far too weak.
            if (saved.ProcessPath.Length == 0 && open.ProcessPath.Length == 0 && sameTitle && sameClass) return 1;
            return 0;
        }

        // Title weighs more than class, and class more than app alone. A matching title and class
        // give 7, title alone gives 5, class alone 3, and the app alone 1.
        var score = 1;
        if (sameClass) score += 2;
        if (sameTitle) score += 4;
        return score;
    }
}
