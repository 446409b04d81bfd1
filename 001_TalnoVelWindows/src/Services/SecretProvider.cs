/*
 * Resolves provider and license credentials from two sources: process environment variables and a
 * process-local store keyed by fixed target names. The store-backed provider reads the store first
 * and falls back to the environment, skipping blank values and trimming the one it returns.
 * Seeding the store from the environment copies only the fal and license keys. Other provider keys
 * are still reached through the environment fallback.
 */
using System.Collections.Concurrent;
using TalnoVel.Windows.Models;
using System.Runtime.CompilerServices;
namespace TalnoVel.Windows.Services;
/// <summary>
/// The default GetApiKey returns a key only for Fal; both implementations here replace it with
/// per-provider lookups.
/// </summary>
public interface ISecretProvider { string? GetFalApiKey(); string? GetLicenseKey(); string? GetApiKey(AIProvider provider) => provider == AIProvider.Fal ? GetFalApiKey() : null; }
/// <summary>Resolves provider and license secrets from process environment variables.</summary>
public sealed class EnvironmentSecretProvider : ISecretProvider
{
    /// <summary>
    /// FAL_KEY wins when non-blank; FAL_API_KEY is the fallback.
    /// </summary>
    public string? GetFalApiKey() => FirstNonEmpty(Environment.GetEnvironmentVariable("FAL_KEY"), Environment.GetEnvironmentVariable("FAL_API_KEY"));
    public string? GetLicenseKey() => Environment.GetEnvironmentVariable("TALNOVEL_LICENSE_KEY");
    /// <summary>
    /// Any provider not listed, including unnamed enum values, falls through to WAVESPEED_API_KEY.
    /// </summary>
    public string? GetApiKey(AIProvider provider) => provider switch
    {
        AIProvider.Fal => GetFalApiKey(),
        AIProvider.Kie => Environment.GetEnvironmentVariable("KIE_API_KEY"),
        AIProvider.Replicate => Environment.GetEnvironmentVariable("REPLICATE_API_TOKEN"),
        AIProvider.Runware => Environment.GetEnvironmentVariable("RUNWARE_API_KEY"),
        _ => Environment.GetEnvironmentVariable("WAVESPEED_API_KEY")
    };
    /// <summary>
    /// Null is returned when every value is null or whitespace.
    /// </summary>
    private static string? FirstNonEmpty(params string?[] values) => values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim();
}
/// <summary>Canonical credential target names for provider and license secrets.</summary>
public static class SecretKeys
{
    public const string FalApiKey = "TalnoVel/fal.ai-admin-key";
    public const string LicenseKey = "TalnoVel/license-key";
    public const string LicenseActivation = "TalnoVel/license-activation";
    /// <summary>
    /// Unlisted providers map to the same target as the environment lookup's fallback.
    /// </summary>
    public static string ForProvider(AIProvider provider) => provider switch
    {
        AIProvider.Fal => FalApiKey,
        AIProvider.Kie => "TalnoVel/kie.ai-key",
        AIProvider.Replicate => "TalnoVel/replicate-token",
        AIProvider.Runware => "TalnoVel/runware-key",
        _ => "TalnoVel/wavespeed-key"
    };
}
/// <summary>Thread-safe process-local credential store. It does not persist anything.</summary>
public sealed class InMemorySecretStore : ISecretStore
{
    /// <summary>
    /// The ordinal comparer makes key lookups case-sensitive.
    /// </summary>
    private readonly ConcurrentDictionary<string,string> _values = new(StringComparer.Ordinal);
    /// <summary>
    /// Only the fal and license secrets are copied; blank environment values are not written,
    /// because Write would throw on them.
    /// </summary>
    public static InMemorySecretStore FromEnvironment() { var store = new InMemorySecretStore(); var fal = FirstNonEmpty(Environment.GetEnvironmentVariable("FAL_KEY"), Environment.GetEnvironmentVariable("FAL_API_KEY")); var license = Environment.GetEnvironmentVariable("TALNOVEL_LICENSE_KEY")?.Trim(); if (!string.IsNullOrWhiteSpace(fal)) store.Write(SecretKeys.FalApiKey, fal); if (!string.IsNullOrWhiteSpace(license)) store.Write(SecretKeys.LicenseKey, license); return store; }
    public string? Read(string key) => _values.TryGetValue(key, out var value) ? value : null;
    /// <summary>
    /// Blank keys or values throw; an existing key is overwritten with the trimmed value.
    /// </summary>
    public void Write(string key, string value) { ArgumentException.ThrowIfNullOrWhiteSpace(key); ArgumentException.ThrowIfNullOrWhiteSpace(value); _values[key] = value.Trim(); }
    /// <summary>
    /// Removing an absent key does nothing.
    /// </summary>
    public void Remove(string key) => _values.TryRemove(key, out _);
    private static string? FirstNonEmpty(params string?[] values) => values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim();
}
/// <summary>Reads stored credentials first, then the process environment.</summary>
public sealed class SecretStoreProvider(ISecretStore store) : ISecretProvider
{
    /// <summary>
    /// A blank stored value falls through to the environment. For example, an empty store with
    /// RUNWARE_API_KEY set to " abc " yields "abc".
    /// </summary>
    public string? GetApiKey(AIProvider provider) => FirstNonEmpty(store.Read(SecretKeys.ForProvider(provider)), new EnvironmentSecretProvider().GetApiKey(provider));
    public string? GetFalApiKey() => FirstNonEmpty(store.Read(SecretKeys.FalApiKey), Environment.GetEnvironmentVariable("FAL_KEY"), Environment.GetEnvironmentVariable("FAL_API_KEY"));
    public string? GetLicenseKey() => FirstNonEmpty(store.Read(SecretKeys.LicenseKey), Environment.GetEnvironmentVariable("TALNOVEL_LICENSE_KEY"));
    private static string? FirstNonEmpty(params string?[] values) => values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim();
}

/// <summary>
/// Holds only limit values; nothing in these files enforces them.
/// </summary>
public sealed record SeedanceReferenceLimits(int MaximumAudioCount, int MaximumImageCount, int MaximumVideoCount, int MaximumTotalCount, long MaximumFileBytes, double? MinimumDuration, double MaximumDuration, bool RequiresVisualReference, bool SupportsAudioWithFrames, IReadOnlyList<string> Extensions, IReadOnlySet<string> MimeTypes);
