namespace LayoutKeeper.App;

internal partial class StripCanvas
{
    /// <summary>The product typeface at <paramref name="pixels"/> logical pixels, scaled to the
    /// screen, so overlay text is the same size whatever the point size would come to.</summary>
    protected Font PixelFont(float pixels, FontStyle style = FontStyle.Regular) =>
        new(AppFonts.Body?.FontFamily ?? Control.DefaultFont.FontFamily, pixels * this.DeviceDpi / 96f, style, GraphicsUnit.Pixel);

    /// <summary>A label in a pill centred on <paramref name="center"/>: the strip's dark back,
    /// with the text and an outline in <paramref name="color"/>. Returns where the pill went.</summary>
    protected static Rectangle Badge(Graphics g, string text, Point center, Font font, Color color)
    {
        var size = TextRenderer.MeasureText(g, text, font, Size.Empty, TextFormatFlags.NoPrefix);
        int pad = font.Height / 2;
        var pill = new Rectangle(center.X - size.Width / 2 - pad, center.Y - size.Height / 2 - pad / 2,
            size.Width + pad * 2, size.Height + pad);
        Theme.Fill(g, pill, pill.Height / 2f, StripForm.Back);
        using (var pen = new Pen(color))
        using (var edge = Theme.Rounded(pill, pill.Height / 2f))
            g.DrawPath(pen, edge);
        TextRenderer.DrawText(g, text, font, pill, color,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
        return pill;
    }
}
