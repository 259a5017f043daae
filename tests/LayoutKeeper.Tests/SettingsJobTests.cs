using System.Reflection;
using LayoutKeeper.Core;
using LayoutKeeper.Core.Sync;

namespace LayoutKeeper.Tests;

/// <summary>Desktop icons, app triggers, users, folder sync and the language, as the tray and Settings ask for them; none moves a window.</summary>
public class SettingsJobTests
{
    private static readonly MonitorSnapshot Left = new(@"\\.\DISPLAY1", new Rect(0, 0, 1920, 1080), new Rect(0, 0, 1920, 1040), true);
    private static readonly MonitorSnapshot Right = new(@"\\.\DISPLAY2", new Rect(1920, 0, 3840, 1080), new Rect(1920, 0, 3840, 1040), false);

    /// <summary>A window of <paramref name="exe"/>, its path in forward slashes so Mono's Path.GetFileName reads it.</summary>
    private static WindowSnapshot Window(string exe, string title) =>
        new("C:/Apps/" + exe, title, "App", new Rect(100, 100, 900, 700), WindowState.Normal, false, @"\\.\DISPLAY1");

    private static Layout Layout(string name) => new(name, DateTimeOffset.Now, [Left, Right], [Window("notepad.exe", name + ".txt")]);

    [Fact]
    public void AMovedDesktopIconGoesBackAndOneInPlaceStays()
    {
        // LayoutCapture.Capture: the icons read from the desktop kept against the monitors.
        var icons = DesktopIconLayout.Save([new DesktopIconSpot("Recycle Bin", 20, 10), new DesktopIconSpot("Report.docx", 2000, 300)], [Left, Right]);

        // LayoutService.PutIconsBack: one icon dragged onto the other monitor, one nudged by a few pixels.
        var moves = DesktopIconLayout.Plan(icons, [Left, Right], [new DesktopIconSpot("Recycle Bin", 24, 13), new DesktopIconSpot("Report.docx", 500, 500)], [Left, Right]);

        Assert.Equal(new DesktopIconSpot("Report.docx", 2000, 300), Assert.Single(moves));
    }

    [Fact]
    public void AStartedProgramPicksItsTriggersLayoutButNotAMissingOne()
    {
        var service = new LayoutService();
        service.UseFolder(CoreRulesTests.TempFolder());
        service.Layouts.Save(Layout("Coding"));
        // SettingsForm.SetTrigger keys each trigger by the program's file name.
        service.Settings.Save(new AppSettings { AppTriggers = new Dictionary<string, string> { ["code.exe"] = "coding", ["paint.exe"] = "Drawing" } });
        var settings = service.Settings.Load();
        var names = service.Layouts.LoadAll().Select(l => l.Name).ToList();
        var started = new OpenWindow(7, Window("Code.exe", "Visual Studio Code"));

        // TrayApplicationContext.TriggeredLayout: the layout the program asks for, and only for its first window.
        Assert.Equal("Coding", AppTriggers.LayoutFor(settings.AppTriggers, started.Snapshot, names));
        Assert.True(AppTriggers.JustStarted([new OpenWindow(3, Window("notepad.exe", "a.txt")), started], started));
        Assert.False(AppTriggers.JustStarted([new OpenWindow(8, Window("Code.exe", "Welcome")), started], started));
        Assert.Null(AppTriggers.LayoutFor(settings.AppTriggers, Window("paint.exe", "sketch.png"), names));
    }

    [Fact]
    public void ASecondUserHasTheirOwnLayoutsAndARecoveryCodeRemovesThePasscode()
    {
        var users = new UserStore(CoreRulesTests.TempFolder());
        var service = new LayoutService();
        // TrayApplicationContext.UseUser at start: the first user's folder.
        service.UseFolder(users.DirectoryOf(users.Current.Id));
        service.Layouts.Save(Layout("Mine"));

        // UsersForm.AddUser without a copy, then SwitchUser to them.
        var ann = users.Add("Ann");
        users.SetCurrent(ann.Id);
        service.UseFolder(users.DirectoryOf(users.Current.Id));
        Assert.Empty(service.Layouts.LoadAll());
        service.Layouts.Save(Layout("Hers"));
        Assert.Equal(["Mine"], users.LayoutsOf(UserStore.MainId).LoadAll().Select(l => l.Name));

        // NewPasscodeDialog.Run shows the recovery code; RecoveryPrompt takes it and removes the passcode.
        var recovery = users.SetPasscode(ann.Id, "2468")!;
        var check = new PasscodeCheck();
        Assert.Equal(UnlockResult.Wrong, check.TryRecovery("AAAA-BBBB-CCCC", users.Find(ann.Id)!.Recovery!));
        Assert.Equal(UnlockResult.Recovered, check.TryRecovery(recovery, users.Find(ann.Id)!.Recovery!));
        users.SetPasscode(ann.Id, null);
        Assert.False(users.Find(ann.Id)!.HasPasscode);
    }

    [Fact]
    public async Task ALayoutOnePcWritesIntoASharedFolderIsReadByAnother()
    {
        var shared = CoreRulesTests.TempFolder();
        var pcA = new LayoutService();
        pcA.UseFolder(CoreRulesTests.TempFolder());
        var pcB = new LayoutService();
        pcB.UseFolder(CoreRulesTests.TempFolder());
        pcA.Layouts.Save(Layout("Work"));
        pcB.Layouts.Save(Layout("Home"));

        // SyncRunner.SyncNowAsync on each PC: the folder store from the settings, the PC's layouts published.
        await LayoutSync.PublishAsync(new FolderSyncStore(shared), pcA.SyncPcId, "PC-A", pcA.LayoutsToSync());
        await LayoutSync.PublishAsync(new FolderSyncStore(shared), pcB.SyncPcId, "PC-B", pcB.LayoutsToSync());

        // YourPcsPage on PC B lists the others; SyncRunner.CopyAsync fetches one and imports it.
        var store = new FolderSyncStore(shared);
        var other = Assert.Single(await LayoutSync.OthersAsync(store, pcB.SyncPcId, "PC-B"));
        Assert.Equal("PC-A", other.Manifest.PcName);
        var fetched = await LayoutSync.FetchAsync(store, other.Key, Assert.Single(other.Manifest.Layouts));
        pcB.ImportLayout(fetched!.Layout, fetched.Picture);

        Assert.Equal(new Rect(100, 100, 900, 700), Assert.Single(pcB.Layouts.Load("Work")!.Windows).NormalBounds);
    }

    [Fact]
    public void ALanguageWithoutTranslationsSwitchesInEnglishAndABadTranslationFallsBack()
    {
        try
        {
            // SettingsForm.ChooseLanguage: no language ships a translation file yet.
            L.Use("ja");
            Assert.Equal("ja", L.Current);
            Assert.Equal("Choose a program", L.T("Choose a program"));
            Assert.Equal("Notes opened: switched to \"Work\"", L.T("{0} opened: switched to \"{1}\"", "Notes", "Work"));

            // A translation as a file would give it (set in place, as none ships): placeholders moved are kept,
            // one too many gives the English sentence.
            typeof(L).GetField("_text", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, new Dictionary<string, string>
            {
                ["{0} opened: switched to \"{1}\""] = "\"{1}\": {0} geöffnet",
                ["Trigger {0}"] = "Auslöser {1}",
            });
            Assert.Equal("\"Work\": Notes geöffnet", L.T("{0} opened: switched to \"{1}\"", "Notes", "Work"));
            Assert.Equal("Trigger Notes", L.T("Trigger {0}", "Notes"));
        }
        finally
        {
            L.Use("en");
        }
    }
}
