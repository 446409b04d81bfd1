/*
 * Immutable records for an image generation job: the chosen options, the request as model
 * definition, endpoint and payload, and the outcome holding the queue submission and each image's
 * remote URL and local path.
 */
namespace TalnoVel.Windows.Models;

/// <summary>
/// Mask and source dimensions default to null, so callers may omit them.
/// </summary>
public sealed record ImageGenerationOptions(
    ImageModelId Model,
    string Prompt,
    int ImageCount,
    string AspectRatio,
    string Resolution,
    string OutputFormat,
    string Quality,
    IReadOnlyList<string> ReferenceDataUris,
    string? MaskDataUri = null,
    uint? SourceWidth = null,
    uint? SourceHeight = null);

public sealed record ImageGenerationRequest(
    ImageModelDefinition Model,
    string Endpoint,
    IReadOnlyDictionary<string, object?> Payload);

/// <summary>
/// Width and Height are nullable, so an image may have no known size.
/// </summary>
public sealed record MaterializedImage(
    string RemoteUrl,
    string LocalPath,
    int? Width,
    int? Height);

/// <summary>
/// ActualCostUSD defaults to null when no cost is supplied.
/// </summary>
public sealed record ImageGenerationOutcome(
    string Endpoint,
    FalQueueSubmission Submission,
    IReadOnlyList<MaterializedImage> Images,
    double? ActualCostUSD = null);
