/*
 * Checks that a key the stub licence server refuses leaves licensing on the trial. The test starts
 * license_server.py through StubServer, points a PolarServer client at its address, and activates
 * through KeyLicensing, which keeps its state in an in-memory store that lives for this one test.
 */
using LayoutKeeper.Core;
using LayoutKeeper.Core.Licensing;

namespace LayoutKeeper.Tests;

public class LicenseServerTests
{
    [Fact]
    public async Task RefusedKeyLeavesTheTrial()
    {
        using var server = StubServer.Start("license_server.py");
        using var http = PolarServer.CreateHttpClient(server.Address);
        // The in-memory storage starts with no licence, so the Trial status can only come from the
        // trial, before and after the refused key.
        var licensing = new KeyLicensing(new PolarServer(http, Guid.NewGuid()), new MemoryLicenseStorage(),
            TimeProvider.System, "Test PC (tester)");

        var error = await licensing.ActivateAsync("LK-TEST-0000-0000");

        // Refused by the server (not "couldn't reach"), and nothing was stored.
        Assert.Contains("wasn't found", error);
        Assert.Null(licensing.LicenseKey);
        Assert.Equal(LicenseKind.Trial, licensing.Status.Kind);
    }

    /// <summary>Keeps the licence and the trial start in memory for one test.</summary>
    private sealed class MemoryLicenseStorage : ILicenseStorage
    {
        private StoredLicense? _license;
        private DateTimeOffset? _trialStart;

        public StoredLicense LoadLicense() => _license!;
        public void SaveLicense(StoredLicense license) => _license = license;
        public void DeleteLicense() => _license = null;
        public bool LicenseEnded { get; set; }
        /// <summary>
        /// The first call fixes the trial start at the now it is given, and later calls return that
        /// first value whatever time they pass.
        /// </summary>
        public DateTimeOffset GetOrCreateTrialStart(DateTimeOffset now) => _trialStart ??= now;
    }
}
