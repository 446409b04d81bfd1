/*
 * Keeps per-endpoint pricing from the fal client in memory and in a JSON file, and refetches an
 * entry once it is older than the time-to-live. GetPricingAsync holds a one-slot semaphore for the
 * whole call. It loads the file on first use, then either returns a fresh cached value or fetches,
 * stores and rewrites the file. If the fetch returns null or throws FalApiException, the last
 * cached pricing is returned if there is one, so stale data is preferred over nothing.
 */
using System.Text.Json;
using TalnoVel.Windows.Models;

namespace TalnoVel.Windows.Services;

public sealed class FalPricingService : IFalPricingService, IDisposable
{
    private readonly IFalApiClient _client;
    private readonly AppPaths _paths;
    private readonly TimeSpan _timeToLive;
    /// <summary>
    /// One-slot async semaphore that serialises every read and write of _entries and of the cache
    /// file across concurrent callers.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);
    /// <summary>
    /// Null until the first call loads it. After that it is the shared in-memory copy and is never
    /// reread from disk.
    /// </summary>
    private Dictionary<string, PricingCacheEntry>? _entries;

    public FalPricingService(IFalApiClient client, AppPaths paths, TimeSpan? timeToLive = null)
    {
        _client = client;
        _paths = paths;
        _timeToLive = timeToLive ?? TimeSpan.FromHours(24);
    }

    public async Task<FalPricingInfo?> GetPricingAsync(string endpoint, bool forceRefresh = false, CancellationToken cancellationToken = default)
    {
        await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await LoadIfNeededAsync(cancellationToken).ConfigureAwait(false);
            _entries!.TryGetValue(endpoint, out var cached);
            // With the 24-hour default, an entry fetched 23 hours ago is returned as is, while one
            // fetched 25 hours ago falls through to a refetch. forceRefresh always skips this
            // shortcut.
            if (!forceRefresh && cached is not null && DateTimeOffset.UtcNow - cached.FetchedAt < _timeToLive)
            {
                return cached.Pricing;
            }

            var pricing = await _client.GetPricingAsync(endpoint, cancellationToken).ConfigureAwait(false);
            if (pricing is null)
            {
                // A null from the client leaves the cache untouched and hands back whatever was
                // cached, however old, or null.
                return cached?.Pricing;
            }

            _entries[endpoint] = new PricingCacheEntry(DateTimeOffset.UtcNow, pricing);
            // The whole dictionary is rewritten after each successful fetch. An I/O failure here
            // is not caught below and propagates, though the in-memory entry is already updated.
            await SaveAsync(cancellationToken).ConfigureAwait(false);
            return pricing;
        }
        catch (FalApiException)
        {
            // Returns the cached entry regardless of its age, so an API failure degrades to stale
            // pricing rather than an error.
            return _entries is not null && _entries.TryGetValue(endpoint, out var cached) ? cached.Pricing : null;
        }
        finally
        {
            _lock.Release();
        }
    }

    public void Dispose()
    {
        _lock.Dispose();
    }

    private async Task LoadIfNeededAsync(CancellationToken cancellationToken)
    {
        if (_entries is not null)
        {
            return;
        }
        if (!File.Exists(_paths.PricingCacheFilePath))
        {
            _entries = new Dictionary<string, PricingCacheEntry>(StringComparer.Ordinal);
            return;
        }
        try
        {
            await using var stream = File.OpenRead(_paths.PricingCacheFilePath);
            // A corrupt or unreadable file yields an empty cache, which the next successful save
            // overwrites.
            _entries = await JsonSerializer.DeserializeAsync<Dictionary<string, PricingCacheEntry>>(stream, JsonOptions, cancellationToken).ConfigureAwait(false) ?? [];
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            _entries = [];
        }
    }

    private async Task SaveAsync(CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(_paths.DataDirectory);
        // Writing to a sibling temporary file and then moving it over the real path means the
        // cache file is replaced whole, never left half-written.
        var temporaryPath = _paths.PricingCacheFilePath + ".tmp";
        await using (var stream = new FileStream(temporaryPath, FileMode.Create, FileAccess.Write, FileShare.None, 16_384, FileOptions.Asynchronous | FileOptions.WriteThrough))
        {
            await JsonSerializer.SerializeAsync(stream, _entries, JsonOptions, cancellationToken).ConfigureAwait(false);
            await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
        }
        File.Move(temporaryPath, _paths.PricingCacheFilePath, true);
    }

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>
    /// Pricing is nullable here, so a deserialised entry may hold no pricing.
    /// </summary>
    private sealed record PricingCacheEntry(DateTimeOffset FetchedAt, FalPricingInfo? Pricing);
}
