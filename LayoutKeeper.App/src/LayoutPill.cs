namespace LayoutKeeper.App;

/// <summary>
/// One layout along the bottom of the Simple map: its name and hotkey on a pill, lit when it is
/// the one shown, marked when it is on screen. The add pill makes a new layout.
/// </summary>
internal sealed class LayoutPill : Control
{
    private readonly bool _selected, _onScreen, _add;
    private readonly string? _hotkey;
    private bool _hover;

    public LayoutPill(string text, bool selected, bool onScreen, string? hotkey, bool add = false)
    {
        _selected = selected;
        _onScreen = onScreen;
        _hotkey = hotkey;
        _add = add;
        Text = text;
        AccessibleName = text;
        AccessibleRole = AccessibleRole.PushButton;
        Cursor = Cursors.Hand;
        Margin = new Padding(0, 0, 8, 6);
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer, true);
        var size = TextRenderer.MeasureText(Label, Font);
        Size = new Size(size.Width + this.LogicalToDeviceUnits(onScreen ? 36 : 24), size.Height + this.LogicalToDeviceUnits(12));
    }

    /// <summary>The name, with the hotkey after it when there is one.</summary>
    private string Label => _hotkey is { Length: > 0 } key ? $"{Text}  {key}" : Text;

    protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.Clear(Parent?.BackColor ?? Theme.Background);
        var box = new RectangleF(0, 0, Width - 1, Height - 1);
        Theme.Fill(g, box, Height / 2f, _selected ? Theme.Highlight : _hover ? Theme.PanelHover : Theme.Panel);
        if (_add)
            using (var pen = new Pen(Theme.Line) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash })
            using (var path = Theme.Rounded(box, Height / 2f))
                g.DrawPath(pen, path);
        var left = this.LogicalToDeviceUnits(12);
        // The layout on screen carries a dot before its name.
        if (_onScreen)
        {
            var dot = this.LogicalToDeviceUnits(8);
            using var brush = new SolidBrush(_selected ? Theme.DarkText : Theme.Accent);
            g.FillEllipse(brush, left, (Height - dot) / 2f, dot, dot);
            left += dot + this.LogicalToDeviceUnits(4);
        }
        TextRenderer.DrawText(g, Label, Font, new Rectangle(left, 0, Width - left, Height), _selected ? Theme.DarkText : Theme.Text,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
    }
}
