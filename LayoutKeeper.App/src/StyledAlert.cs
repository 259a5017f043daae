using LayoutKeeper.Core;

namespace LayoutKeeper.App;

internal sealed partial class ScreenWizardForm
{
    /// <summary>A note for the person using the wizard, in a themed box over it.</summary>
    private void StyledAlert(string text) => ThemedMessage.Show(this, text, L.T("Screen Wizard"));
}
