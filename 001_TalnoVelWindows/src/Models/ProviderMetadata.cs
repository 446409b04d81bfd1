/*
 * Immutable records describing a provider's account links, one video model's allowed settings, and
 * a balance reading tagged with its currency.
 */
namespace TalnoVel.Windows.Models;

public sealed record ProviderDefinition(
    AIProvider Id,
    string DisplayName,
    string ApiKeyPlaceholder,
    string ApiKeysUrl,
    string BillingUrl,
    bool SupportsBalanceApi);

/// <summary>
/// PricingQuery defaults to an empty string when omitted.
/// </summary>
public sealed record ProviderVideoSpec(
    string ModelId,
    IReadOnlyList<string> Resolutions,
    IReadOnlyList<int> Durations,
    IReadOnlyList<string> AspectRatios,
    ProviderVideoInputKind InputKind,
    bool SupportsNativeAudio,
    string PricingQuery = "");

/// <summary>
/// Username defaults to an empty string when omitted.
/// </summary>
public sealed record ProviderBillingInfo(
    AIProvider Provider,
    double Balance,
    string Currency,
    string Username = "");
