namespace LayoutKeeper.Core;

/// <summary>A line between columns (vertical) or rows of a grid, by its edge index.</summary>
public readonly record struct Divider(bool Vertical, int Index);
