using System.Collections.Generic;
using System.Linq;

namespace LayoutKeeper.Core.Strip;

/// <summary>
/// How a grid's boxes deal with windows that do not fit: what to tell about it, and which other
/// grids would hold the windows instead.
/// </summary>
public static class GridFit
{
    /// <summary>
    /// Why these windows do not fit on this desktop, or null when they do. Of the windows in the boxes
    /// that are too short, the one needing the most room is named, together with the row or column at
    /// fault when a single one is.
    /// </summary>
    public static string Problem(GridTracks tracks, Rect area, IReadOnlyList<(string Name, (int Width, int Height)? Minimum)?> windows)
    {
        // Only the minimum sizes are needed for the fit checks, so the names are dropped here and
        // the list keeps the same indexes as the windows.
        var sizes = windows.Select(w => w?.Minimum).ToList();
        if (tracks.Fitted(area, sizes) is not null)
            return null;
        // Null is also returned when no tight row or column can be found, so an unexplained misfit
        // gives no message at all.
        if (tracks.Tight(area, sizes) is not { } tight)
            return null;

        // Windows without a minimum are skipped; the largest minimum along the tight direction is
        // named, and when none is left the message stops at the row or column.
        var worst = tight.Boxes
                         .Where(b => windows[b]?.Minimum is not null)
                         .Select(b => windows[b]!.Value)
                         .OrderByDescending(w => tight.Item3 ? w.Minimum!.Value.Width : w.Minimum!.Value.Height)
                         .FirstOrDefault();
        // A negative index means no single row or column is at fault, so the whole direction is
        // named instead; the index is shown counting from one.
        string what = tight.Shortfall < 0
            ? (tight.AlongOverflow ? L.T("The rows are too tight") : L.T("The columns are too tight"))
            : (tight.AlongOverflow ? L.T("Row {0} is too tight", tight.Shortfall + 1) : L.T("Column {0} is too tight", tight.Shortfall + 1));
        if (worst.Minimum is not { } need)
            return what;
        return tight.Item3
            ? L.T("{0}: {1} needs {2} px wide", what, worst.Name, need.Width)
            : L.T("{0}: {1} needs {2} px tall", what, worst.Name, need.Height);
    }

    /// <summary>
    /// The other grids with at least as many boxes as there are windows that would hold them all as
    /// things stand, fewest boxes first.
    /// </summary>
    public static IReadOnlyList<GridShape> Suggestions(GridShape current, Rect area, IReadOnlyList<(int Width, int Height)?> minimums)
    {
        // The count is at least 1, so an empty window list still asks for a grid with at least one
        // box.
        int count = System.Math.Max(1, minimums.Count);
        // The current shape is left out, and the stable ordering keeps the basic shapes ahead of
        // the further ones when box counts are equal.
        return StripGrid.AllShapes
            .Where(s => s != current)
            .Select(s => GridTracks.For(s))
            .Where(t => t.Count >= count && t.Fitted(area, minimums) is not null)
            .OrderBy(t => t.Count)
            .Select(t => t.Shape)
            .ToList();
    }
}
