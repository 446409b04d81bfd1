/*
 * Posts license requests as JSON to a short, validated list of HTTPS origins, trying them in order
 * until one returns an HTTP response. The three public operations differ only in the path they
 * pass to SendAsync. SendAsync serializes the payload once and builds a new request for each
 * origin, each under its own timeout linked to the caller's token. Connection failures and attempt
 * timeouts that carry no status code are collected, and the next origin is tried. Any response,
 * error status, unreadable body or bad JSON ends the loop, and once every origin has failed the
 * collected errors become one sanitized exception.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using TalnoVel.Windows.Models;

namespace TalnoVel.Windows.Services;

public sealed class LicenseClient(
    HttpClient httpClient,
    Uri? baseUri = null,
    IReadOnlyList<Uri>? fallbackUris = null,
    TimeSpan? attemptTimeout = null) : ILicenseClient
{
    /// <summary>
    /// Web defaults give camelCase property names when writing and case-insensitive matching when
    /// reading, for both requests and responses.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Built once from the assembly version and added as the User-Agent on every attempt.
    /// </summary>
    private static readonly string UserAgent = $"TalnoVel/{typeof(LicenseClient).Assembly.GetName().Version}";
    /// <summary>
    /// Also the upper bound ValidateTimeout accepts, so a caller can shorten an attempt but never
    /// lengthen it.
    /// </summary>
    private static readonly TimeSpan DefaultAttemptTimeout = TimeSpan.FromSeconds(12);
    private readonly HttpClient _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
    private const int MaximumEndpointCount = 3;
    /// <summary>
    /// Validation runs at construction, so a bad endpoint list or timeout makes the constructor
    /// throw before any request is sent.
    /// </summary>
    private readonly IReadOnlyList<Uri> _baseUris = ValidateEndpoints(baseUri, fallbackUris);
    private readonly TimeSpan _attemptTimeout = ValidateTimeout(attemptTimeout);

    public Task<LicenseResponse> ActivateAsync(LicenseRequest request, CancellationToken cancellationToken = default)
    {
        return SendAsync("/api/activate", request, cancellationToken);
    }

    public Task<LicenseResponse> ValidateAsync(LicenseRequest request, CancellationToken cancellationToken = default)
    {
        return SendAsync("/api/validate", request, cancellationToken);
    }

    public Task<LicenseResponse> DeactivateAsync(LicenseRequest request, CancellationToken cancellationToken = default)
    {
        return SendAsync("/api/deactivate", request, cancellationToken);
    }

    private async Task<LicenseResponse> SendAsync(string path, LicenseRequest payload, CancellationToken cancellationToken)
    {
        // Serialized once outside the loop so every origin receives the same body, while each
        // attempt still builds its own HttpRequestMessage because a sent message cannot be sent
        // again.
        var serializedPayload = JsonSerializer.Serialize(payload, JsonOptions);
        var failures = new List<LicenseException>();
        // Only startup/connectivity failures advance to the immutable backup HTTPS origins.
        // A reachable server response is authoritative and is never replayed on another origin.
        foreach (var baseUri in _baseUris)
        {
            // Checked before each origin so that a cancellation by the caller between attempts
            // stops the fallback instead of starting another request.
            cancellationToken.ThrowIfCancellationRequested();
            // The linked source fires on either caller cancellation or the attempt timeout, and
            // its token covers both the header wait and the body read below.
            using var attempt = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            attempt.CancelAfter(_attemptTimeout);
            using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(baseUri, path));
            request.Content = new StringContent(serializedPayload, Encoding.UTF8, "application/json");
            request.Headers.UserAgent.ParseAdd(UserAgent);
            HttpResponseMessage response;
            try
            {
                // ResponseHeadersRead returns as soon as headers arrive, so the body is read
                // separately under the same attempt token.
                response = await _httpClient.SendAsync(
                    request,
                    HttpCompletionOption.ResponseHeadersRead,
                    attempt.Token).ConfigureAwait(false);
            }
            catch (HttpRequestException exception)
            {
                // If the caller cancelled, an HttpRequestException is reported as cancellation
                // rather than as a transport failure.
                cancellationToken.ThrowIfCancellationRequested();
                var failure = LicenseTransportError.Create(exception, baseUri.Host, payload);
                // A status code means the server answered, so the error is thrown at once with
                // that code instead of trying the next origin.
                if (exception.StatusCode is not null)
                {
                    throw new LicenseException(
                        failure.Message,
                        (int)exception.StatusCode.Value,
                        exception,
                        failure.TransportError);
                }

                failures.Add(failure);
                continue;
            }
            catch (OperationCanceledException exception)
            {
                // Tells the two cancellation sources apart: if the caller's token is not
                // cancelled, the attempt timeout fired and this origin is recorded as timed out.
                cancellationToken.ThrowIfCancellationRequested();
                failures.Add(CreateTimeoutError(exception, baseUri.Host, payload));
                continue;
            }

            using (response)
            {
                string content;
                try
                {
                    content = await response.Content.ReadAsStringAsync(attempt.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException exception)
                {
                    // Once headers have arrived the origin counts as reached, so a timeout or
                    // failure while reading the body throws rather than falling back.
                    cancellationToken.ThrowIfCancellationRequested();
                    throw CreateTimeoutError(exception, baseUri.Host, payload);
                }
                catch (HttpRequestException exception)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    throw LicenseTransportError.Create(exception, baseUri.Host, payload);
                }

                // The status code is carried on the exception and the response body is placed in
                // its message.
                if (!response.IsSuccessStatusCode)
                {
                    throw new LicenseException(
                        $"License server error {(int)response.StatusCode}: {content}",
                        (int)response.StatusCode);
                }

                try
                {
                    // A body holding the JSON literal null deserializes to null and is reported as
                    // an empty response.
                    return JsonSerializer.Deserialize<LicenseResponse>(content, JsonOptions)
                           ?? throw new LicenseException("License server returned an empty response.");
                }
                catch (JsonException exception)
                {
                    throw new LicenseException("License server returned invalid JSON: " + exception.Message);
                }
            }
        }

        // Reached only when no origin answered, so failures holds one entry per origin and cannot
        // be empty, since ValidateEndpoints always includes a primary.
        cancellationToken.ThrowIfCancellationRequested();
        // With one origin, its own error is rethrown as is.
        if (failures.Count == 1)
        {
            throw failures[0];
        }

        // The combined message names every host and the last error's text, masks the license key
        // and device values, and caps the length at 1200. Each individual error stays in the
        // AggregateException, and the last attempt's transport error is kept.
        var last = failures[^1];
        var message = DiagnosticsPrivacy.Sanitize(
            $"License connection failed on all {failures.Count} HTTPS endpoints ({string.Join(", ", _baseUris.Select(uri => uri.Host))}).\n{last.Message}",
            maximumLength: 1200,
            secretValues:
            [
                payload.LicenseKey,
                payload.DeviceId!,
                payload.DeviceName!
            ]);
        throw new LicenseException(message, null, new AggregateException(failures), last.TransportError);
    }

    private static IReadOnlyList<Uri> ValidateEndpoints(Uri? primary, IReadOnlyList<Uri>? fallback)
    {
        // A missing primary is replaced by a built-in default, so the list always has at least one
        // entry. A primary plus two fallbacks passes the check below, but three fallbacks make
        // four entries and throw.
        var endpoints = new[] { primary ?? new Uri("https://licensing.example") }
            .Concat(fallback ?? Array.Empty<Uri>())
            .ToArray();
        if (endpoints.Length > MaximumEndpointCount)
        {
            throw new ArgumentException("License transport supports at most three HTTPS endpoints.", "fallbackUris");
        }

        foreach (var endpoint in endpoints)
        {
            // Each entry must be a bare HTTPS origin, and requiring AbsolutePath "/" ensures that
            // new Uri(baseUri, path) in SendAsync resolves the API path against the host root.
            if (endpoint is null
                || !endpoint.IsAbsoluteUri
                || endpoint.Scheme != Uri.UriSchemeHttps
                || endpoint.UserInfo.Length > 0
                || endpoint.Query.Length > 0
                || endpoint.Fragment.Length > 0
                || endpoint.AbsolutePath != "/")
            {
                throw new ArgumentException(
                    "License endpoints must be HTTPS origins without credentials, paths, queries or fragments.",
                    "fallbackUris");
            }
        }

        // Duplicates are removed after the count check, so a repeated origin still counts toward
        // the limit but is contacted only once.
        return endpoints.Distinct().ToArray();
    }

    private static TimeSpan ValidateTimeout(TimeSpan? timeout)
    {
        // Null gives 12 seconds and 5 seconds passes, while zero or 13 seconds throws.
        var value = timeout ?? DefaultAttemptTimeout;
        if (value <= TimeSpan.Zero || value > DefaultAttemptTimeout)
        {
            throw new ArgumentOutOfRangeException(
                "attemptTimeout",
                "License request timeout must be greater than zero and no longer than 12 seconds.");
        }

        return value;
    }

    private LicenseException CreateTimeoutError(
        OperationCanceledException exception,
        string host,
        LicenseRequest payload)
    {
        // The format prints the timeout with at most three decimals, so 12 seconds shows as "12"
        // and 2.5 as "2.5". The uint cast prints a negative HRESULT as eight hex digits.
        var message = DiagnosticsPrivacy.Sanitize(
            $"The license connection to {host} timed out within {_attemptTimeout.TotalSeconds:0.###} seconds. Check internet access and VPN/proxy settings.\nDetails: Timeout; {exception.GetType().Name} [HRESULT 0x{(uint)exception.HResult:X8}]",
            maximumLength: 1200,
            secretValues:
            [
                payload.LicenseKey,
                payload.DeviceId!,
                payload.DeviceName!
            ]);

        // No status code and no transport error are attached, which marks a timeout rather than a
        // server reply.
        return new LicenseException(message, null, exception, null);
    }
}
