/*
 * Wraps fal.ai's HTTP API for synchronous runs, queued jobs, credit balance, model pricing, file
 * downloads and two-step uploads. Every authenticated call builds its request through Authorized,
 * which reads the key fresh from the Func, and sends it through ReadJsonAsync. ReadJsonAsync turns
 * any non-success status or non-JSON body into a FalApiException and returns a cloned root element
 * that outlives the parsed document. Queue work follows SubmitAsync, then GetQueueStatusAsync with
 * the returned status URL, then GetQueueResultAsync with the response URL. Downloads and the
 * upload PUT use the shared HttpClient without the key.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using TalnoVel.Windows.Models;

namespace TalnoVel.Windows.Services;

/// <summary>
/// fal.ai's HTTP API: the queue (submit, status, result), direct runs, file storage, and the
/// platform API for billing and pricing. The key is read from the Func on every call and sent as
/// "Authorization: Key …"; any non-success reply becomes a FalApiException with its status and body.
/// </summary>
public sealed class FalApiClient(HttpClient http, Func<string?> getApiKey) : IFalApiClient
{
    /// <summary>
    /// The queue and run hosts end in a slash, so an endpoint path with its slashes trimmed can be
    /// appended directly.
    /// </summary>
    private const string QueueHost = "https://queue.fal.run/";
    private const string RunHost = "https://fal.run/";
    private const string PlatformApi = "https://api.fal.ai/v1/";
    /// <summary>
    /// The storage URL already carries its query string and is only posted to by UploadFileAsync.
    /// </summary>
    private const string StorageApi = "https://rest.alpha.fal.ai/storage/upload/initiate?storage_type=fal-cdn-v3";
    /// <summary>
    /// Web defaults write camelCase property names and read names case-insensitively; the same
    /// options serialize payloads and deserialize queue records.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public async Task<JsonElement> RunAsync(string endpoint, object payload, CancellationToken cancellationToken = default)
    {
        // Leading and trailing slashes are trimmed, so "/fal-ai/x/" and "fal-ai/x" both become the
        // run host followed by "fal-ai/x".
        using var request = Authorized(HttpMethod.Post, RunHost + endpoint.Trim('/'));
        request.Content = JsonContent.Create(payload, options: JsonOptions);
        // A direct run waits on the one request and returns the model's JSON reply as it came.
        return await ReadJsonAsync(request, cancellationToken).ConfigureAwait(false);
    }

    public async Task<FalQueueSubmission> SubmitAsync(string endpoint, object payload, CancellationToken cancellationToken = default)
    {
        using var request = Authorized(HttpMethod.Post, QueueHost + endpoint.Trim('/'));
        request.Content = JsonContent.Create(payload, options: JsonOptions);
        var body = await ReadJsonAsync(request, cancellationToken).ConfigureAwait(false);
        // The status code 200 in the exception below marks a reply that succeeded over HTTP but
        // lacked a request id, status URL or response URL, any one of which makes the submission
        // unusable for polling.
        var submission = body.Deserialize<FalQueueSubmission>(JsonOptions);
        if (submission is null || string.IsNullOrWhiteSpace(submission.RequestId) || string.IsNullOrWhiteSpace(submission.StatusUrl) || string.IsNullOrWhiteSpace(submission.ResponseUrl))
            throw new FalApiException("fal.ai did not return a queue submission.", 200, body.GetRawText());
        return submission;
    }

    /// <summary>
    /// Asks for logs too, so the latest log line can be shown while the job runs.
    /// </summary>
    public async Task<FalQueueStatus> GetQueueStatusAsync(string statusUrl, CancellationToken cancellationToken = default)
    {
        // Adds logs=1 only when no logs parameter is present: "…/status" becomes
        // "…/status?logs=1", "…/status?a=b" becomes "…/status?a=b&logs=1", and a URL already
        // holding "logs=" is sent unchanged.
        var url = statusUrl.Contains("logs=", StringComparison.Ordinal) ? statusUrl : statusUrl + (statusUrl.Contains('?') ? "&" : "?") + "logs=1";
        using var request = Authorized(HttpMethod.Get, url);
        var body = await ReadJsonAsync(request, cancellationToken).ConfigureAwait(false);
        var status = body.Deserialize<FalQueueStatus>(JsonOptions)
                     ?? throw new FalApiException("fal.ai returned an empty queue status.", 200, body.GetRawText());
        // The raw status body is attached to the record, so callers can inspect fields the model
        // does not map.
        return status with { ResponseBody = body.GetRawText() };
    }

    public async Task<JsonElement> GetQueueResultAsync(string responseUrl, CancellationToken cancellationToken = default)
    {
        using var request = Authorized(HttpMethod.Get, responseUrl);
        // The response URL comes from the submission; the reply is returned as JSON without
        // checking its shape.
        return await ReadJsonAsync(request, cancellationToken).ConfigureAwait(false);
    }

    public async Task<FalBillingInfo> GetBillingAsync(CancellationToken cancellationToken = default)
    {
        // expand=credits asks for the credits object, which holds the balance read below.
        using var request = Authorized(HttpMethod.Get, PlatformApi + "account/billing?expand=credits");
        var body = await ReadJsonAsync(request, cancellationToken).ConfigureAwait(false);
        // The balance is parsed from its text with the invariant culture, so it is accepted as a
        // JSON number or a numeric string; a missing value, an unparsable one, NaN or infinity all
        // raise an exception instead of a zero balance.
        if (!body.TryGetProperty("credits", out var credits) || !credits.TryGetProperty("current_balance", out var balance)
            || !double.TryParse(balance.ToString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var value)
            || !double.IsFinite(value))
            throw new FalApiException("fal.ai did not report a credit balance.", 200, body.GetRawText());
        // A missing or non-string currency falls back to "USD", and a missing username to an empty
        // string.
        var currency = credits.TryGetProperty("currency", out var code) && code.ValueKind == JsonValueKind.String ? code.GetString()! : "USD";
        var username = body.TryGetProperty("username", out var name) && name.ValueKind == JsonValueKind.String ? name.GetString()! : "";
        return new FalBillingInfo(username, value, currency);
    }

    /// <summary>
    /// Returns null when fal.ai lists no price for the endpoint.
    /// </summary>
    public async Task<FalPricingInfo> GetPricingAsync(string endpoint, CancellationToken cancellationToken = default)
    {
        // The endpoint id is escaped because ids contain slashes, which would otherwise split the
        // query value.
        using var request = Authorized(HttpMethod.Get, PlatformApi + "models/pricing?endpoint_id=" + Uri.EscapeDataString(endpoint));
        var body = await ReadJsonAsync(request, cancellationToken).ConfigureAwait(false);
        // A reply without a prices array yields null, matching the case where no row matches.
        if (!body.TryGetProperty("prices", out var prices) || prices.ValueKind != JsonValueKind.Array) return null!;
        foreach (var price in prices.EnumerateArray())
        {
            // Only a row whose endpoint_id equals the requested id exactly and whose unit_price is
            // numeric counts; the first such row wins, and a missing unit becomes "" and a missing
            // currency "USD".
            if (price.TryGetProperty("endpoint_id", out var id) && id.GetString() == endpoint
                && price.TryGetProperty("unit_price", out var unitPrice) && unitPrice.TryGetDouble(out var value))
                return new FalPricingInfo(endpoint, value,
                    price.TryGetProperty("unit", out var unit) ? unit.GetString() ?? "" : "",
                    price.TryGetProperty("currency", out var currency) ? currency.GetString() ?? "USD" : "USD");
        }
        return null!;
    }

    /// <summary>
    /// Result files are public URLs, so the key is not sent with a download.
    /// </summary>
    public async Task<Stream> DownloadAsync(string url, CancellationToken cancellationToken = default)
    {
        // ResponseHeadersRead returns as soon as headers arrive, so the body is streamed rather
        // than buffered before the caller reads it.
        var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            // On failure the response is disposed after its body has been read into the exception.
            using (response)
                throw new FalApiException($"Download failed with status {(int)response.StatusCode}.", (int)response.StatusCode,
                    await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
        }
        // On success the caller owns the returned stream and must dispose it.
        return await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Two steps: fal.ai hands out an upload URL and the file's public URL, then the bytes are put
    /// to the upload URL.
    /// </summary>
    public async Task<string> UploadFileAsync(string path, CancellationToken cancellationToken = default)
    {
        // The content type is chosen once and sent both in the initiate request and on the PUT, so
        // the two steps agree.
        var contentType = ContentType(path);
        using var initiate = Authorized(HttpMethod.Post, StorageApi);
        initiate.Content = JsonContent.Create(new { content_type = contentType, file_name = Path.GetFileName(path) });
        var target = await ReadJsonAsync(initiate, cancellationToken).ConfigureAwait(false);
        // Both URLs are required: the upload URL receives the bytes and the file URL is what the
        // method returns.
        if (!target.TryGetProperty("upload_url", out var uploadUrl) || !target.TryGetProperty("file_url", out var fileUrl))
            throw new FalApiException("fal.ai did not return an upload URL.", 200, target.GetRawText());
        await using var file = File.OpenRead(path);
        // The PUT goes straight through the HttpClient without Authorized, so the key is not sent
        // to the upload URL.
        using var put = new HttpRequestMessage(HttpMethod.Put, uploadUrl.GetString()) { Content = new StreamContent(file) };
        put.Content.Headers.ContentType = new MediaTypeHeaderValue(contentType);
        using var response = await http.SendAsync(put, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new FalApiException($"fal.ai upload failed with status {(int)response.StatusCode}.", (int)response.StatusCode,
                await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
        // The public file URL is returned only after the PUT succeeded.
        return fileUrl.GetString()!;
    }

    private HttpRequestMessage Authorized(HttpMethod method, string url)
    {
        // The key is read on every request, so a key changed in settings takes effect on the next
        // call; surrounding whitespace is trimmed first.
        var key = getApiKey()?.Trim();
        // A missing or blank key fails here, before any network traffic.
        if (string.IsNullOrWhiteSpace(key)) throw new FalApiException("fal.ai Admin API key is not configured.");
        var request = new HttpRequestMessage(method, url);
        request.Headers.Authorization = new AuthenticationHeaderValue("Key", key);
        return request;
    }

    private async Task<JsonElement> ReadJsonAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // The whole body is read before the status is checked so it can be attached to the
        // exception on failure.
        using var response = await http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        // The message carries the status and a short reason from ErrorDetail, while the full body
        // stays on the exception.
        if (!response.IsSuccessStatusCode)
            throw new FalApiException($"fal.ai request failed with status {(int)response.StatusCode}: {ErrorDetail(body)}", (int)response.StatusCode, body);
        try
        {
            // The root is cloned so it stays valid after the document is disposed at the end of
            // this block.
            using var document = JsonDocument.Parse(body);
            return document.RootElement.Clone();
        }
        catch (JsonException)
        {
            // A success reply that is empty or not JSON ends up here rather than returning a
            // default element.
            throw new FalApiException("fal.ai returned a reply that is not JSON.", (int)response.StatusCode, body);
        }
    }

    /// <summary>
    /// fal.ai puts the reason in "detail" (a text or a list of validation errors) or "error".
    /// </summary>
    private static string ErrorDetail(string body)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            var root = document.RootElement;
            // The first of detail, error or message found wins; a string is returned as text and
            // anything else, such as a list of validation errors, as its raw JSON.
            if (root.ValueKind == JsonValueKind.Object)
                foreach (var name in new[] { "detail", "error", "message" })
                    if (root.TryGetProperty(name, out var value))
                        return value.ValueKind == JsonValueKind.String ? value.GetString()! : value.GetRawText();
        }
        catch (JsonException) { }
        // A body that is not JSON or has none of the fields is returned as is, cut to its first
        // 300 characters: a 1,000-character HTML error page yields only its first 300.
        return body.Length > 300 ? body[..300] : body;
    }

    /// <summary>
    /// Matching ignores extension case, so "photo.PNG" maps to image/png; any unlisted extension or
    /// none at all is sent as application/octet-stream.
    /// </summary>
    private static string ContentType(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".png" => "image/png", ".jpg" or ".jpeg" => "image/jpeg", ".webp" => "image/webp", ".gif" => "image/gif",
        ".mp4" => "video/mp4", ".mov" => "video/quicktime", ".webm" => "video/webm",
        ".mp3" => "audio/mpeg", ".wav" => "audio/wav", ".m4a" => "audio/mp4", ".flac" => "audio/flac", ".ogg" => "audio/ogg",
        _ => "application/octet-stream"
    };
}
