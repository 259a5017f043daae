namespace LayoutKeeper.App;

/// <summary>
/// A named signal another run of LayoutKeeper can set. Each time it is set, its action runs on the
/// UI control's thread.
/// </summary>
internal sealed class NamedSignal : IDisposable
{
    private readonly EventWaitHandle _handle;
    private readonly RegisteredWaitHandle _wait;

    public NamedSignal(string name, Control ui, Action action)
    {
        _handle = new EventWaitHandle(false, EventResetMode.AutoReset, name);
        // Not once only: the wait is armed again after every signal.
        _wait = ThreadPool.RegisterWaitForSingleObject(_handle, (_, _) =>
        {
            if (!ui.IsDisposed)
            {
                ui.BeginInvoke(action);
            }
        }, null, Timeout.Infinite, executeOnlyOnce: false);
    }

    /// <summary>Sets the signal of the run that owns it. False when no run is listening.</summary>
    public static bool Send(string name)
    {
        if (!EventWaitHandle.TryOpenExisting(name, out var handle))
        {
            return false;
        }
        using (handle)
        {
            return handle.Set();
        }
    }

    public void Dispose()
    {
        _wait.Unregister(null);
        _handle.Dispose();
    }
}
