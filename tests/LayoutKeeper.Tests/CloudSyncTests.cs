/*
 * Runs a sync round trip against a local stub server started from a Python script. One store
 * publishes a layout, and a second store with the same licence key lists the first PC's manifest
 * and fetches that layout back. The test checks that the manifest names the publisher and that the
 * fetched layout keeps its name and window bounds.
 */
using LayoutKeeper.Core;
using LayoutKeeper.Core.Sync;

namespace LayoutKeeper.Tests;

public class CloudSyncTests
{
    [Fact]
    public async Task LayoutPublishedByOnePcIsReadByAnother()
    {
        using var server = StubServer.Start("sync_server.py");
        using var http = new HttpClient();
        // Two PCs with the same licence key, each its own instance.
        var pcA = new CloudSyncStore(http, server.Address, "LK-SYNC-TEST-KEY", "instance-a");
        // The two stores differ only in instance id, and each call below passes its own PC id, so
        // the single manifest B lists must be A's.
        var pcB = new CloudSyncStore(http, server.Address, "LK-SYNC-TEST-KEY", "instance-b");
        var layout = new Layout("Work", DateTimeOffset.Now,
            [new MonitorSnapshot(@"\\.\DISPLAY1", new Rect(0, 0, 1920, 1080), new Rect(0, 0, 1920, 1040), true)],
            [new WindowSnapshot(@"C:\Windows\notepad.exe", "notes.txt - Notepad", "Notepad",
                new Rect(100, 100, 900, 700), WindowState.Normal, false, @"\\.\DISPLAY1")]);

        await LayoutSync.PublishAsync(pcA, "pc-a-id", "PC-A", [new LocalLayout(layout, null)]);
        var others = await LayoutSync.OthersAsync(pcB, "pc-b-id", "PC-B");

        var other = Assert.Single(others);
        Assert.Equal("PC-A", other.Manifest.PcName);
        // Fetching takes the other PC's key and one entry of its manifest; the result may be null,
        // hence the conditional access before the bounds check.
        var fetched = await LayoutSync.FetchAsync(pcB, other.Key, Assert.Single(other.Manifest.Layouts));
        Assert.Equal("Work", fetched?.Layout.Name);
        Assert.Equal(new Rect(100, 100, 900, 700), Assert.Single(fetched!.Layout.Windows).NormalBounds);
    }
}
