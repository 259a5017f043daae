namespace LayoutKeeper.App;

/// <summary>One setting in a card: its name and a short hint on the left, the control that
/// changes it on the right, and the longer explanation as a tip over the words.</summary>
internal sealed class SettingRow : TableLayoutPanel
{
    private readonly bool _first;

    /// <summary>The short line under the name; callers may change it, for example while
    /// something is being checked.</summary>
    public Label Hint { get; }

    /// <param name="inCard">True for the first row of a card, which needs no line above it.</param>
    public SettingRow(string title, string hint, Control control, string? tip = null, ToolTip? tips = null, bool inCard = false)
    {
        _first = inCard;
        AutoSize = true;
        ColumnCount = 2;
        RowCount = 2;
        ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 360));
        ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        Margin = Padding.Empty;
        Padding = new Padding(0, 8, 0, 8);
        var name = new Label { Text = title, AutoSize = true, MaximumSize = new Size(350, 0), ForeColor = Theme.Text, Margin = new Padding(0, 0, 10, 2) };
        Hint = new Label { Text = hint, AutoSize = true, MaximumSize = new Size(350, 0), ForeColor = Theme.SoftText, Margin = new Padding(0, 0, 10, 0) };
        control.Anchor = AnchorStyles.Left;
        Controls.Add(name, 0, 0);
        Controls.Add(Hint, 0, 1);
        Controls.Add(control, 1, 0);
        SetRowSpan(control, 2);
        if (tips is not null && !string.IsNullOrEmpty(tip))
        {
            tips.SetToolTip(name, tip);
            tips.SetToolTip(Hint, tip);
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        if (_first) return;
        using var pen = new Pen(Theme.Line);
        e.Graphics.DrawLine(pen, 0, 0, Width, 0);
    }
}
