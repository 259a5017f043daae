namespace LayoutKeeper.App;

/// <summary>An on/off switch: a check box drawn as a pill with a knob. Its Text is not drawn;
/// callers use it for the accessible name and the tip.</summary>
internal sealed class ToggleSwitch : CheckBox
{
    public ToggleSwitch()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        AutoSize = false;
        Size = new Size(36, 20);
        Cursor = Cursors.Hand;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Parent?.BackColor ?? Theme.Background);
        // Centred in the control, two units high for every three wide at most.
        int h = Math.Min(Height - 2, (Width - 2) * 2 / 3);
        int w = Math.Min(Width - 2, h * 9 / 5);
        var track = new RectangleF((Width - w) / 2f, (Height - h) / 2f, w, h);
        Color on = Enabled ? Theme.Accent : Theme.Line;
        Theme.Fill(g, track, h / 2f, Checked ? on : Theme.Line);
        if (Focused && ShowFocusCues)
            using (var pen = new Pen(Theme.SoftText))
            using (var ring = Theme.Rounded(RectangleF.Inflate(track, 1, 1), h / 2f + 1))
                g.DrawPath(pen, ring);
        float knob = h - 6;
        float x = Checked ? track.Right - 3 - knob : track.X + 3;
        Theme.Fill(g, new RectangleF(x, track.Y + 3, knob, knob), knob / 2, Enabled ? Color.White : Theme.SoftText);
    }
}
