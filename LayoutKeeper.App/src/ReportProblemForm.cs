using LayoutKeeper.Core;
using LayoutKeeper.Core.Licensing;

namespace LayoutKeeper.App;

/// <summary>
/// Sends a problem report: what went wrong in the user's words, an address for the answer, and the
/// diagnostic report, which is shown before it goes.
/// </summary>
internal sealed class ReportProblemForm : SmallDialog
{
    private static Uri Endpoint() => new(ProductInfo.Website, "api/report");

    /// <summary>The menu item that opens it, the same in the tray and in Settings.</summary>
    public static string MenuText => L.T("Report a problem...");

    /// <summary>The diagnostic report of the app as it runs now.</summary>
    public static string Gather(LayoutService service, UserStore users, ILicensing licensing) =>
        DiagnosticReport.Gather(service, users.Load().Users.Count, UpdateFlow.Current.ToString(3),
            typeof(ReportProblemForm).Assembly.GetName().Version?.ToString() ?? "", licensing.Status.Describe());

    public ReportProblemForm(string report) : base(L.T("Report a problem"))
    {
        AddText(L.T("What happened? What did you expect?"));
        var message = new TextBox { Multiline = true, Width = 420, Height = 100, ScrollBars = ScrollBars.Vertical, AccessibleName = "Message", Margin = new Padding(0, 2, 0, 6) };
        Body.Controls.Add(message);
        AddText(L.T("Your email, for the answer:"));
        var email = AddBox("", L.T("Email"));
        AddText(L.T("This report goes with it. Paths and your user name are hidden."), soft: true);
        Body.Controls.Add(new TextBox
        {
            Text = report, ReadOnly = true, Multiline = true, Width = 420, Height = 140,
            ScrollBars = ScrollBars.Vertical, AccessibleName = "Report", Margin = new Padding(0, 2, 0, 6),
        });
        var status = AddText("");

        var send = AddButton(L.T("Send"), primary: true);
        CancelButton = AddButton(L.T("Cancel"), DialogResult.Cancel);
        send.Click += async (_, _) =>
        {
            if (message.Text.Trim().Length == 0)
            {
                status.Text = L.T("Write a few words about what happened.");
                return;
            }
            send.Enabled = false;
            status.Text = L.T("Sending...");
            string? error;
            using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) })
            {
                error = await DiagnosticReport.SendAsync(http, Endpoint(), message.Text.Trim(), email.Text.Trim(), report,
                    UpdateFlow.Current.ToString(3));
            }
            AppLog.Info(error is null ? "Report a problem: sent" : $"Report a problem: not sent: {error}");
            // The window may have been closed while it was sending.
            if (IsDisposed)
            {
                return;
            }
            if (error is null)
            {
                ThemedMessage.Show(this, L.T("Thank you. Your report was sent."), L.T("Report a problem"));
                DialogResult = DialogResult.OK;
                Close();
                return;
            }
            status.Text = error;
            send.Enabled = true;
        };
        Finish();
    }
}
