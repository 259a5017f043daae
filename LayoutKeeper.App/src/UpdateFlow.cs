/*
 * Polls an update feed on a timer, remembers the newest version found for the menu and Settings,
 * and installs it on request. Installing downloads the installer, checks its publisher signature
 * and starts it. The timer first fires after a minute and then daily, and each tick reads the
 * CheckForUpdates setting afresh. CheckAsync sets Available and raises a tray notice at most once
 * per version. InstallAsync works from that Available value, so a successful check has to come
 * before an install can do anything.
 */
using System.Net.Http;
using System.Windows.Forms;
using LayoutKeeper.Core;

namespace LayoutKeeper.App;

/// Checks the update feed for a newer version, and updates in place. Your layouts and settings are kept.
internal sealed class UpdateFlow : IDisposable
{
    /// <summary>
    /// Shared by feed checks and the installer download; the 5-minute timeout applies to each
    /// request made through it.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(5) };
    private readonly System.Windows.Forms.Timer _timer = new();
    private readonly LayoutService _service;
    private readonly Action<string, string, ToolTipIcon> _notify;
    private readonly Uri _feed = UpdateChecker.DefaultFeed;
    private readonly bool _dryRun;
    /// <summary>
    /// Both fit the timer's int interval: one minute is 60,000 ms and one day is 86,400,000 ms.
    /// </summary>
    private static readonly TimeSpan FirstCheck = TimeSpan.FromMinutes(1), CheckInterval = TimeSpan.FromDays(1);
    /// <summary>
    /// The last version announced in this process, so a later check that finds the same version
    /// stays quiet.
    /// </summary>
    private string? _announced;
    private bool _installing;

    /// The version running right now.
    public static Version Current { get; } = typeof(UpdateFlow).Assembly.GetName().Version ?? new Version(0, 0, 0);

    /// Whether this build can update itself.
    public static bool Supported => true;

    /// A version newer than this one that was found, if any, for the menu and Settings.
    public UpdateInfo? Available { get; private set; }

    public UpdateFlow(LayoutService service, Action<string, string, ToolTipIcon> notify)
    {
        _service = service;
        _notify = notify;
        // Sends, for example, LayoutKeeper/2.3.1 as the user agent.
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("LayoutKeeper/" + Current.ToString(3));

        _timer.Interval = (int)FirstCheck.TotalMilliseconds;
        _timer.Tick += async (_, _) =>
        {
            // Switched on the first tick, so only the first check waits one minute and every later
            // one waits a day.
            _timer.Interval = (int)CheckInterval.TotalMilliseconds;
            // The setting is read on each tick, so turning checks off takes effect from the next
            // tick without a restart.
            if (Supported && _service.Settings.Load().CheckForUpdates)
                await CheckAsync(announce: true);
        };
        if (Supported) _timer.Start();
    }

    /// Checks the feed. With announce, a newer version is announced once.
    public async Task<UpdateCheck> CheckAsync(bool announce)
    {
        var check = await UpdateChecker.CheckAsync(_http, _feed, Current, CancellationToken.None);
        AppLog.Info(check.Error != null ? $"Update check: {check.Error}" : $"Update check: {(check.Update != null ? check.Update.Version + " available" : "up to date")} (this is {Current.ToString(3)})");
        // Only a check without an error replaces Available. A failed check keeps the update found
        // earlier, while a successful check that finds nothing clears it.
        if (check.Error == null) Available = check.Update;

        // Example: a check that finds 2.4 announces it, the next day's 2.4 stays silent, and a
        // later 2.5 is announced again.
        if (announce && check.Update is { } update && _announced != update.Version)
        {
            _announced = update.Version;
            _notify(L.T("LayoutKeeper {0} is available", update.Version),
                L.T("Right-click the tray icon and choose \"Update to {0}\".", update.Version),
                ToolTipIcon.Info);
        }

        return check;
    }

    /// Downloads the new installer and runs it, after asking first.
    public async Task InstallAsync(IWin32Window owner)
    {
        // Returns at once when no update has been found, or when an earlier call is still
        // downloading or starting the installer.
        if (Available is not { } update || _installing) return;

        // Notes that are empty or whitespace select the question without a What's new part.
        var question = string.IsNullOrWhiteSpace(update.Notes)
            ? L.T("LayoutKeeper {0} is available (you have {1}).\n\nInstall it now? LayoutKeeper closes for a moment and starts again. Your layouts and settings are kept.", update.Version, Current.ToString(3))
            : L.T("LayoutKeeper {0} is available (you have {1}).\n\nWhat's new: {2}\n\nInstall it now? LayoutKeeper closes for a moment and starts again. Your layouts and settings are kept.", update.Version, Current.ToString(3), update.Notes);
        if (ThemedMessage.Show(owner, question,
                L.T("Update LayoutKeeper"), MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;

        _installing = true;
        try
        {
            AppLog.Info($"Update: downloading {update.Version} from {update.Url}");
            var file = await UpdateChecker.DownloadAsync(_http, update, CancellationToken.None);
            if (_dryRun)
            {
                AppLog.Info($"Update: verified {file}; dry run, would run it with {InstallerArguments}");
                _notify(L.T("Update downloaded"), L.T("Dry run: the installer was verified but not started."), ToolTipIcon.Info);
                return;
            }

            // A failed signature check throws, and the installer never runs.
            InstallerSignature.EnsureFromPublisher(file);

            AppLog.Info($"Update: verified, running {file}");
            var info = new System.Diagnostics.ProcessStartInfo(file, InstallerArguments) { UseShellExecute = true };
            // Only the process handle is released; the installer keeps running.
            System.Diagnostics.Process.Start(info)?.Dispose();
        }
        catch (Exception e) when (e is HttpRequestException or IOException or InvalidDataException or TaskCanceledException or System.ComponentModel.Win32Exception)
        {
            // An InvalidDataException's own message is shown to the user, and the other listed
            // failures get a generic line. Exceptions of any other type aren't caught here and
            // propagate to the caller.
            AppLog.Error("Update failed", e);
            _notify(L.T("Couldn't update LayoutKeeper"), e is InvalidDataException ? e.Message : L.T("The download didn't work. Please try again later."), ToolTipIcon.Warning);
        }
        finally
        {
            // Reset in every outcome, including after the installer has started, so a later
            // install can run.
            _installing = false;
        }
    }

    /// Runs the installer without questions and without restarting Windows, and starts LayoutKeeper again afterwards.
    private const string InstallerArguments = "/SILENT /SUPPRESSMSGBOXES /NORESTART /restartapp=1";

    public void Dispose()
    {
        _timer.Dispose();
        _http.Dispose();
    }
}
