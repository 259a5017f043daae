namespace LayoutKeeper.Core.Licensing;

public sealed record LicenseStatus(LicenseKind Kind, int? TrialDaysLeft = null, string? Detail = null, bool LicenseEnded = false)
{
    // A trial or a live license can be restored; an ended one cannot.
    public bool CanRestore => this.Kind is LicenseKind.Trial or LicenseKind.Licensed;

    // The window title's face and the about dialog's licensing line.
    public string Describe() => this.Kind switch
    {
        LicenseKind.Trial when this.TrialDaysLeft is { } days => days == 1 ? L.T("Trial Version: 1 day left") : L.T("Trial Version: {0} days left", days),
        LicenseKind.Trial => L.T("Trial Version"),
        LicenseKind.TrialEnded => LicenseEnded ? L.T("License ended") : L.T("Trial Version ended"),
        LicenseKind.Licensed when this.Detail is { } detail => L.T("Licensed ({0})", detail),
        LicenseKind.Licensed => L.T("Licensed"),
        _ => L.T("License needs to be checked online"),
    };
}
