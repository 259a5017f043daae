namespace LayoutKeeper.Core;

/// <summary>
/// Where a dropped window and the windows already on the screen would go: the chosen
/// <see cref="Option"/> and the dropped window's own <see cref="Spot"/>, both null when no shape
/// can hold them all.
/// </summary>
public sealed record TidyDropPlan(TidyOption? Option, Rect? Spot);
