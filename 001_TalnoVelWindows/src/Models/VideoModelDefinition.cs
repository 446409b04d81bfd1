/*
 * Immutable record holding one video model's settings: its group, allowed durations and
 * resolutions with defaults, and input flags.
 */
using System.Collections.Generic;
using TalnoVel.Windows.Models;

namespace TalnoVel.Windows.Models;

/// <summary>
/// Omitted arguments default to false, zero price, and RequiresPrompt true.
/// </summary>
public sealed record VideoModelDefinition(VideoModelId Id, VideoModelGroupId Group, string DisplayName, IReadOnlyList<int> Durations, IReadOnlyList<string> Resolutions, int DefaultDuration, string DefaultResolution, bool SupportsNativeAudio = false, double FallbackPricePerSecond = 0, bool RequiresSourceVideo = false, bool RequiresReferenceImage = false, bool RequiresPrompt = true, bool UsesReferences = false, bool UsesImage = false);
