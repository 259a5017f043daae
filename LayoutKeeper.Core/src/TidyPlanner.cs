namespace LayoutKeeper.Core;

/// <summary>
/// Plans how to tidy the manageable windows into tracks along the screen, each split into lanes.
///
/// Nothing is moved or resized here: a shape is either planned in full, with every window at or
/// above its minimum size, or refused with a reason.
/// </summary>
public static class TidyPlanner
{
    public const int MaxWindows = 6;

    /// <summary>
    /// The smallest size, given at 96 dpi, that any window gets in a plan.
    /// </summary>
    public const int FloorWidth = 400;
    public const int FloorHeight = 300;

    private const double Third = 1.0 / 3.0;

    private static TidyShape S(string name, params (double fraction, int count)[] tracks) =>
        new(name, tracks.Select(t => new TidyTrack(t.fraction, t.count)).ToList());

    /// <summary>
    /// For each count, the spots across a shape's tracks add up to that count. Counts of zero or
    /// below, or above MaxWindows, get no shapes.
    /// </summary>
    public static IReadOnlyList<TidyShape> ShapesFor(int count) => count switch
    {
        <= 0  => [],
        1     => [S("Full", (1, 1))],
        2     => [S("Halves", (.5, 1), (.5, 1)), S("60/40", (.6, 1), (.4, 1)), S("Stacked", (1, 2))],
        3     => [S("Thirds", (Third, 1), (Third, 1), (Third, 1)), S("Big + 2", (.6, 1), (.4, 2)), S("2 + Big", (.4, 2), (.6, 1))],
        4     => [S("Four", (.5, 2), (.5, 2)), S("Big + 3", (.6, 1), (.4, 3)), S("Four columns", (.25, 1), (.25, 1), (.25, 1), (.25, 1))],
        5     => [S("Big + 4", (.5, 1), (.25, 2), (.25, 2)), S("Three + two", (.5, 3), (.5, 2))],
        6     => [S("Six", (Third, 2), (Third, 2), (Third, 2)), S("Big + 5", (.5, 1), (.25, 3), (.25, 2))],
        _     => [],
    };

    /// <summary>
    /// A square work area counts as landscape.
    /// </summary>
    public static bool IsPortrait(Rect workArea) => workArea.Height > workArea.Width;

    // =================================================================================== planning

    /// <summary>Every shape that could hold these windows, feasible or not.</summary>
    public static IReadOnlyList<TidyOption> Options(Rect workArea, IReadOnlyList<TidyWindow> windows, int dpi = 96) =>
        ShapesFor(windows.Count).Select(s => Plan(s, workArea, windows, dpi)).ToList();

    public static TidyOption Plan(TidyShape shape, Rect workArea, IReadOnlyList<TidyWindow> windows, int dpi = 96)
    {
        // A shape holds exactly one window per spot. This is the shape's Windows count, which is
        // what ShapesFor pairs with the window count.
        if (windows.Count != shape.Windows)
            throw new ArgumentException("The shape needs as many windows as it has spots.", nameof(windows));

        var portrait      = IsPortrait(workArea);
        // Floors are scaled by display dpi, with a non-positive dpi treated as 96. For example,
        // 144 dpi gives a scale of 1.5, so the floor becomes 600 × 450 px.
        var scale         = (dpi > 0 ? dpi : 96) / 96.0;            // floors are given at 96 dpi
        var floor         = ((int)Math.Round(FloorWidth * scale), (int)Math.Round(FloorHeight * scale));
        var mainLength    = portrait ? workArea.Height : workArea.Width;   // along the flow: split by fractions
        var crossLength   = portrait ? workArea.Width : workArea.Height;   // across it: equal lanes per track
        var tracks        = shape.Tracks;
        var mainSizes     = tracks.Select(t => t.Fraction).ToArray();
        var total         = mainSizes.Sum();
        // Fractions are normalised by their sum, so tracks fill the whole main length even when a
        // shape's fractions do not add up to exactly 1.
        var plainMain     = mainSizes.Select(f => f / total * mainLength).ToArray();
        // Spots are listed track by track, then slot by slot. Cells() yields rectangles in the
        // same order, so a spot index is also a cell index.
        var spots         = new List<(int track, int slot)>();
        for (var t = 0; t < tracks.Count; t++)
            for (var s = 0; s < tracks[t].Count; s++) spots.Add((t, s));

        // Windows whose minimum does not fit the shortest track go first, biggest first, into the
        // longest tracks; the rest take the free spot nearest to where they are now.
        var crossSizes    = tracks.Select(t => Enumerable.Repeat((double)crossLength / t.Count, t.Count).ToArray()).ToArray();
        // These plain, unfitted cells are used for distance matching and are returned as the
        // preview in a refusal.
        var cells         = Cells(workArea, portrait, plainMain, crossSizes);

        var assigned      = new Dictionary<int, TidyWindow>();
        var smallest      = plainMain.Min();
        // The +0.5 keeps a minimum that only matches the shortest track after rounding from
        // counting as big.
        var big           = windows.Where(w => Known(w, portrait) > smallest + 0.5)
                                   .OrderByDescending(w => Known(w, portrait)).ToList();
        // Longest tracks come first, and equal lengths keep track order so the result is
        // deterministic.
        var byLonger      = Enumerable.Range(0, tracks.Count).OrderByDescending(t => plainMain[t]).ThenBy(t => t).ToList();
        foreach (var w in big)
        {
            var spot = byLonger.SelectMany(t => spots.Select((s, i) => (s, i))
                                                     .Where(p => p.s.track == t && !assigned.ContainsKey(p.i))
                                                     .Select(p => p.i))
                               .Cast<int?>().FirstOrDefault();
            if (spot is { } i) assigned[i] = w;
        }
        var rest = windows.Where(w => !big.Contains(w)).ToList();
        while (rest.Count > 0)
        {
            // This is a greedy global pick: each round places the single window/spot pair with the
            // smallest centre distance, not the next window in list order.
            var best = (window: rest[0], spot: -1, distance: double.MaxValue);
            foreach (var w in rest)
                for (var i = 0; i < spots.Count; i++)
                    if (!assigned.ContainsKey(i))
                    {
                        var d = Distance(w.Visible, cells[i]);
                        // Because of the 1e-6 margin, a near-tie keeps the earlier pair, so ties
                        // go to the earlier window in the list and then to the lower spot index.
                        if (d < best.distance - 1e-6) best = (w, i, d);
                    }
            assigned[best.spot] = best.window;
            rest.Remove(best.window);
        }

        // Each track needs at least the largest main-axis need among its windows.
        var baseSizes = Enumerable.Range(0, tracks.Count)
                                  .Select(t => spots.Select((s, i) => (s, i)).Where(p => p.s.track == t)
                                                    .Max(p => MainNeed(assigned[p.i], portrait, floor)))
                                  .Select(n => (double)n).ToArray();
        var main = Fit(mainSizes, baseSizes, mainLength);
        if (main is null)
            return Refused(shape, cells, Reason(windows, w => Known(w, portrait), wide: !portrait,
                           floor: portrait ? floor.Item2 : floor.Item1));

        // Note which tracks grew, and for the window in them that needs the most.
        var notes = new List<(bool widened, double by, bool width, int pixels, string? app)>();
        for (var t = 0; t < tracks.Count; t++)
        {
            var growth = main[t] - plainMain[t];
            // Growth under half a pixel is rounding noise and gets no note.
            if (growth < 0.5) continue;
            var tallest = spots.Select((s, i) => (s, i)).Where(p => p.s.track == t)
                               .Select(p => assigned[p.i])
                               .MaxBy(w => Known(w, portrait))!;

            // The app is named only when the window has its own minimum. If the growth came only
            // from the floor, no app is named.
            notes.Add((true, growth, !portrait, (int)Math.Round(growth),
                       Known(tallest, portrait) > 0 ? tallest.Name : null));
        }

        var cross = new double[tracks.Count][];
        for (var t = 0; t < tracks.Count; t++)
        {
            var windowsHere = spots.Select((s, i) => (s, i)).Where(p => p.s.track == t).OrderBy(p => p.s.slot)
                                   .Select(p => assigned[p.i]).ToList();
            var lanes = Fit(Enumerable.Repeat(1.0, windowsHere.Count).ToArray(),
                            windowsHere.Select(w => (double)CrossNeed(w, portrait, floor)).ToArray(), crossLength);
            if (lanes is null)
                return Refused(shape, cells,
                       Reason(windowsHere,
                              w => portrait ? w.Minimum?.Width ?? 0 : w.Minimum?.Height ?? 0, wide: portrait,
                              floor: portrait ? floor.Item1 : floor.Item2));

            cross[t] = lanes;
            for (var s = 0; s < windowsHere.Count; s++)
            {
                // Growth is measured against an equal share of the cross length, not against the
                // unfitted plain cell.
                var grew = lanes[s] - (double)crossLength / windowsHere.Count;     // bigger than their share
                if (grew < 0.5) continue;

                var forApp = (portrait ? windowsHere[s].Minimum?.Width
                                       : windowsHere[s].Minimum?.Height) is > 0
                               ? windowsHere[s].Name : null;

                notes.Add((false, grew, portrait, (int)Math.Round(grew), forApp));
            }
        }

        // The final rectangles are rebuilt from the fitted sizes in the same spot order as the
        // plain cells.
        var place = Cells(workArea, portrait, main, cross);
        var placed = new Dictionary<string, Rect>();
        foreach (var (spot, w) in assigned) placed[w.Id] = place[spot];

        // An option counts as resized whenever any track or lane ended up at least half a pixel
        // larger than its plain share.
        var resized = notes.Count > 0;
        var note = resized ? L.T("fitted: {0}", Describe(notes)) : L.T("fits");
        return new TidyOption(shape, true, resized, placed, place, note);
    }

    private static TidyOption Refused(TidyShape shape, IReadOnlyList<Rect> cells, string reason) =>
        new(shape, false, false, new Dictionary<string, Rect>(), cells, reason);

    private static string Reason(IEnumerable<TidyWindow> windows, Func<TidyWindow, int> known, bool wide, int floor)
    {
        // The reason names a window only when its own minimum is above the floor. Otherwise the
        // floor itself is what did not fit.
        var want = windows.Where(w => known(w) > 0).MaxBy(known);
        if (want is not null && known(want) > floor)
            return wide ? L.T("{0} needs {1} px wide; no room", want.Name, known(want))
                        : L.T("{0} needs {1} px tall; no room", want.Name, known(want));
        return wide ? L.T("Each window needs at least {0} px wide; no room", floor)
                    : L.T("Each window needs at least {0} px tall; no room", floor);
    }

    private static string Describe(IReadOnlyList<(bool widened, double by, bool width, int pixels, string? app)> notes)
    {
        // Say what grew and for whom; the two biggest changes are enough, main tracks first.
        var said = new List<string>();
        string? done = null;
        // Main-track growth sorts ahead of lane growth, then larger growth comes first, and only
        // the top two changes are described.
        foreach (var (_, _, width, pixels, app) in notes.OrderByDescending(n => n.widened).ThenByDescending(n => n.by).Take(2))
        {
            // An app name is left out when it would repeat the one most recently named, so the
            // same app is not stated twice in a row.
            said.Add(Grew(width, pixels, app is not null && app != done ? app : null));
            // A change with no app keeps the previously named app as the one to suppress.
            done = app ?? done;
        }
        return string.Join(", ", said);
    }

    private static string Grew(bool width, int px, string? forApp) => (width, forApp) switch
    {
        (true, not null) => L.T("column +{0} px for {1}", px, forApp),
        (true, null)     => L.T("column +{0} px", px),
        (false, not null)=> L.T("row +{0} px for {1}", px, forApp),
        _                => L.T("row +{0} px", px),
    };

    /// <summary>
    /// The lengths along a line that every member asks for and that add up to the line's length.
    /// Lengths are shared by fraction; a member that would get less than it needs is given its need,
    /// and what is left is shared again between the rest. Returns null when the needs do not fit.
    /// </summary>
    public static double[]? Fit(IReadOnlyList<double> fractions, IReadOnlyList<double> needs, double length)
    {
        var n = fractions.Count;
        // A quick refusal for needs that cannot all fit, with half a pixel of slack for rounding.
        // When this passes, the loop below always ends with sizes that sum to the length.
        if (needs.Sum() > length + 0.5) return null;
        var size  = new double[n];
        var fixedPart = new bool[n];                     // already at its own minimum
        List<int> open;
        double spare, total;
        bool grew;
        // Each pass shares what is left by fraction among the unclamped members and clamps any
        // member that falls short of its need. The loop repeats only when a clamp happened, and
        // each pass fixes at least one more member, so it runs at most n times. For example, with
        // fractions .6/.4, length 1000 and needs 400/500, the first pass gives 600/400. The second
        // member is then clamped to 500, and the next pass gives the first member the remaining
        // 500.
        do
        {
            open = Enumerable.Range(0, n).Where(i => !fixedPart[i]).ToList();
            if (open.Count == 0) break;
            spare = length - Enumerable.Range(0, n).Where(i => fixedPart[i]).Sum(i => size[i]);
            total = open.Sum(i => fractions[i]);
            grew  = false;
            foreach (var i in open)
            {
                size[i] = spare * fractions[i] / total;
                // The 1e-9 tolerance keeps floating-point error from clamping a member that
                // already meets its need exactly.
                if (size[i] < needs[i] - 1e-9) { size[i] = needs[i]; fixedPart[i] = true; grew = true; }   // clamp, re-share the rest
            }
        } while (grew);
        return size;
    }

    private static List<Rect> Cells(Rect area, bool portrait, IReadOnlyList<double> mainSizes, IReadOnlyList<double[]> crossSizes)
    {
        var cells = new List<Rect>();
        var mainStart = portrait ? area.Top : area.Left;
        var crossStart = portrait ? area.Left : area.Top;
        var mainPos = 0.0;
        for (var t = 0; t < mainSizes.Count; t++)
        {
            // Cumulative positions are rounded instead of individual sizes, so neighbouring cells
            // share edges and the last edge lands on the area's end. For example, thirds of 1000
            // give edges at 0, 333, 667 and 1000.
            var m0 = mainStart + (int)Math.Round(mainPos);
            mainPos += mainSizes[t];
            var m1 = mainStart + (int)Math.Round(mainPos);
            var crossPos = 0.0;
            foreach (var c in crossSizes[t])
            {
                var c0 = crossStart + (int)Math.Round(crossPos);
                crossPos += c;
                var c1 = crossStart + (int)Math.Round(crossPos);
                // In portrait the main axis is vertical, so tracks are stacked rows and lanes run
                // left to right.
                cells.Add(portrait ? new Rect(c0, m0, c1, m1)      // main runs downward
                                   : new Rect(m0, c0, m1, c1));
            }
        }
        return cells;
    }

    /// <summary>The window's own minimum along the main direction, or 0 when it has none.</summary>
    private static int Known(TidyWindow w, bool portrait) =>
        portrait ? w.Minimum?.Height ?? 0 : w.Minimum?.Width ?? 0;

    /// <summary>What a window needs along the main direction, never below the floor.</summary>
    private static int MainNeed(TidyWindow w, bool portrait, (int, int) floor) =>
        Math.Max(portrait ? floor.Item2 : floor.Item1, Known(w, portrait));

    /// <summary>What a window needs across the main direction, never below the floor.</summary>
    private static int CrossNeed(TidyWindow w, bool portrait, (int, int) floor) =>
        Math.Max(portrait ? floor.Item1 : floor.Item2, portrait ? w.Minimum?.Width ?? 0 : w.Minimum?.Height ?? 0);

    /// <summary>How far apart two things are, measured between their middles.</summary>
    private static double Distance(Rect a, Rect b)
    {
        // Centres are compared in doubles, so odd widths do not lose their half pixel.
        var dx = (a.Left + a.Right) / 2.0 - (b.Left + b.Right) / 2.0;
        var dy = (a.Top + a.Bottom) / 2.0 - (b.Top + b.Bottom) / 2.0;
        return Math.Sqrt(dx * dx + dy * dy);
    }
}
