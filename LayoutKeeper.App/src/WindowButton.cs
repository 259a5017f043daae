namespace LayoutKeeper.App;

/// <summary>A button in the Settings window's own title row (lock, minimize, maximize, close):
/// one glyph from Windows' icon font, with a fill while the mouse is over it or while it is
/// lit.</summary>
internal sealed class WindowButton : Button
{
    private bool _lit;

    public WindowButton(string glyph, string name)
    {
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        FlatAppearance.MouseOverBackColor = Theme.PanelHover;
        Font = SideNav.IconFont(10F);
        ForeColor = Theme.Text;
        Size = new Size(46, 32);
        TabStop = false;
        SetGlyph(glyph, name);
    }

    /// <summary>Lit, it sits on the highlight, as the lock does while Settings is locked.</summary>
    public bool Lit
    {
        get => _lit;
        set
        {
            _lit = value;
            BackColor = value ? Theme.Highlight : Color.Empty;
            ForeColor = value ? Theme.DarkText : Theme.Text;
        }
    }

    /// <summary>Shows <paramref name="glyph"/>, and says <paramref name="name"/> to screen
    /// readers.</summary>
    public void SetGlyph(string glyph, string name)
    {
        Text = glyph;
        AccessibleName = name;
    }
}
