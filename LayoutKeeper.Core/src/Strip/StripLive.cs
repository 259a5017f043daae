namespace LayoutKeeper.Core.Strip;

/// <summary>The live side of the strips: the windows they show and arrange right now.</summary>
public static class StripLive
{
    /// <summary>Every real open window (LayoutKeeper's own are never among them) except those of the
    /// apps the settings ignore.</summary>
    public static IReadOnlyList<OpenWindow> Windows(LayoutService service)
    {
        var settings = service.Settings.Load();
        return WindowEnumerator.GetOpenWindows().Where(o => !settings.IsIgnored(o.Snapshot)).ToList();
    }
}
