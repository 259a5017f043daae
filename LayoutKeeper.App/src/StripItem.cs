using LayoutKeeper.Core;

namespace LayoutKeeper.App;

/// <summary>A window's picture on a strip: its handle, what it was last seen as, the app's
/// name, and whether it is minimized or maximized.</summary>
internal sealed record StripItem(nint Handle, WindowSnapshot Snapshot, string App, bool Minimized, bool Maximized);
