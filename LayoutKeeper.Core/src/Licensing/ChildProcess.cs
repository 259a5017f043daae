/*
 * Declares the licensing contracts: a server that activates, validates and deactivates a key for
 * one instance, storage for the saved license, the trial start and an ended flag, and a status
 * source with a change event and an async refresh.
 */
namespace LayoutKeeper.Core.Licensing;

public interface ILicenseServer
{
    /// <summary>
    /// Activation is keyed by an instance name, while validate and deactivate take an instance id.
    /// </summary>
    Task<LicenseServerResult> ActivateAsync(string licenseKey, string instanceName, CancellationToken cancellationToken);
    Task<LicenseServerResult> ValidateAsync(string licenseKey, string instanceId, CancellationToken cancellationToken);
    Task<LicenseServerResult> DeactivateAsync(string licenseKey, string instanceId, CancellationToken cancellationToken);
}

public interface ILicenseStorage
{
    StoredLicense LoadLicense();
    void SaveLicense(StoredLicense license);
    void DeleteLicense();
    bool LicenseEnded { get; set; }
    DateTimeOffset GetOrCreateTrialStart(DateTimeOffset now);
}

public interface ILicensing
{
    LicenseStatus Status { get; }
    event Action StatusChanged;
    Task RefreshAsync(CancellationToken cancellationToken = default);
}

public enum LicenseKind
{
    Trial,
    TrialEnded,
    Licensed,
    CheckNeeded,
}
