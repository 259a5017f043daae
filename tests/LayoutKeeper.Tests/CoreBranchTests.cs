/*
 * Exercises edge cases of the Core rules with fixed inputs and fresh temp folders. It covers
 * hotkey text, matching saved windows to open ones, the update feed's checks and download hashing,
 * and sync encryption bound to key and file name. It also covers layout file naming, renames and
 * backups, repair of damaged layout and settings files, and picking a layout for the attached
 * monitors. The rest cleans layouts from another PC and checks grid validity and column fractions,
 * then snapping and clamping in free window edits. Each test builds its own store or data, so none
 * depends on another running first.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using LayoutKeeper.Core;
using LayoutKeeper.Core.Sync;

namespace LayoutKeeper.Tests;

/// <summary>Branches and error paths of the Core rules that saving, restoring, hotkeys, updates and sync rest on.</summary>
public class CoreBranchTests
{
    /// <summary>
    /// Two side-by-side 1920x1080 monitors whose work areas stop 40 px short at the bottom; Left is
    /// the primary.
    /// </summary>
    private static readonly MonitorSnapshot Left = new(@"\\.\DISPLAY1", new Rect(0, 0, 1920, 1080), new Rect(0, 0, 1920, 1040), true);
    private static readonly MonitorSnapshot Right = new(@"\\.\DISPLAY2", new Rect(1920, 0, 3840, 1080), new Rect(1920, 0, 3840, 1040), false);

    /// <summary>
    /// Every window made here is 800x600 at top 100 on DISPLAY1, so only the left edge, program,
    /// title and class tell them apart.
    /// </summary>
    private static WindowSnapshot Window(string exe, string title, int left, string className = "Notepad") =>
        new(@"C:\Apps\" + exe, title, className, new Rect(left, 100, left + 800, 700), WindowState.Normal, false, @"\\.\DISPLAY1");

    /// <summary>
    /// Layouts built here list only the Left monitor.
    /// </summary>
    private static Layout Layout(string name, params WindowSnapshot[] windows) => new(name, DateTimeOffset.Now, [Left], windows);

    [Fact]
    public void HotkeysParseInAnyCaseAndPrintInOneOrderWhileBadTextIsRefused()
    {
        // Spaces and lower case are accepted, and modifiers may come in either order; 0x4B is the
        // virtual-key code of K.
        Assert.True(Hotkey.TryParse(" shift + ctrl + k ", out var key));
        Assert.Equal(new Hotkey(HotkeyModifiers.Ctrl | HotkeyModifiers.Shift, 0x4B), key);
        Assert.Equal("Ctrl+Shift+K", key.ToString());
        Assert.True(Hotkey.TryParse("Win+Alt+F12", out var fn));
        // Printing reorders modifiers, here Alt before Win, whatever order they were typed in.
        Assert.Equal("Alt+Win+F12", fn.ToString());
        // Control is read as Ctrl, and NumPad5 maps to the numpad key code 0x65.
        Assert.True(Hotkey.TryParse("Control+NumPad5", out var pad) && pad.VirtualKey == 0x65);

        // Refused: empty text, a key with no modifier, a modifier with no key, Shift as the only
        // modifier, a repeated modifier, an unknown modifier, F25, NumPad10 and a punctuation key.
        foreach (var bad in new[] { "", "K", "Ctrl", "Shift+K", "Ctrl+Control+K", "Hyper+K", "Ctrl+F25", "Ctrl+NumPad10", "Ctrl+?" })
            Assert.False(Hotkey.TryParse(bad, out _), bad);
        // A Hotkey built directly can still be invalid: Ctrl with 0x20, the space key's code,
        // reports IsValid false.
        Assert.False(new Hotkey(HotkeyModifiers.Ctrl, 0x20).IsValid);
    }

    [Fact]
    public void SavedWindowsFindTheirOpenWindowsByTitleThenProgramAndKeepTheirSides()
    {
        // Saved: notepad a.txt at left 0, notepad b.txt at left 1000, and paint x.png at left 0.
        var saved = new[] { Window("notepad.exe", "a.txt", 0), Window("notepad.exe", "b.txt", 1000), Window("paint.exe", "x.png", 0, "Paint") };
        // Open: b.txt now at 0, a notepad window retitled at 1000 with its path in capitals, and a
        // calc window that copies paint's title and class.
        var open = new[]
        {
            new OpenWindow(1, Window("notepad.exe", "b.txt", 0)),
            new OpenWindow(2, Window("NOTEPAD.EXE", "renamed.txt", 1000)),
            new OpenWindow(3, Window("calc.exe", "x.png", 0, "Paint")),
        };

        // Match gives one entry per saved window, in saved order, with Open null when nothing
        // pairs.
        var match = WindowMatcher.Match(saved, open);

        // The title outweighs the nearer place; the same program still claims a retitled window; another program never.
        Assert.Equal(new nint[] { 2, 1 }, match.Take(2).Select(m => m.Open.Handle));
        Assert.Null(match[2].Open);

        // Two alike windows listed in the other order still go back to their own sides.
        var twins = WindowMatcher.Match([Window("notepad.exe", "t", 0), Window("notepad.exe", "t", 2000)],
            [new OpenWindow(7, Window("notepad.exe", "t", 2000)), new OpenWindow(8, Window("notepad.exe", "t", 0))]);
        // With the title and program equal, the left edge settles it: the twin saved at 0 takes
        // handle 8, and the twin saved at 2000 takes handle 7.
        Assert.Equal(new nint[] { 8, 7 }, twins.Select(m => m.Open.Handle));

        // Unreadable paths (elevated programs) pair only on the same class and title.
        var hidden = Window("", "Admin", 0) with { ProcessPath = "" };
        // Saved and open windows both have empty paths. Handle 3 has the same class and title,
        // while handle 4 differs in title and is passed over, even when it is the only window
        // open.
        Assert.Equal(3, WindowMatcher.Match([hidden], [new OpenWindow(3, hidden), new OpenWindow(4, hidden with { Title = "Other" })])
            .Single().Open.Handle);
        Assert.Null(WindowMatcher.Match([hidden], [new OpenWindow(4, hidden with { Title = "Other" })]).Single().Open);
    }

    /// <summary>
    /// Builds update-feed JSON whose version key is in capitals, so Interpret reads that property
    /// regardless of case; the hash defaults to 64 hex digits.
    /// </summary>
    private static string Feed(string version, string url = "https://updates.example/setup.exe", string? sha = null) =>
        JsonSerializer.Serialize(new { VERSION = version, url, sha256 = sha ?? new string('a', 64) });

    [Fact]
    public void UpdateFeedOffersOnlyANewerVersionWithAnHttpsAddressAndAFullHash()
    {
        var current = new Version(1, 0, 12, 0);

        Assert.Equal("1.0.13", UpdateChecker.Interpret(Feed("1.0.13"), current).Update?.Version);
        // The same version as installed gives an empty result, with no update and no error.
        Assert.Equal(new UpdateCheck(null, null), UpdateChecker.Interpret(Feed("1.0.12"), current));
        Assert.Null(UpdateChecker.Interpret(Feed("0.9.9"), current).Update);
        Assert.Null(UpdateChecker.Interpret(Feed("not a version"), current).Update);
        // Even for a newer version, the address must be https and the hash exactly 64 hex digits:
        // http, file, 63 characters and a non-hex g each drop the offer.
        Assert.Null(UpdateChecker.Interpret(Feed("2.0.0", "http://updates.example/setup.exe"), current).Update);
        Assert.Null(UpdateChecker.Interpret(Feed("2.0.0", "file:///tmp/setup.exe"), current).Update);
        Assert.Null(UpdateChecker.Interpret(Feed("2.0.0", sha: new string('a', 63)), current).Update);
        Assert.Null(UpdateChecker.Interpret(Feed("2.0.0", sha: new string('g', 64)), current).Update);
        // Text that is not JSON, or JSON cut short, comes back as an Error instead of a thrown
        // exception.
        Assert.NotNull(UpdateChecker.Interpret("\n  <html><body>Soon</body></html>", current).Error);
        Assert.NotNull(UpdateChecker.Interpret("{\"version\": ", current).Error);
    }

    [Fact]
    public async Task ADownloadWhoseHashDiffersIsRefusedAndRemoved()
    {
        var folder = CoreRulesTests.TempFolder();
        var installer = Path.Combine(folder, "setup.exe");
        // The installer is a local three-byte file, downloaded through its file URI.
        File.WriteAllBytes(installer, [1, 2, 3]);
        // A version that varies with the tick count gives the temp download a name unlikely to be
        // left from an earlier run.
        var version = "9.9." + Environment.TickCount % 10000;
        using var http = new HttpClient();

        // A hash the bytes do not have makes the download throw InvalidDataException.
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            UpdateChecker.DownloadAsync(http, new UpdateInfo(version, new Uri(installer).AbsoluteUri, new string('0', 64))));
        // No file is left in the temp folder under the LayoutKeeper-Setup-version name.
        Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), $"LayoutKeeper-Setup-{version}.exe")));

        // With the real lower-case SHA-256 of the bytes, the download is kept and its path
        // returned; the test deletes it afterwards.
        var sha = Convert.ToHexString(SHA256.HashData(new byte[] { 1, 2, 3 })).ToLowerInvariant();
        var kept = await UpdateChecker.DownloadAsync(http, new UpdateInfo(version, new Uri(installer).AbsoluteUri, sha));
        Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(kept));
        File.Delete(kept);
    }

    [Fact]
    public void SyncFilesOpenOnlyWithTheSameKeyUnderTheSameNameAndUntouched()
    {
        var plain = Encoding.UTF8.GetBytes("{\"Name\":\"Work\"}");
        var crypto = new SyncCrypto("LK-AAAA-BBBB");
        // Encrypt binds the data to a PC folder name and a file name as well as the key.
        var sealedData = crypto.Encrypt("PC-A (abc123)", "L-1.json", plain);

        // Sealing the same data twice gives different bytes, so each call brings in fresh
        // randomness.
        Assert.NotEqual(sealedData, crypto.Encrypt("PC-A (abc123)", "L-1.json", plain));
        // Spaces around the key are ignored.
        Assert.Equal(plain, new SyncCrypto(" LK-AAAA-BBBB ").Decrypt("PC-A (abc123)", "L-1.json", sealedData));
        // A different key, a different file name, one flipped bit in the last byte, and data cut
        // to 28 bytes each throw CryptographicException.
        Assert.Throws<CryptographicException>(() => new SyncCrypto("LK-CCCC-DDDD").Decrypt("PC-A (abc123)", "L-1.json", sealedData));
        Assert.Throws<CryptographicException>(() => crypto.Decrypt("PC-A (abc123)", "L-2.json", sealedData));
        var tampered = (byte[])sealedData.Clone();
        tampered[^1] ^= 1;
        Assert.Throws<CryptographicException>(() => crypto.Decrypt("PC-A (abc123)", "L-1.json", tampered));
        Assert.Throws<CryptographicException>(() => crypto.Decrypt("PC-A (abc123)", "L-1.json", sealedData.Take(28).ToArray()));
    }

    [Fact]
    public void LayoutNamesThatAreNoFileNamesStillGetTheirOwnFile()
    {
        var store = new LayoutStore(CoreRulesTests.TempFolder());
        // Two 151-character names that share their first 150 characters; both load back, so they
        // get separate files.
        var longA = new string('x', 150) + "A";
        var longB = new string('x', 150) + "B";
        // A slash, the reserved device names CON and com1.txt, the long names and a blank name all
        // save.
        foreach (var name in new[] { "a/b", "CON", "com1.txt", longA, longB, "   " })
            store.Save(Layout(name, Window("notepad.exe", name, 0)));

        foreach (var name in new[] { "a/b", "CON", "com1.txt", longA, longB })
            Assert.Equal(name, store.Load(name)?.Windows.Single().Title);
        // Reserved names gain a leading underscore, and the blank name becomes just an underscore.
        Assert.True(File.Exists(Path.Combine(store.LayoutsDirectory, "_CON.json")));
        Assert.True(File.Exists(Path.Combine(store.LayoutsDirectory, "_com1.txt.json")));
        Assert.True(File.Exists(Path.Combine(store.LayoutsDirectory, "_.json")));
        // Six layouts load, so none of the six saves overwrote another.
        Assert.Equal(6, store.LoadAll().Count);
    }

    [Fact]
    public void RenameCarriesScreenshotAndBackupAndRefusesToOverwriteAnother()
    {
        var store = new LayoutStore(CoreRulesTests.TempFolder());
        store.Save(Layout("Old", Window("notepad.exe", "v1", 0)));
        // The backup holds an older version, v0, beside the saved v1.
        store.SaveBackup(Layout("Old", Window("notepad.exe", "v0", 0)));
        // The screenshot folder may not exist yet, so it is created before a one-byte picture is
        // written.
        Directory.CreateDirectory(Path.GetDirectoryName(store.ScreenshotPath("Old"))!);
        File.WriteAllBytes(store.ScreenshotPath("Old"), [9]);
        // An empty layout whose name the first rename attempt collides with.
        store.Save(Layout("Taken"));

        // Names are trimmed before comparing, so " Taken " hits the existing Taken and throws
        // IOException; a missing source throws FileNotFoundException.
        Assert.Throws<IOException>(() => store.Rename("Old", " Taken "));
        Assert.Throws<FileNotFoundException>(() => store.Rename("Nobody", "New"));
        // The rename trims the name to New and moves the screenshot; Taken keeps its empty window
        // list, so it was not overwritten.
        var renamed = store.Rename("Old", " New ");

        Assert.Equal("New", renamed.Name);
        Assert.False(store.Exists("Old"));
        Assert.True(File.Exists(store.ScreenshotPath("New")));
        Assert.False(File.Exists(store.ScreenshotPath("Old")));
        Assert.Empty(store.Load("Taken")!.Windows);

        // Reverting brings back the backup under the new name and uses it up.
        Assert.Equal("v0", store.RestoreBackup("New")?.Windows.Single().Title);
        Assert.Equal("v0", store.Load("New")!.Windows.Single().Title);
        Assert.False(File.Exists(store.ScreenshotPath("New")));   // the backup had no picture
        // Restoring uses up the backup, so a second restore gives null.
        Assert.False(store.HasBackup("New"));
        Assert.Null(store.RestoreBackup("New"));
        // Delete reports whether there was a layout to remove.
        Assert.True(store.Delete("New"));
        Assert.False(store.Delete("New"));
    }

    [Fact]
    public void DamagedLayoutFilesAreRepairedOrSkippedWithoutLosingTheRest()
    {
        var store = new LayoutStore(CoreRulesTests.TempFolder());
        store.Save(Layout("Good", Window("notepad.exe", "a", 0)));
        // Broken.json is cut off in the middle of a string.
        File.WriteAllText(Path.Combine(store.LayoutsDirectory, "Broken.json"), "{\"Name\": \"Bro");
        // Nameless.json has a blank name, a null monitor, a null window, and a window with a null
        // path and a PanX of 3.
        File.WriteAllText(Path.Combine(store.LayoutsDirectory, "Nameless.json"),
            "{\"Name\": \" \", \"SavedAt\": \"2026-01-01T00:00:00+00:00\", \"Monitors\": [null], \"Windows\": [null, {\"ProcessPath\": null, \"Title\": \"t\", \"PanX\": 3}]}");

        var all = store.LoadAll();

        // Good and Nameless load, Broken is left out, and the blank name is replaced by the file's
        // name.
        Assert.Equal(["Good", "Nameless"], all.Select(l => l.Name));
        var repaired = all[1];
        // Null entries are dropped, the null path becomes empty, and the PanX of 3 comes back
        // null.
        Assert.Empty(repaired.Monitors);
        var window = Assert.Single(repaired.Windows);
        Assert.Equal(("", "t", (double?)null), (window.ProcessPath, window.Title, window.PanX));
        Assert.Null(store.Load("Broken"));
    }

    [Fact]
    public void AMissingOrDamagedSettingsFileGivesDefaultsAndKeepsTheDamagedText()
    {
        var folder = CoreRulesTests.TempFolder();
        var store = new SettingsStore(Path.Combine(folder, "settings.json"));
        // With no file yet, defaults load, with screenshots shown.
        Assert.True(store.Load().ShowScreenshots);

        // Text cut short loads as defaults, and the text is copied unchanged to a
        // settings.damaged-*.json file in the same folder.
        File.WriteAllText(store.FilePath, "{\"DefaultLayout\": \"Wo");
        Assert.Null(store.Load().DefaultLayout);
        var kept = Assert.Single(Directory.GetFiles(folder, "settings.damaged-*.json"));
        Assert.Equal("{\"DefaultLayout\": \"Wo", File.ReadAllText(kept));

        // Out-of-range values are corrected instead of refused: -5 update minutes become 0, 0 away
        // minutes become 10, and a null list becomes empty.
        File.WriteAllText(store.FilePath, "{\"DefaultLayout\": \"Work\", \"AutoUpdateMinutes\": -5, \"RemoteAwayMinutes\": 0, \"IgnoredApps\": null}");
        var loaded = store.Load();
        Assert.Equal(("Work", 0, 10), (loaded.DefaultLayout, loaded.AutoUpdateMinutes, loaded.RemoteAwayMinutes));
        Assert.Empty(loaded.IgnoredApps);
    }

    [Fact]
    public void TheLayoutForTheAttachedMonitorsIsTheDefaultThenTheRememberedThenTheBestFit()
    {
        var now = DateTimeOffset.Now;
        // Builds a two-monitor layout saved daysAgo days back, with the right monitor's bounds
        // given.
        Layout Two(string name, int daysAgo, Rect rightBounds) =>
            new(name, now.AddDays(-daysAgo), [Left, Right with { Bounds = rightBounds }], []);
        // A 2560x1440 right monitor instead of 1920x1080, so Newer and Remembered no longer match
        // the attached monitors exactly.
        var moved = new Rect(1920, 0, 4480, 1440);
        var layouts = new[] { Two("Exact", 5, Right.Bounds), Two("Newer", 1, moved), Two("Remembered", 9, moved),
            new Layout("Laptop only", now, [Left], []) };
        // The attached monitors, listed in the opposite order to the layouts.
        MonitorSnapshot[] current = [Right, Left];

        // The third argument names a remembered layout and the optional fourth a default; when
        // neither names a layout, the exact monitor match wins.
        Assert.Equal("Exact", MonitorSetup.FindLayoutFor(current, layouts, "nothing")?.Name);
        // The remembered name matches regardless of case and beats the exact match, although
        // Remembered's right monitor differs.
        Assert.Equal("Remembered", MonitorSetup.FindLayoutFor(current, layouts, "remembered")?.Name);
        // A default outranks the remembered layout.
        Assert.Equal("Newer", MonitorSetup.FindLayoutFor(current, layouts, "Remembered", "Newer")?.Name);
        // A remembered layout made for other monitors, here one screen, is passed over for the
        // exact match.
        Assert.Equal("Exact", MonitorSetup.FindLayoutFor(current, layouts, "Laptop only")?.Name);
        // With only Left attached, no two-monitor layout counts, even one named as remembered.
        Assert.Null(MonitorSetup.FindLayoutFor([Left], layouts.Take(3).ToList(), "Exact"));
        Assert.Equal("Laptop only", MonitorSetup.FindLayoutFor([Left], layouts, "Exact")?.Name);
        // FindPartLayoutFor accepts layouts that include the attached monitor among others; it
        // picks Newer, the most recently saved of the three.
        Assert.Equal("Newer", MonitorSetup.FindPartLayoutFor([Left], layouts.Take(3).ToList(), "nothing")?.Name);

        // The key that remembers a layout does not depend on the order monitors are listed in, and prefers the Id.
        Assert.Equal(MonitorSetup.Key([Left, Right]), MonitorSetup.Key([Right, Left]));
        // When a monitor has an Id, the key uses it instead of the device name, and the parts are
        // joined with a bar.
        Assert.Equal(@"MON-1|\\.\DISPLAY2", MonitorSetup.Key([Left with { Id = "MON-1" }, Right]));
    }

    [Fact]
    public void LayoutsFromAnotherPcLoseCommandsAndNetworkRelaunches()
    {
        // Forward slashes, which Windows reads alike, so Mono's Path.GetFileName finds the program name too.
        var runner = Window("cmd.exe", "cmd", 0) with { ProcessPath = "C:/Windows/System32/CMD.EXE", OpenWith = "/c del /q C:\\*", PanX = 4 };
        // A program on a network share, and a browser profile path that climbs out of its folder.
        var share = Window("notepad.exe", "n", 0) with { ProcessPath = @"\\server\share\tool.exe", BrowserProfile = @"..\..\Windows", BrowserProfileChosen = true };

        var cleaned = ImportSafety.Clean(Layout("Peer", runner, share));

        // Cleaning drops the arguments and brings PanX down to 1; the command runner may still be
        // relaunched, the share program may not, and the profile is cleared.
        Assert.Equal(((string?)null, (double?)1), (cleaned.Windows[0].OpenWith, cleaned.Windows[0].PanX));
        Assert.True(cleaned.Windows[0].Relaunch);
        Assert.False(cleaned.Windows[1].Relaunch);
        Assert.Equal(((string?)null, false), (cleaned.Windows[1].BrowserProfile, cleaned.Windows[1].BrowserProfileChosen));
        // A quoted path followed by more arguments does not count as a document.
        Assert.False(ImportSafety.IsDocument("\"C:\\a.txt\" --evil"));
    }

    [Fact]
    public void GridsRefuseOverlapsAndUnfitFractionsFallBackToEvenCuts()
    {
        // A 3x2 grid is valid; overlapping zones, a zone running past the last column, and a
        // ten-column grid are not.
        Assert.True(ScreenGrid.Uniform(3, 2).IsValid());
        Assert.False(new ScreenGrid(2, 1, [new Zone(0, 0, 2), new Zone(1, 0)]).IsValid());
        Assert.False(new ScreenGrid(2, 1, [new Zone(1, 0, 2)]).IsValid());
        Assert.False(ScreenGrid.Uniform(10, 1).IsValid());

        var grid = ScreenGrid.Uniform(3, 1);
        // Fractions of 1:2:1 put the column edges at 1/4 and 3/4, and an index past the end gives
        // 1.0.
        grid.ColumnFractions = [1, 2, 1];
        Assert.Equal((0.25, 0.75, 1.0), (grid.ColumnEdge(1), grid.ColumnEdge(2), grid.ColumnEdge(5)));
        // A zero fraction, or a list of the wrong length, falls back to even thirds.
        grid.ColumnFractions = [1, 0, 1];
        Assert.Equal(1.0 / 3, grid.ColumnEdge(1), 9);
        grid.ColumnFractions = [1, 1];
        Assert.Equal(2.0 / 3, grid.ColumnEdge(2), 9);
    }

    [Fact]
    public void FreeWindowsSnapStayInsideTheScreenAndKeepTheirMinimumSize()
    {
        var area = new Rect(0, 0, 1920, 1040);
        var start = new Rect(100, 100, 600, 500);
        // All four sides together move the window without resizing it.
        const FreeEdit.Sides Move = FreeEdit.Sides.Left | FreeEdit.Sides.Top | FreeEdit.Sides.Right | FreeEdit.Sides.Bottom;

        // A move of 95 to the left ends at 5, within the snap distance of 8, so the window snaps
        // to the edge at 0.
        Assert.Equal(new Rect(0, 100, 500, 500), FreeEdit.Apply(start, Move, -95, 0, area, (0, 0), [], 8, out _));
        // A huge move stops at the bottom-right corner of the area, and the window keeps its
        // 500x400 size.
        Assert.Equal(new Rect(1420, 640, 1920, 1040), FreeEdit.Apply(start, Move, 5000, 5000, area, (0, 0), [], 8, out _));
        // Widening by 100 brings the right edge to 700, within 8 of the other rectangle's left
        // edge at 706, so it snaps there.
        Assert.Equal(new Rect(100, 100, 706, 500), FreeEdit.Apply(start, FreeEdit.Sides.Right, 100, 0, area, (0, 0), [new Rect(706, 0, 900, 90)], 8, out _));

        // Pulling the right side in by 450 would leave 50 px, but the minimum width of 300 holds
        // it at 400 and sets clamped.
        Assert.Equal(new Rect(100, 100, 400, 500), FreeEdit.Apply(start, FreeEdit.Sides.Right, -450, 0, area, (300, 0), [], 8, out var clamped));
        Assert.True(clamped);
        // Dragging the top past the bottom stops at 380, leaving 120 px with no minimum given, and
        // also reports clamped.
        Assert.Equal(new Rect(100, 380, 600, 500), FreeEdit.Apply(start, FreeEdit.Sides.Top, 0, 1000, area, (0, 0), [], 8, out clamped));
        Assert.True(clamped);
    }
}
