using System.Linq;
using System.Windows.Forms;
using LayoutKeeper.Core;

namespace LayoutKeeper.App;

// Themed replacement for MessageBox, with one of its buttons as the default.
// Sizes itself to its content.
internal sealed class ThemedMessage : Form
{
    private const string WarningGlyph = "\uE7BA";
    private const string InfoGlyph = "\uE946";
    private const string QuestionGlyph = "\uE897";

    private ThemedMessage(string text, string title, MessageBoxButtons buttons, MessageBoxIcon icon,
        MessageBoxDefaultButton defaultButton, bool hasOwner, Image? picture = null)
        : this(text, title, Standard(buttons), defaultButton == MessageBoxDefaultButton.Button2 ? 1 : 0, icon,
            hasOwner, picture)
    {
    }

    /// <summary>
    /// Any button set other than OKCancel and YesNo is shown as a single OK.
    /// </summary>
    private static (string Label, DialogResult Result)[] Standard(MessageBoxButtons buttons) => buttons switch
    {
        MessageBoxButtons.OKCancel => [(L.T("OK"), DialogResult.OK), (L.T("Cancel"), DialogResult.Cancel)],
        MessageBoxButtons.YesNo => [(L.T("Yes"), DialogResult.Yes), (L.T("No"), DialogResult.No)],
        _ => [(L.T("OK"), DialogResult.OK)]
    };

    private ThemedMessage(string text, string title,
        IReadOnlyList<(string Label, DialogResult Result)> choices, int accept, MessageBoxIcon icon,
        bool hasOwner, Image? picture = null)
    {
        SuspendLayout();
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = title;
        Icon = AppIcon.Window;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = hasOwner ? FormStartPosition.CenterParent : FormStartPosition.CenterScreen;
        // An unowned message must reach users working in other apps; an owned one
        // already belongs to this app, so it shouldn't disturb the app above.
        TopMost = !hasOwner;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(16);

        var glyph = icon switch
        {
            MessageBoxIcon.Warning => WarningGlyph,
            MessageBoxIcon.Question => QuestionGlyph,
            _ => InfoGlyph,
        };

        // Prefer a given picture over a generic glyph.
        Control mark = picture is not null
            ? new PictureBox { Image = picture, SizeMode = PictureBoxSizeMode.Zoom, Size = new Size(72, 72), Margin = new Padding(0, 0, 16, 0) }
            : new Label { Text = SideNav.Icon(glyph), Font = SideNav.IconFont(20F), ForeColor = Theme.Accent, AutoSize = true,
                Margin = new Padding(0, 0, 12, 0) };

        var label = new Label
        {
            Text = text,
            AutoSize = true,
            MaximumSize = new Size(420, 0),
            Margin = new Padding(0, 4, 0, 0)
        };

        var buttonRow = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.RightToLeft,
            AutoSize = true,
            Dock = DockStyle.Bottom,
            Margin = new Padding(0, 16, 0, 0)
        };
        var buttons = choices.Select(c => Make(c.Label, c.Result)).ToList();
        // Added last to first in a right-to-left row, so the first choice ends up
        // leftmost, as the standard buttons always were.
        for (var i = buttons.Count - 1; i >= 0; i--)
            buttonRow.Controls.Add(buttons[i]);

        // Escape and the close box map to the last choice, which for the standard sets is Cancel,
        // No or the lone OK.
        CancelButton = buttons[buttons.Count - 1];
        // An out-of-range accept index is clamped into the list, so a negative or too large value
        // picks the first or last button. An empty choice list has no button to pick and fails in
        // the line above.
        AcceptButton = buttons[Math.Max(0, Math.Min(accept, buttons.Count - 1))];
        // Focus goes to the default button once the form is visible, so Enter and the keyboard
        // start there.
        Shown += (_, _) => ((Control)AcceptButton).Focus();

        var layout = new TableLayoutPanel { ColumnCount = 2, RowCount = 2, AutoSize = true, Dock = DockStyle.Fill };
        layout.Controls.Add(mark, 0, 0);
        layout.Controls.Add(label, 1, 0);
        layout.Controls.Add(buttonRow, 0, 1);
        layout.SetColumnSpan(buttonRow, 2);
        Controls.Add(layout);

        // Layout is suspended during construction and run once here, so AutoSize measures the
        // finished tree a single time.
        ResumeLayout(false);
        PerformLayout();
        // The theme is applied after layout, to the fully built window.
        Theme.ApplyWindow(this);
    }

    private static ThemedButton Make(string text, DialogResult result) => new(text, false)
    {
        DialogResult = result,
        MinimumSize = new Size(80, 0)
    };

    // A themed box with a picture in place of the icon.
    public static void ShowWithPicture(IWin32Window? owner, string text, string title, Image picture)
    {
        using var box = new ThemedMessage(text, title, MessageBoxButtons.OK, MessageBoxIcon.None,
            MessageBoxDefaultButton.Button1, owner is not null, picture);
        StayAbove(box, owner);
        box.ShowDialog(owner);
    }

    public static DialogResult Choose(IWin32Window? owner, string text, string title, MessageBoxIcon icon,
        params (string Label, DialogResult Result)[] choices)
    {
        using var box = new ThemedMessage(text, title, choices, 0, icon, owner is not null);
        StayAbove(box, owner);
        return box.ShowDialog(owner);
    }

    public static DialogResult Show(IWin32Window? owner, string text, string title,
        MessageBoxButtons buttons = MessageBoxButtons.OK, MessageBoxIcon icon = MessageBoxIcon.Information,
        MessageBoxDefaultButton defaultButton = MessageBoxDefaultButton.Button1)
    {
        using var box = new ThemedMessage(text, title, buttons, icon, defaultButton, owner is not null);
        StayAbove(box, owner);
        return box.ShowDialog(owner);
    }

    // When the owner stays on top of everything, a message it opens has to stay
    // on top too — otherwise it would slip behind its own owner.
    private static void StayAbove(Form box, IWin32Window? owner)
    {
        // Only a Form owner can be checked for TopMost; any other window handle leaves the box as
        // set in the constructor.
        if (owner is Form parent && parent.TopMost)
            box.TopMost = true;
    }
}
