using LayoutKeeper.Core;

namespace LayoutKeeper.App;

/// Asks a user on a shared computer for their passcode, with a wait after too many wrong tries.
internal sealed class PasscodePrompt : SmallDialog
{
    // One checker per profile, for the whole session: the lockout counts what you've tried, not what a fresh prompt remembers.
    private static readonly Dictionary<string, PasscodeCheck> Checks = [];

    /// <summary>
    /// The lock guards the shared dictionary; the first request for a profile creates and keeps its
    /// checker.
    /// </summary>
    public static PasscodeCheck CheckFor(UserProfile user)
    {
        lock (Checks) return Checks.TryGetValue(user.Id, out var check) ? check : Checks[user.Id] = new PasscodeCheck();
    }

    private readonly UserProfile _user;
    private readonly PasscodeCheck _check;
    private readonly TextBox _box;
    private readonly Label _wrong;
    private readonly ThemedButton _ok;
    private readonly System.Windows.Forms.Timer _tick = new() { Interval = 250 };

    /// Asks for the passcode and says yes when it's right. A user without a passcode is let through.
    public static bool Ask(IWin32Window? owner, UserStore users, UserProfile user)
    {
        if (!user.HasPasscode) return true;

        using var dialog = new PasscodePrompt(users, user);
        // With no owner the prompt could open behind other windows, so it is raised and activated
        // when shown.
        if (owner is null) { dialog.TopMost = true; dialog.Shown += (_, _) => dialog.Activate(); }
        return dialog.ShowDialog(owner) == DialogResult.OK;
    }

    private void ShowWait()
    {
        var wait = _check.WaitLeft;
        // The box and OK stay disabled for as long as the lockout wait lasts.
        _ok.Enabled = _box.Enabled = wait == TimeSpan.Zero;
        if (wait > TimeSpan.Zero)
            _wrong.Text = WaitText(wait);
        else if (_wrong.Tag is "wait")
            _wrong.Text = "";
        _wrong.Tag = wait > TimeSpan.Zero ? "wait" : null;
    }

    /// <summary>
    /// At a minute or more this shows minutes and seconds, e.g. 90 s gives "1:30 min"; below that,
    /// seconds are rounded up, so 0.2 s shows "1 s".
    /// </summary>
    public static string WaitText(TimeSpan wait)
        => L.T("Too many tries. Try again in {0}.", wait >= TimeSpan.FromMinutes(1) ? L.T("{0}:{1:00} min", (int)wait.TotalMinutes, wait.Seconds) : L.T("{0} s", (int)Math.Ceiling(wait.TotalSeconds)));

    private void Check()
    {
        switch (_check.TryPasscode(_box.Text, _user.Passcode!))
        {
            case UnlockResult.Unlocked:
                DialogResult = DialogResult.OK;
                Close();
                return;
            case UnlockResult.Wrong:
                AppLog.Info($"User: wrong passcode for \"{_user.Name}\" ({_check.WrongTries} in a row)");
                _wrong.Text = L.T("That's not the passcode.");
                break;
        }
        // Any result other than Unlocked, including a lockout, clears the box and refreshes the
        // wait state.
        _box.Clear();
        ShowWait();
        if (_box.Enabled) _box.Focus();
    }

    private PasscodePrompt(UserStore users, UserProfile user)
        : base($"{"\uE72E"} LayoutKeeper")
    {
        (_user, _) = (user, _check = CheckFor(user));
        Icon = AppIcon.Lock;

        AddText(L.T("Type {0}'s passcode to continue. We ask because LayoutKeeper is on a shared computer.", user.Name));
        _box = AddSecretBox(L.T("Passcode"));
        _wrong = new Label { AutoSize = true, ForeColor = Theme.Danger, Margin = new Padding(0, 0, 0, 4) };

        if (user.Recovery is not null)
        {
            var forgot = new LinkLabel { Text = L.T("Forgot it?"), AutoSize = true, Margin = new Padding(0, 0, 0, 8) };
            // A successful recovery also unlocks, so this prompt closes with OK as well.
            forgot.LinkClicked += (_, _) => { if (RecoveryPrompt.Ask(this, users, _user)) { DialogResult = DialogResult.OK; Close(); } };
            Body.Controls.Add(forgot);
        }

        Body.Controls.Add(_wrong);
        _ok = AddButton(L.T("OK"), primary: true);
        _ok.Click += (_, _) => Check();
        AcceptButton = _ok;

        // Ticking every 250 ms counts the wait down and re-enables input once it is over.
        _tick.Tick += (_, _) => ShowWait();
        ShowWait();
        _tick.Start();

        Finish();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _tick.Dispose();
        base.Dispose(disposing);
    }

    /// Brings any open passcode prompt to the front, so it doesn't hide behind another window while it waits for the passcode.
    public static void BringOpenOneForward()
    {
        // Every open prompt is raised, for whichever profile it belongs to.
        foreach (var prompt in Application.OpenForms.OfType<PasscodePrompt>())
        {
            if (prompt.WindowState == FormWindowState.Minimized) prompt.WindowState = FormWindowState.Normal;
            prompt.TopMost = true;
            prompt.Activate();
        }
    }
};
