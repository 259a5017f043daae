/*
 * Base for the app's small modal windows. Subclasses add labels, boxes and buttons through the
 * helpers in the order they should appear, then call Finish last, which puts the button row under
 * everything and applies the theme. The window sizes itself to its content, laid out in 96-DPI
 * units and scaled by the screen's DPI.
 */
namespace LayoutKeeper.App;

/// A closable window that grows to fit everything in it, themed to match the app.
internal class SmallDialog : Form
{
    protected readonly TableLayoutPanel Body = new()
    {
        ColumnCount = 1, AutoSize = true, Dock = DockStyle.Fill
    };

    /// <summary>
    /// Right-to-left, so the first button added sits at the far right: RecoveryPrompt adds Cancel
    /// and then OK, which puts OK to the left of Cancel.
    /// </summary>
    protected readonly FlowLayoutPanel Buttons = new()
    {
        FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Fill, Margin = new Padding(0, 10, 0, 0)
    };

    public SmallDialog(string title)
    {
        AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = title;
        Icon = AppIcon.Window;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterScreen;
        TopMost = true;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(14);
        Controls.Add(Body);
    }

    protected Label AddText(string text, bool soft = false)
    {
        // A maximum height of 0 leaves the height free, so long text wraps at 420 pixels and the
        // label grows taller.
        var label = new Label
        {
            Text = text,
            AutoSize = true,
            MaximumSize = new System.Drawing.Size(420, 0),
            ForeColor = soft ? Theme.SoftText : Theme.Text,
            Margin = new Padding(0, 0, 0, 6)
        };
        Body.Controls.Add(label);
        return label;
    }

    protected TextBox AddBox(string text, string name)
    {
        var box = new TextBox { Width = 260, Text = text, AccessibleName = name, Margin = new Padding(0, 2, 0, 6) };
        Body.Controls.Add(box);
        return box;
    }

    protected TextBox AddSecretBox(string name)
    {
        var box = new TextBox { Width = 260, UseSystemPasswordChar = true };
        box.AccessibleName = name;
        box.Margin = new Padding(0, 2, 0, 6);
        Body.Controls.Add(box);
        return box;
    }

    /// <summary>
    /// With the default None, a click doesn't close the dialog and the Click handler decides what
    /// happens. Any other result closes a modal dialog with that value.
    /// </summary>
    protected ThemedButton AddButton(string text, DialogResult result = DialogResult.None, bool primary = false)
    {
        var button = new ThemedButton(text, primary) { DialogResult = result };
        Buttons.Controls.Add(button);
        return button;
    }

    /// <summary>
    /// Must come after every other control is added. The button row is appended at this point, so
    /// anything added later lands below it.
    /// </summary>
    protected void Finish()
    {
        Body.Controls.Add(Buttons);
        Theme.ApplyWindow(this);
    }
};
