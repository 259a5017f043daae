namespace LayoutKeeper.App;

/// <summary>One entry of the Settings nav: a glyph and the page's name, lit while its page is
/// on show. Entries in one panel are radio buttons, so checking one unchecks the others.</summary>
internal sealed class SideNavButton : RadioButton
{
    private readonly string _glyph;
    private readonly Font _icon = SideNav.IconFont(12F);
    private bool _compact, _dim, _hover;

    public SideNavButton(string name, string glyph)
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        Name = name;
        Text = SideNav.Display(name);
        _glyph = glyph;
        AutoSize = false;
        Size = new Size(180, 40);
        Cursor = Cursors.Hand;
    }

    /// <summary>Only the glyph shows, for a narrow window.</summary>
    public bool Compact
    {
        get => _compact;
        set { _compact = value; Invalidate(); }
    }

    /// <summary>Drawn faded, for a page that has nothing to show yet.</summary>
    public bool Dim
    {
        get => _dim;
        set { _dim = value; Invalidate(); }
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        _hover = true;
        Invalidate();
        base.OnMouseEnter(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        _hover = false;
        Invalidate();
        base.OnMouseLeave(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Parent?.BackColor ?? Theme.Background);
        if (Checked || _hover)
            Theme.Fill(g, ClientRectangle, this.LogicalToDeviceUnits(6), Checked ? Theme.PanelHover : Theme.Panel);
        // The bar at the left edge marks the page on show.
        if (Checked)
            Theme.Fill(g, new RectangleF(0, Height / 4f, this.LogicalToDeviceUnits(3), Height / 2f), 1.5f, Theme.Accent);
        var colour = _dim ? Theme.SoftText : Theme.Text;
        int glyphWidth = this.LogicalToDeviceUnits(40);
        var glyph = _compact ? ClientRectangle : new Rectangle(0, 0, glyphWidth, Height);
        TextRenderer.DrawText(g, SideNav.Icon(_glyph), _icon, glyph, colour,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
        if (!_compact)
            TextRenderer.DrawText(g, Text, Font, new Rectangle(glyphWidth, 0, Width - glyphWidth, Height), colour,
                TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _icon.Dispose();
        base.Dispose(disposing);
    }
}
