/*
 * Validates inputs for the two Sync 3 lip-sync variants and estimates output length for pricing.
 * The image variant pairs an image with audio, and its length follows the audio alone. The video
 * variant pairs a video with audio, and its length depends on the duration mode. Request builds
 * the payload and picks the model path by variant.
 */
using TalnoVel.Windows.Models;

namespace TalnoVel.Windows.Services;

public static class Sync3Contract
{
    public static readonly string[] DurationModes = ["cut_off", "loop", "bounce", "silence", "remap"];
    /// <summary>
    /// PricePerSecond is 8/60, about 0.1333.
    /// </summary>
    public const double PricePerMinute = 8, PricePerSecond = PricePerMinute / 60;
    public static bool IsMode(string mode) => mode != null && DurationModes.Contains(mode);
    public static double? OutputDuration(double? video, double? audio, string mode = "cut_off")
    {
        // Returns null for an unknown mode or when either duration is invalid.
        if (!IsMode(mode) || ValidDuration(video) is not { } v || ValidDuration(audio) is not { } a) return null;
        // cut_off takes the shorter length, silence the longer, and every other mode follows the
        // audio; a 12 s video with 20 s of audio gives 12, 20 and 20.
        return mode switch { "cut_off" => Math.Min(v, a), "silence" => Math.Max(v, a), _ => a };
    }
    /// <summary>
    /// Rejects null, zero, negative, NaN and infinite values.
    /// </summary>
    public static double? ValidDuration(double? seconds) =>
        seconds is > 0 && double.IsFinite(seconds.Value) ? seconds : null;
    public static double? OutputDuration(VideoGenerationOptions options) =>
        options.Model == VideoModelId.SyncLipSyncV3Image
            ? ValidDuration(options.SourceAudioMetadata?.DurationSeconds)
            : OutputDuration(options.SourceVideoMetadata?.DurationSeconds, options.SourceAudioMetadata?.DurationSeconds, options.RequestOptions?.Sync3DurationMode ?? "cut_off");
    public static MediaGenerationRequest Request(VideoGenerationOptions options)
    {
        bool image = options.Model == VideoModelId.SyncLipSyncV3Image;
        // The start image wins, and the end image is only a fallback.
        string? source = options.StartImageDataUri ?? options.EndImageDataUri;
        if (image && string.IsNullOrWhiteSpace(source)) throw new ArgumentException("Add an image for Sync 3.");
        if (!image && string.IsNullOrWhiteSpace(options.SourceVideoUrl)) throw new ArgumentException("Add a source video for Sync 3.");
        if (string.IsNullOrWhiteSpace(options.SourceAudioUrl)) throw new ArgumentException("Add an audio file for Sync 3.");
        string mode = options.RequestOptions?.Sync3DurationMode ?? "cut_off";
        // The mode is validated and sent only for video, because the image variant ignores it.
        if (!image && !IsMode(mode)) throw new ArgumentException("Choose a supported Sync 3 duration mode.");
        var input = new Dictionary<string, object> { [image ? "image_url" : "video_url"] = image ? source! : options.SourceVideoUrl!, ["audio_url"] = options.SourceAudioUrl! };
        if (!image) input["sync_mode"] = mode;
        return new(image ? "fal-ai/sync-lipsync/v3/image-to-video" : "fal-ai/sync-lipsync/v3", input, "video", "mp4");
    }
}
