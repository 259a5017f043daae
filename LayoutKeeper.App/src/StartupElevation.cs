using System.ComponentModel;
using System.Diagnostics;
using LayoutKeeper.Core;

namespace LayoutKeeper.App;

/// <summary>Switches a startup app that starts for everyone, which needs an administrator: reg.exe
/// runs elevated, after Windows' own permission prompt.</summary>
internal static class StartupElevation
{
    private const int Cancelled = 1223;

    public static async Task<ElevationResult> SwitchAsync(StartupApp app, bool enabled)
    {
        string data = string.Concat(StartupApps.ApprovalValue(enabled).Select(b => b.ToString("X2")));
        var start = new ProcessStartInfo("reg.exe",
            $"add \"{StartupApps.RegPath(app)}\" /v \"{app.Id}\" /t REG_BINARY /d {data} /f")
        {
            UseShellExecute = true,
            Verb = "runas",
            WindowStyle = ProcessWindowStyle.Hidden,
        };
        try
        {
            using var process = Process.Start(start);
            if (process is null) return ElevationResult.Failed;
            await Task.Run(process.WaitForExit);
            return process.ExitCode == 0 ? ElevationResult.Done : ElevationResult.Failed;
        }
        catch (Win32Exception e) when (e.NativeErrorCode == Cancelled)
        {
            return ElevationResult.Declined;
        }
        catch (Win32Exception)
        {
            return ElevationResult.Failed;
        }
    }
}
