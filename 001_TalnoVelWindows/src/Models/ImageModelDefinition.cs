/*
 * An immutable description of one image model: its text and optional edit endpoints, whether it
 * uses the queue, reference limits, default resolution and fallback price.
 */
namespace TalnoVel.Windows.Models;

public sealed record ImageModelDefinition(
    ImageModelId Id,
    string DisplayName,
    string TextEndpoint,
    string? EditEndpoint,
    bool UsesQueue,
    bool RequiresReference,
    int MaxReferenceCount,
    string DefaultResolution,
    double FallbackUnitPrice);
