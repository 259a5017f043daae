/*
 * Checks the Core rules with fixed data: a layout saved and loaded back, saved monitors mapped to
 * attached ones, and the restore report's summary. It also covers passcode hashing with recovery
 * codes, and the trial countdown under a clock the test moves. Each store gets its own folder from
 * TempFolder, which CoreBranchTests also uses.
 */
using LayoutKeeper.Core;
using LayoutKeeper.Core.Licensing;

namespace LayoutKeeper.Tests;

/// <summary>Rules of the Core that the save, restore, passcode and licence jobs rest on.</summary>
public class CoreRulesTests
{
    private static readonly MonitorSnapshot Left = new(@"\\.\DISPLAY1", new Rect(0, 0, 1920, 1080), new Rect(0, 0, 1920, 1040), true);
    private static readonly MonitorSnapshot Right = new(@"\\.\DISPLAY2", new Rect(1920, 0, 3840, 1080), new Rect(1920, 0, 3840, 1040), false);

    private static WindowSnapshot Window(string title) =>
        new(@"C:\Windows\notepad.exe", title, "Notepad", new Rect(100, 100, 900, 700), WindowState.Normal, false, @"\\.\DISPLAY1");

    /// <summary>
    /// A new GUID-named folder on each call keeps tests from sharing files.
    /// </summary>
    internal static string TempFolder() =>
        Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "lk-test-" + Guid.NewGuid().ToString("N"))).FullName;

    [Fact]
    public void SavedLayoutLoadsBackWithItsWindows()
    {
        var store = new LayoutStore(TempFolder());
        // The name has a colon, which Windows file names cannot hold, yet the layout still loads
        // back under the same name.
        var layout = new Layout("Work: two screens", DateTimeOffset.Now, [Left, Right], [Window("a.txt"), Window("b.txt")]) { Hotkey = "Ctrl+Shift+5" };

        store.Save(layout);
        var loaded = store.Load("Work: two screens");

        Assert.NotNull(loaded);
        Assert.Equal("Ctrl+Shift+5", loaded!.Hotkey);
        Assert.Equal(["a.txt", "b.txt"], loaded.Windows.Select(w => w.Title));
        Assert.Equal(Right.Bounds, loaded.Monitors[1].Bounds);
        Assert.Single(store.LoadAll());
    }

    [Fact]
    public void MonitorsMatchByPlaceWhenRenamedAndAMissingOneFallsBackToThePrimary()
    {
        var third = new MonitorSnapshot(@"\\.\DISPLAY3", new Rect(3840, 0, 5760, 1080), new Rect(3840, 0, 5760, 1040), false);
        var nowLeft = Left with { DeviceName = @"\\.\DISPLAY5" };
        var nowRight = Right with { DeviceName = @"\\.\DISPLAY4" };

        // The monitors were renamed, so they pair by place. The third has no counterpart and falls
        // back to the primary, nowLeft.
        var map = MonitorMapper.Map([Left, Right, third], [nowRight, nowLeft]);

        Assert.Same(nowLeft, map[0].Target);
        Assert.Same(nowRight, map[1].Target);
        Assert.True(map[2].IsFallback);
        Assert.Same(nowLeft, map[2].Target);
        // With no attached monitors, the map is empty.
        Assert.Empty(MonitorMapper.Map([Left], []));
    }

    [Fact]
    public void RestoreSummaryCountsEachOutcomeOnceAndNamesMissingMonitors()
    {
        // The second mapping is a fallback, which the summary reports as a saved monitor that is
        // not connected.
        var report = new RestoreReport(
            [new MonitorMapping(Left, Left, false), new MonitorMapping(Right, Left, true)],
            [
                new RestoreResult(Window("a"), RestoreOutcome.Restored),
                new RestoreResult(Window("b"), RestoreOutcome.Restored),
                new RestoreResult(Window("c"), RestoreOutcome.Restored, Launched: true),
                new RestoreResult(Window("d"), RestoreOutcome.AlreadyInPlace),
                new RestoreResult(Window("e"), RestoreOutcome.NotRunning),
            ]);

        // Restored results are split by Launched: two moved, plus one from a relaunched app.
        Assert.Equal("2 moved, 1 from relaunched apps, 1 already in place, 1 not running. "
            + "1 saved monitor(s) not connected; their windows went to the primary monitor.", report.Summarize());
        Assert.False(report.HasProblems);
        // AccessDenied counts as a problem; none of the outcomes above does.
        Assert.True((report with { Windows = [new RestoreResult(Window("f"), RestoreOutcome.AccessDenied)] }).HasProblems);
        Assert.Equal("No windows to restore.", new RestoreReport([], []).Summarize());
    }

    [Fact]
    public void PasscodeVerifiesOnlyTheCodeItWasMadeFrom()
    {
        var hash = Passcodes.Hash("2468");

        Assert.True(Passcodes.Verify("2468", hash));
        Assert.False(Passcodes.Verify("2469", hash));
        // With no hash set, any passcode passes, yet no recovery code does.
        Assert.True(Passcodes.Verify("anything", null));
        Assert.False(Passcodes.VerifyRecovery("anything", null));
        // Each hash gets a fresh salt.
        Assert.NotEqual(hash.Salt, Passcodes.Hash("2468").Salt);
        var recovery = Passcodes.NewRecoveryCode();
        // Recovery codes are checked after normalizing, so a lower-case code still verifies.
        Assert.True(Passcodes.VerifyRecovery(recovery.ToLowerInvariant(), Passcodes.Hash(Passcodes.NormalizeRecovery(recovery))));
    }

    [Fact]
    public void TrialCountsDownFourteenDaysAndARewoundClockDoesNotExtendIt()
    {
        var clock = new TestClock(new DateTimeOffset(2026, 3, 1, 9, 0, 0, TimeSpan.Zero));
        var storage = new ProtectedLicenseStorage(TempFolder(), @"Software\LayoutKeeper Tests\" + Guid.NewGuid().ToString("N"));
        // RefusingServer throws if it is called, so the trial must count down without the licence
        // server.
        var licensing = new KeyLicensing(new RefusingServer(), storage, clock, "Test PC");

        Assert.Equal((LicenseKind.Trial, 14), (licensing.Status.Kind, licensing.Status.TrialDaysLeft));
        // After 12.8 days, 2 days are left, so partial days round up.
        var later = clock.Now.AddDays(12.8);
        clock.Now = later;
        Assert.Equal(2, licensing.Status.TrialDaysLeft);
        // Wound back, the start moves back with the clock, so coming back to today ends the trial.
        clock.Now = later.AddDays(-30);
        Assert.Equal(14, licensing.Status.TrialDaysLeft);
        clock.Now = later;
        // Back at the later time, 42.8 days have passed since the moved start, so the trial has
        // ended.
        Assert.Equal(LicenseKind.TrialEnded, licensing.Status.Kind);
    }

    /// <summary>A clock the test sets.</summary>
    internal sealed class TestClock(DateTimeOffset now) : TimeProvider
    {
        /// <summary>
        /// Settable so a test can move time forward or back; GetUtcNow is the only member
        /// overridden.
        /// </summary>
        public DateTimeOffset Now { get; set; } = now;
        public override DateTimeOffset GetUtcNow() => Now;
    }

    private sealed class RefusingServer : ILicenseServer
    {
        private static Task<LicenseServerResult> Refuse() => throw new InvalidOperationException("not called");
        public Task<LicenseServerResult> ActivateAsync(string licenseKey, string instanceName, CancellationToken cancellationToken) => Refuse();
        public Task<LicenseServerResult> ValidateAsync(string licenseKey, string instanceId, CancellationToken cancellationToken) => Refuse();
        public Task<LicenseServerResult> DeactivateAsync(string licenseKey, string instanceId, CancellationToken cancellationToken) => Refuse();
    }
}
