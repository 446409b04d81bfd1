using System.Text.Json.Serialization;

namespace TalnoVel.Windows.Services;

public sealed record PreviewBridgeOrigin(
    [property: JsonPropertyName("sequenceID")] string SequenceID,
    [property: JsonPropertyName("startSeconds")] double StartSeconds,
    [property: JsonPropertyName("endSeconds")] double EndSeconds,
    [property: JsonPropertyName("projectPath")] string? ProjectPath = null)
{
    /// <summary>
    /// A range is usable only with a sequence, finite bounds, a non-negative start and a positive
    /// length; 0–0 or 5–3 are rejected.
    /// </summary>
    public bool IsValid => !string.IsNullOrWhiteSpace(SequenceID) && double.IsFinite(StartSeconds) && double.IsFinite(EndSeconds) && StartSeconds >= 0 && EndSeconds > StartSeconds;
}

/// <summary>Explicit local identities for Premiere's link-based import.</summary>
public sealed class PreviewBridgeState
{
    public int SchemaVersion { get; set; } = 1;
    public bool ReturnToSourcePosition { get; set; } = true;
    public string ReturnMode { get; set; } = "project";
    public string TargetBin { get; set; } = "TalnoVel";
    /// <summary>Maps a copied local input to the exact source range selected in Premiere.</summary>
    public Dictionary<string, PreviewBridgeOrigin> InputOrigins { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Associates provider task IDs with UI records.</summary>
    public Dictionary<string, string> RequestRecordIds { get; set; } = [];

    /// <summary>Source ranges keyed by generation.</summary>
    public Dictionary<string, PreviewBridgeOrigin> GenerationOrigins { get; set; } = [];

    public PreviewBridgeOrigin? Resolve(IEnumerable<string> paths)
    {
        // Take(2) is enough to tell one distinct origin from several; paths with no origin or an
        // invalid one are ignored.
        var candidates = paths.Select(path => InputOrigins.GetValueOrDefault(path)).OfType<PreviewBridgeOrigin>().Where(origin => origin.IsValid).Distinct().Take(2).ToArray();
        // Zero or two or more distinct ranges give null, so an output is never tied to an
        // ambiguous source.
        return candidates.Length == 1 ? candidates[0] : null;
    }
}
