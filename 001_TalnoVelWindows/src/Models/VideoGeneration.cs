using System.Text.Json;

namespace TalnoVel.Windows.Models;

/// <summary>
/// A request is an endpoint plus a JSON-ready payload; Extension names the saved file's suffix.
/// </summary>
public sealed record MediaGenerationRequest(
    string Endpoint,
    IReadOnlyDictionary<string, object?> Payload,
    string MediaType,
    string Extension);

/// <summary>
/// ActualCostUSD and SunoAudioId stay null unless the service reported them. IsPrimary marks the
/// track that fills the gallery item when one job returns several.
/// </summary>
public sealed record MediaGenerationOutcome(
    string Endpoint,
    FalQueueSubmission Submission,
    string RemoteUrl,
    string LocalPath,
    double? ActualCostUSD = null,
    string? SunoAudioId = null,
    bool IsPrimary = false)
{
    /// <summary>Which track of a job this is: the provider's track id, else its result URL.</summary>
    public string Id => SunoAudioId ?? RemoteUrl;
}
