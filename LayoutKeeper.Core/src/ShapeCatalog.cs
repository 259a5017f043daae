using LayoutKeeper.Core.Interop;

namespace LayoutKeeper.Core;

/// <summary>
/// A named grid you can pick: its name, which section of the flyout it belongs
/// under, and the grid itself.
///
/// Categories exist so the catalogue can grow well past what one screen holds.
/// Columns, Rows, Grids and My grids name what you already know how to do; the
/// rest are shapes laid out as more than an even grid.
/// </summary>
public sealed record Shape(string Category, string Name, ScreenGrid Grid);

/// <summary>The shapes offered by default, grouped into sections.</summary>
public static class ShapeCatalog
{
    /// <summary>
    /// These strings are both the section titles and the keys that In and Shape.Category are
    /// matched on, so renaming one moves every shape filed under it.
    /// </summary>
    public const string Columns = "Columns";
    public const string Rows = "Rows";
    public const string Grids = "Grids";
    public const string BigSmall = "Big + small";
    public const string Ultrawide = "Ultrawide";
    public const string Portrait = "Portrait";
    public const string Mine = "My grids";

    /// <summary>A single row of columns with the given relative widths.</summary>
    private static ScreenGrid Cols(string name, params double[] widths)
    {
        // Column i of a one-row grid. Each zone is one cell wide and one tall, so there is one
        // zone per width given.
        var zones = Enumerable.Range(0, widths.Length).Select(i => new Zone(i, 0, 1, 1));
        return new ScreenGrid(widths.Length, 1, new List<Zone>(zones), name)
        {
            // An even one is no adjustment at all; leave the field empty.
            ColumnFractions = Even(widths) ? null : widths,
        };
    }

    /// <summary>A single column of rows with the given relative heights.</summary>
    private static ScreenGrid RowsOf(string name, params double[] heights)
    {
        // The same as Cols turned on its side: zone i sits in row i of a one-column grid.
        var zones = Enumerable.Range(0, heights.Length).Select(i => new Zone(0, i, 1, 1));
        return new ScreenGrid(1, heights.Length, new List<Zone>(zones), name)
        {
            RowFractions = Even(heights) ? null : heights,
        };
    }

    /// <summary>
    /// Parts within 1e-4 of the first count as equal, so 2.0 / 3 written twice would be even. An
    /// empty array is also even, and parts[0] is never read for it.
    /// </summary>
    private static bool Even(double[] parts) => parts.All(p => Math.Abs(p - parts[0]) < 1e-4);

    /// <summary>The catalogue shape with the given name, or null if there is none.</summary>
    public static Shape Named(string name) =>
        All.FirstOrDefault(s => s.Name == name);

    /// <summary>
    /// The shapes in a category. <see cref="Mine"/> has no fixed shapes - it is
    /// whatever the tracker holds, which is why that list is passed in.
    /// </summary>
    public static IReadOnlyList<Shape> In(string category, IReadOnlyList<ScreenGrid> mine)
    {
        // Saved grids are wrapped on every call rather than kept, so the list always matches what
        // the caller holds now. A grid with no name is listed under the empty string.
        if (category == Mine)
            return new List<Shape>(mine.Select(g => new Shape(Mine, g.Name ?? "", g)));
        return new List<Shape>(All.Where(s => s.Category == category));
    }

    /// <summary>Every shape offered: the catalogue, then the grids you saved.</summary>
    public static IReadOnlyList<Shape> Everything(IReadOnlyList<ScreenGrid> mine)
    {
        // The catalogue always comes before the saved grids. Named only searches the catalogue, so
        // a saved grid with the same name as a catalogue shape is never found by it.
        IReadOnlyList<Shape> result = new List<Shape>(All);
        return result.Concat(In(Mine, mine)).ToList();
    }

    /// <summary>
    /// The order the catalogue's sections appear in. <see cref="Mine"/> is last
    /// because nothing of its own is defined here.
    /// </summary>
    public static IReadOnlyList<string> Categories { get; } = new[]
    {
        Columns, Rows, Grids, BigSmall, Ultrawide, Portrait, Mine,
    };

    /// <summary>
    /// Names must be unique across sections, because Named returns the first match. "Two rows" and
    /// "Two stacked" hold the same grid under different names, so both can be found.
    /// </summary>
    public static IReadOnlyList<Shape> All { get; } = new Shape[]
    {
        // Columns - one, two, three and four across, then width unevenly.
        new(Columns, "Full screen", ScreenGrid.Uniform(1, 1, "Full screen")),
        new(Columns, "Halves",      ScreenGrid.Uniform(2, 1, "Halves")),
        new(Columns, "Thirds",      ScreenGrid.Uniform(3, 1, "Thirds")),
        new(Columns, "Quarters",    ScreenGrid.Uniform(4, 1, "Quarters")),
        new(Columns, "60 / 40",     Cols("60 / 40", 0.6, 0.4)),
        new(Columns, "40 / 60",     Cols("40 / 60", 0.4, 0.6)),
        new(Columns, "70 / 30",     Cols("70 / 30", 0.7, 0.3)),
        new(Columns, "Wide middle", Cols("Wide middle", 0.25, 0.5, 0.25)),

        // Rows - the same, down the screen.
        new(Rows, "Two rows",   ScreenGrid.Uniform(1, 2, "Two rows")),
        new(Rows, "Three rows", ScreenGrid.Uniform(1, 3, "Three rows")),
        new(Rows, "Tall top",   RowsOf("Tall top", 2.0 / 3, 1.0 / 3)),

        // Grids - both at once.
        new(Grids, "Four",     ScreenGrid.Uniform(2, 2, "Four")),
        new(Grids, "Six",      ScreenGrid.Uniform(3, 2, "Six")),
        new(Grids, "Six tall", ScreenGrid.Uniform(2, 3, "Six tall")),
        new(Grids, "Eight",    ScreenGrid.Uniform(4, 2, "Eight")),
        new(Grids, "Nine",     ScreenGrid.Uniform(3, 3, "Nine")),
        new(Grids, "Twelve",   ScreenGrid.Uniform(4, 3, "Twelve")),
        new(Grids, "Sixteen",  ScreenGrid.Uniform(4, 4, "Sixteen")),

        // Big + small - one zone dominant against the others.
        new(BigSmall, "Big + 2",
            new ScreenGrid(2, 2,
                new[] { new Zone(0, 0, 1, 2), new Zone(1, 0, 1, 1), new Zone(1, 1, 1, 1) },
                "Big + 2")
            { ColumnFractions = new[] { 0.6, 0.4 } }),
        new(BigSmall, "2 + Big",
            new ScreenGrid(2, 2,
                new[] { new Zone(0, 0, 1, 1), new Zone(1, 0, 1, 2), new Zone(0, 1, 1, 1) },
                "2 + Big")
            { ColumnFractions = new[] { 0.4, 0.6 } }),
        new(BigSmall, "Big + 3",
            new ScreenGrid(2, 3,
                new[] { new Zone(0, 0, 1, 3), new Zone(1, 0, 1, 1), new Zone(1, 1, 1, 1), new Zone(1, 2, 1, 1) },
                "Big + 3")
            { ColumnFractions = new[] { 0.6, 0.4 } }),
        new(BigSmall, "Big + 4",
            new ScreenGrid(3, 2,
                new[] { new Zone(0, 0, 1, 2), new Zone(1, 0, 1, 1), new Zone(2, 0, 1, 1),
                        new Zone(1, 1, 1, 1), new Zone(2, 1, 1, 1) },
                "Big + 4")
            { ColumnFractions = new[] { 0.5, 0.25, 0.25 } }),
        new(BigSmall, "Top + 2",
            new ScreenGrid(2, 2,
                new[] { new Zone(0, 0, 2, 1), new Zone(0, 1, 1, 1), new Zone(1, 1, 1, 1) },
                "Top + 2")
            { RowFractions = new[] { 0.6, 0.4 } }),
        new(BigSmall, "2 + Bottom",
            new ScreenGrid(2, 2,
                new[] { new Zone(0, 0, 1, 1), new Zone(1, 0, 1, 1), new Zone(0, 1, 2, 1) },
                "2 + Bottom")
            { RowFractions = new[] { 0.4, 0.6 } }),

        // Ultrawide - for the width that there is nearly too much of.
        new(Ultrawide, "Five columns", ScreenGrid.Uniform(5, 1, "Five columns")),
        new(Ultrawide, "Side panels",  Cols("Side panels", 0.18, 0.64, 0.18)),
        new(Ultrawide, "Centre + 4",
            new ScreenGrid(3, 2,
                new[] { new Zone(0, 0, 1, 1), new Zone(1, 0, 1, 2), new Zone(2, 0, 1, 1),
                        new Zone(0, 1, 1, 1), new Zone(2, 1, 1, 1) },
                "Centre + 4")
            { ColumnFractions = new[] { 0.25, 0.5, 0.25 } }),
        new(Ultrawide, "Centre + 2 stacked",
            new ScreenGrid(3, 2,
                new[] { new Zone(0, 0, 1, 2), new Zone(1, 0, 1, 2),
                        new Zone(2, 0, 1, 1), new Zone(2, 1, 1, 1) },
                "Centre + 2 stacked")
            { ColumnFractions = new[] { 0.25, 0.5, 0.25 } }),

        // Portrait - for rotated screens.
        new(Portrait, "Two stacked",   ScreenGrid.Uniform(1, 2, "Two stacked")),
        new(Portrait, "Three stacked", ScreenGrid.Uniform(1, 3, "Three stacked")),
        new(Portrait, "Four stacked",  ScreenGrid.Uniform(1, 4, "Four stacked")),
    };
}
