namespace LayoutKeeper.Core.Licensing;

// The key implementation of ILicensing: one key, one instance per PC, trial and grace kept locally
// and the license server's word verifying the key.
public sealed class KeyLicensing : ILicensing
{
    public static readonly TimeSpan TrialLength = TimeSpan.FromDays(14);
    public static readonly TimeSpan RecheckAfter = TimeSpan.FromDays(7);
    public static readonly TimeSpan OfflineGrace = TimeSpan.FromDays(30);   // past this without a check-in the status asks for an online check

    private readonly ILicenseServer server;
    private readonly ILicenseStorage storage;
    private readonly TimeProvider clock;

    public KeyLicensing(ILicenseServer server, ILicenseStorage storage, TimeProvider clock, string instanceName)
    {
        this.server = server;
        this.storage = storage;
        this.clock = clock;
        this.InstanceName = instanceName;
    }

    /// Appears on the key's manage-activations list so a PC is identifiable.
    public string InstanceName { get; set; }

    /// The signed-in user changed. Bumps a generation so a weekly check started for the previous
    /// user drops its answer, and fires StatusChanged so subscribers read the status again.
    public void UserChanged()
    {
        Interlocked.Increment(ref _user);
        StatusChanged?.Invoke();
    }

    private int _user;

    public event Action? StatusChanged;

    public LicenseStatus Status
    {
        get
        {
            var now = this.clock.GetUtcNow();

            if (this.Stored() is { } licensed)
            {
                // Unconfirmed past the grace, or confirmed more than a day ahead of a rewound clock.
                if (now - licensed.LastValidatedAt > OfflineGrace || licensed.LastValidatedAt - now > TimeSpan.FromDays(1))
                {
                    return new LicenseStatus(LicenseKind.CheckNeeded, Detail: L.T("LayoutKeeper couldn't confirm your license for 30 days. Connect to the internet and it will check again."));
                }

                return new LicenseStatus(LicenseKind.Licensed, Detail: L.T("key {0}", Mask(licensed.Key)));
            }

            // The start clamps at now: a trial stamped by a since-rewound clock counts as starting today,
            // not getting a fresh run.
            var started = this.storage.GetOrCreateTrialStart(now);
            // A start later than now comes from a clock that ran ahead and then back; clamping
            // keeps remaining at or below the full fourteen days.
            var startedAt = started > now ? now : started;
            // Rounded up below, so 13.2 days left shows as 14 and any positive remainder shows at
            // least 1.
            var remaining = TrialLength - (now - startedAt);

            return remaining > TimeSpan.Zero
                ? new LicenseStatus(LicenseKind.Trial, TrialDaysLeft: (int)Math.Ceiling(remaining.TotalDays))
                : new LicenseStatus(LicenseKind.TrialEnded, LicenseEnded: this.storage.LicenseEnded);
        }
    }

    // The masked key for display; absent on the trial and ended faces.
    public string? ActivatedKey => this.Stored() is { } license ? Mask(license.Key) : null;

    public string? LicenseKey => this.Stored()?.Key;

    public string? InstanceId => this.Stored()?.InstanceId;

    public string? CustomerName => this.Stored()?.CustomerName;

    // Recorded from the server's word: "N of M activations used".
    public string? ActivationsInUse
    {
        get
        {
            if (this.Stored() is { ActivationsUsed: { } used, ActivationLimit: { } limit })
            {
                return L.T("{0} of {1} activations used", used, limit);
            }

            return null;
        }
    }

    public async Task<string?> ActivateAsync(string licenseKey, CancellationToken cancellationToken = default)
    {
        licenseKey = licenseKey.Trim();
        if (licenseKey.Length == 0)
        {
            return L.T("Enter your license key.");
        }

        var result = await this.server.ActivateAsync(licenseKey, this.InstanceName, cancellationToken);
        // Success without an instance id is treated as failure, since the stored license needs
        // both to count as present.
        if (!result.Success || result.InstanceId is null)
        {
            var detail = result.Error ?? L.T("The license key wasn't accepted.");
            AppLog.Info($"License: activating {Mask(licenseKey)} failed{(result.Unreachable ? " (server unreachable)" : "")}: {detail}");
            return detail;
        }

        var now = this.clock.GetUtcNow();
        this.storage.SaveLicense(new StoredLicense(licenseKey, result.InstanceId, now, now, result.CustomerName ?? "", result.ActivationsUsed, result.ActivationLimit));
        // A new activation clears any earlier end so the ended face does not come back once this
        // license goes.
        this.storage.LicenseEnded = false;
        AppLog.Info("License: activated " + Mask(licenseKey) + " on this PC");
        this.StatusChanged?.Invoke();
        return null;
    }

    public async Task<string?> DeactivateAsync(CancellationToken cancellationToken = default)
    {
        if (this.Stored() is not { } license)
        {
            return null;
        }

        var result = await this.server.DeactivateAsync(license.Key, license.InstanceId, cancellationToken);

        // Unreachable: keep the PC licensed rather than removing the license while the server still counts it.
        if (result.Unreachable)
        {
            AppLog.Info("License: removing " + Mask(license.Key) + " failed (server unreachable): " + result.Error);
            return result.Error;
        }

        // Local either way: a refused deactivation (key gone, already removed) is done
        // as far as this PC is concerned.
        this.storage.DeleteLicense();
        // Reached both on success and on a refusal from a reachable server.
        AppLog.Info(result.Success ? "License: removed " + Mask(license.Key) + " from this PC" : $"License: removed {Mask(license.Key)} from this PC; the server had no activation to free ({result.Error})");
        this.StatusChanged?.Invoke();
        return null;
    }

    private StoredLicense? Stored()
    {
        var license = this.storage.LoadLicense();
        // A license with an empty key or instance id counts as none, so every member falls back to
        // the trial faces.
        return license is { Key.Length: > 0, InstanceId.Length: > 0 } ? license : null;
    }

    // The weekly silent check: ask the server about the key every RecheckAfter. Valid says stamp it
    // and refresh what is shown; invalid says the license is over and it is removed from this PC;
    // network trouble says nothing, and thirty quiet days later the status asks for an online check.
    public async Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        var now = this.clock.GetUtcNow();
        // A null customer name marks a license that has never had a full check, so it is checked
        // at once; a LastValidatedAt in the future also forces a check instead of waiting out the
        // week.
        if (this.Stored() is not { } license || (license.CustomerName is not null && license.LastValidatedAt <= now && now - license.LastValidatedAt < RecheckAfter))
        {
            return;
        }

        // Read before the await so the comparison after the server answers sees whether
        // UserChanged ran in between.
        var user = Volatile.Read(ref this._user);

        var result = await this.server.ValidateAsync(license.Key, license.InstanceId, cancellationToken);

        // The user changed while the server answered: this answer belongs to whoever asked first.
        // Leave the stored license alone; the next pass checks again.
        if (user != Volatile.Read(ref this._user))
        {
            AppLog.Info("License: the user changed during the weekly check; checking again later");
            return;
        }

        if (result.Unreachable)
        {
            AppLog.Info($"License: weekly check couldn't reach the server; still licensed (last confirmed {license.LastValidatedAt:yyyy-MM-dd})");
            return;
        }

        if (result.Success)
        {
            this.storage.SaveLicense(license with
            {
                LastValidatedAt = this.clock.GetUtcNow(),
                CustomerName = result.CustomerName ?? license.CustomerName ?? "",
                ActivationsUsed = result.ActivationsUsed ?? license.ActivationsUsed,
                ActivationLimit = result.ActivationLimit ?? license.ActivationLimit,
            });
            AppLog.Info("License: weekly check confirmed " + Mask(license.Key));
        }
        else
        {
            // Refused: over. Remove the license and remember that it ended.
            this.storage.DeleteLicense();
            // Set after the delete so TrialEnded reports "License ended" instead of "Trial Version
            // ended".
            this.storage.LicenseEnded = true;
            AppLog.Info($"License: weekly check refused {Mask(license.Key)} ({result.Error}); license removed from this PC");
        }

        this.StatusChanged?.Invoke();
    }

    /// <summary>
    /// Keys of eight characters or fewer show only the ellipsis; "ABCD-1234-WXYZ" shows as
    /// "ABCD…WXYZ".
    /// </summary>
    internal static string Mask(string key) =>
        key.Length > 8 ? key[..4] + "…" + key[^4..] : "…";
}
