/*
 * Shows a settings card for the current user's own passcode: one button sets or changes it through
 * NewPasscodeDialog, another clears it, and two labels describe the state and what a passcode
 * blocks. The store is fetched through the delegate on every click and every Reload. Each change
 * made here is followed by Reload, which also runs once the window handle exists.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using LayoutKeeper.Core;

namespace LayoutKeeper.App;

/// <summary>
/// The current user's passcode: set, change or remove it.
/// </summary>
internal sealed class PasscodeBox : Card
{
    private readonly Func<UserStore> _users;
    private readonly ThemedButton _set = new ThemedButton(L.T("Set passcode..."), false);
    private readonly ThemedButton _remove = new ThemedButton(L.T("Remove passcode"), false);
    private readonly Label _status = new Label { AutoSize = true, MaximumSize = new Size(395, 0), ForeColor = Theme.SoftText, Margin = new Padding(8, 7, 3, 3) };
    private readonly Label _explain = new Label { AutoSize = true, MaximumSize = new Size(560, 0), ForeColor = Theme.SoftText, Margin = new Padding(3, 8, 3, 3) };

    public PasscodeBox(Func<UserStore> users) : base("")
    {
        _users = users;
        Text = L.T("LayoutKeeper passcode");
        var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
        row.Controls.AddRange(new Control[] { _set, _remove, _status });
        var column = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, Dock = DockStyle.Fill, Padding = new Padding(2) };
        column.Controls.AddRange(new Control[] { row, _explain });
        Controls.Add(column);
        // Reload only when Run reports a change; a cancelled dialog leaves the card as it was.
        _set.Click += (_, _) => { var store = _users(); if (NewPasscodeDialog.Run(FindForm(), store, store.Current)) Reload(); };
        _remove.Click += (_, _) =>
        {
            var store = _users();
            UserProfile user = store.Current;
            // A null passcode clears it. Reload shows this button only while the user has a
            // passcode.
            store.SetPasscode(user.Id, null);
            AppLog.Info("User: \"" + user.Name + "\" removed their passcode");
            Reload();
        };
        HandleCreated += (_, _) => Reload();
    }
    
    /// <summary>Fills the fields from the current user. Called when the handle is created.</summary>
    public void Reload()
    {
        UserStore store = _users();
        UserProfile current = store.Current;
        bool several = store.HasSeveral;
        _set.Text = current.HasPasscode ? L.T("Change passcode...") : L.T("Set passcode...");
        _remove.Visible = current.HasPasscode;
        // The status has three cases: no passcode gives a warning, a passcode with an address that
        // passes LooksLikeEmail shows that address, and any other passcode says there is no
        // recovery email.
        _status.Text = !current.HasPasscode ? L.T("No passcode: anyone at this PC can change your layouts and settings.")
            : PasscodeRecovery.LooksLikeEmail(current.Email) ? L.T("Recovery email: {0}", current.Email) : L.T("No recovery email.");
        // The explanation names the user only when the store holds several users.
        _explain.Text = several
            ? L.T("With a passcode, others can't open {0}'s Settings, change {0}'s layouts or switch to {0}. Layouts still come back at sign-in and with hotkeys.", current.Name)
            : L.T("With a passcode, nobody else can open Settings, save, change or delete layouts, or exit LayoutKeeper. Layouts still come back at sign-in, with hotkeys and from the menu.");
    }
}
