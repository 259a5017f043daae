/*
 * Positional record holding a window's box, handle, app name, snapshot and minimized flag.
 */
using LayoutKeeper.Core;

namespace LayoutKeeper.App;

internal sealed record StripGroupBox(
    Rect Box,
    nint Window,
    string App,
    WindowSnapshot Snapshot,
    bool Minimized,
    bool Listed = true)
{
    /// <summary>
    /// False when the handle is zero, or when Listed is false.
    /// </summary>
    public bool Counts => Window != 0 && Listed;
}
