using System.Text.Json.Serialization;

namespace LayoutKeeper.Core;

/// <summary>An axis-aligned rectangle in virtual-desktop coordinates (right/bottom exclusive).</summary>
public readonly record struct Rect(int Left, int Top, int Right, int Bottom)
{
    /// <summary>
    /// Right is exclusive, so Width is the pixel count: Left 100, Right 1380 gives 1280. Inverted
    /// edges yield a negative value.
    /// </summary>
    [JsonIgnore] public int Width => Right - Left;
    /// <summary>
    /// Excluded from JSON along with Width, so only the four edges are stored and read back.
    /// </summary>
    [JsonIgnore] public int Height => Bottom - Top;

    /// <summary>
    /// Prints origin and size, e.g. "0,0 1920x1080", rather than the raw edges.
    /// </summary>
    public override string ToString() => $"{Left},{Top} {Width}x{Height}";
}

/// <summary>
/// One display. DeviceName is "\\.\DISPLAY1" etc. Bounds/WorkArea are in virtual-desktop
/// coordinates. IsPrimary flags the primary monitor.
/// Id is the stable identity and is optional (null when absent).
/// FriendlyName/EdidId/Dpi are descriptive extras.
/// </summary>
public sealed record MonitorSnapshot(
    string DeviceName,
    Rect Bounds,
    Rect WorkArea,
    bool IsPrimary,
    string? Id = null,
    string? FriendlyName = null,
    string? EdidId = null,
    int Dpi = 0);
