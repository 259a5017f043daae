using System.ComponentModel;
using LayoutKeeper.Core;

namespace LayoutKeeper.App;

/// <summary>One tile on the Configure Layout screen. Shows the layout's name, its hotkey
/// (or "No hotkey") and whether it's the default. A flat, rounded tile inset by a ring of
/// backdrop so neighbours never touch. The name stays on one line and is cut with an
/// ellipsis when too wide. The default cue is a solid rounded block around the tile; the
/// accent colour stays the tile's own. A hand cursor shows the tile is clickable. Hover
/// adds a soft rounded ring, and focus draws a focus rectangle. A round gear opens the
/// options menu. It is a child control, so its clicks never reach the tile.
/// OwnerDraw with double buffering.</summary>
sealed class LayoutTile : Button
{
    private readonly Font _nameFont;
    private readonly Font _smallFont;
    private bool _hover;
    private bool _isDefault;

    /// <summary>Ring of backdrop around the tile — the uniform gap that keeps every rounded
    /// corner clear of its neighbours. Logic pixels.</summary>
    public const int Ring = 3;

    public string LayoutName { get; }
    public string? Hotkey { get; }
    public Color TileColor { get; }

    /// <summary>The round options button pinned to the tile's bottom-right corner. It's a
    /// child control so clicks on it go to it, not the tile.</summary>
    public Button Gear { get; }

    /// <summary>Whether this layout is the default, drawn as a ring around the tile.
    /// Settable by the host; the tile repaints on change.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool MarkedDefault { get => _isDefault; set { _isDefault = value; Invalidate(); } }

    public LayoutTile(Layout layout, bool markedDefault, Font baseFont)
    {
        LayoutName = layout.Name;
        Hotkey = layout.Hotkey;
        TileColor = Theme.TileColor(layout.ColorIndex);
        _isDefault = markedDefault;

        Text = layout.Name;
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        Margin = Padding.Empty;
        Cursor = Cursors.Hand;
        // The fonts are derived from the host's font so they follow its family, and they are owned
        // and disposed by this tile.
        _nameFont = new Font(baseFont.FontFamily, baseFont.Size * 1.15f, FontStyle.Bold);
        _smallFont = new Font(baseFont.FontFamily, baseFont.Size * 0.90f);
        // UserPaint with double buffering means OnPaint draws everything, including the base
        // Button face, and the tile does not flicker on hover repaints.
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);

        Gear = new GearButton(TileColor, "\uE712")
        {
            AccessibleName = "Options for " + layout.Name,
            Text = "Options for " + layout.Name   // screen readers announce the text
        };
        Controls.Add(Gear);
    }

    /// <summary>Pins the round gear a few pixels inside the tile's bottom-right corner.</summary>
    protected override void OnLayout(LayoutEventArgs levent)
    {
        base.OnLayout(levent);
        // Both the margin and the size are scaled together, so the gear keeps the same place
        // relative to the corner at any DPI.
        int margin = this.LogicalToDeviceUnits(6);
        int size = this.LogicalToDeviceUnits(26);
        Gear.Bounds = new Rectangle(Width - size - margin, Height - size - margin, size, size);
    }

    protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        // Clearing to the backdrop first is what makes the ring and the rounded corners show the
        // screen behind rather than stale pixels.
        g.Clear(Theme.Background);

        // Rounded corners: default = solid ring around the tile, keeping the tile's own
        // accent colour; hover = soft ring.
        int radius = this.LogicalToDeviceUnits(12);
        int ring = this.LogicalToDeviceUnits(Ring);
        // The tile colour is inset by the ring on every side, so at 100% scaling with Ring = 3 a
        // 200-pixel-wide tile paints a 194-pixel block.
        var colourRect = new RectangleF(ring, ring, Width - ring * 2, Height - ring * 2);
        // The default block starts at the edge and grows its radius by the ring, so its corners
        // stay concentric with the tile's; the hover ring sits halfway into the backdrop. Only one
        // of the two is ever drawn, and default wins over hover.
        if (_isDefault) Theme.Fill(g, new RectangleF(0, 0, Width - 1, Height - 1), radius + ring, Theme.Text);
        else if (_hover) Theme.Fill(g, new RectangleF(ring / 2f, ring / 2f, Width - ring - 1, Height - ring - 1), radius + ring / 2f, Theme.SoftText);
        Theme.Fill(g, colourRect, radius, TileColor);

        int pad = this.LogicalToDeviceUnits(12);
        int innerW = Width - pad * 2;
        int y = pad;

        // Name: one line, cut with an ellipsis when it's too wide for the tile.
        int nameH = TextRenderer.MeasureText(LayoutName, _nameFont).Height;
        // The background colour is passed so the text is drawn onto the tile colour rather than
        // the backdrop.
        TextRenderer.DrawText(g, LayoutName, _nameFont,
            new Rectangle(pad, y, innerW, nameH), Theme.DarkText, TileColor,
            TextFormatFlags.Left | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
        // Lines stack downwards from the top padding; nothing checks that they stay above the
        // tile's bottom edge.
        y += nameH;

        // Hotkey — with the default marker; put "Default" on its own line if both won't fit.
        int lineH = TextRenderer.MeasureText("Ag", _smallFont).Height;
        // The hotkey line is narrowed by 22 logical pixels so its text ends before the gear, which
        // covers the bottom-right corner.
        int lineW = innerW - this.LogicalToDeviceUnits(22);   // clear the gear
        string hotkeyLine = Hotkey ?? L.T("No hotkey");
        string line = _isDefault ? L.T("Default") + " · " + hotkeyLine : hotkeyLine;   // middot — U+00B7
        // Only the combined "Default · hotkey" text can overflow into a second line; when it is
        // too wide, "Default" takes its own line and the hotkey moves below it.
        if (_isDefault && TextRenderer.MeasureText(line, _smallFont).Width > lineW)
        {
            TextRenderer.DrawText(g, L.T("Default"), _smallFont,
                new Rectangle(pad, y, innerW, lineH), Theme.DarkText, TileColor,
                TextFormatFlags.Left | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
            y += lineH;
            line = hotkeyLine;
        }
        TextRenderer.DrawText(g, line, _smallFont,
            new Rectangle(pad, y, lineW, lineH), Theme.DarkText, TileColor,
            TextFormatFlags.Left | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);

        // The focus rectangle is inset by twice the ring, so it lies inside the coloured block and
        // never on the backdrop or the default ring.
        if (Focused && ShowFocusCues)
            ControlPaint.DrawFocusRectangle(g, Rectangle.Inflate(ClientRectangle, -ring * 2, -ring * 2), Theme.DarkText, Color.Transparent);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _nameFont.Dispose();
            _smallFont.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>The tile's round options button: the tile colour behind, a rounded darker
    /// fill on hover and an options icon glyph centred on it. Opens the layout's options menu.</summary>
    private sealed class GearButton : Button
    {
        private readonly Color _back;
        private readonly string _glyph;
        private readonly Font _icon = SideNav.IconFont(12f);
        private bool _hover;

        public GearButton(Color back, string glyph)
        {
            _back = back;
            _glyph = glyph;
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            Cursor = Cursors.Hand;
            TabStop = true;
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
                   | ControlStyles.UserPaint, true);
        }

        protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            // Clearing to the tile colour lets the gear's square bounds merge into the tile, so
            // only the hover fill reads as a shape.
            g.Clear(_back);                                    // the tile colour behind the round corners
            if (_hover) Theme.Fill(g, ClientRectangle, this.LogicalToDeviceUnits(6), ControlPaint.Dark(_back, 0.08f));
            TextRenderer.DrawText(g, SideNav.Icon(_glyph), _icon, ClientRectangle,
                Theme.DarkText, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
        }

        protected override void Dispose(bool disposing)
        {
            // The icon font is created per button, so each gear disposes its own copy.
            if (disposing) _icon.Dispose();
            base.Dispose(disposing);
        }
    }
}
