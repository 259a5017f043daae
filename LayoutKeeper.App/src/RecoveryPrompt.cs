/*
 * Removes a forgotten passcode once the user proves who they are with the recovery code saved at
 * setup or with a code emailed to them. The dialog's own PasscodeCheck both issues the emailed
 * code and checks whatever is typed. On success the store's passcode is set to null and the dialog
 * closes with OK, which the passcode prompt then treats as unlocked. Sending runs asynchronously
 * on the UI thread, and the dialog can be closed while it waits.
 */
using System.Net.Http;
using LayoutKeeper.Core;

namespace LayoutKeeper.App;

/// For someone who's forgotten their passcode: the recovery code from setting one removes it so they can
/// set a new one. A code can also be emailed to the saved address.
internal sealed class RecoveryPrompt : SmallDialog
{
    /// <summary>
    /// Resolved as a relative URI against the website, so the base's last path segment is replaced
    /// unless the base ends with a slash.
    /// </summary>
    private static Uri Endpoint() => new(ProductInfo.Website, "api/lock-code");

    public static bool Ask(IWin32Window? owner, UserStore users, UserProfile user)
    {
        using var dialog = new RecoveryPrompt(users, user);
        return dialog.ShowDialog(owner) == DialogResult.OK;
    }

    private readonly TextBox _box;
    private readonly Label _message;

    private RecoveryPrompt(UserStore users, UserProfile user)
        : base($"{"\uE8C8"} {L.T("Forgot your passcode?")}")
    {
        // A fresh check for each opening of the dialog. The emailed code lives in this object, so
        // it only counts within this dialog, and wrong tries here don't add to the passcode
        // prompt's shared per-profile counter.
        var check = new PasscodeCheck();
        // The profile's own address wins over the store-wide one. When both are null the send
        // button stays hidden, and that is what keeps email! below non-null.
        var email = user.Email ?? users.Email;
        var hint = PasscodeRecovery.MaskEmail(email ?? "");

        AddText(L.T("Type the recovery code you were shown when you set a passcode. That works here, and it logs you in at the same time. Otherwise, we can email a code to {0}.", hint), soft: true);
        _box = AddSecretBox(L.T("Recovery code"));
        _message = new Label { AutoSize = true, MaximumSize = new System.Drawing.Size(400, 0), ForeColor = Theme.Danger, Margin = new Padding(0, 0, 0, 4) };

        void Recover()
        {
            // user.Recovery must be non-null here; the passcode prompt only offers this dialog
            // when it is. Any result other than Recovered falls through to the error message.
            switch (check.TryRecovery(_box.Text, user.Recovery!))
            {
                case UnlockResult.Recovered:
                    users.SetPasscode(user.Id, null);
                    AppLog.Info($"User: \"{user.Name}\" removed their passcode with a recovery code");
                    // With several profiles the message names whose passcode was removed.
                    ThemedMessage.Show(this,
                        users.HasSeveral
                            ? L.T("{0}'s passcode is removed. Set a new one in Settings > Settings.", user.Name)
                            : L.T("The passcode is removed. Set a new one in Settings > Settings."),
                        "LayoutKeeper", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    DialogResult = DialogResult.OK;
                    Close();
                    break;
                default:
                    AppLog.Info($"User: wrong recovery code for \"{user.Name}\"");
                    _message.Text = L.T("That code doesn't work.");
                    _box.SelectAll();
                    _box.Focus();
                    break;
            }
        }

        var send = new ThemedButton(L.T("Email me a code"), primary: false);
        send.Visible = email is not null;
        send.Click += async (_, _) =>
        {
            // Disabled during the send so repeated clicks can't start overlapping requests; it is
            // enabled again once the send finishes.
            send.Enabled = false;
            _message.Text = L.T("Sending...");
            var code = check.NewEmailCode();
            string? error;
            using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) })
                error = await PasscodeRecovery.SendEmailCodeAsync(http, Endpoint(), email!, code);
            AppLog.Info(error == null ? "User: a passcode code was emailed" : $"User: couldn't email a passcode code: {error}");
            // The send can take up to the 20-second timeout. If the dialog was closed in the
            // meantime, its controls are disposed, so nothing more is touched.
            if (IsDisposed) return;
            // error is null on success, so this shows either the failure text or the code's
            // lifetime; the (int) cast drops any partial minute.
            _message.Text = error ?? L.T("A code is on its way to {0}. It works for {1} minutes.", hint, (int)PasscodeRecovery.EmailCodeLasts.TotalMinutes);
            send.Text = L.T("Send another");
            send.Enabled = true;
            _box.Focus();
        };

        Body.Controls.Add(send);
        Body.Controls.Add(_message);

        AddButton(L.T("Cancel"), DialogResult.Cancel);
        var ok = AddButton(L.T("OK"), primary: true);
        ok.Click += (_, _) => Recover();
        AcceptButton = ok;

        Finish();
    }
};
