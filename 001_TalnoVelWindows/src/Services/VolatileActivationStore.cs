/*
 * Provides two IProtectedActivationStore implementations with the same load, save and clear
 * contract. VolatileActivationStore holds the activation only in a field, so it is lost with the
 * instance. CredentialActivationStore keeps it as JSON under one fixed target in an ISecretStore,
 * and treats unreadable JSON as no activation after deleting it. Each method checks cancellation
 * first and then does its work synchronously, returning an already-completed task.
 */
using TalnoVel.Windows.Models;
using System.Text.Json;

namespace TalnoVel.Windows.Services;

public sealed class VolatileActivationStore : IProtectedActivationStore
{
    /// <summary>
    /// Null means nothing is saved; SaveAsync replaces this value and ClearAsync resets it.
    /// </summary>
    private LicenseActivation? _activation;

    public Task<LicenseActivation?> LoadAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(_activation);
    }

    public Task SaveAsync(LicenseActivation activation, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        _activation = activation;
        return Task.CompletedTask;
    }

    public Task ClearAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        _activation = null;
        return Task.CompletedTask;
    }
}

public sealed class CredentialActivationStore : IProtectedActivationStore
{
    /// <summary>
    /// One fixed target means every instance shares a single stored activation, and each save
    /// overwrites the last.
    /// </summary>
    private const string Target = "TalnoVel/license-activation";
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading, so save and load must share
    /// these options.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private ISecretStore _secretStore;

    public CredentialActivationStore(ISecretStore secretStore)
    {
        _secretStore = secretStore;
    }

    public Task<LicenseActivation?> LoadAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var json = _secretStore.Read(Target);
        // A missing or blank secret counts as no activation, the same result as after ClearAsync.
        if (string.IsNullOrWhiteSpace(json)) return Task.FromResult<LicenseActivation?>(null);
        try { return Task.FromResult(JsonSerializer.Deserialize<LicenseActivation>(json, JsonOptions)); }
        catch (JsonException)
        {
            // Corrupt JSON is deleted so later loads do not fail on it again, and the caller sees
            // no activation.
            _secretStore.Remove(Target);
            return Task.FromResult<LicenseActivation?>(null);
        }
    }

    public Task SaveAsync(LicenseActivation activation, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        _secretStore.Write(Target, JsonSerializer.Serialize(activation, JsonOptions));
        return Task.CompletedTask;
    }

    public Task ClearAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        _secretStore.Remove(Target);
        return Task.CompletedTask;
    }
}
