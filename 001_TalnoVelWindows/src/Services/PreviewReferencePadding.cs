/*
 * Decides how long a reference clip or audio track must be for a provider and model, and builds
 * ffmpeg arguments that lengthen a shorter source to that minimum. MinimumSeconds yields the
 * threshold, or null when no padding rule matches. Arguments expects a source already known to be
 * shorter than that threshold. It writes to a separate output file, extending video by repeating
 * its last frame and audio with trailing silence.
 */
using TalnoVel.Windows.Models;

namespace TalnoVel.Windows.Services;

/// <summary>Preview policy for too-short references.
/// The helpers preserve real media and append final silence or frames.</summary>
public static class PreviewReferencePadding
{
    /// <summary>
    /// The branches are tested top to bottom and the first match wins, so the KIE omni video rule
    /// (3 s) is checked before the Seedance rules. Example: a Kling4 model gives 3 s for video on
    /// fal, 2 s for video on other providers and null for audio.
    /// </summary>
    public static double? MinimumSeconds(AIProvider provider,
        VideoModelId model, bool video) =>
        video && provider == AIProvider.Kie && Release262Video.IsKieOmni(model) ? 3d :
        Services.VideoGenerationRequestFactory.IsSeedance(model) &&
            model != VideoModelId.Seedance15Pro
                ? (!video ? Services.SeedanceReferenceValidator.GetLimits(provider,
                    new VideoGenerationOptions(model, "", 4, "16:9", "720p", false))?.MinimumDuration
                    : Services.SeedanceVideoGeometry.MinimumDuration(provider, model))
            : model is VideoModelId.Wan3Turbo or VideoModelId.Wan3 ||
                  Wan3Contract.Mode(model)=="references"
                ? (Wan3Contract.Mode(model)=="references" ? 1d : 2d)
            : model == VideoModelId.H3TurboExtend
                ? (video ? 1.625d : 2d)
            : model == VideoModelId.H3TurboReferences || !video &&
                  model is VideoModelId.HappyHorseTurboAudio or VideoModelId.HappyHorseAudio
                ? 2d
            : Kling4Contract.IsKling4(model) ? (video ? (provider == AIProvider.Fal ? 3d : 2d) : null)
            : model == VideoModelId.KlingLipSyncAudio ||
                  video && model == VideoModelId.KlingLipSyncText ? 2d
            : video && model is VideoModelId.KlingO3Edit or VideoModelId.KlingO1Edit or
                VideoModelId.KlingMotionTransfer or VideoModelId.KlingO3ProEdit or
                VideoModelId.Kling26MotionControl ? 3d
            : !video && model == VideoModelId.OmniHuman2 ? 4d
            : !video && model is VideoModelId.GrokSTTFast or VideoModelId.GrokSTTStable ? 1d
            : video && model == VideoModelId.Wan27Edit ? 2d
            : video && model == VideoModelId.Flux3VideoEdit ? 0.7d
            : video && model == VideoModelId.Flux3Edit ? 1d
            : video && model == VideoModelId.GeminiOmniFlashReference &&
                  provider == AIProvider.Fal ? 0.1d
            : null;

    public static IReadOnlyList<string> Arguments(string source, string output,
        bool video, double sourceSeconds, double minimumSeconds,
        MediaSourceSelection? selection = null)
    {
        // Rejects non-finite or non-positive lengths and any minimum not strictly above the source
        // length, so padding is only built when the source is actually too short.
        if (!double.IsFinite(sourceSeconds) || sourceSeconds <= 0 ||
            !double.IsFinite(minimumSeconds) || minimumSeconds <= sourceSeconds)
            throw new ArgumentException("Padding requires a source shorter than the minimum.");
        if (string.Equals(Path.GetFullPath(source), Path.GetFullPath(output), StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("The original must not be overwritten.");
        string n(double value) => value.ToString("0.#########",
            System.Globalization.CultureInfo.InvariantCulture);
        var arguments = new List<string> { "-v", "error", "-nostdin", "-y" };
        if (selection is not null)
        {
            // The end may exceed the source duration by a 1 ms tolerance. Because -ss and -t come
            // before -i, they trim the input to the user's selection.
            if (selection.StartSeconds < 0 || selection.EndSeconds <= selection.StartSeconds ||
                selection.EndSeconds > selection.SourceDurationSeconds + 0.001)
                throw new ArgumentException("Invalid user trim selection.");
            arguments.AddRange(["-ss", n(selection.StartSeconds), "-t", n(selection.DurationSeconds)]);
        }
        arguments.AddRange(["-i", source]);
        // Video keeps the first video stream and the first audio stream if one exists. tpad with
        // stop=-1 clones the last frame with no end, and apad fills audio up to the minimum. For
        // example, a 1.2 s clip with a 3 s minimum gets 1.8 s of frozen frame and silence.
        if (video)
            arguments.AddRange(["-map", "0:v:0", "-map", "0:a:0?", "-vf",
                "tpad=stop_mode=clone:stop=-1", "-af", "apad=whole_dur=" + n(minimumSeconds),
                "-c:v", "libx264", "-crf", "18", "-preset", "fast", "-pix_fmt", "yuv420p",
                "-c:a", "aac", "-b:a", "192k", "-movflags", "+faststart"]);
        else
            arguments.AddRange(["-map", "0:a:0", "-vn", "-af", "apad=whole_dur=" + n(minimumSeconds),
                "-c:a", "pcm_s16le"]);
        // This last -t cuts the otherwise unbounded tpad output to exactly the minimum length.
        arguments.AddRange(["-t", n(minimumSeconds), output]);
        return arguments;
    }
}
