using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace LayoutKeeper.Core;

/// <summary>
/// A verified newer version found by <see cref="UpdateChecker"/>: the download's address,
/// its fingerprint and the note about new or changed things. A second, classic installer
/// may be offered too, with its own address ClassicUrl and fingerprint ClassicSha256.
/// </summary>
/// <param name="Notes">The note, or null when there is none.</param>
public sealed record UpdateInfo(
    string Version,
    string Url,
    string Sha256,
    string? Notes = null,
    string? ClassicUrl = null,
    string? ClassicSha256 = null);

/// <summary>
/// The outcome of a check: either the newer <see cref="Update"/>, or, when something stops
/// the check, why.
/// </summary>
public sealed record UpdateCheck(UpdateInfo? Update, string? Error = null);

/// <summary>
/// Finds out whether a newer LayoutKeeper is available. It makes one request to the update
/// site when asked and remembers nothing, returning no update whenever there is nothing
/// trustworthy to report.
/// </summary>
public static class UpdateChecker
{
    /// <summary>Where the feed lives.</summary>
    public static readonly Uri DefaultFeed = new(Environment.GetEnvironmentVariable("LAYOUTKEEPER_UPDATE_FEED") ?? "https://updates.example/strip/version.json");

    /// <summary>
    /// Feed keys may arrive in any casing, such as "url" or "URL", and still fill the record's
    /// properties.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions =
        new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Checks the feed for `current`, answering with the newer version or, when something
    /// stops the check, why. Any newer version the feed reports comes back as one: whether
    /// that is worth interrupting anyone about is the caller's call.
    /// </summary>
    public static async Task<UpdateCheck> CheckAsync(HttpClient http, Uri feed, Version current,
        CancellationToken cancellationToken = default)
    {
        string raw;
        try
        {
            raw = feed.IsFile
                ? await File.ReadAllTextAsync(feed.LocalPath, cancellationToken)
                : await http.GetStringAsync(feed, cancellationToken);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException
                                   || ex is TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            return new UpdateCheck(null, L.T("Couldn't reach layoutkeeper.com to check for updates."));
        }

        // Local file addresses in the feed are accepted only when the feed itself was read from a
        // file.
        return Interpret(raw, current, feed.IsFile);
    }

    /// <summary>
    /// Turns a downloaded feed into an answer: the newer version it offers, none, or a
    /// reason when something stopped the check.
    /// </summary>
    internal static UpdateCheck Interpret(string json, Version current, bool allowLocalFiles = false)
    {
        // Leading whitespace is skipped, so an HTML page that opens with blank lines is still
        // recognised.
        if (json.TrimStart().StartsWith('<'))
        {
            // An HTML page here is not an answer.
            return new UpdateCheck(null, L.T("layoutkeeper.com doesn't publish update information yet."));
        }

        UpdateInfo? info;
        try { info = JsonSerializer.Deserialize<UpdateInfo>(json, JsonOptions); }
        catch (JsonException) { return new UpdateCheck(null, L.T("The update information couldn't be read.")); }

        // A feed withholding a version it can't back up behaves as if it offered nothing.
        if (info is null || !IsUsable(info, allowLocalFiles) || !IsNewer(info.Version, current))
        {
            // Null with no error means "no update", covering an empty or unusable entry as well as
            // one that is not newer.
            return new UpdateCheck(null, null);
        }

        return new UpdateCheck(info, null);
    }

    internal static bool IsNewer(string candidate, Version current)
    {
        return Version.TryParse(candidate, out var v) && ThreeParts(v) > ThreeParts(current);
    }

    internal static bool IsUsable(UpdateInfo info, bool allowLocalFiles = false)
    {
        // The address must be absolute HTTPS, and the hash must be exactly 64 hex characters, the
        // SHA-256 length, in either case.
        return Uri.TryCreate(info.Url, UriKind.Absolute, out var uri)
               && (uri.Scheme == Uri.UriSchemeHttps || (uri.IsFile && allowLocalFiles))
               && info.Sha256 is { Length: 64 } sha
               && sha.All(Uri.IsHexDigit);
    }

    /// <summary>
    /// Downloads the installer to the temp folder, holding back unless its checksum is the
    /// one the feed vouched for. Never run directly from here: a damaged or tampered file
    /// fails this check before anything executable is given a chance to.
    /// </summary>
    public static async Task<string> DownloadAsync(HttpClient http, UpdateInfo info,
        CancellationToken cancellationToken = default)
    {
        // A later download of the same version overwrites this file.
        var target = Path.Combine(Path.GetTempPath(), $"LayoutKeeper-Setup-{info.Version}.exe");
        var uri = new Uri(info.Url);
        // The write stream is closed before the file is reopened for hashing, so the hash covers
        // every byte written.
        using (var output = File.Create(target))
        {
            if (uri.IsFile)
            {
                using var input = File.OpenRead(uri.LocalPath);
                await input.CopyToAsync(output, cancellationToken);
            }
            else
            {
                using var input = await http.GetStreamAsync(uri, cancellationToken);
                await input.CopyToAsync(output, cancellationToken);
            }
        }

        using (var verify = File.OpenRead(target))
        {
            var hash = Convert.ToHexString(
                await SHA256.HashDataAsync(verify, cancellationToken));
            // ToHexString gives uppercase, while the feed may use lowercase, so the comparison
            // ignores case.
            if (!hash.Equals(info.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                // A mismatched file is removed so that no unverified installer is left behind in
                // the temp folder.
                await verify.DisposeAsync();
                File.Delete(target);
                throw new InvalidDataException(L.T("The downloaded update was damaged or altered, so it wasn't installed. Please try again later."));
            }
        }

        return target;
    }

    // The feed carries three parts; the assembly version brings a build number too. Dropping
    // it before comparing keeps "1.0.12" recognizably newer than an installed copy reporting
    // "1.0.12.0".
    private static Version ThreeParts(Version v) =>
        new(v.Major, v.Minor, Math.Max(v.Build, 0));
}
