/*
 * Holds the dialogs behind user and passcode management, and the Users screen that ties them
 * together. UsersForm lists every stored user with per-row actions. Renaming, changing or removing
 * a passcode, or removing someone other than the current user goes through a passcode check first,
 * and switching always does. Each change writes to UserStore, rebuilds the list and raises
 * Changed. NewPasscodeDialog only validates input; its Run method writes to the store after the
 * dialog closes and passes the returned recovery code to RecoveryCodeDialog. Switching itself is
 * left to the owner through SwitchAfter.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using LayoutKeeper.Core;

namespace LayoutKeeper.App;

/// <summary>
/// Changing a passcode (row and switcher). Typing the current passcode first is the caller's job.
/// </summary>
internal sealed class NewPasscodeDialog : SmallDialog
{
    private readonly TextBox _first;
    private readonly TextBox _second;
    private readonly TextBox _email;
    private readonly Label _problem;

    private NewPasscodeDialog(UserProfile user, bool several)
        : base(several ? L.T("Passcode for {0}", user.Name) : L.T("LayoutKeeper passcode"))
    {
        AddText(several
            ? L.T("With a passcode, others can't open {0}'s Settings, change {0}'s layouts or switch to {0}. Layouts still come back at sign-in and with hotkeys.", user.Name)
            : L.T("With a passcode, nobody else can open Settings, save, change or delete layouts, or exit LayoutKeeper. Layouts still come back at sign-in, with hotkeys and from the menu."), true);
        AddText(L.T("New passcode (at least {0} letters or numbers):", UserStore.MinimumPasscode));
        _first = AddSecretBox("New passcode");
        AddText(L.T("Type it again:"));
        _second = AddSecretBox("Passcode again");
        AddText(L.T("Recovery email (optional): if the passcode is forgotten, a code can be sent here."));
        _email = new TextBox { Width = 260, Text = user.Email ?? "", AccessibleName = "Recovery email", Margin = new Padding(0, 2, 0, 6) };
        Body.Controls.Add(_email);
        _problem = AddText("");
        _problem.ForeColor = Theme.Accent;

        // DialogResult.None keeps this button from closing the dialog by itself; the handler sets
        // OK only after every check passes, so a failed check leaves the dialog open with the
        // message in _problem.
        var set = AddButton(L.T("Set passcode"), DialogResult.None, true);
        set.Click += (_, _) =>
        {
            string email = _email.Text.Trim();
            // Length is measured on the trimmed text, so "  abc  " counts as three; the match
            // check below and the value stored by Run use the text as typed.
            if (_first.Text.Trim().Length < UserStore.MinimumPasscode)
            {
                _problem.Text = L.T("Use at least {0} letters or numbers.", UserStore.MinimumPasscode);
                return;
            }
            if (_first.Text != _second.Text)
            {
                _problem.Text = L.T("The two don't match.");
                return;
            }
            // An empty email is allowed; only a non-empty one must pass LooksLikeEmail.
            if (email.Length > 0 && !PasscodeRecovery.LooksLikeEmail(email))
            {
                _problem.Text = L.T("That doesn't look like an email address.");
                return;
            }
            DialogResult = DialogResult.OK;
            Close();
        };
        CancelButton = AddButton(L.T("Cancel"), DialogResult.Cancel);
        AcceptButton = set;
        Finish();
    }

    /// <summary>Shows the fields and then the recovery code. True if changed.</summary>
    public static bool Run(IWin32Window? owner, UserStore users, UserProfile user)
    {
        // HasSeveral is read once and decides both the dialog wording and which recovery-code
        // wording is shown.
        bool several = users.HasSeveral;
        using var dialog = new NewPasscodeDialog(user, several);
        if (dialog.ShowDialog(owner) != DialogResult.OK) return false;
        // The store is written only after OK, so cancelling changes nothing; SetPasscode returns
        // the recovery code shown below.
        string code = users.SetPasscode(user.Id, dialog._first.Text);
        // The email box is written on every successful run, whether it is empty or not.
        users.SetEmail(user.Id, dialog._email.Text);
        AppLog.Info($"User: \"{user.Name}\" set a passcode, {(dialog._email.Text.Trim().Length == 0 ? "no" : "with a")} recovery email");
        if (several) RecoveryCodeDialog.Show(owner, user, code);
        else RecoveryCodeDialog.Show(owner,
            L.T("If you ever forget your LayoutKeeper passcode, this code removes it. Keep it somewhere safe: it won't be shown again."),
            L.T("Recovery code for your LayoutKeeper passcode:"), code);
        return true;
    }
}

internal sealed class RecoveryCodeDialog : SmallDialog
{
    private RecoveryCodeDialog(string explanation, string printLine, string code) : base(L.T("Recovery code"))
    {
        AddText(explanation);
        // Read-only, and selectable so it can be copied as well as read.
        Body.Controls.Add(new TextBox
        {
            Text = code, ReadOnly = true, Width = 260, AccessibleName = "Recovery code",
            Font = AppFonts.Heading(14), TextAlign = HorizontalAlignment.Center,
            Margin = new Padding(0, 6, 0, 6)
        });
        AcceptButton = AddButton(L.T("Done"), DialogResult.OK, true);
        // Print and Copy use DialogResult.None, so the dialog stays open; only Done closes it.
        AddButton(L.T("Print"), DialogResult.None).Click += (_, _) => Print(printLine, code);
        // Clipboard.SetText throws ExternalException when the clipboard can't be opened; the copy
        // is then skipped without a message.
        AddButton(L.T("Copy"), DialogResult.None).Click += (_, _) => { try { Clipboard.SetText(code); } catch (ExternalException) { } };
        Finish();
    }

    private static void Print(string printLine, string code)
    {
        // The text goes to a fixed file name in the temp folder, so each print overwrites the
        // previous file.
        string path = Path.Combine(Path.GetTempPath(), "LayoutKeeper recovery code.txt");
        File.WriteAllText(path, "LayoutKeeper\r\n\r\n" + printLine + "\r\n\r\n    " + code + "\r\n");
        // The shell's print verb sends the file to the default printer; if that throws
        // Win32Exception, the file is opened with its default program instead so it can be printed
        // from there.
        try { Process.Start(new ProcessStartInfo(path) { Verb = "print", UseShellExecute = true })?.Dispose(); }
        catch (Win32Exception) { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true })?.Dispose(); }
    }

    /// <summary>
    /// Per-user wording for the several-users case; it fills in the name and forwards to the
    /// general overload.
    /// </summary>
    public static void Show(IWin32Window? owner, UserProfile user, string code) =>
        Show(owner, L.T("If {0}'s passcode is ever forgotten, this code removes it. Keep it somewhere safe: it won't be shown again.", user.Name),
            L.T("Recovery code for {0}'s passcode:", user.Name), code);

    public static void Show(IWin32Window? owner, string explanation, string printLine, string code)
    {
        using var dialog = new RecoveryCodeDialog(explanation, printLine, code);
        dialog.ShowDialog(owner);
    }
}

/// <summary>Adding a user asks for a name and whether to copy the current user's layouts.</summary>
internal sealed class AddUserDialog : SmallDialog
{
    private readonly TextBox _name;
    private readonly ThemedCheck _copy;
    private readonly Label _problem;

    /// <summary>
    /// Read by the caller after OK; surrounding spaces are dropped.
    /// </summary>
    public string UserName => _name.Text.Trim();
    public bool CopyLayouts => _copy.Checked;

    public AddUserDialog(UserStore users, UserProfile current) : base(L.T("Add a user"))
    {
        AddText(L.T("Each person gets their own layouts and their own Settings."));
        AddText(L.T("Name:"));
        _name = AddBox("", L.T("Name"));
        _copy = new ThemedCheck(L.T("Start from {0}'s layouts", current.Name)) { Margin = new Padding(0, 6, 0, 6) };
        Body.Controls.Add(_copy);
        _problem = AddText("");
        _problem.ForeColor = Theme.Accent;

        var add = AddButton(L.T("Add user"), DialogResult.None, true);
        add.Click += (_, _) =>
        {
            // CheckName returns null when the name is acceptable, otherwise the message to show;
            // Rename passes the user's own id where this passes null.
            string problem = users.CheckName(_name.Text, null);
            if (problem != null) { _problem.Text = problem; return; }
            DialogResult = DialogResult.OK;
            Close();
        };
        CancelButton = AddButton(L.T("Cancel"), DialogResult.Cancel);
        AcceptButton = add;
        Finish();
    }
}

/// <summary>
/// The Users screen: add, switch, rename, passcode, remove.
/// </summary>
internal sealed class UsersForm : SmallDialog
{
    private readonly UserStore _users;
    private readonly FlowLayoutPanel _rows = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false };
    private readonly ThemedCheck _askAtSignIn;

    /// <summary>Fired after a change, so the owner can reload.</summary>
    public event Action? Changed;

    /// <summary>
    /// The user chosen to switch to, if any.
    /// </summary>
    public UserProfile? SwitchAfter { get; private set; }

    public UsersForm(UserStore users) : base(L.T("Users"))
    {
        _users = users;
        AddText(L.T("Each person can have their own layouts on this PC. A passcode keeps others from changing them."), true);
        var add = new ThemedButton(L.T("Add a user..."), false) { Margin = new Padding(0, 4, 0, 4) };
        add.Click += (_, _) => AddUser();
        Body.Controls.Add(add);
        Body.Controls.Add(_rows);
        _askAtSignIn = new ThemedCheck(L.T("Ask who's using this PC after signing in to Windows"));
        _askAtSignIn.CheckedChanged += (_, _) =>
        {
            // Fill sets Checked from the file, which raises this handler when the value differs
            // and writes that same stored value back.
            _users.SetAskAtSignIn(_askAtSignIn.Checked);
            AppLog.Info("Users: ask at sign-in " + (_askAtSignIn.Checked ? "on" : "off"));
        };
        Body.Controls.Add(_askAtSignIn);
        AddText(L.T("Each user is one activation of the license. The passcode keeps hands off; it doesn't encrypt anything."), true);
        // Close is both Accept and Cancel, so Enter and Escape each dismiss the screen with OK.
        CancelButton = AcceptButton = AddButton(L.T("Close"), DialogResult.OK, true);
        Finish();
        // Fill runs after the check box handler is attached and after Finish.
        Fill();
    }

    private void Fill()
    {
        UsersFile file = _users.Load();
        _askAtSignIn.Checked = file.AskAtSignIn;
        // Asking at sign-in needs two or more users, so the box is disabled when there is only
        // one.
        _askAtSignIn.Enabled = file.Users.Count > 1;
        _rows.SuspendLayout();
        // The controls are copied to a list first, because disposing a control removes it from
        // _rows.Controls while it is being enumerated.
        foreach (Control old in _rows.Controls.Cast<Control>().ToList()) old.Dispose();
        foreach (UserProfile user in file.Users)
        {
            bool current = user.Id == file.Current;
            var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 0, 0, 4) };
            // Width and height go through LogicalToDeviceUnits so rows keep their size at any
            // display scaling; the current user is bold with a suffix, and a lock mark shows a
            // passcode.
            var label = new Label
            {
                Text = user.Name + (current ? "  " + L.T("(using it now)") : "") + (user.HasPasscode ? "  🔒" : ""),
                AutoSize = false, Width = this.LogicalToDeviceUnits(230), Height = this.LogicalToDeviceUnits(30), TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
                Font = current ? new Font(Font, FontStyle.Bold) : Font, AccessibleName = "User " + user.Name
            };
            row.Controls.Add(label);
            if (!current) row.Controls.Add(RowButton(L.T("Switch to"), () => SwitchTo(user)));
            row.Controls.Add(RowButton(L.T("Rename..."), () => Rename(user)));
            row.Controls.Add(RowButton(user.HasPasscode ? L.T("Change passcode...") : L.T("Set passcode..."), () => SetPasscode(user)));
            if (user.HasPasscode) row.Controls.Add(RowButton(L.T("Remove passcode"), () => RemovePasscode(user)));
            // The current user gets no Switch to or Remove button, and the user with id "main"
            // gets no Remove button.
            if (user.Id != "main" && !current) row.Controls.Add(RowButton(L.T("Remove"), () => Remove(user)));
            _rows.Controls.Add(row);
        }
        Theme.ApplyTo(_rows);
        _rows.ResumeLayout(true);
    }

    private ThemedButton RowButton(string text, Action click)
    {
        var button = new ThemedButton(text, false) { Margin = new Padding(6, 0, 0, 0) };
        // BeginInvoke runs the action after this Click event returns; the actions may call Fill,
        // which disposes this button, or SwitchTo, which closes the form.
        button.Click += (_, _) => BeginInvoke(click);
        return button;
    }

    /// <summary>
    /// True when a change to <paramref name="user"/>'s settings is allowed: it is the current
    /// user, or its passcode was typed.
    /// </summary>
    private bool MayChange(UserProfile user)
    {
        // The current user is let through without a prompt; for anyone else the result of
        // PasscodePrompt.Ask decides.
        return user.Id == _users.Load().Current || PasscodePrompt.Ask(this, _users, user);
    }

    private void AddUser()
    {
        UserProfile current = _users.Current;
        using var dialog = new AddUserDialog(_users, current);
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // The current user's id is passed as the copy source only when the box is checked,
        // otherwise null.
        UserProfile user = _users.Add(dialog.UserName, dialog.CopyLayouts ? current.Id : null);
        AppLog.Info("Users: added \"" + user.Name + "\"" + (dialog.CopyLayouts ? ", with a copy of \"" + current.Name + "\"'s layouts" : ""));
        Fill();
        // Fill and Changed run before the switch offer, so the new user is listed and the owner
        // can reload even if the answer is No.
        Changed?.Invoke();
        if (ThemedMessage.Show(this, L.T("Switch to {0} now?", user.Name), "LayoutKeeper", MessageBoxButtons.YesNo,
                MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) == DialogResult.Yes)
            SwitchTo(user);
    }

    private void SwitchTo(UserProfile user)
    {
        // Every target goes through PasscodePrompt here, including a user just added by AddUser.
        if (!PasscodePrompt.Ask(this, _users, user)) return;
        // The profile is looked up again by id instead of keeping the row's captured object; the
        // owner reads SwitchAfter after the form closes.
        SwitchAfter = _users.Find(user.Id);
        Close();
    }

    private void Rename(UserProfile user)
    {
        if (!MayChange(user)) return;
        using var dialog = new TextPromptDialog(L.T("Rename user"), L.T("New name:"), user.Name, Array.Empty<string>(), L.T("Rename"), false);
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // The name is checked after the prompt closes, so a bad name shows a warning and the
        // rename is dropped without reopening the prompt.
        string problem = _users.CheckName(dialog.Value, user.Id);
        if (problem != null) 
        { 
            ThemedMessage.Show(this, problem, "LayoutKeeper", MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
            return; 
        }
        _users.Rename(user.Id, dialog.Value);
        AppLog.Info($"Users: renamed \"{user.Name}\" to \"{dialog.Value}\"");
        Fill();
        Changed?.Invoke();
    }

    private void SetPasscode(UserProfile user)
    {
        if (!MayChange(user)) return;
        if (NewPasscodeDialog.Run(this, _users, user)) { Fill(); Changed?.Invoke(); }
    }

    private void RemovePasscode(UserProfile user)
    {
        if (!MayChange(user)) return;
        _users.SetPasscode(user.Id, null);
        AppLog.Info("Users: \"" + user.Name + "\" has no passcode now");
        Fill();
        Changed?.Invoke();
    }

    private void Remove(UserProfile user)
    {
        // The license check comes before the passcode prompt and the confirmation, so a removal
        // that would be refused asks for neither.
        if (_users.HasLicense(user.Id))
        {
            ThemedMessage.Show(this,
                L.T("{0} has a license activated on this PC. Switch to {0} and remove it in License Info first, so the activation is freed.", user.Name),
                "LayoutKeeper", MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
            return;
        }
        if (!MayChange(user)) return;
        if (ThemedMessage.Show(this, L.T("Remove {0} and all of their layouts? This can't be undone.", user.Name), "LayoutKeeper", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1) != DialogResult.Yes)
            return;
        _users.Remove(user.Id);
        AppLog.Info("Users: removed \"" + user.Name + "\"");
        Fill();
        Changed?.Invoke();
    }
}
