/*
 * Immutable record pairing a model group's display name with its default model.
 */
using TalnoVel.Windows.Models;

namespace TalnoVel.Windows.Models;

public sealed record VideoModelGroupDefinition(VideoModelGroupId Id, string DisplayName, VideoModelId DefaultModel);
