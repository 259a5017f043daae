namespace LayoutKeeper.Core;

/// <summary>
/// A named way to tidy windows: tracks along the screen, each taking a fraction of its length and
/// split into equal lanes, one window to a lane.
/// </summary>
public sealed record TidyShape(string Name, IReadOnlyList<TidyTrack> Tracks)
{
    /// <summary>How many windows the shape holds: one per lane of every track.</summary>
    public int Windows => Tracks.Sum(t => t.Count);
}

/// <summary>One track of a <see cref="TidyShape"/>: its share of the screen's length and how many
/// windows share it.</summary>
public sealed record TidyTrack(double Fraction, int Count);
