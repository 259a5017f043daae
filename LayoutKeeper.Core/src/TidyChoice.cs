namespace LayoutKeeper.Core;

/// <summary>
/// One way to tidy a screen: the planned <see cref="Option"/>, and whether it also brings the
/// screen's minimized windows back (they then follow the shown ones in the option's spots).
/// </summary>
public sealed record TidyChoice(TidyOption Option, bool BringsBack);
