/*
 * Draws a small bold-text tab at a strip's edge that lights up under the mouse and raises Clicked
 * on a left-button release inside it. SizeFor works out its size for a DPI, and ShowAt places the
 * tab, shapes it with ShapeFor and brings it to the front.
 */
using System.Drawing.Drawing2D;
using LayoutKeeper.Core;
using LayoutKeeper.Core.Strip;

namespace LayoutKeeper.App;

/// A clickable tab at a strip's edge, highlighted while the mouse is over it.
internal sealed class StripTab : StripPopup
{
    private bool _hot;

    public StripTab(string text) : base(focusable: false)
    {
        Text = text;
        AccessibleName = text;
        BackColor = StripForm.Back;
        Cursor = Cursors.Hand;
    }

    public event Action? Clicked;

    /// <summary>
    /// Equal text returns early, so repeated calls cause no repaint.
    /// </summary>
    public void SetText(string text)
    {
        if (Text == text)
        {
            return;
        }

        Text = text;
        AccessibleName = text;
        Invalidate();
    }

    public static Size SizeFor(int dpi)
    {
        // Scales 96-DPI units: at 144 DPI the height S(26) is 39 and the minimum width S(110) is
        // 165.
        int S(int v) => (int)Math.Round(v * dpi / 96.0);
        using var font = TabFont(S(26));
        var text = TextRenderer.MeasureText("LayoutKeeper", font, Size.Empty, TextFormatFlags.NoPadding | TextFormatFlags.SingleLine);
        // The width is the larger of the minimum and the measured text plus S(24) of padding.
        return new(Math.Max(S(110), text.Width + S(24)), S(26));
    }

    private static Font TabFont(int height)
        => new(AppFonts.Body?.FontFamily ?? DefaultFont.FontFamily, Math.Max(8, height * 12 / 26), FontStyle.Bold, GraphicsUnit.Pixel);

    public void ShowAt(Rectangle bounds, StripEdge? joined)
    {
        Bounds = bounds;
        // The handle is needed before PlainEdges and the region can be applied.
        if (!IsHandleCreated)
        {
            CreateHandle();
        }

        WindowChrome.PlainEdges(Handle);
        // The old region is disposed only after its replacement is assigned.
        var old = Region;
        Region = ShapeFor(bounds.Size, joined, (int)Math.Round(7 * this.DeviceDpi / 96.0));
        old?.Dispose();
        if (!Visible)
        {
            Show();
        }

        BringToFront();
        Invalidate();
    }

    // Each corner is rounded with an arc, unless the joined edge squares it off.
    internal static Region ShapeFor(Size size, StripEdge? joined, int r)
    {
        var (w, h) = (size.Width, size.Height);
        // The radius is kept between 1 and half the shorter side: a 110 by 26 tab allows up to 13.
        r = Math.Max(1, Math.Min(r, Math.Min(w, h) / 2));
        // Each flag governs one corner in order: top-left, top-right, bottom-right, bottom-left; a
        // corner touching the joined edge stays square, and with no joined edge all four are
        // rounded.
        bool onTop = joined is not (StripEdge.Top or StripEdge.Left);
        bool onRight = joined is not (StripEdge.Top or StripEdge.Right);
        bool onBottom = joined is not (StripEdge.Bottom or StripEdge.Right);
        bool onLeft = joined is not (StripEdge.Bottom or StripEdge.Left);

        using var path = new GraphicsPath();
        int d = 2 * r;
        if (onTop)
        {
            path.AddArc(0, 0, d, d, 180, 90);
        }
        else
        {
            // A zero-length line puts the square corner point into the path, so the outline runs
            // through that corner.
            path.AddLine(0, 0, 0, 0);
        }

        if (onRight)
        {
            path.AddArc(w - d, 0, d, d, 270, 90);
        }
        else
        {
            path.AddLine(w, 0, w, 0);
        }

        if (onBottom)
        {
            path.AddArc(w - d, h - d, d, d, 0, 90);
        }
        else
        {
            path.AddLine(w, h, w, h);
        }

        if (onLeft)
        {
            path.AddArc(0, h - d, d, d, 90, 90);
        }
        else
        {
            path.AddLine(0, h, 0, h);
        }

        path.CloseFigure();
        return new(path);
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        base.OnMouseEnter(e);
        _hot = true;
        Invalidate();
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        _hot = false;
        Invalidate();
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        // The click fires only if the release is still inside, so dragging out of the tab before
        // releasing cancels it.
        if (e.Button == MouseButtons.Left && ClientRectangle.Contains(e.Location))
        {
            Clicked?.Invoke();
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(_hot ? StripForm.Hover : BackColor);
        // The font is sized from the current height, the same rule SizeFor used when measuring.
        using var font = TabFont(Height);
        TextRenderer.DrawText(g, Text, font, ClientRectangle, Color.White,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
    }
}
