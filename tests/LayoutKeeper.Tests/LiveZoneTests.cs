using LayoutKeeper.Core;

namespace LayoutKeeper.Tests;

/// <summary>Live zones over the Windows stand-in; part of the desktop jobs, which share its desktop file.</summary>
public partial class DesktopJobTests
{
    [Fact]
    public void ADroppedWindowSnapsToItsZoneAndARestorePutsItThereOnAnotherSize()
    {
        var desktop = Desktop("window 0x10100 5200124 normal v 0 0x100 100 80 740 600 notes | Notes | Notes - todo.txt\n");
        var service = Service(desktop);
        // Two columns on the first monitor, snapping, as the Screen Wizard leaves them.
        var layout = service.SaveCurrent("Columns") with { Grids = [new ScreenSetup("\\\\.\\DISPLAY1", ScreenGrid.Uniform(2, 1), Snap: true)] };
        var saved = layout.Windows[0];

        // Dropped in the right column, it is placed as LiveZoneController.Snap places it.
        var next = LiveZones.Snap(layout, saved, saved, layout.Monitors.Single(m => m.DeviceName == saved.MonitorDeviceName), 1, out _)!;
        LayoutRestorer.PlaceOne(next, next.Windows[0], WindowEnumerator.GetOpenWindows().Single());
        Assert.Equal("normal 633 0 1287 767", Place(WindowLine(desktop, "Notes - todo.txt")));

        // On a smaller first monitor the restore puts it on that column there.
        File.WriteAllText(desktop, File.ReadAllText(desktop).Replace("0 0 1280 800 0 0 1280 760", "0 0 1024 768 0 0 1024 728"));
        service.Restore(next, false, null, null);
        Assert.Equal("normal 505 0 1031 735", Place(WindowLine(desktop, "Notes - todo.txt")));
    }
}
