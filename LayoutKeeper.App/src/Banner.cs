namespace LayoutKeeper.App;

internal sealed partial class ScreenWizardForm
{
    private sealed partial class WizardCanvas
    {
        /// <summary>A clash banner over a screen, as BannerOf laid it out: the whole box, its
        /// text, the suggested grid's preview, and the Change Layout and Keep as is buttons.
        /// Change has no width when there is no grid to suggest.</summary>
        private sealed record Banner(Drawn Screen, RectangleF Box, RectangleF Text,
            RectangleF Preview, RectangleF Change, RectangleF Keep);
    }
}
