using LayoutKeeper.Core;

namespace LayoutKeeper.App;

/// <summary>The longer explanations of the live zone settings, shown as tips over their rows.</summary>
internal static class LiveZoneTips
{
    /// <summary>What "Resize neighbours" does.</summary>
    public static string Resize => L.T("Screen Wizard: when you resize a window that sits in a zone, the windows in the zones beside it grow or shrink with it, so the screen stays filled.");
}
