/*
 * Builds an account usage report for a period from fal's paged usage API. Reports are cached for
 * 24 hours, in memory and in a JSON file, keyed by local start day, end day and granularity.
 * GetReportAsync validates its arguments, takes a one-slot lock and loads the cache once. On a
 * miss it fetches every page and collects the time_series buckets. Those buckets feed both the
 * grouped, sorted per-endpoint totals and the dated rows from UsageReportParser, which
 * UsageReport.Make combines. Failures are raised as UsageServiceException with a
 * UsageServiceState, and LoadCurrentMonthUsd is a forced refresh over the current local month.
 */
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using TalnoVel.Windows.Models;
using System.Linq;
using System.Threading;
using System.IO;
using System.Collections.Generic;

namespace TalnoVel.Windows.Services;

public sealed class FalUsageService : IFalUsageService
{
    private HttpClient _http;
    private ISecretProvider _secrets;
    private string _cachePath;
    private readonly TimeProvider _clock;
    /// <summary>
    /// Decides the calendar days used in cache keys and the month boundary. It defaults to the
    /// machine's local zone.
    /// </summary>
    private readonly TimeZoneInfo _zone;
    private readonly SemaphoreSlim _cacheLock;
    /// <summary>
    /// Null until LoadCacheAsync first runs, then shared by all calls under _cacheLock.
    /// </summary>
    private Dictionary<string, CacheEntry>? _cache;
    public FalUsageService(
        HttpClient http,
        ISecretProvider secrets,
        string cachePath,
        TimeProvider? timeProvider = null,
        TimeZoneInfo? timezone = null)
    {
        _http = http;
        _secrets = secrets;
        _cachePath = cachePath;
        _clock = timeProvider ?? TimeProvider.System;
        _zone = timezone ?? TimeZoneInfo.Local;
        _cacheLock = new SemaphoreSlim(1);
    }

    public async Task<UsageReport> GetReportAsync(
        DateTimeOffset start,
        DateTimeOffset end,
        string timeframe = "day",
        bool force = false,
        CancellationToken cancellationToken = default)
    {
        // An empty period, where end equals start, is rejected as well.
        if (end <= start)
        {
            throw new ArgumentException("The usage period is not valid.", nameof(end));
        }
        // Only these three exact, case-sensitive values are accepted, so Day or days is rejected.
        var normalizedTimeframe = timeframe switch
        {
            "minute" or "hour" or "day" => timeframe,
            _ => throw new ArgumentException("The usage granularity is not valid.", nameof(timeframe))
        };

        // The lock is held across the whole network fetch, so a second caller waits for the first
        // to finish.
        await _cacheLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await LoadCacheAsync(cancellationToken).ConfigureAwait(false);
            // The key keeps only local days, not times. Two requests starting at 09:00 and at
            // 17:00 on the same local day, with the same end day and timeframe, share an entry,
            // and the second gets the first's report.
            string key = $"{LocalDay(start)}..{LocalDay(end)}:{normalizedTimeframe}";
            var now = _clock.GetUtcNow();
            if (!force && _cache!.TryGetValue(key, out var cached) && now - cached.FetchedAt < TimeSpan.FromHours(24))
            {
                return cached.Report;
            }

            // The token is checked only on a cache miss, so cached reports are still served when
            // no token is configured. An empty string counts as missing.
            if (_secrets.GetFalApiKey() is not { Length: > 0 } token)
            {
                throw new UsageServiceException(
                    UsageServiceState.MissingToken,
                    "The fal.ai account token is not configured.");
            }

            var buckets = new List<JsonElement>();
            // Remembers every cursor seen so that a server repeating a cursor cannot cause an
            // endless loop.
            var seenCursors = new HashSet<string>(StringComparer.Ordinal);
            string? cursor = null;
            while (true)
            {
                // Both bounds are sent as UTC round-trip timestamps, escaped for the query string,
                // with up to 500 results per page.
                string url = "https://api.fal.ai/v1/models/usage"
                    + $"?start={Uri.EscapeDataString(start.ToUniversalTime().ToString("O"))}"
                    + $"&end={Uri.EscapeDataString(end.ToUniversalTime().ToString("O"))}"
                    + $"&timeframe={normalizedTimeframe}"
                    + "&expand=time_series&limit=500";
                if (cursor is not null)
                {
                    url += $"&cursor={Uri.EscapeDataString(cursor)}";
                }
                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                request.Headers.Authorization = new("Key", token);
                HttpResponseMessage response;
                try
                {
                    // Only HttpRequestException is mapped here. A timeout or cancellation surfaces
                    // as TaskCanceledException and propagates unchanged.
                    response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
                }
                catch (HttpRequestException exception)
                {
                    throw new UsageServiceException(
                        UsageServiceState.ServiceUnavailable,
                        exception.Message);
                }
                using (response)
                {
                    // Status 401 and 403 map to AuthenticationFailed and 429 to RateLimited. Any
                    // other non-success code maps to ServiceUnavailable with the numeric code in
                    // the message.
                    if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized || response.StatusCode == System.Net.HttpStatusCode.Forbidden)
                    {
                        throw new UsageServiceException(
                            UsageServiceState.AuthenticationFailed,
                            "fal.ai rejected the account token.");
                    }
                    if (response.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
                    {
                        throw new UsageServiceException(
                            UsageServiceState.RateLimited,
                            "fal.ai rate limit reached.");
                    }
                    if (!response.IsSuccessStatusCode)
                    {
                        throw new UsageServiceException(
                            UsageServiceState.ServiceUnavailable,
                            "fal.ai usage service error: " + (int)response.StatusCode);
                    }

                    var contentLength = response.Content.Headers.ContentLength;
                    // Rejects a declared length over 16 MiB. A response with no Content-Length is
                    // null, does not match, and is still read in full.
                    if (contentLength is < 0 or > 16L * 1024 * 1024)
                    {
                        throw new UsageServiceException(
                            UsageServiceState.ServiceUnavailable,
                            "fal.ai returned an unreadable usage response.");
                    }

                    var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                    // A malformed body throws JsonException, which the outer filter reports as an
                    // unreadable response.
                    using var jsonDocument = JsonDocument.Parse(body);
                    var root = jsonDocument.RootElement;

                    if (root.ValueKind == JsonValueKind.Object
                        && root.TryGetProperty("time_series", out var series)
                        && series.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var bucket in series.EnumerateArray())
                        {
                            // Cloning lets the buckets outlive this page's JsonDocument, which is
                            // disposed at the end of the iteration.
                            buckets.Add(bucket.Clone());
                        }
                    }

                    cursor = NextCursor(root);
                    // Paging stops when the server reports no more pages, gives no cursor, or
                    // repeats a cursor already used.
                    if (!HasMore(root) || cursor is null || !seenCursors.Add(cursor))
                    {
                        break;
                    }
                }
            }

            // Groups are matched by exact endpoint through a linear FindIndex, so one summary
            // exists per distinct endpoint.
            List<ModelUsageSummary> groups = [];
            var totalCost = 0.0;
            foreach (var bucket in buckets)
            {
                if (bucket.ValueKind != JsonValueKind.Object
                    || !bucket.TryGetProperty("results", out var results)
                    || results.ValueKind != JsonValueKind.Array)
                {
                    continue;
                }
                foreach (var result in results.EnumerateArray())
                {
                    if (result.ValueKind != JsonValueKind.Object
                        || !result.TryGetProperty("endpoint_id", out var endpointValue)
                        || endpointValue.ValueKind != JsonValueKind.String
                        || string.IsNullOrWhiteSpace(endpointValue.GetString()))
                    {
                        continue;
                    }

                    string endpoint = endpointValue.GetString()!;
                    // A missing, non-numeric, non-finite or negative value counts as 0; for
                    // example, -3 becomes 0.
                    var requestCount = result.TryGetProperty("request_count", out var requestsValue)
                        && requestsValue.ValueKind == JsonValueKind.Number
                        && requestsValue.TryGetDouble(out var countValue)
                        && double.IsFinite(countValue)
                            ? Math.Max(0, countValue)
                            : 0.0;
                    var cost = result.TryGetProperty("cost", out var costValue)
                        && costValue.ValueKind == JsonValueKind.Number
                        && costValue.TryGetDouble(out var costResult)
                        && double.IsFinite(costResult)
                            ? Math.Max(0, costResult)
                            : 0.0;
                    totalCost += cost;
                    // The kind comes only from these two substrings; every other endpoint is
                    // Other.
                    var mediaType = endpoint.Contains("/flux-2-pro/edit", StringComparison.OrdinalIgnoreCase)
                        ? GeneratedMediaType.Image
                        : endpoint.Contains("/openrouter/router/video", StringComparison.OrdinalIgnoreCase)
                            ? GeneratedMediaType.Video
                            : GeneratedMediaType.Other;
                    var existingIndex = groups.FindIndex(group => group.Endpoint.Equals(endpoint, StringComparison.Ordinal));
                    if (existingIndex < 0)
                    {
                        // The display name is the last path segment, so a/b/edit shows as edit. A
                        // trailing slash leaves an empty last segment, and then the full endpoint
                        // is used.
                        groups.Add(new ModelUsageSummary(endpoint.Split('/').LastOrDefault() is { Length: > 0 } marketingName ? marketingName : endpoint, endpoint, mediaType, requestCount, cost));
                        continue;
                    }

                    var existing = groups[existingIndex];
                    // Later buckets for the same endpoint add their requests and cost to the
                    // existing record.
                    groups[existingIndex] = existing with
                    {
                        RequestCount = existing.RequestCount + requestCount,
                        DisplayCost = existing.DisplayCost + cost
                    };
                }
            }
            // Sorts images first, then videos, then others. Within each kind, more requests come
            // first, with ties broken by ordinal endpoint order.
            var ordered = groups
                .OrderByDescending(group => group.MediaType is GeneratedMediaType.Image or GeneratedMediaType.Video)
                .ThenByDescending(group => group.MediaType == GeneratedMediaType.Image)
                .ThenByDescending(group => group.RequestCount)
                .ThenBy(group => group.Endpoint, StringComparer.Ordinal)
                .ToList();

            // Dated rows give the days and categories; the per-endpoint totals are the line items.
            var report = UsageReport.Make(
                buckets.SelectMany(bucket => UsageReportParser.Extract(bucket)).ToArray(),
                ordered.Select(group => new UsageLineItem(null, group.Endpoint, group.DisplayCost, "USD")).ToArray(),
                start,
                end,
                now,
                _zone,
                "USD");

            // Stored with the time captured before the fetch, so its 24-hour age starts then.
            _cache![key] = new(now, report);
            // Entries 24 hours or older are pruned on every store, so the file does not grow with
            // stale periods.
            foreach (var expiredKey in _cache
                .Where(x => _clock.GetUtcNow() - x.Value.FetchedAt >= TimeSpan.FromHours(24))
                .Select(x => x.Key)
                .ToList())
            {
                _cache.Remove(expiredKey);
            }
            var cacheDirectory = Path.GetDirectoryName(_cachePath);
            if (!string.IsNullOrEmpty(cacheDirectory))
            {
                Directory.CreateDirectory(cacheDirectory);
            }
            // The file is rewritten in place. An I/O failure here is reported below as a service
            // error, though the in-memory cache is already updated.
            await File.WriteAllTextAsync(_cachePath, JsonSerializer.Serialize(_cache, JsonOptions), cancellationToken).ConfigureAwait(false);
            return report;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            throw new UsageServiceException(
                UsageServiceState.ServiceUnavailable,
                "fal.ai returned an unreadable usage response.");
        }
        finally
        {
            _cacheLock.Release();
        }
    }

    private async Task LoadCacheAsync(CancellationToken ct)
    {
        if (_cache is not null)
        {
            return;
        }
        try
        {
            // A missing file throws FileNotFoundException, an IOException, which leaves an empty
            // cache.
            var data = await File.ReadAllTextAsync(_cachePath, ct).ConfigureAwait(false);
            _cache = JsonSerializer.Deserialize<Dictionary<string, CacheEntry>>(data, JsonOptions)
                     ?? new Dictionary<string, CacheEntry>();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            _cache = new Dictionary<string, CacheEntry>();
        }
    }

    /// <summary>
    /// The account's spend from the first of this month (local time) until now.
    /// </summary>
    public async Task<double> LoadCurrentMonthUsd(CancellationToken cancellationToken = default)
    {
        var now = TimeZoneInfo.ConvertTime(_clock.GetUtcNow(), _zone);
        // Uses the zone's offset at midnight on the first of the month, not today's offset. If the
        // zone moved from +1 to +2 during the month, the start still carries +1.
        var monthStart = new DateTimeOffset(now.Year, now.Month, 1, 0, 0, 0, _zone.GetUtcOffset(new DateTime(now.Year, now.Month, 1)));
        // force skips the cache lookup, but the fresh report is still written to the cache.
        var report = await GetReportAsync(monthStart, now, force: true, cancellationToken: cancellationToken).ConfigureAwait(false);
        return report.TotalCost;
    }

    /// <summary>
    /// Formats the value's calendar day in the configured zone. A time near midnight UTC can
    /// therefore land on a different day than its UTC date.
    /// </summary>
    private string LocalDay(DateTimeOffset value)
        => TimeZoneInfo.ConvertTime(value, _zone).ToString("yyyy-MM-dd");

    private static string? NextCursor(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object)
        {
            return null;
        }
        // Returns the first non-blank string among these names, checked in this order.
        foreach (var name in new[] { "next_cursor", "nextCursor", "cursor", "next" })
        {
            if (root.TryGetProperty(name, out var value)
                && value.ValueKind == JsonValueKind.String
                && !string.IsNullOrWhiteSpace(value.GetString()))
            {
                return value.GetString();
            }
        }
        return null;
    }

    /// <summary>
    /// An explicit boolean flag wins. If it is absent or not a boolean, more pages are assumed
    /// whenever a cursor is present.
    /// </summary>
    private static bool HasMore(JsonElement root)
    {
        foreach (var name in new[] { "has_more", "hasMore" })
        {
            if (root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty(name, out var value)
                && value.ValueKind is JsonValueKind.True or JsonValueKind.False)
            {
                return value.GetBoolean();
            }
        }
        return NextCursor(root) is not null;
    }

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading for the cache file.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private sealed record CacheEntry(DateTimeOffset FetchedAt, UsageReport Report);
}

public enum UsageServiceState
{
    MissingToken,
    AuthenticationFailed,
    RateLimited,
    ServiceUnavailable
}

/// <summary>
/// Why the account usage could not be read; the message is shown to the user.
/// </summary>
public sealed class UsageServiceException(UsageServiceState state, string message) : Exception(message)
{
    /// <summary>
    /// Lets callers branch on the cause. MissingToken is raised before any request is sent.
    /// </summary>
    public UsageServiceState State { get; } = state;
}

/// <summary>
/// Assigned in GetReportAsync by endpoint substring, and its values also set the sort order of the
/// summaries.
/// </summary>
public enum GeneratedMediaType
{
    Image,
    Video,
    Other
}

/// <summary>
/// One endpoint's usage over the period: its display name, endpoint, kind, requests and cost.
/// </summary>
public sealed record ModelUsageSummary(string DisplayName, string Endpoint, GeneratedMediaType MediaType, double RequestCount, double DisplayCost);
