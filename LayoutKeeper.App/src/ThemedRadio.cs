namespace LayoutKeeper.App;

/// <summary>A radio button drawn flat, in the colours of whatever it sits on.</summary>
internal sealed class ThemedRadio : RadioButton
{
    public ThemedRadio()
    {
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderColor = Theme.Line;
        FlatAppearance.CheckedBackColor = Theme.Field;
        FlatAppearance.MouseOverBackColor = Theme.PanelHover;
    }
}
