/*
 * Carries one license server answer; Unreachable marks network trouble, which KeyLicensing keeps
 * apart from refusal.
 */
namespace LayoutKeeper.Core.Licensing;

public sealed record LicenseServerResult(
    bool Success,
    string? InstanceId = null,
    string? Error = null,
    bool Unreachable = false,
    string? CustomerName = null,
    int? ActivationsUsed = null,
    int? ActivationLimit = null);
