using System.Diagnostics;
using System.Runtime.InteropServices;
using LayoutKeeper.Core;

namespace LayoutKeeper.Tests;

/// <summary>
/// Save, restore, relaunch and hotkeys as the tray asks for them, over a desktop file the Windows
/// stand-in (stubs/win32stub.c) reads. The stand-in follows LAYOUTKEEPER_DESKTOP, a process-wide
/// variable, so these tests stay in one class and run one after another.
/// </summary>
public partial class DesktopJobTests
{
    private const string Monitors =
        "monitor \\\\.\\DISPLAY1 0 0 1280 800 0 0 1280 760 96 1\n" +
        "monitor \\\\.\\DISPLAY2 1280 0 2560 800 1280 0 2560 800 96 0\n";

    /// <summary>A temp folder with a desktop file of <paramref name="windows"/>, named by LAYOUTKEEPER_DESKTOP.</summary>
    private static string Desktop(string windows)
    {
        var folder = CoreRulesTests.TempFolder();
        var file = Path.Combine(folder, "desktop.txt");
        File.WriteAllText(file, Monitors + windows);
        Environment.SetEnvironmentVariable("LAYOUTKEEPER_DESKTOP", file);
        return file;
    }

    /// <summary>A service on its own folder beside the desktop file, as the tray's UseUser sets it.</summary>
    private static LayoutService Service(string desktop)
    {
        var service = new LayoutService();
        service.UseFolder(Path.Combine(Path.GetDirectoryName(desktop)!, "data"));
        return service;
    }

    /// <summary>The words before " | " of the window line with this title: window hwnd pid show flags owner exstyle l t r b exe.</summary>
    private static string[] WindowLine(string desktop, string title) =>
        File.ReadAllLines(desktop).Select(l => l.Trim())
            .Single(l => l.StartsWith("window ") && l.EndsWith("| " + title))
            .Split([" | "], StringSplitOptions.None)[0].Split([' '], StringSplitOptions.RemoveEmptyEntries);

    private static string Place(string[] line) => string.Join(" ", line[3], line[7], line[8], line[9], line[10]);

    [Fact]
    public void RestorePutsBackTheSavedPlacesAndCountsWhatItMoved()
    {
        var desktop = Desktop(
            "window 0x10100 5200124 normal v 0 0x100 100 80 740 600 notes | Notes | Notes - todo.txt\n" +
            "window 0x10120 5200124 normal v 0 0x100 1400 100 2100 700 notes | Notes | Notes - ideas.txt\n" +
            "window 0x10140 5200388 normal v 0 0x100 300 200 900 650 paint | Paint | Paint - sketch.png\n");
        var service = Service(desktop);

        // The tray's Save: SaveFlow.PromptAndSave saves under the name typed, then remembers it for these monitors.
        var layout = service.SaveCurrent("Two screens");
        service.RememberForCurrentMonitors(layout.Name);
        Assert.Equal(3, layout.Windows.Count);
        Assert.Equal(2, layout.Monitors.Count);

        // By hand: one window moved onto the other monitor, another maximized.
        File.WriteAllText(desktop, File.ReadAllText(desktop)
            .Replace("normal v 0 0x100 100 80 740 600", "normal v 0 0x100 1500 300 2140 820")
            .Replace("normal v 0 0x100 1400 100 2100 700", "maximized v 0 0x100 1400 100 2100 700"));

        // The tray's Restore: RestoreCore runs the service's restore with no dry run and the layout's own relaunch choice.
        var report = service.Restore(service.Layouts.Load("Two screens")!, false, null, null);

        Assert.Equal("normal 100 80 740 600", Place(WindowLine(desktop, "Notes - todo.txt")));
        Assert.Equal("normal 1400 100 2100 700", Place(WindowLine(desktop, "Notes - ideas.txt")));
        Assert.Equal("normal 300 200 900 650", Place(WindowLine(desktop, "Paint - sketch.png")));
        Assert.Equal(2, report.Windows.Count(r => r.Outcome == RestoreOutcome.Restored));
        Assert.Equal(1, report.Windows.Count(r => r.Outcome == RestoreOutcome.AlreadyInPlace));
        Assert.Equal("2 moved, 1 already in place.", report.Summarize());
    }

    [Fact]
    public void RestoreStartsAMissingAppAndPlacesItsWindow()
    {
        var desktop = Desktop("window 0x10100 5300001 normal v 0 0x100 1400 100 2100 700 fakewin | fakewin | fakewin\n");
        var folder = Path.GetDirectoryName(desktop)!;
        // The program the window belongs to: stubs/fakewin, linked beside the desktop file.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "stubs", "fakewin"))) dir = dir.Parent!;
        Process.Start("ln", $"-s \"{Path.Combine(dir.FullName, "stubs", "fakewin")}\" \"{Path.Combine(folder, "fakewin")}\"")!.WaitForExit();
        var service = Service(desktop);
        try
        {
            var layout = service.SaveCurrent("Relaunch");
            Assert.True(layout.RelaunchMissingApps);
            // The program was closed since: its window leaves the file.
            File.WriteAllLines(desktop, File.ReadAllLines(desktop).Where(l => !l.TrimStart().StartsWith("window ")));

            var report = service.Restore(service.Layouts.Load("Relaunch")!, false, null, null);

            var line = WindowLine(desktop, "fakewin");
            Assert.NotEqual("5300001", line[2]);
            Assert.Equal("normal 1400 100 2100 700", Place(line));
            var result = Assert.Single(report.Windows);
            Assert.True(result.Launched);
            Assert.Equal(RestoreOutcome.Restored, result.Outcome);
        }
        finally
        {
            // Every fakewin still running is stopped; one that missed this ends once its desktop file is gone.
            foreach (var l in File.ReadAllLines(desktop).Where(l => l.TrimStart().StartsWith("window ")))
            {
                try { Process.GetProcessById(int.Parse(l.Split([' '], StringSplitOptions.RemoveEmptyEntries)[2])).Kill(); }
                catch (Exception ex) when (ex is ArgumentException or InvalidOperationException) { }
            }
            Thread.Sleep(600);
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void AHotkeyAnotherProgramHoldsIsRefused()
    {
        // Ctrl+Alt+K (MOD_CONTROL 2 | MOD_ALT 1, VK 0x4B) is held by another program.
        Service(Desktop("hotkey 3 0x4B\n"));
        Assert.True(Hotkey.TryParse("Ctrl+Alt+K", out var taken));
        Assert.True(Hotkey.TryParse("Ctrl+Alt+J", out var free));

        Assert.False(HotkeyRegistration.Register(IntPtr.Zero, 1, taken));
        Assert.Equal(1409, Marshal.GetLastWin32Error());   // ERROR_HOTKEY_ALREADY_REGISTERED
        Assert.True(HotkeyRegistration.Register(IntPtr.Zero, 2, free));
        HotkeyRegistration.Unregister(IntPtr.Zero, 2);
    }
}
