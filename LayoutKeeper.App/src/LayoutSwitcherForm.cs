using LayoutKeeper.Core;

namespace LayoutKeeper.App;

/// <summary>
/// Quick layout switching: the saved layouts in a list, chosen with a click or Enter. Its hotkey
/// pressed again moves down the list. With several users it can first ask who's using this PC.
/// </summary>
internal sealed class LayoutSwitcherForm : SmallDialog
{
    private readonly LayoutService _service;
    private readonly UserStore _users;
    private readonly Func<UserProfile, bool> _switchUser;
    private readonly ListBox _list = new() { Width = 320, Height = 220, IntegralHeight = false, DisplayMember = "Name", Margin = new Padding(0, 2, 0, 6) };
    private readonly Label _note;
    private readonly TextBox _hotkey = new() { Width = 160, ReadOnly = true, AccessibleName = "LK Hotkey", Margin = new Padding(0, 2, 0, 6) };
    private bool _choosingUser;

    /// <summary>A layout was chosen; the switcher has closed.</summary>
    public event Action<Layout>? Chosen;

    /// <summary>The layouts behind the list changed: another user's are shown now.</summary>
    public event Action? LayoutsChanged;

    /// <summary>Registers every hotkey again; returns the ones that are taken.</summary>
    public Func<IReadOnlyList<string>>? ReloadHotkeys { get; set; }

    /// <summary>False while another LayoutKeeper running has the hotkeys.</summary>
    public Func<bool>? HotkeysOwned { get; set; }

    /// <param name="switchUser">Switches to a user whose passcode was given; false if it was put off.</param>
    /// <param name="chooseUser">Opens on who's using this PC rather than on the layouts.</param>
    public LayoutSwitcherForm(LayoutService service, UserStore users, Func<UserProfile, bool> switchUser, bool chooseUser)
        : base(L.T("Choose a layout"))
    {
        _service = service;
        _users = users;
        _switchUser = switchUser;
        _choosingUser = chooseUser;

        Body.Controls.Add(_list);
        _list.DoubleClick += (_, _) => Choose();
        _list.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                e.SuppressKeyPress = true;
                Choose();
            }
        };
        AddText(L.T("LK Hotkey: click the box and press the keys you'd like."), soft: true);
        Body.Controls.Add(_hotkey);
        _hotkey.KeyDown += HotkeyKeyDown;
        _note = AddText("", soft: true);

        var close = AddButton(L.T("Close"));
        close.Click += (_, _) => Close();
        CancelButton = close;
        var other = AddButton(L.T("Switch user"));
        other.Visible = users.HasSeveral;
        other.Click += (_, _) => { _choosingUser = true; Fill(); };
        Shown += (_, _) => { Fill(); Activate(); _list.Focus(); };
        Finish();
    }

    /// <summary>The next one down the list, from the top again after the last.</summary>
    public void SelectNext()
    {
        if (_list.Items.Count > 0)
        {
            _list.SelectedIndex = (_list.SelectedIndex + 1) % _list.Items.Count;
        }
        Activate();
    }

    private void Fill()
    {
        _list.Items.Clear();
        if (_choosingUser)
        {
            Text = L.T("Who's using this PC?");
            var file = _users.Load();
            _list.Items.AddRange(file.Users.Cast<object>().ToArray());
            _list.SelectedIndex = Math.Max(0, file.Users.ToList().FindIndex(u => u.Id == file.Current));
        }
        else
        {
            Text = L.T("Choose a layout");
            var layouts = _service.LoadAllDefaultFirst();
            _list.Items.AddRange(layouts.Cast<object>().ToArray());
            if (layouts.Count > 0)
            {
                _list.SelectedIndex = Math.Max(0, layouts.ToList().FindIndex(l => _service.IsOnScreen(l.Name)));
            }
        }
        ShowHotkey();
    }

    private void Choose()
    {
        switch (_list.SelectedItem)
        {
            case UserProfile user:
                if (!PasscodePrompt.Ask(this, _users, user) || !_switchUser(user))
                {
                    return;
                }
                _choosingUser = false;
                LayoutsChanged?.Invoke();
                Fill();
                // A user without layouts has nothing to choose from here.
                if (_list.Items.Count == 0)
                {
                    Close();
                }
                break;
            case Layout layout:
                Close();
                Chosen?.Invoke(layout);
                break;
        }
    }

    /// <summary>The hotkey in the box, and what stands in its way.</summary>
    private void ShowHotkey()
    {
        var settings = new SettingsStore().Load();
        var owned = HotkeysOwned?.Invoke() ?? true;
        _hotkey.Enabled = owned;
        _hotkey.Text = LayoutSwitcher.HotkeyInEffect(settings) ?? "";
        _note.Text = !owned
            ? L.T("LayoutKeeper is running too, so the hotkeys are left to it.")
            : LayoutSwitcher.Problem(settings, _service.Layouts.LoadAll()) ?? "";
    }

    /// <summary>The keys pressed in the box become the LK Hotkey; Delete clears it.</summary>
    private void HotkeyKeyDown(object? sender, KeyEventArgs e)
    {
        e.SuppressKeyPress = true;
        string? chosen;
        if (e.Modifiers == Keys.None && e.KeyCode is Keys.Delete or Keys.Back)
        {
            chosen = null;
        }
        else
        {
            var modifiers = (e.Control ? HotkeyModifiers.Ctrl : 0) | (e.Alt ? HotkeyModifiers.Alt : 0) | (e.Shift ? HotkeyModifiers.Shift : 0);
            var hotkey = new Hotkey(modifiers, (int)e.KeyCode);
            // Until a key that isn't a modifier comes, there's nothing to take.
            if (!hotkey.IsValid)
            {
                return;
            }
            chosen = hotkey.ToString();
        }

        var store = new SettingsStore();
        var previous = store.Load().SwitcherHotkey;
        if (chosen is not null && _service.Layouts.LoadAll().FirstOrDefault(l => l.Hotkey == chosen) is { } taken)
        {
            ShowHotkey();
            _note.Text = L.T("{0} already restores \"{1}\". Choose a different hotkey.", chosen, taken.Name);
            return;
        }
        // A cleared box is kept as empty, so the default doesn't come back.
        store.Save(store.Load() with { SwitcherHotkey = chosen ?? "" });
        if (chosen is not null && ReloadHotkeys?.Invoke().Contains(chosen) == true)
        {
            store.Save(store.Load() with { SwitcherHotkey = previous });
            ReloadHotkeys();
            ShowHotkey();
            _note.Text = L.T("{0} is already used by another app. Choose a different hotkey.", chosen);
            return;
        }
        if (chosen is null)
        {
            ReloadHotkeys?.Invoke();
        }
        AppLog.Info($"LK Hotkey: {chosen ?? "none"}");
        ShowHotkey();
    }
}
