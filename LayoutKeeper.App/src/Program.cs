namespace LayoutKeeper.App;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        var restore = LayoutShortcut.RequestedLayout();
        // One copy runs: a copy already running listens for the signals, so this start hands its
        // request over and ends.
        if (EventWaitHandle.TryOpenExisting(TrayApplicationContext.ShowSettingsEventName, out var running))
        {
            running.Dispose();
            if (restore is not null)
            {
                TrayApplicationContext.WriteRestoreRequest(restore);
            }
            NamedSignal.Send(restore is null ? TrayApplicationContext.ShowSettingsEventName : TrayApplicationContext.RestoreRequestEventName);
            return;
        }

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new TrayApplicationContext(args.Contains(StartupRegistration.Argument), restore));
    }
}
