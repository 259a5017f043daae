namespace LayoutKeeper.App;

/// <summary>A check box drawn flat, in the colours of whatever it sits on.</summary>
internal sealed class ThemedCheck : CheckBox
{
    public ThemedCheck()
    {
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderColor = Theme.Line;
        FlatAppearance.CheckedBackColor = Theme.Field;
        FlatAppearance.MouseOverBackColor = Theme.PanelHover;
    }

    public ThemedCheck(string text) : this()
    {
        Text = text;
        AutoSize = true;
    }
}
