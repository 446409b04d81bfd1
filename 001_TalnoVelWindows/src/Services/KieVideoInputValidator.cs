/*
 * Checks KIE.ai video generation options and prepared images against per-model limits and produces
 * user-facing messages. ValidationMessage hands Wan3 and Vidu models to their own contracts and
 * rejects models with no KIE definition. Otherwise it runs reference-count checks and
 * model-specific size, duration, geometry and format checks, returning the first failure or null.
 * Validate turns that message into an ArgumentException. ValidateImage applies fixed OmniHuman
 * limits, then optional JSON constraints read from the model definition.
 */
using TalnoVel.Windows.Models;

namespace TalnoVel.Windows.Services;

/// <summary>
/// Pure validators for desktop-prepared KIE.ai inputs.
/// </summary>
public static class KieVideoInputValidator
{
    /// <summary>
    /// Returns the first failing rule's message, or null when all pass. Checks run in a fixed
    /// order, so an earlier rule wins: too many reference images is reported before any Seedance
    /// duration problem.
    /// </summary>
    public static string? ValidationMessage(VideoGenerationOptions options)
    {
        // Wan3 and Vidu models skip every later check here, including the KIE definition lookup.
        if (Wan3Contract.IsWan3(options.Model))
        {
            return Wan3Contract.ValidationMessage(AIProvider.Kie, options);
        }
        if (ViduQ4Contract.IsVidu(options.Model))
        {
            return ViduQ4Contract.ValidationMessage(AIProvider.Kie, options);
        }
        // Every remaining model needs a KIE definition, whose reference-count limits are used
        // below.
        if (KieModelContract.Get(options.Model) is not { } definition)
        {
            return "Video model is unavailable through KIE.ai.";
        }

        // A null duration passes, since the `> 60 or <= 0` pattern does not match null. When there
        // is no source metadata at all, the whole check is skipped. The 50,000,000-byte limit is
        // in decimal megabytes.
        if (options.Model == VideoModelId.KieVideoUpscale &&
            options.SourceVideoMetadata is { } upscaleSource &&
            (upscaleSource.ByteCount > 50_000_000L ||
             upscaleSource.DurationSeconds is > 60 or <= 0))
        {
            return "KIE Video Upscale accepts videos up to 50 MB and 60 seconds. Use Trim.";
        }

        // A missing duration passes here, but a NaN, infinite, zero or negative one fails. The
        // extension compare ignores case, so "clip.MOV" is accepted.
        if (options.Model == VideoModelId.TopazVideoEnhance &&
            options.SourceVideoMetadata is { } topazSource &&
            (topazSource.ByteCount > 50_000_000L ||
             Path.GetExtension(topazSource.FileName).ToLowerInvariant() is not (".mp4" or ".mov" or ".mkv") ||
             topazSource.DurationSeconds is { } topazSeconds && (!double.IsFinite(topazSeconds) || topazSeconds <= 0)))
        {
            // Re-tests the conditions in priority order to pick the message: size first, then
            // extension, otherwise duration.
            return topazSource.ByteCount > 50_000_000L
                ? "KIE.ai Topaz accepts source videos up to 50 MB. Use Trim."
                : Path.GetExtension(topazSource.FileName).ToLowerInvariant() is not (".mp4" or ".mov" or ".mkv")
                    ? "KIE.ai Topaz accepts MP4, MOV or MKV source videos."
                    : "The source video has no readable duration.";
        }

        // Null lists count as zero references.
        var imageCount = options.ReferenceImageDataUris?.Count ?? 0;
        var videoCount = options.ReferenceVideoUrls?.Count ?? 0;
        var audioCount = options.ReferenceAudioUrls?.Count ?? 0;

        if (imageCount > definition.MaxImageReferences)
        {
            return $"KIE.ai accepts up to {definition.MaxImageReferences} reference images for this model.";
        }
        if (videoCount > definition.MaxVideoReferences)
        {
            return $"KIE.ai accepts up to {definition.MaxVideoReferences} reference videos for this model.";
        }
        if (audioCount > definition.MaxAudioReferences)
        {
            return $"KIE.ai accepts up to {definition.MaxAudioReferences} reference audio files for this model.";
        }

        // Reference videos plus the source video, if any, so the per-model limits below apply to
        // both alike.
        var localVideos = (options.ReferenceVideoMetadata ?? Array.Empty<VideoMediaReferenceMetadata>())
            .Concat(options.SourceVideoMetadata is null
                ? Array.Empty<VideoMediaReferenceMetadata>()
                : new[] { options.SourceVideoMetadata })
            .ToArray();
        if (options.Model is VideoModelId.GeminiOmni12 or VideoModelId.GeminiOmni12Edit or
            VideoModelId.GeminiOmni2 or VideoModelId.GeminiOmni2Edit)
        {
            if (audioCount > 0 || options.SourceAudioUrl is not null)
            {
                return "KIE.ai Gemini Omni accepts voice configuration IDs, not uploaded audio files.";
            }

            foreach (var video in localVideos)
            {
                // 104,857,600 bytes is 100 × 1024 × 1024. The 15.0001 bound tolerates rounding in
                // measured durations, so 15.00004 s passes. A null duration passes.
                if (video.ByteCount > 104_857_600L || video.DurationSeconds is < 3 or > 15.0001)
                {
                    return "Gemini Omni 1.2 source videos must be 3–15 seconds and no larger than 100 MB. Use Prepare short references or Trim; the original is preserved.";
                }
            }
        }
        if (options.Model == VideoModelId.MinimaxH3)
        {
            // The limits are binary megabytes: 52,428,800 is 50 × 1024 × 1024, and 15,728,640 is
            // 15 × 1024 × 1024.
            if (localVideos.Any(video => video.ByteCount > 52_428_800L))
            {
                return "MiniMax H3 reference videos must be 50 MB or smaller. Use Trim.";
            }
            foreach (var clip in options.ReferenceAudioMetadata ?? [])
            {
                if (clip.ByteCount > 15_728_640L)
                {
                    return "MiniMax H3 audio references must be 15 MB or smaller.";
                }
            }
        }

        if (VideoGenerationRequestFactory.IsSeedance(options.Model))
        {
            foreach (var video in localVideos)
            {
                // Each clip is first checked on its own by the shared Seedance rules, and the
                // first error is returned.
                var durationError = SeedanceVideoGeometry.DurationError(AIProvider.Kie, options.Model, video.DurationSeconds);
                if (durationError is not null)
                {
                    return durationError;
                }
            }
            // The total across clips is capped at 30 s for Reference and Fast and 15 s for other
            // Seedance models. Unknown durations count as 0. The 1e-6 slack lets 10 + 5.0000005
            // pass against 15.
            var maximumVideoSeconds = options.Model is VideoModelId.KieSeedance2Reference or VideoModelId.KieSeedance2Fast ? 30 : 15;
            if (localVideos.Sum(video => video.DurationSeconds ?? 0) > maximumVideoSeconds + 0.000_001)
            {
                return $"Seedance reference videos must total no more than {maximumVideoSeconds} seconds. Use Trim.";
            }
        }

        // The 200 MiB limit is 209,715,200 bytes, and 8,294,400 pixels equals 3840 × 2160. That
        // resolution exactly meets the area cap and has a ratio of about 1.78, so it passes. Size
        // and ratio checks run only when both sides are positive, and a missing duration or frame
        // rate is skipped. The long cast keeps the width × height product from overflowing int.
        if (options.Model == VideoModelId.KlingO3Edit &&
            options.SourceVideoMetadata is { } omniSource &&
            (omniSource.ByteCount > 209_715_200L ||
             omniSource.DurationSeconds is { } omniSeconds &&
             (!double.IsFinite(omniSeconds) || omniSeconds < 3 || omniSeconds > 15.5) ||
             omniSource.Width > 0 && omniSource.Height > 0 &&
             (omniSource.Width is < 700 or > 4553 || omniSource.Height is < 700 or > 4553 ||
              (long)omniSource.Width * omniSource.Height > 8_294_400) ||
             omniSource.Width > 0 && omniSource.Height > 0 &&
             omniSource.Width / (double)omniSource.Height is < 0.4 or > 2 ||
             omniSource.FrameRate is { } fps && (!double.IsFinite(fps) || fps < 24 || fps > 60) ||
             Path.GetExtension(omniSource.FileName).ToLowerInvariant() is not (".mp4" or ".mov")))
        {
            // Re-tests in the same order to choose the message: bytes, duration, dimensions,
            // ratio, frame rate, otherwise extension.
            return omniSource.ByteCount > 209_715_200L
                ? "Kling Omni Source Video must be 200 MB or smaller. Use Trim."
                : omniSource.DurationSeconds is { } seconds && (!double.IsFinite(seconds) || seconds < 3 || seconds > 15.5)
                    ? "Kling Omni Source Video must be 3–15.5 seconds. Use Trim."
                    : omniSource.Width > 0 && omniSource.Height > 0 &&
                      (omniSource.Width is < 700 or > 4553 || omniSource.Height is < 700 or > 4553 ||
                       (long)omniSource.Width * omniSource.Height > 8_294_400)
                        ? "Kling Omni Source Video dimensions must be 700–4553 px per side and at most 8294400 pixels."
                        : omniSource.Width > 0 && omniSource.Height > 0 && omniSource.Width / (double)omniSource.Height is < 0.4 or > 2
                            ? "Kling Omni Source Video aspect ratio must be 0.4–2."
                            : omniSource.FrameRate is { } frameRate && (!double.IsFinite(frameRate) || frameRate < 24 || frameRate > 60)
                                ? "Kling Omni Source Video requires 24–60 fps."
                                : "Kling Omni Source Video requires MP4 or MOV.";
        }

        return null;
    }

    /// <summary>
    /// Throwing form of ValidationMessage, for callers that treat invalid options as an exception.
    /// </summary>
    public static void Validate(VideoGenerationOptions options)
    {
        var message = ValidationMessage(options);
        if (message is not null)
        {
            throw new ArgumentException(message);
        }
    }

    /// <summary>
    /// Returns normally when the image is acceptable and throws ArgumentException otherwise. The
    /// OmniHuman 2.0 rule also requires under 30,000,000 bytes, so exactly 30,000,000 fails.
    /// </summary>
    public static void ValidateImage(VideoModelId model, int width, int height, long byteCount)
    {
        if (model == VideoModelId.OmniHuman2 && (byteCount >= 30_000_000L ||
            width < 300 || height < 300 || width > 6_000 || height > 6_000 ||
            width / (double)Math.Max(1, height) is < 0.4 or > 2.5))
        {
            throw new ArgumentException("OmniHuman 2.0 image must be under 30 MB, 300–6000 px per side, ratio 0.4–2.5.");
        }
        if (model == VideoModelId.OmniHuman15 && byteCount > 10_000_000L)
        {
            throw new ArgumentException("OmniHuman 1.5 image must be 10 MB or smaller.");
        }

        // Generic limits come from the definition's "mediaConstraints" JSON object. If there is no
        // definition or no such object, no further checks apply.
        var definition = KieModelContract.Get(model);
        if (definition is null ||
            !definition.Fields.TryGetValue("mediaConstraints", out var constraints) ||
            constraints.ValueKind != System.Text.Json.JsonValueKind.Object)
        {
            return;
        }

        // "imageReferences" is preferred over "images". When neither exists, the default
        // JsonElement is not an Object, so the method returns.
        var reference = constraints.TryGetProperty("imageReferences", out var multi)
            ? multi
            : constraints.TryGetProperty("images", out var images)
                ? images
                : default;
        if (reference.ValueKind != System.Text.Json.JsonValueKind.Object)
        {
            return;
        }
        // maxMB is scaled by 1024 × 1024, so maxMB 10 allows up to 10,485,760 bytes.
        if (reference.TryGetProperty("maxMB", out var maxMb) &&
            byteCount > maxMb.GetDouble() * 1024 * 1024)
        {
            throw new ArgumentException("The prepared image exceeds the KIE.ai reference size limit.");
        }
        if (reference.TryGetProperty("minDimensionPixels", out var minDimension) &&
            (width < minDimension.GetInt32() || height < minDimension.GetInt32()))
        {
            throw new ArgumentException(
                $"KIE.ai reference images need at least {minDimension.GetInt32()} pixels on each side.");
        }
        // dimensionPixels is read as [min, max] and applied to both width and height.
        if (reference.TryGetProperty("dimensionPixels", out var dimensions) &&
            dimensions.ValueKind == System.Text.Json.JsonValueKind.Array &&
            (width < dimensions[0].GetInt32() ||
             height < dimensions[0].GetInt32() ||
             width > dimensions[1].GetInt32() ||
             height > dimensions[1].GetInt32()))
        {
            throw new ArgumentException("The prepared image dimensions are outside the KIE.ai reference limits.");
        }
        // aspectRatio is a [min, max] range for width ÷ height. It is skipped when height is 0 to
        // avoid dividing by zero.
        if (reference.TryGetProperty("aspectRatio", out var aspect) &&
            aspect.ValueKind == System.Text.Json.JsonValueKind.Array && height > 0)
        {
            var value = width / (double)height;
            if (value < aspect[0].GetDouble() || value > aspect[1].GetDouble())
            {
                throw new ArgumentException("KIE.ai reference image aspect ratio must be between 0.4 and 2.5.");
            }
        }
    }
}
