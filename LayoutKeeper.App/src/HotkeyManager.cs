using LayoutKeeper.Core;

namespace LayoutKeeper.App;

/// <summary>
/// The hotkeys LayoutKeeper owns: one per layout, the switcher's and the privacy cover's,
/// registered on a hidden window of its own.
/// </summary>
internal sealed class HotkeyManager : Control
{
    private const int WM_HOTKEY = 0x0312;
    private const int SwitcherId = 1;
    private const int CoverId = 2;
    /// <summary>Layout hotkeys count up from here.</summary>
    private const int FirstLayoutId = 100;

    /// <summary>The layouts' hotkeys by id.</summary>
    private readonly Dictionary<int, string> _layouts = new();
    private readonly List<int> _registered = new();

    /// <summary>A layout's hotkey was pressed; the layout's name.</summary>
    public event Action<string>? Pressed;
    public event Action? SwitcherPressed;
    public event Action? CoverPressed;

    public HotkeyManager() => CreateHandle();

    /// <summary>Replaces every hotkey with these.</summary>
    /// <returns>The combinations that didn't register: another app has them, or they don't parse.</returns>
    public IReadOnlyList<string> RegisterAll(IEnumerable<(string Name, string Hotkey)> layouts, string? switcher, string? cover)
    {
        foreach (var id in _registered)
        {
            HotkeyRegistration.Unregister(Handle, id);
        }
        _registered.Clear();
        _layouts.Clear();

        var failed = new List<string>();
        void Register(int id, string text)
        {
            if (Hotkey.TryParse(text, out var hotkey) && HotkeyRegistration.Register(Handle, id, hotkey))
            {
                _registered.Add(id);
            }
            else
            {
                failed.Add(text);
            }
        }

        var next = FirstLayoutId;
        foreach (var (name, hotkey) in layouts)
        {
            _layouts[next] = name;
            Register(next++, hotkey);
        }
        if (switcher is not null)
        {
            Register(SwitcherId, switcher);
        }
        if (cover is not null)
        {
            Register(CoverId, cover);
        }
        return failed;
    }

    protected override void WndProc(ref Message m)
    {
        if (m.Msg == WM_HOTKEY)
        {
            var id = m.WParam.ToInt32();
            if (id == SwitcherId)
            {
                SwitcherPressed?.Invoke();
            }
            else if (id == CoverId)
            {
                CoverPressed?.Invoke();
            }
            else if (_layouts.TryGetValue(id, out var name))
            {
                Pressed?.Invoke(name);
            }
            return;
        }
        base.WndProc(ref m);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            RegisterAll([], null, null);
        }
        base.Dispose(disposing);
    }
}
