using System.Text.Json.Serialization;

namespace LayoutKeeper.Core.Sync;

/// <summary>
/// A PC's published state: the synced layouts plus provenance:
/// <c>{"pc_name":…,"updated_at":…,"layouts":[…],"format":1,"app_version":…}</c>.
/// </summary>
public sealed record SyncManifest(
    [property: JsonPropertyName("pc_name")]   string PcName,
    [property: JsonPropertyName("updated_at")] DateTimeOffset UpdatedAt,
    [property: JsonPropertyName("layouts")]    IReadOnlyList<SyncedLayout> Layouts)
{
    /// <summary>Manifest format version this build reads and writes.</summary>
    public const int CurrentFormat = 1;

    /// <summary>
    /// Defaults to CurrentFormat, so new manifests are stamped 1. Because System.Text.Json only
    /// sets this property when "format" is present, a stored manifest without that key also reads
    /// as format 1.
    /// </summary>
    [JsonPropertyName("format")]
    public int Format { get; init; } = CurrentFormat;

    /// <summary>LayoutKeeper version that wrote the manifest (provenance only).</summary>
    [JsonPropertyName("app_version")]
    public string? AppVersion { get; init; }
}
