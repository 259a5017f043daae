/*
 * Tells the user that their trial or license has ended and offers three choices: buy or renew,
 * enter a key, or dismiss. licenseEnded only switches the wording of the window title, heading,
 * message and main button. Buy and key entry close the form and then raise an event, so the
 * purchase or key entry itself is handled by whoever subscribes.
 */
using LayoutKeeper.Core;

namespace LayoutKeeper.App;

/// Shown when the trial or the license is over, instead of restoring your layouts.
internal sealed class TrialEndedForm : Form
{
    private const int TextWidth = 420;

    public event Action? BuyClicked;
    public event Action? EnterKeyClicked;

    public TrialEndedForm(bool licenseEnded = false)
    {
        // Layout is held back while the controls are built, then run once by PerformLayout at the
        // end.
        SuspendLayout();
        AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = licenseEnded ? L.T("License ended") : L.T("Trial Version ended");
        Icon = AppIcon.Window;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        TopMost = true;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(20, 16, 20, 14);

        var title = new Label
        {
            Text = licenseEnded ? L.T("Your license has ended") : L.T("Your Trial Version has ended"), Font = _heading, AutoSize = true,
            MaximumSize = new System.Drawing.Size(TextWidth, 0),
            Margin = new Padding(0, 0, 0, 8)
        };
        var message = new Label
        {
            Text = licenseEnded
                ? L.T("Thanks for using LayoutKeeper. Renew your license to keep restoring your layouts.")
                : L.T("Thanks for trying LayoutKeeper. Buy a license to keep restoring your layouts."),
            AutoSize = true,
            MaximumSize = new System.Drawing.Size(TextWidth, 0),
            Margin = new Padding(0, 0, 0, 12)
        };
        // Two columns: an icon glyph on the left and the wrapped text on the right.
        var reassurance = new TableLayoutPanel { ColumnCount = 2, RowCount = 1, AutoSize = true, Margin = Padding.Empty };
        reassurance.Controls.Add(new Label
        {
            Text = SideNav.Icon(0xE73E), Font = SideNav.IconFont(16), ForeColor = Theme.Accent, AutoSize = true,
            Margin = new Padding(0, 2, 8, 0)
        }, 0, 0);
        reassurance.Controls.Add(new Label
        {
            Text = L.T("You haven't lost anything. All your layout information is saved, so you can pick up exactly where you left off."),
            AutoSize = true,
            MaximumSize = new System.Drawing.Size(TextWidth - 26 - 8, 0),
            Margin = Padding.Empty
        }, 1, 0);

        var buyNow = new ThemedButton(licenseEnded ? L.T("Renew") : L.T("Buy now"), primary: true) { MinimumSize = new System.Drawing.Size(100, 0) };
        buyNow.Click += (_, _) =>
        {
            // The form closes before the event is raised, so subscribers run with it already
            // closing.
            Close();
            BuyClicked?.Invoke();
        };

        var notNow = new ThemedButton(L.T("Not now"), primary: false) { DialogResult = DialogResult.Cancel };
        // A button's DialogResult only closes a form shown with ShowDialog, so Close also covers a
        // form shown modelessly. CancelButton makes Esc act like Not now.
        notNow.Click += (_, _) => Close();
        CancelButton = notNow;

        var enterKey = new ThemedButton(L.T("Enter license key..."), primary: false);
        enterKey.Click += (_, _) =>
        {
            Close();
            EnterKeyClicked?.Invoke();
        };

        // Enter buys, and focus starts on the buy button once the form appears.
        AcceptButton = buyNow;
        Shown += (_, _) => buyNow.Focus();

        // With wrapping off, all three buttons stay on one row. Right-to-left with this add order
        // shows Buy now, Enter license key... and Not now from left to right.
        var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Fill, WrapContents = false, Margin = new Padding(0, 18, 0, 0) };
        buttons.Controls.Add(notNow);
        buttons.Controls.Add(enterKey);
        buttons.Controls.Add(buyNow);

        var body = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, Dock = DockStyle.Fill, Controls = { title, message, reassurance, buttons } };
        Controls.Add(body);
        ResumeLayout(performLayout: false);
        PerformLayout();

        Theme.ApplyWindow(this);
    }

    /// <summary>
    /// Only the heading font is owned here; it is created with the form, so it is disposed with it.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _heading.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Field initializers run before the constructor body, so this font already exists when the
    /// title label uses it.
    /// </summary>
    private readonly Font _heading = AppFonts.Heading(15);
};
