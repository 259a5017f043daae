using LayoutKeeper.Core;

namespace LayoutKeeper.App;

/// <summary>Lets the live drag (drag detection) talk to the wizard without knowing about it</summary>
internal interface ILiveWizard
{
    /// <summary>
    /// The layout the wizard is building, which the drag detection reads while windows move.
    /// </summary>
    Layout LiveLayout { get; }

    /// <summary>dropped a window into a grid zone</summary>
    void LiveSnapped(nint handle, string monitorDeviceName, int zone);

    /// <summary>moved a window freely on a free monitor, at normal size</summary>
    void LiveMovedFree(nint handle, string monitorDeviceName, Rect normalBounds);

    /// <summary>someone changed this monitor's grid by changing its number of columns.</summary>
    void LiveGridChanged(string monitorDeviceName, ScreenGrid grid);

    /// <summary>when a window that was in the layout is moved outside of it</summary>
    void MovedOutside(nint handle);
}
