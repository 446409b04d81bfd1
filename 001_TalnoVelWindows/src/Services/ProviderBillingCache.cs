/*
 * Caches provider billing info for 24 hours per provider and API key. Entries are keyed by a
 * SHA-256 hex digest of the provider name and trimmed key, so the raw key is not the dictionary
 * key. Expired entries are removed lazily when TryGet sees them, and Store overwrites any older
 * entry. The clock can be injected so a fake clock drives expiry.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text;
using TalnoVel.Windows.Models;

namespace TalnoVel.Windows.Services;

public sealed class ProviderBillingCache
{
    private readonly TimeProvider _clock;
    private readonly ConcurrentDictionary<string, Entry> _entries;
    private static readonly TimeSpan Lifetime = TimeSpan.FromHours(24);

    public ProviderBillingCache(TimeProvider? clock = null)
    {
        _clock = clock ?? TimeProvider.System;
        _entries = new(StringComparer.Ordinal);
    }

    public bool TryGet(AIProvider provider, string apiKey, [NotNullWhen(true)] out ProviderBillingInfo? billing)
    {
        billing = null;
        if (string.IsNullOrWhiteSpace(apiKey)) return false;
        var key = AccountHash(provider, apiKey);
        if (!_entries.TryGetValue(key, out var entry)) return false;
        // An entry is expired at exactly 24 hours: fetched at 10:00, it is already gone at 10:00
        // the next day.
        if (_clock.GetUtcNow() - entry.FetchedAt >= Lifetime)
        {
            _entries.TryRemove(key, out _);
            return false;
        }
        billing = entry.Billing;
        return true;
    }

    public void Store(ProviderBillingInfo billing, string apiKey)
    {
        // Unlike TryGet, which just returns false on a blank key, Store throws.
        ArgumentException.ThrowIfNullOrWhiteSpace(apiKey);
        _entries[AccountHash(billing.Provider, apiKey)] = new(_clock.GetUtcNow(), billing);
    }

    private static string AccountHash(AIProvider provider, string apiKey)
    {
        // Trimming means "abc" and " abc " share one entry.
        var bytes = Encoding.UTF8.GetBytes($"{provider}:{apiKey.Trim()}");
        return Convert.ToHexString(SHA256.HashData(bytes));
    }

    private sealed record Entry(DateTimeOffset FetchedAt, ProviderBillingInfo Billing);
}
