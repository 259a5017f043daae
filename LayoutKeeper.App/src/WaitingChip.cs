using LayoutKeeper.Core;

namespace LayoutKeeper.App;

/// <summary>
/// A window waiting for a spot in the Screen Wizard: its name and app icon on a chip. A click
/// arms it for the next click on a spot, a drag carries it onto a spot or a screen, and a right
/// click opens its menu.
/// </summary>
internal sealed class WaitingChip : Control
{
    private readonly ScreenWizardForm _form;
    private readonly WizardWindow _window;
    private Point _down;
    private bool _pressed;

    public WaitingChip(ScreenWizardForm form, WizardWindow window)
    {
        _form = form;
        _window = window;
        Text = form.DisplayName(window);
        AccessibleName = "Waiting " + Text;
        AccessibleRole = AccessibleRole.PushButton;
        Cursor = Cursors.Hand;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.SupportsTransparentBackColor, true);
        var text = TextRenderer.MeasureText(Text, form.Font);
        Size = new Size(text.Width + this.LogicalToDeviceUnits(40), Math.Max(text.Height, this.LogicalToDeviceUnits(16)) + this.LogicalToDeviceUnits(12));
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.Clear(Parent?.BackColor ?? Theme.Background);
        // The armed chip is lit, so it's plain which window the next click places.
        var armed = ReferenceEquals(_form.Armed, _window);
        Theme.Fill(g, new RectangleF(0, 0, Width - 1, Height - 1), this.LogicalToDeviceUnits(6), armed ? Theme.Highlight : Theme.Panel);
        var icon = this.LogicalToDeviceUnits(16);
        var pad = this.LogicalToDeviceUnits(8);
        if (MonitorPreview.Icon(_window.Window, icon) is { } glyph)
            g.DrawImage(glyph, pad, (Height - icon) / 2, icon, icon);
        TextRenderer.DrawText(g, Text, _form.Font, new Rectangle(pad + icon + this.LogicalToDeviceUnits(6), 0, Width, Height),
            armed ? Theme.DarkText : Theme.Text, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        _down = e.Location;
        _pressed = e.Button == MouseButtons.Left;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        // Past the drag size a press becomes a drag, carrying the window to wherever it's dropped.
        if (!_pressed || (Math.Abs(e.X - _down.X) <= SystemInformation.DragSize.Width && Math.Abs(e.Y - _down.Y) <= SystemInformation.DragSize.Height))
            return;
        _pressed = false;
        var data = new DataObject();
        data.SetData(ScreenWizardForm.DragFormat, _window);
        DoDragDrop(data, DragDropEffects.Move);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        var click = _pressed;
        _pressed = false;
        if (e.Button == MouseButtons.Right)
            _form.MenuFor(_window).Show(this, e.Location);
        else if (click)
            _form.BeginInvoke(() => _form.Arm(_window));
    }
}
