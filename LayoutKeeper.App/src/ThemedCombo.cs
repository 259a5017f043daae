namespace LayoutKeeper.App;

/// <summary>A flat combo box in the field colours.</summary>
internal sealed class ThemedCombo : ComboBox
{
    public ThemedCombo()
    {
        FlatStyle = FlatStyle.Flat;
        BackColor = Theme.Field;
        ForeColor = Theme.Text;
    }
}
