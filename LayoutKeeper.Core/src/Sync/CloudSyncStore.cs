/*
 * Talks to the sync server over HTTP. Each public operation builds a path relative to the endpoint
 * and hands it to SendAsync. SendAsync adds the license and instance headers, sends the request,
 * and turns transport failures and error statuses into a SyncException with a SyncProblem. Blob
 * bytes go through SyncCrypto, built from the license key, with the PC and name, both when written
 * and when read back.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace LayoutKeeper.Core.Sync;

/// <summary>
/// The online sync server. JSON over HTTPS, blobs as encrypted bytes, the license key and the
/// instance id sent as headers. Relative paths resolve against the endpoint: with a base of
/// ".../api/sync/", <c>blob/{pc}/{name}</c> is ".../api/sync/blob/{pc}/{name}".
/// </summary>
public sealed class CloudSyncStore : ISyncStore
{
    /// <summary>The server this class talks to by default.</summary>
    public static readonly Uri DefaultEndpoint = new(Environment.GetEnvironmentVariable("LAYOUTKEEPER_SYNC_SERVER") ?? "https://sync-service.example/api/sync/");

    private HttpClient _http;
    private Uri _endpoint;
    private string _licenseKey;
    private string _instanceId;
    private readonly SyncCrypto _crypto;

    public CloudSyncStore(HttpClient http, Uri endpoint, string licenseKey, string instanceId)
    {
        _http = http;
        _endpoint = endpoint;
        _licenseKey = licenseKey;
        _instanceId = instanceId;
        _crypto = new SyncCrypto(_licenseKey);
    }

    // On the server a PC is known by its id alone.
    public string PcKey(string pcId, string pcName) => pcId;

    public async Task<IReadOnlyList<string>> ListPcsAsync(CancellationToken cancellationToken = default)
    {
        using var response = await SendAsync(HttpMethod.Get, "pcs", null, cancellationToken);
        var document = await ReadJsonAsync(response, cancellationToken);
        // A missing "pcs" property, or one that isn't an array, gives an empty list rather than an
        // error; OfType drops null entries, so ["a", null] yields ["a"].
        return document.TryGetProperty("pcs", out var pcs) && pcs.ValueKind == JsonValueKind.Array
            ? pcs.EnumerateArray().Select(p => p.GetString()).OfType<string>().ToList()
            : [];
    }

    public async Task<byte[]?> ReadAsync(string pc, string name, CancellationToken cancellationToken = default)
    {
        // Each part is escaped as one segment, so a name such as "a/b" is sent as "a%2Fb" and
        // can't add a level to the path.
        using var response = await SendAsync(HttpMethod.Get, "blob/" + Uri.EscapeDataString(pc) + "/" + Uri.EscapeDataString(name), null, cancellationToken);
        // A 404 gets here only because SendAsync lets it through for GET requests under blob/; it
        // means nothing is stored and gives null, while every other failure has already thrown.
        return response.StatusCode == HttpStatusCode.NotFound
            ? null
            : _crypto.Decrypt(pc, name, await response.Content.ReadAsByteArrayAsync(cancellationToken));
    }

    public async Task WriteAsync(string pc, string name, byte[] content, CancellationToken cancellationToken = default)
    {
        using var body = new ByteArrayContent(_crypto.Encrypt(pc, name, content));
        body.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        using var _ = await SendAsync(HttpMethod.Put, "blob/" + Uri.EscapeDataString(pc) + "/" + Uri.EscapeDataString(name), body, cancellationToken);
    }

    public async Task DeleteAsync(string pc, string name, CancellationToken cancellationToken = default)
    {
        using var _ = await SendAsync(HttpMethod.Delete, "blob/" + Uri.EscapeDataString(pc) + "/" + Uri.EscapeDataString(name), null, cancellationToken);
    }

    public async Task DeletePcAsync(string pc, CancellationToken cancellationToken = default)
    {
        using var _ = await SendAsync(HttpMethod.Delete, "pc/" + Uri.EscapeDataString(pc), null, cancellationToken);
    }

    public async Task DeleteEverythingAsync(CancellationToken cancellationToken = default)
    {
        using var _ = await SendAsync(HttpMethod.Delete, "all", null, cancellationToken);
    }

    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, HttpContent? content,
        CancellationToken cancellationToken)
    {
        // Relative URI rules apply, so the endpoint needs its trailing slash: against
        // ".../api/sync" without it, "pcs" would become ".../api/pcs".
        using var request = new HttpRequestMessage(method, new Uri(_endpoint, path)) { Content = content };
        request.Headers.Add("X-LK-License", _licenseKey.Trim());
        request.Headers.Add("X-LK-Instance", _instanceId);

        HttpResponseMessage response;
        // Timeouts and network errors become an Offline problem, but when the caller's own token
        // was cancelled the exception passes through unchanged.
        try
        {
            response = await _http.SendAsync(request, cancellationToken);
        }
        catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException) && !cancellationToken.IsCancellationRequested)
        {
            throw new SyncException(L.T("LayoutKeeper sync can't be reached right now. It will try again later."), SyncProblem.Offline, ex);
        }

        // Only a GET under blob/ may answer 404 normally; a 404 on pcs, pc/ or any DELETE is
        // treated as an error below.
        if (response.IsSuccessStatusCode || (response.StatusCode == HttpStatusCode.NotFound && method == HttpMethod.Get && path.StartsWith("blob/", StringComparison.Ordinal)))
            return response;

        var status = (int)response.StatusCode;
        // The caller never receives this response, so it is released before throwing.
        response.Dispose();
        // 401 and 403 mean the license was refused, 413 and 507 a full space, and 429 a busy
        // server; any other status, 5xx included, is reported as Offline.
        throw status switch
        {
            401 or 403 => new SyncException(L.T("LayoutKeeper sync didn't accept this license."), SyncProblem.License),
            413 or 507 => new SyncException(L.T("Your LayoutKeeper sync space is full. Remove layouts or PCs you no longer need."), SyncProblem.Full),
            429 => new SyncException(L.T("LayoutKeeper sync is busy. It will try again later."), SyncProblem.Busy),
            _ => new SyncException(L.T("LayoutKeeper sync can't be reached right now. It will try again later."), SyncProblem.Offline),
        };
    }

    private static async Task<JsonElement> ReadJsonAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        try
        {
            // Clone is needed because the JsonDocument is disposed when this block ends, and its
            // RootElement would no longer be usable; a body that isn't JSON is reported as
            // Offline.
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
            return document.RootElement.Clone();
        }
        catch (JsonException ex)
        {
            throw new SyncException(L.T("LayoutKeeper sync can't be reached right now. It will try again later."), SyncProblem.Offline, ex);
        }
    }
}
