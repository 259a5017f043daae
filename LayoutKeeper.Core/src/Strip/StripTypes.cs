/*
 * Holds the small strip types: app-bar notice codes, drop outcomes, hover sizes and strip edges,
 * including Floating.
 */
namespace LayoutKeeper.Core.Strip;

public static class AppBarNotices
{
    public const int PositionChanged = 1;
    public const int FullScreenApp = 2;
}

public enum GridDropKind
{
    Back,
    Move,
    Swap,
    ToStrip,
    Leave,
}

public enum HoverSize
{
    Small,
    Medium,
    Large,
}

public enum StripEdge
{
    Bottom,
    Top,
    Left,
    Right,
    Floating,
}
