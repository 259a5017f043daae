namespace LayoutKeeper.Core.Licensing;

/// <summary>
/// The activated key as stored on this PC, with what the license server last reported about it.
/// </summary>
public sealed record StoredLicense(
    string Key,
    string InstanceId,
    DateTimeOffset ActivatedAt,
    DateTimeOffset LastValidatedAt,
    string? CustomerName = null,       // from the last check
    int? ActivationsUsed = null,       // "N of M activations used"; null until something reports it
    int? ActivationLimit = null);
