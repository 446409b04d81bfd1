/*
 * Works out the Seedance reference-media limits for a provider and model, and checks a video
 * generation request against them, returning the first rule it breaks as a user-facing message.
 * GetLimits returns null when the model is not a Seedance model or the provider's catalogue does
 * not list it. When it returns limits, it derives counts, durations and accepted audio formats
 * from whether the model is Seedance 2.5 and which provider is used. ValidationMessage runs its
 * checks in a fixed order: task and source-video rules first, then an early exit when there are no
 * references, then frame conflicts, count caps, and finally per-file audio checks. Validate turns
 * any message into an ArgumentException.
 */
using TalnoVel.Windows.Models;

namespace TalnoVel.Windows.Services;

public static class SeedanceReferenceValidator
{
    /// <summary>
    /// Example: Seedance 2.5 on Fal gives 10 audios, 30 images, 10 videos, 50 in total, 15,000,000
    /// bytes per audio file, and 1.8–30.2 seconds of audio.
    /// </summary>
    public static SeedanceReferenceLimits? GetLimits(AIProvider provider, VideoGenerationOptions options)
    {
        if (!VideoGenerationRequestFactory.IsSeedance(options.Model) || !ProviderModelCatalog.Supports(provider, options.Model))
        {
            return null;
        }

        var isSeedance25 = options.Model is VideoModelId.Seedance25 or VideoModelId.Seedance25Edit;
        List<string> audioExtensions = ["mp3", "wav"];
        HashSet<string> audioMimeTypes = new(["audio/mpeg", "audio/mp3", "audio/x-mp3", "audio/wav", "audio/x-wav", "audio/wave", "audio/vnd.wave"], StringComparer.OrdinalIgnoreCase);
        // An edit task needs all three conditions: WaveSpeed, an edit model, and a source video.
        // It caps videos at 1, which leaves room only for that source.
        var editTask = provider == AIProvider.WaveSpeed &&
            VideoGenerationRequestFactory.IsSeedanceEdit(options.Model) &&
            !string.IsNullOrWhiteSpace(options.SourceVideoUrl);
        var audios = isSeedance25 ? 10 : 3;
        var images = isSeedance25 ? 30 : 9;
        var videos = editTask ? 1 : isSeedance25 ? 10 : 3;
        // The total is 50 for Seedance 2.5. Otherwise it is 15 on Kie and 12 everywhere else.
        var total = isSeedance25 ? 50 : provider == AIProvider.Kie ? 15 : 12;
        long bytes = 15_000_000;
        double? minimumDuration = null;
        // && binds tighter than ||, so Kie gets a 2-second minimum for any Seedance model, while
        // Runware gets it only for 2.5. A null minimum means no lower bound, because the later
        // comparison with null is false.
        if (provider == AIProvider.Kie || isSeedance25 && provider == AIProvider.Runware)
        {
            minimumDuration = 2;
        }
        else if (isSeedance25 && provider == AIProvider.Fal)
        {
            minimumDuration = 1.8;
        }
        var maximumDuration = isSeedance25 ? provider == AIProvider.Fal ? 30.2 : 30 : 15;
        // The first boolean is true only for non-2.5 models off Kie. The second is true only on
        // Runware.
        return new(audios, images, videos, total, bytes, minimumDuration,
            maximumDuration,
            !isSeedance25 && provider != AIProvider.Kie,
            provider == AIProvider.Runware,
            audioExtensions,
            audioMimeTypes);
    }

    public static string? ValidationMessage(AIProvider provider, VideoGenerationOptions options)
    {
        // A source video takes up a slot in the same video count as reference videos.
        var images = options.ReferenceImageDataUris?.Count ?? 0;
        var videos = (options.ReferenceVideoUrls?.Count ?? 0) +
                     (string.IsNullOrWhiteSpace(options.SourceVideoUrl) ? 0 : 1);
        // The count prefers the metadata list over the URL list. The two lists are compared near
        // the end.
        var audios = options.ReferenceAudioMetadata?.Count ?? options.ReferenceAudioUrls?.Count ?? 0;
        var referenceTask = options.RequestOptions?.SeedanceTask ?? "reference";
        if (options.Model == VideoModelId.Seedance25Edit &&
            provider is AIProvider.Fal or AIProvider.Kie &&
            referenceTask != "reference" &&
            string.IsNullOrWhiteSpace(options.SourceVideoUrl))
        {
            return "Add Source Video for Seedance 2.5 Edit or extension.";
        }

        // These two checks run before the no-reference exit, so they apply even when no media is
        // attached.
        if (provider == AIProvider.Kie && referenceTask == "editing" &&
            options.RequestOptions?.AutomaticDuration != true)
        {
            return "Seedance 2.5 Edit uses Auto. Choose References for fixed duration.";
        }

        // With no references, nothing else is checked, not even the limits.
        if (images + videos + audios == 0)
        {
            return null;
        }

        var limits = GetLimits(provider, options);
        if (limits is null)
        {
            // When there are no limits, only audio is refused. Images and videos pass unchecked.
            return audios > 0 ? "The selected model and provider do not support Seedance audio references." : null;
        }

        var fixedFrames = !string.IsNullOrWhiteSpace(options.StartImageDataUri) ||
                          !string.IsNullOrWhiteSpace(options.EndImageDataUri);
        // This reads as fixedFrames && (visual refs > 0 || (audio > 0 && audio-with-frames not
        // supported)).
        if (fixedFrames && (images + videos > 0 || audios > 0 && !limits.SupportsAudioWithFrames))
        {
            return "Seedance references cannot be combined with fixed start/end frames.";
        }

        if (provider == AIProvider.WaveSpeed && VideoGenerationRequestFactory.IsSeedanceEdit(options.Model) &&
            options.Model != VideoModelId.Seedance25Edit && string.IsNullOrWhiteSpace(options.SourceVideoUrl))
        {
            return "WaveSpeedAI Seedance Edit requires a source video.";
        }

        var task = options.RequestOptions?.SeedanceTask ?? "reference";
        // A task other than "reference" is allowed only for Seedance 2.5 or 2.5 Edit, and only on
        // Fal, or on Kie when the task is "editing".
        if (task != "reference" &&
            !((provider == AIProvider.Fal || provider == AIProvider.Kie && task == "editing") &&
              options.Model is VideoModelId.Seedance25 or VideoModelId.Seedance25Edit))
        {
            return "Editing and extension with audio references require Seedance 2.5 on fal.ai.";
        }

        // The caps are checked as audio, image, video, then total. The first one exceeded decides
        // the message.
        if (audios > limits.MaximumAudioCount)
        {
            return $"Use at most {limits.MaximumAudioCount} audio references.";
        }

        if (images > limits.MaximumImageCount)
        {
            return $"Use at most {limits.MaximumImageCount} reference images.";
        }

        if (videos > limits.MaximumVideoCount)
        {
            return $"Use at most {limits.MaximumVideoCount} reference videos, including the source video.";
        }

        if (images + videos + audios > limits.MaximumTotalCount)
        {
            return $"Use at most {limits.MaximumTotalCount} references in total.";
        }

        if (task != "reference" && videos == 0)
        {
            return "Editing and extension require a source video reference.";
        }

        // Audio needs an image or video when the limits demand one. The exception is fixed frames
        // on a provider that allows audio with frames.
        if (audios > 0 && limits.RequiresVisualReference && !(fixedFrames && limits.SupportsAudioWithFrames) &&
            images + videos == 0)
        {
            return "Seedance 2.0 audio references require at least one reference image or video.";
        }

        var totalSeconds = 0d;
        foreach (var metadata in options.ReferenceAudioMetadata ?? [])
        {
            // The extension is lowercased and MIME parameters are dropped, so "audio/wav;
            // codecs=1" is compared as "audio/wav". Both the extension and the MIME type must be
            // in the lists.
            var extension = Path.GetExtension(metadata.FileName).TrimStart('.').ToLowerInvariant();
            var mime = metadata.MimeType.Split(';')[0].Trim();
            if (!limits.Extensions.Contains(extension) || !limits.MimeTypes.Contains(mime))
            {
                return $"{metadata.FileName}: accepted audio formats: {string.Join(", ", limits.Extensions)}.";
            }
            if (metadata.ByteCount <= 0)
            {
                return $"{metadata.FileName}: the audio file is empty.";
            }
            if (metadata.ByteCount > limits.MaximumFileBytes)
            {
                return $"{metadata.FileName}: each audio reference must be no larger than 15 MB.";
            }
            if (metadata.DurationSeconds is not { } duration)
            {
                return $"{metadata.FileName}: audio duration is unavailable.";
            }
            if (double.IsNaN(duration) || double.IsInfinity(duration) || duration <= 0)
            {
                return $"{metadata.FileName}: audio duration must be greater than zero.";
            }
            // When MinimumDuration is null, the lower comparison is false and the message shows 0.
            if (duration < limits.MinimumDuration || duration > limits.MaximumDuration)
            {
                return $"{metadata.FileName}: audio duration must be {(limits.MinimumDuration ?? 0):0.##}–{limits.MaximumDuration:0.##} seconds.";
            }
            totalSeconds += duration;
        }
        // The small tolerance absorbs floating-point summing error. For example, 10 + 20.2 seconds
        // on Fal 2.5 still passes a 30.2 cap.
        if (totalSeconds > limits.MaximumDuration + 0.000001)
        {
            return $"Audio references must total no more than {limits.MaximumDuration:0.##} seconds.";
        }
        // This mismatch is reported only when both lists exist and their counts differ.
        if (options.ReferenceAudioMetadata is not null && options.ReferenceAudioUrls is not null &&
            options.ReferenceAudioMetadata.Count != options.ReferenceAudioUrls.Count)
        {
            return "Some audio references were not prepared for upload.";
        }

        return null;
    }

    public static void Validate(AIProvider provider, VideoGenerationOptions options)
    {
        if (ValidationMessage(provider, options) is { } message)
        {
            throw new ArgumentException(message, nameof(options));
        }
    }
}
