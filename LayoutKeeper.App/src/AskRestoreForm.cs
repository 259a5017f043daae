using LayoutKeeper.Core;

namespace LayoutKeeper.App;

/// <summary>A small window beside the tray that asks whether to restore, and works alone, without
/// the app window having to be open underneath it. Closes on its own a minute later.</summary>
internal sealed class AskRestoreForm : Form
{
    /// <summary>How long the ask waits before giving up.</summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromMinutes(1);

    /// <summary>
    /// Set in CreateParams so the window is on top from creation, without activating it as setting
    /// TopMost could.
    /// </summary>
    private const int WS_EX_TOPMOST = 0x8;

    public event Action? RestoreClicked;

    /// <summary>
    /// Timeout is declared above this field, so it is set when the interval is computed: sixty
    /// thousand milliseconds.
    /// </summary>
    private readonly System.Windows.Forms.Timer _timeout = new() { Interval = (int)Timeout.TotalMilliseconds };

    public AskRestoreForm(string message)
    {
        SuspendLayout();
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = "LayoutKeeper";
        Icon = AppIcon.Window;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.Manual;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(12);

        ThemedButton restore = new(L.T("Restore"), primary: true) { MinimumSize = new Size(90, 0) };
        ThemedButton cancel = new(L.T("Not now"), primary: false) { DialogResult = DialogResult.Cancel, MinimumSize = new Size(90, 0) };
        // Closes first, so the restore runs with the ask already gone and cannot be answered
        // twice.
        restore.Click += (_, _) => { Close(); RestoreClicked?.Invoke(); };
        cancel.Click += (_, _) => Close();
        CancelButton = cancel;

        // Not there for its own sake but because ThemedButton's AutoSize is switched off: laid out
        // directly in a panel, the primary button grows to fill the row and covers the other one.
        FlowLayoutPanel buttons = new()
        {
            FlowDirection = FlowDirection.RightToLeft,
            AutoSize = true,
            Dock = DockStyle.Fill,
            Margin = Padding.Empty,
        };
        // With right-to-left flow, the first control added sits furthest right: Not now on the
        // right, Restore to its left.
        buttons.Controls.AddRange([cancel, restore]);

        TableLayoutPanel layout = new() { ColumnCount = 1, AutoSize = true, Dock = DockStyle.Fill };
        layout.Controls.Add(new Label
        {
            Text = message,
            AutoSize = true,
            MaximumSize = new Size(360, 0),
            Margin = new Padding(3, 3, 3, 12),
        });
        layout.Controls.Add(buttons);
        Controls.Add(layout);

        ResumeLayout(performLayout: false);
        PerformLayout();
        Theme.ApplyWindow(this); // in the dark theme it would not see the dark caption otherwise, or the icon

        _timeout.Tick += (_, _) => Close();
    }

    // Showing it must not take the keyboard from whatever the person is typing in.
    protected override bool ShowWithoutActivation => true;

    protected override CreateParams CreateParams
    {
        get
        {
            CreateParams createParams = base.CreateParams;
            createParams.ExStyle |= WS_EX_TOPMOST;
            return createParams;
        }
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // Falls back to the screen the window is on when there is no primary screen.
        Rectangle work = Screen.PrimaryScreen?.WorkingArea ?? Screen.GetWorkingArea(this);
        int margin = this.LogicalToDeviceUnits(16);
        // Placed in OnLoad because the auto-sized Width and Height are known only after layout;
        // this puts it 16 logical pixels in from the bottom-right corner.
        Location = new Point(work.Right - Width - margin, work.Bottom - Height - margin);
        // Started once the window loads, so the minute counts from when it appears, not from when
        // it is built.
        _timeout.Start();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _timeout.Dispose();
        base.Dispose(disposing);
    }
}
