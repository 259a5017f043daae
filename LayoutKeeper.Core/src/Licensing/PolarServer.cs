/*
 * Activates, validates and deactivates a license key for this installation through Polar's
 * customer-portal license-key endpoints, and turns each HTTP answer into a LicenseServerResult.
 * Every public call goes through PostAsync. PostAsync folds network failures, timeouts and
 * malformed bodies into a status code and an optional JSON object instead of throwing. Refusal
 * maps any status other than success to a message the UI can show. Accept then checks the returned
 * key against the configured organization and benefit ids before it reports success. An empty
 * organization id stops every call before a request is sent.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace LayoutKeeper.Core.Licensing;

/// <summary>
/// The real license server: Polar's customer-portal endpoints, which need no API key because the key
/// itself authenticates the request (docs.polar.sh/docs/api-reference/customer-portal/license-keys).
/// Refusals come back as a human-readable reason, so the UI can show it as-is.
/// </summary>
public sealed class PolarServer : ILicenseServer
{
    /// <summary>
    /// Read once, when the type is first used, and an environment variable can point it elsewhere.
    /// The trailing slash matters: relative action names such as "activate" are appended to it
    /// rather than replacing its last segment.
    /// </summary>
    public static readonly Uri BaseAddress = new(Environment.GetEnvironmentVariable("LAYOUTKEEPER_LICENSE_SERVER") ?? "https://api.polar.sh/v1/customer-portal/license-keys/");
    /// <summary>
    /// Passing this to CreateHttpClient sends requests to Polar's sandbox endpoints instead of the
    /// default address.
    /// </summary>
    public static readonly Uri SandboxAddress = new("https://sandbox-api.polar.sh/v1/customer-portal/license-keys/");

    private readonly HttpClient _http;
    private readonly Guid _organizationId;
    /// <summary>
    /// Accepted benefit ids. An empty array means Accept skips the benefit check and takes any
    /// benefit of the organization.
    /// </summary>
    private readonly Guid[] _benefits;

    public PolarServer(HttpClient http, Guid organizationId, params Guid[] benefits)
    {
        _http = http;
        _organizationId = organizationId;
        _benefits = benefits;
    }

    /// <summary>
    /// Uses the given base address or, if none is given, BaseAddress. When the 20 second timeout
    /// expires, the call throws TaskCanceledException, and PostAsync reports that as unreachable as
    /// long as the caller did not cancel.
    /// </summary>
    public static HttpClient CreateHttpClient(Uri? baseAddress = null)
    {
        HttpClient client = new()
        {
            BaseAddress = baseAddress ?? BaseAddress,
            Timeout = TimeSpan.FromSeconds(20),
        };
        client.DefaultRequestHeaders.Accept.ParseAdd("application/json");
        return client;
    }

    public async Task<LicenseServerResult> ActivateAsync(string licenseKey, string instanceName, CancellationToken cancellationToken)
    {
        // A LayoutKeeper key starts with "LK". A Polar order number looks similar and is the thing
        // people paste here by mistake, so say what it is rather than reporting "license key not found".
        if (!licenseKey.StartsWith("LK", StringComparison.OrdinalIgnoreCase))
        {
            return new LicenseServerResult(false, null,
                L.T("That isn't a license key: it may be your order number. "
                    + "A LayoutKeeper key starts with LK-. To see yours, open Polar's email "
                    + "\"Access your LayoutKeeper purchase\", or go to polar.sh/belroto/portal."));
        }

        (HttpStatusCode status, JsonElement root) = await PostAsync("activate",
            new { key = licenseKey, organization_id = _organizationId, label = instanceName }, cancellationToken);
        // A status other than 200 or 204 ends the call here with a ready-made message.
        LicenseServerResult? refusal = Refusal(status, root);
        if (refusal != null)
        {
            return refusal;
        }

        // The activate response nests the key object under "license_key", and its own "id" is the
        // new activation id. If either is missing, Accept reports an unexpected answer.
        JsonElement key = root.ValueKind == JsonValueKind.Object && root.TryGetProperty("license_key", out JsonElement boundKey)
            && boundKey.ValueKind == JsonValueKind.Object ? boundKey : default;
        return Accept(key, Text(root, "id"));
    }

    public async Task<LicenseServerResult> ValidateAsync(string licenseKey, string instanceId, CancellationToken cancellationToken)
    {
        (HttpStatusCode status, JsonElement root) = await PostAsync("validate",
            new { key = licenseKey, organization_id = _organizationId, activation_id = instanceId }, cancellationToken);
        LicenseServerResult? refusal = Refusal(status, root);
        if (refusal != null)
        {
            return refusal;
        }

        // Valid for the key, and bound to this very device: without this an activation id could be
        // borrowed from another installation.
        JsonElement activation = root.ValueKind == JsonValueKind.Object && root.TryGetProperty("activation", out JsonElement found)
            && found.ValueKind == JsonValueKind.Object ? found : default;
        // Here the response root is itself the key object, so it goes to Accept unchanged. The id
        // comparison ignores case, and a missing activation gives null, which does not match a
        // non-null instanceId.
        return !string.Equals(Text(activation, "id"), instanceId, StringComparison.OrdinalIgnoreCase)
            ? new LicenseServerResult(false, null, L.T("The license key wasn't accepted."))
            : Accept(root, instanceId);
    }

    public async Task<LicenseServerResult> DeactivateAsync(string licenseKey, string instanceId, CancellationToken cancellationToken)
    {
        (HttpStatusCode status, JsonElement root) = await PostAsync("deactivate",
            new { key = licenseKey, organization_id = _organizationId, activation_id = instanceId }, cancellationToken);
        LicenseServerResult? refusal = Refusal(status, root);
        // Deactivation returns no key to check, so a 200 or 204 counts as success with no instance
        // id.
        return refusal ?? new LicenseServerResult(true, null, null);
    }

    private async Task<(HttpStatusCode Status, JsonElement Root)> PostAsync(string action, object body, CancellationToken cancellationToken)
    {
        // Status 0 is never a real HTTP answer. Refusal reads it as "licensing isn't set up".
        if (_organizationId == Guid.Empty)
        {
            return (0, default);
        }

        try
        {
            using HttpResponseMessage response = await _http.PostAsJsonAsync(action, body, cancellationToken);
            // The body is read whatever the status, because refusals carry a "detail" text that
            // Refusal inspects.
            string text = await response.Content.ReadAsStringAsync(cancellationToken);
            if (text.Length == 0)
            {
                // An empty body, as with 204 No Content, leaves the root undefined.
                return (response.StatusCode, default);
            }

            using JsonDocument document = JsonDocument.Parse(text);
            // The root is cloned because the document and every element pointing into it are
            // released when the using block ends. A root that is not an object, such as an array,
            // becomes undefined.
            return (response.StatusCode,
                document.RootElement.ValueKind == JsonValueKind.Object ? document.RootElement.Clone() : default);
        }
        catch (HttpRequestException)
        {
            return (HttpStatusCode.ServiceUnavailable, default); // no network / DNS failure
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return (HttpStatusCode.ServiceUnavailable, default); // our timeout, not the caller's cancellation
        }
        catch (JsonException)
        {
            // 422 matches no named case in Refusal, so it falls to the default "unexpected answer"
            // message.
            return ((HttpStatusCode)422, default); // an HTML page, a gateway error, ...
        }
    }

    /// <summary>Translates the HTTP refusals Polar uses; null means the request succeeded.</summary>
    private static LicenseServerResult? Refusal(HttpStatusCode status, JsonElement root)
    {
        // Case order matters: the guarded Forbidden case is tried before the plain one, so the
        // activation-limit message takes precedence.
        switch (status)
        {
            case 0:
                return new LicenseServerResult(false, null,
                    L.T("Licensing isn't set up in this build of LayoutKeeper yet."));
            case HttpStatusCode.OK:
            case HttpStatusCode.NoContent:
                return null;
            case HttpStatusCode.NotFound:
                return new LicenseServerResult(false, null,
                    L.T("That license key wasn't found. Check it for typos. To see your key again, open Polar's email "
                        + "\"Access your LayoutKeeper purchase\", or go to polar.sh/belroto/portal."));
            // A 403 whose detail mentions "limit", or that has no detail at all, is read as every
            // activation being in use. Any other 403 detail gets the plain refusal below.
            case HttpStatusCode.Forbidden when Text(root, "detail")?.Contains("limit", StringComparison.OrdinalIgnoreCase) == true
                || Text(root, "detail") == null:
                return new LicenseServerResult(false, null,
                    L.T("All of this license's activations are in use. Remove it from a PC or Windows account "
                        + "that no longer needs it, or buy another license."));
            case HttpStatusCode.Forbidden:
            case HttpStatusCode.BadRequest:
                return new LicenseServerResult(false, null, L.T("The license key wasn't accepted."));
            // An undefined root here means PostAsync caught a network failure or a timeout. A real
            // 503 from the server that carries a JSON body skips this case and lands in default.
            case HttpStatusCode.ServiceUnavailable when root.ValueKind == JsonValueKind.Undefined:
                return new LicenseServerResult(false, null, L.T("Couldn't reach the license server. Check your internet connection and try again."), Unreachable: true);
            default:
                return new LicenseServerResult(false, null, L.T("The license server sent an unexpected answer. Please try again later."), Unreachable: true);
        }
    }

    private LicenseServerResult Accept(JsonElement key, string? instanceId)
    {
        // An undefined key or a null id means the response did not have the expected shape.
        if (key.ValueKind != JsonValueKind.Object || instanceId == null)
        {
            return new LicenseServerResult(false, null, L.T("The license server sent an unexpected answer. Please try again later."), Unreachable: true);
        }

        // Accepted for the wrong product (another organisation, or another tier we don't sell):
        // treating it as valid would let someone's key unlock this app.
        if (!Guid.TryParse(Text(key, "organization_id"), out Guid organization) || organization != _organizationId
            || _benefits.Length > 0
            && (!Guid.TryParse(Text(key, "benefit_id"), out Guid benefit) || !_benefits.Contains(benefit))
            || Text(key, "status") is { } status && status != "granted")
        {
            // Reached when the organization id is missing or different, or when benefits are
            // configured and the key's benefit_id is missing or not among them. It is also reached
            // when a status string is present and is not "granted". An absent status passes.
            // Example: with no benefits configured, a key of the right organization with status
            // "revoked" ends here.
            return new LicenseServerResult(false, null, L.T("This license key is for a different product."));
        }

        // Falls back from "name" to "billing_name". A customer that is absent or not an object
        // gives null.
        string? name = key.TryGetProperty("customer", out JsonElement customer) && customer.ValueKind == JsonValueKind.Object
            ? Text(customer, "name") ?? Text(customer, "billing_name")
            : null;
        // The limit is reported only when it is a JSON number that fits in an int. Otherwise it
        // stays null.
        int? limit = key.TryGetProperty("limit_activations", out JsonElement a) && a.ValueKind == JsonValueKind.Number
            && a.TryGetInt32(out int count)
            ? count
            : null;
        return new LicenseServerResult(true, instanceId, null, CustomerName: name, ActivationLimit: limit);
    }

    /// <summary>
    /// ValueKind is checked first, so a default element returns null instead of throwing. Values
    /// that are not strings, such as numbers, also give null.
    /// </summary>
    private static string? Text(JsonElement element, string property) =>
        element.ValueKind == JsonValueKind.Object
        && element.TryGetProperty(property, out JsonElement value)
        && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
}
