using System.Text.RegularExpressions;
using LayoutKeeper.Core;

namespace LayoutKeeper.Tests;

/// <summary>Switching layouts, window memory and remote privacy over the Windows stand-in; part of the desktop jobs, which share its desktop file.</summary>
public partial class DesktopJobTests
{
    [Fact]
    public void ASwitchClosesOnlyTheWindowsTheNewLayoutLacks()
    {
        var desktop = Desktop("window 0x10100 5200124 normal v 0 0x100 100 80 740 600 notes | Notes | Notes - todo.txt\n");
        var service = Service(desktop);
        var layout = service.SaveCurrent("Notes only");
        service.Settings.Save(service.Settings.Load() with { IgnoredApps = ["player.exe"] });
        // Opened since: another note, a paint window, an ignored player and another LayoutKeeper's strip.
        File.AppendAllText(desktop,
            "window 0x10120 5200124 normal v 0 0x100 1400 100 2100 700 notes | Notes | Notes - ideas.txt\n" +
            "window 0x10140 5200388 normal v 0 0x100 300 200 900 650 paint | Paint | Paint - sketch.png\n" +
            "window 0x10160 5200400 normal v 0 0x100 1300 50 1900 500 player.exe | Player | Player\n" +
            "window 0x10180 5200500 normal v 0 0x100 0 700 1280 760 LayoutKeeper.exe | Strip | LayoutKeeper strip\n");

        // CloseOtherWindowsAsync: the windows the layout doesn't show, then WindowCloser.Close with the settings' mode.
        var settings = service.Settings.Load();
        var windows = LayoutSwitch.WindowsToClose(layout, WindowEnumerator.GetOpenWindows(), settings.IsIgnored);
        var closed = WindowCloser.Close(windows, settings.CloseDocuments);

        Assert.Equal(["Notes - ideas.txt", "Paint - sketch.png"], windows.Select(w => w.Snapshot.Title).OrderBy(t => t));
        Assert.Empty(closed.StillOpen);
        Assert.Equal(["LayoutKeeper strip", "Notes - todo.txt", "Player"],
            WindowEnumerator.GetOpenWindows().Select(w => w.Snapshot.Title).OrderBy(t => t));
    }

    [Fact]
    public void UndoSwitchAndLastSessionPutTheWindowsBackWhereTheyWere()
    {
        var desktop = Desktop("window 0x10100 5200124 normal v 0 0x100 100 80 740 600 notes | Notes | Notes - todo.txt\n");
        var service = Service(desktop);
        void Move(string to) => File.WriteAllText(desktop, Regex.Replace(
            File.ReadAllText(desktop), @"0x100 -?\d+ -?\d+ -?\d+ -?\d+ notes", "0x100 " + to + " notes"));

        // The memory timer's RememberAsync, then a start at sign-in: KeepAsLastSession.
        service.RememberNow();
        service.Memory.KeepAsLastSession();
        Move("1400 100 2100 700");
        var work = service.SaveCurrent("Work");
        Move("300 200 900 650");

        // The tray's Restore: KeepBeforeSwitch, the default, then RestoreCore's restore.
        service.KeepBeforeSwitch();
        service.SetDefault(work.Name);
        service.Restore(work, false, null, null);
        Assert.Equal("normal 1400 100 2100 700", Place(WindowLine(desktop, "Notes - todo.txt")));

        // UndoSwitch: the before-switch windows, used once, with their default, restored with relaunch.
        var before = service.Memory.BeforeSwitch!;
        service.Memory.ForgetBeforeSwitch();
        service.SetDefault(before.DefaultLayout);
        service.Restore(before.Layout, false, true, null);
        Assert.Equal("normal 300 200 900 650", Place(WindowLine(desktop, "Notes - todo.txt")));
        Assert.Null(service.Memory.BeforeSwitch);

        // PutBackLastSession: what was open before this start, used once too.
        var last = service.Memory.LastSession!;
        service.Memory.ForgetLastSession();
        service.Restore(last.Layout, false, true, null);
        Assert.Equal("normal 100 80 740 600", Place(WindowLine(desktop, "Notes - todo.txt")));
        Assert.Null(service.Memory.LastSession);
    }

    [Fact]
    public void AwayDisconnectsTheRemoteSessionWindowsOnceTheIdleTimeIsReached()
    {
        var desktop = Desktop(
            "window 0x10300 5200600 normal v 0 0x100 0 0 1280 760 mstsc.exe | TscShellContainerClass | office - Remote Desktop Connection\n" +
            "window 0x10320 5200700 normal v 0 0x100 1280 0 2560 800 chrome.exe | Chrome_WidgetWin_1 | Chrome Remote Desktop\n" +
            "window 0x10340 5200700 normal v 0 0x100 1300 50 2200 700 chrome.exe | Chrome_WidgetWin_1 | Chrome Remote Desktop - Google Chrome\n" +
            "window 0x10360 5200800 normal v 0 0x100 100 80 740 600 rustdesk.exe | RustDesk | RustDesk\n" +
            "window 0x10380 5200800 normal v 0 0x100 200 100 900 700 rustdesk.exe | RustDesk | 123 456 789 - RustDesk\n");
        var service = Service(desktop);

        // CheckAway: not away before the settings' minutes have passed without input (the stand-in's last input is its start).
        var idle = RemotePrivacy.IdleTime();
        Assert.False(RemotePrivacy.IsAway(idle, TimeSpan.FromMinutes(service.Settings.Load().RemoteAwayMinutes)));
        // Away once the idle time reaches the limit; the test can't wait minutes, so its limit is just past the idle read.
        Thread.Sleep(100);
        Assert.True(RemotePrivacy.IsAway(RemotePrivacy.IdleTime(), idle + TimeSpan.FromMilliseconds(50)));

        // DisconnectRemote: the remote windows among the open ones, each disconnected.
        var remote = RemotePrivacy.RemoteWindows(WindowEnumerator.GetOpenWindows());
        foreach (var w in remote) RemotePrivacy.Disconnect(w);

        Assert.Equal(["123 456 789 - RustDesk", "Chrome Remote Desktop", "office - Remote Desktop Connection"], remote.Select(w => w.Snapshot.Title).OrderBy(t => t));
        Assert.Equal(["Chrome Remote Desktop - Google Chrome", "RustDesk"], WindowEnumerator.GetOpenWindows().Select(w => w.Snapshot.Title).OrderBy(t => t));
    }
}
