namespace LayoutKeeper.Core;

/// <summary>
/// A window to tidy: its key in the plan (<see cref="TidyOption.Spots"/>), the name a person knows
/// it by, where it is seen now, and its own minimum size, or null when it has none.
/// </summary>
public sealed record TidyWindow(string Id, string Name, Rect Visible, (int Width, int Height)? Minimum);
