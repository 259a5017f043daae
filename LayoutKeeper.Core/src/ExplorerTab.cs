namespace LayoutKeeper.Core;
/// <summary>A tab of an Explorer window, by its name and path.</summary>
public sealed record ExplorerTab(string Name, string Path);
