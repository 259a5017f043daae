namespace LayoutKeeper.Core.Strip;

/// <summary>A scroll divider of a strip grid.</summary>
public sealed record GridDivider(
    bool BetweenColumns,
    int Column,
    int Index,
    Rect Bar);
