using LayoutKeeper.Core;

namespace LayoutKeeper.App;

/// <summary>Tells when Esc goes down, whichever window has the keyboard, while it lives.</summary>
internal sealed class StripEscape : IDisposable
{
    private readonly System.Windows.Forms.Timer _poll = new() { Interval = 50 };
    private bool _down = LiveInput.EscapeDown;

    public StripEscape()
    {
        _poll.Tick += (_, _) =>
        {
            // Only the press counts, not a key held down from before.
            bool down = LiveInput.EscapeDown;
            if (down && !_down) Pressed?.Invoke();
            _down = down;
        };
        _poll.Start();
    }

    /// <summary>Esc went down.</summary>
    public event Action? Pressed;

    public void Dispose() => _poll.Dispose();
}
