using LayoutKeeper.Core;

namespace LayoutKeeper.App;

/// <summary>One window in a screen's contents popup: the app's name, the window's title, whether
/// it is minimized, and the open window it stands for now, if any.</summary>
internal sealed record ScreenContentsRow(string Name, string? Title, bool Minimized, OpenWindow? Live);
