using TalnoVel.Windows.Models;
namespace TalnoVel.Windows.Services;
/// <summary>WaveSpeedAI unit pricing for the video models it serves.
/// Missing input durations return null rather than an undercounted price.</summary>
public static class WaveSpeedVerifiedPricing31
{
    /// <summary>
    /// The total length of every input clip (source and references), or null when any clip's
    /// duration is unknown. No clips give 0.
    /// </summary>
    public static double? CompleteInputDurations(VideoGenerationOptions options)
    {
        var clips = new List<VideoMediaReferenceMetadata?>();
        if (options.SourceVideoUrl is not null) clips.Add(options.SourceVideoMetadata);
        var references = options.ReferenceVideoUrls?.Count ?? 0;
        var metadata = options.ReferenceVideoMetadata ?? [];
        // A reference clip without its own metadata entry leaves the total unknown.
        if (metadata.Count < references) return null;
        clips.AddRange(metadata.Take(references));
        double total = 0;
        foreach (var clip in clips)
        {
            if (clip?.DurationSeconds is not { } seconds || !double.IsFinite(seconds) || seconds <= 0) return null;
            total += seconds;
        }
        return total;
    }

    public static GenerationCostEstimate? Video(VideoGenerationOptions options, double inputDuration)
    {
        var resolution = options.Resolution.ToLowerInvariant();
        var video = options.SourceVideoUrl is not null || options.ReferenceVideoUrls is { Count: > 0 };
        double billed = options.Duration;
        double? unitUsd;
        switch (options.Model)
        {
            case VideoModelId.Seedance25:
            case VideoModelId.Seedance25Edit:
                unitUsd = resolution switch { "480p" => video ? 0.125 : 0.1, "720p" => video ? 0.28 : 0.22, _ => null };
                if (options.Model == VideoModelId.Seedance25Edit && video)
                {
                    // Edits bill the input clips, which must all be measured.
                    if (CompleteInputDurations(options) is not { } measured || measured <= 0) return null;
                    billed = Math.Clamp(measured, 4, 30);
                }
                break;
            case VideoModelId.Seedance20:
            case VideoModelId.Seedance20Edit:
                if (video) return null;
                unitUsd = resolution switch { "480p" => 0.07, "720p" => 0.15, "1080p" => 0.38, _ => null };
                break;
            case VideoModelId.Veo31:
                unitUsd = resolution == "4k" ? (options.NativeAudio ? 0.6 : 0.4) : (options.NativeAudio ? 0.4 : 0.2);
                break;
            case VideoModelId.Veo31Fast:
                unitUsd = resolution == "4k" ? (options.NativeAudio ? 0.35 : 0.3) : (options.NativeAudio ? 0.15 : 0.1);
                break;
            case VideoModelId.MinimaxH3:
                if (video && (inputDuration <= 0 || CompleteInputDurations(options) is null)) return null;
                unitUsd = resolution switch { "768p" => 0.08, "2k" => 0.13, _ => null };
                break;
            default:
                return null;
        }
        if (unitUsd is null) return null;
        return new GenerationCostEstimate(unitUsd.Value, unitUsd.Value * billed, "USD", "second", false, false);
    }
}
