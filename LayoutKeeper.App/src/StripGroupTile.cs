using LayoutKeeper.Core;

namespace LayoutKeeper.App;

/// <summary>A kept grid as a strip shows it: its number, the screen area it fills, its boxes and
/// their windows, whether all of them are minimized, and a key that changes whenever any of that
/// does.</summary>
internal sealed record StripGroupTile(int Id, Rect Area, IReadOnlyList<StripGroupBox> Boxes, bool AllMinimized, string Key);
