using LayoutKeeper.Core;
using Microsoft.Win32;

namespace LayoutKeeper.App;

/// <summary>
/// Tells when the set of connected monitors has changed, once the change has settled: Windows sends
/// several display changes while a monitor comes or goes.
/// </summary>
internal sealed class DisplayWatcher : IDisposable
{
    private readonly Control _ui;
    /// <summary>One-shot: every display change starts it again, so only the last one counts.</summary>
    private readonly System.Windows.Forms.Timer _settle = new() { Interval = 2000 };
    private string _monitors = MonitorSetup.Key(DisplayEnumerator.GetMonitors());

    /// <summary>Raised on the UI thread when other monitors are connected than before.</summary>
    public event Action? MonitorsChanged;

    public DisplayWatcher(Control ui)
    {
        _ui = ui;
        _settle.Tick += (_, _) => { _settle.Stop(); Check(); };
        SystemEvents.DisplaySettingsChanged += DisplayChanged;
    }

    /// <summary>Acts as if the monitors had just changed, whatever is connected.</summary>
    public void SimulateChange()
    {
        _monitors = MonitorSetup.Key(DisplayEnumerator.GetMonitors());
        AppLog.Info("Monitors: change simulated");
        MonitorsChanged?.Invoke();
    }

    // Raised on the system events thread, so the timer is started on the UI thread.
    private void DisplayChanged(object? sender, EventArgs e) => _ui.BeginInvoke(() => { _settle.Stop(); _settle.Start(); });

    private void Check()
    {
        var now = MonitorSetup.Key(DisplayEnumerator.GetMonitors());
        // A change of resolution or scale only, on the same monitors, is not a monitor change.
        if (now == _monitors)
        {
            return;
        }
        AppLog.Info($"Monitors changed: {_monitors} -> {now}");
        _monitors = now;
        MonitorsChanged?.Invoke();
    }

    public void Dispose()
    {
        SystemEvents.DisplaySettingsChanged -= DisplayChanged;
        _settle.Dispose();
    }
}
