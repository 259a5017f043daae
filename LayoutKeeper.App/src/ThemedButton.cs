namespace LayoutKeeper.App;

/// <summary>A flat button in the app's colours: amber for the one primary choice, a panel for
/// the others. AutoSize is off; the width follows the text instead, so in a row it keeps its own
/// size.</summary>
internal sealed class ThemedButton : Button
{
    /// <param name="secondary">A quieter button, drawn without its border.</param>
    public ThemedButton(string text, bool primary = false, bool secondary = false)
    {
        FlatStyle = FlatStyle.Flat;
        BackColor = primary ? Theme.Accent : Theme.Panel;
        ForeColor = primary ? Color.White : Theme.Text;
        FlatAppearance.BorderColor = primary ? Theme.Accent : Theme.Line;
        FlatAppearance.BorderSize = secondary ? 0 : 1;
        FlatAppearance.MouseOverBackColor = primary ? ControlPaint.Light(Theme.Accent, 0.2f) : Theme.PanelHover;
        Cursor = Cursors.Hand;
        Text = text;
    }

    protected override void OnTextChanged(EventArgs e)
    {
        base.OnTextChanged(e);
        Fit();
    }

    protected override void OnFontChanged(EventArgs e)
    {
        base.OnFontChanged(e);
        Fit();
    }

    /// <summary>Wide enough for the text with some room either side, and never narrower than a
    /// standard button.</summary>
    private void Fit()
    {
        if (AutoSize) return;
        var text = TextRenderer.MeasureText(Text, Font);
        Size = new Size(Math.Max(75, text.Width + 24), Math.Max(28, text.Height + 12));
    }
}
