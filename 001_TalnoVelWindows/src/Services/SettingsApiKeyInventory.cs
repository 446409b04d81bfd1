using TalnoVel.Windows.Models;

namespace TalnoVel.Windows.Services;

/// <summary>
/// The provider API keys kept in the secret store, as the settings screen lists, saves and
/// removes them.
/// </summary>
public sealed class SettingsApiKeyInventory(ISecretStore store)
{
    public bool Has(AIProvider provider) => !string.IsNullOrWhiteSpace(store.Read(SecretKeys.ForProvider(provider)));

    public IReadOnlyList<AIProvider> StoredProviders =>
        ProviderModelCatalog.Providers.Select(provider => provider.Id).Where(Has).ToArray();

    public void Save(AIProvider provider, string key) => store.Write(SecretKeys.ForProvider(provider), key);

    public void Remove(AIProvider provider) => store.Remove(SecretKeys.ForProvider(provider));
}
