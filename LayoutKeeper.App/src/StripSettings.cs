/*
 * Holds the strip preferences as immutable records: one shared placement in All, plus per-monitor
 * placements in Screens that apply only when SameOnEveryScreen is false. For reads the placement
 * for a monitor, and With returns a changed copy that writes to whichever of the two is in use.
 * Differences compares two settings and yields one readable line per user-facing change.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using LayoutKeeper.Core;
using LayoutKeeper.Core.Strip;

namespace LayoutKeeper.App;

/// <summary>
/// One strip placement; as a record, two instances are equal when every property matches, which
/// Differences relies on.
/// </summary>
internal sealed record StripScreen
{
    public StripEdge Edge { get; init; } = StripEdge.Left;

    /// Strip thickness in fractions of the work area short side.
    public double Thickness { get; init; } = 0.14;

    /// Where the strip sits while floating.
    public double FloatX { get; init; } = 0.5;

    public double FloatY { get; init; } = 0.7;

    public bool Collapsed { get; init; }
}

internal sealed record StripSettings
{
    /// <summary>
    /// Version is nullable and kept apart from this constant.
    /// </summary>
    public const int CurrentVersion = 2;

    public StripScreen All { get; init; } = new();

    /// Per-monitor overrides, keyed by monitor id. Used only when SameOnEveryScreen is false.
    public Dictionary<string, StripScreen> Screens { get; init; } = new(StringComparer.OrdinalIgnoreCase);

    public bool SameOnEveryScreen { get; init; } = true;

    public bool KeepSpace { get; init; } = true;

    public HoverSize HoverSize { get; init; } = HoverSize.Large;

    public int? Version { get; init; }

    public bool HoverPreview { get; init; } = true;

    public bool HideBoxed { get; init; } = true;

    public int Gap { get; init; }

    public int Margin { get; init; }

    public HashSet<string> HiddenScreens { get; init; } = new(StringComparer.OrdinalIgnoreCase);

    public bool MoreGrids { get; init; }

    public bool SuggestGrids { get; init; } = true;

    public bool Hidden { get; init; }

    /// Fields that users toggle or drag, as opposed to the schema and the editor's own memory. Anything not here is not
    /// a user change.
    public static IEnumerable<string> Differences(StripSettings a, StripSettings b)
    {
        // Version and HiddenScreens are not compared here, so changing only those yields no line.
        if (a.KeepSpace != b.KeepSpace)
        {
            yield return $"keeps its space: {a.KeepSpace} -> {b.KeepSpace}";
        }

        if (a.SameOnEveryScreen != b.SameOnEveryScreen)
        {
            yield return $"same on every screen: {a.SameOnEveryScreen} -> {b.SameOnEveryScreen}";
        }

        if (a.HoverPreview != b.HoverPreview)
        {
            yield return $"big preview: {a.HoverPreview} -> {b.HoverPreview}";
        }

        if (a.HoverSize != b.HoverSize)
        {
            yield return $"preview size: {a.HoverSize} -> {b.HoverSize}";
        }

        if (a.HideBoxed != b.HideBoxed)
        {
            yield return $"grid as one tile: {a.HideBoxed} -> {b.HideBoxed}";
        }

        // Gap and Margin are reported together, so a change to either or both gives one spacing
        // line.
        if (a.Gap != b.Gap || a.Margin != b.Margin)
        {
            yield return $"spacing: {a.Gap}/{a.Margin} -> {b.Gap}/{b.Margin}";
        }

        if (a.Hidden != b.Hidden)
        {
            yield return $"strips hidden: {a.Hidden} -> {b.Hidden}";
        }

        if (a.MoreGrids != b.MoreGrids)
        {
            yield return $"more grids open: {a.MoreGrids} -> {b.MoreGrids}";
        }

        if (a.SuggestGrids != b.SuggestGrids)
        {
            yield return $"suggest grids: {a.SuggestGrids} -> {b.SuggestGrids}";
        }

        // The shared placement and every per-monitor override are compared field by field.
        if (a.All != b.All)
        {
            yield return $"placement: {a.All} -> {b.All}";
        }

        // The key union is case-insensitive, so DISPLAY1 and display1 count as one monitor.
        foreach (var key in a.Screens.Keys.Union(b.Screens.Keys, StringComparer.OrdinalIgnoreCase))
        {
            // A key missing on one side leaves null, so an added or removed override prints with
            // an empty side, as in placement on A:  -> StripScreen { ... }.
            a.Screens.TryGetValue(key, out var was);
            b.Screens.TryGetValue(key, out var now);
            if (was != now)
            {
                yield return $"placement on {key}: {was} -> {now}";
            }
        }
    }

    public StripScreen For(string monitorKey)
        => !SameOnEveryScreen && Screens.TryGetValue(monitorKey, out var own) ? own : All;

    public StripSettings With(string monitorKey, Func<StripScreen, StripScreen> change)
    {
        if (SameOnEveryScreen)
        {
            return this with { All = change(All) };
        }

        // The dictionary is copied, so the original Screens is left unchanged; the change starts
        // from For, which means a monitor's first override is built from All.
        var own = new Dictionary<string, StripScreen>(Screens, StringComparer.OrdinalIgnoreCase)
        {
            [monitorKey] = change(For(monitorKey)),
        };

        // A with expression copies references, so HiddenScreens and other collections are shared
        // between the old and new settings.
        return this with { Screens = own };
    }
}
