/*
 * Builds the request for a video generation job sent to AIProvider.Fal: an endpoint path plus a
 * key/value payload, always tagged as video with an .mp4 extension. Create tries a fixed chain of
 * routes in order. Dedicated contract types come first, then the support and reference-mode
 * checks, then duration and resolution are clamped to the model definition. After that,
 * CreateAuditedRequest handles models with their own payload rules, CreateSourceVideoRequest
 * handles models that rework an existing video, and a generic text- or image-to-video payload
 * covers the rest. ResolveEndpoint and the Encode and Normalize helpers turn the chosen model,
 * resolution and frames into the exact path and value formats each endpoint expects.
 */
using System.Globalization;
using TalnoVel.Windows.Models;

namespace TalnoVel.Windows.Services;

public static class VideoGenerationRequestFactory
{
    /// <summary>
    /// Each step below either returns a finished request or throws, so the order of the checks
    /// decides which builder owns a model; a model matched early is never seen by the later
    /// branches.
    /// </summary>
    public static MediaGenerationRequest Create(VideoGenerationOptions options)
    {
        // Models that have a catalog entry or a dedicated contract build their whole request
        // themselves and skip every clamp and validation that follows.
        if (FalCatalogVideo.Get(options.Model) is { } catalogModel)
        {
            return catalogModel.Request(options);
        }

        if (Kling4Contract.IsKling4(options.Model))
        {
            return FalKling4Contract.Request(options);
        }

        if (Wan3Contract.IsWan3(options.Model))
        {
            return Wan3Contract.Request(AIProvider.Fal, options);
        }

        if (ViduQ4Contract.IsVidu(options.Model))
        {
            return ViduQ4Contract.Request(AIProvider.Fal, options);
        }

        if (options.Model is VideoModelId.SyncLipSyncV3Image or VideoModelId.SyncLipSyncV3)
        {
            // Input validation runs before the lip-sync request is built, so a bad combination of
            // inputs throws here rather than producing a payload.
            VideoInputValidator.Validate(AIProvider.Fal, options);
            return Sync3Contract.Request(options);
        }

        // Every model that reaches the generic path must be listed for AIProvider.Fal; otherwise
        // the error names the model by its display name.
        if (!ProviderModelCatalog.Supports(AIProvider.Fal, options.Model))
        {
            throw new ArgumentException($"{VideoModelCatalog.Get(options.Model).DisplayName} is not supported by fal.ai.");
        }

        // Reference-mode rules are checked once, before any payload is built, so every builder
        // below can assume a valid combination of frames and references.
        ProviderRequestFactory.ValidateReferenceMode(AIProvider.Fal, options);

        var definition = VideoModelCatalog.Get(options.Model);
        // An unsupported duration silently falls back to the model default rather than throwing;
        // for example, a request for 7 seconds on a model offering only 5 and 10 is sent as
        // DefaultDuration.
        var duration = definition.Durations.Contains(options.Duration)
            ? options.Duration
            : definition.DefaultDuration;
        // MinimaxH3 keeps a requested "4K" whenever a source video or any reference image, video
        // or audio is present, even if the definition's resolution list lacks it. Any other
        // resolution outside the list falls back to DefaultResolution.
        var resolution = options.Model == VideoModelId.MinimaxH3 && options.Resolution == "4K" &&
                         (options.SourceVideoUrl is not null ||
                          options.ReferenceImageDataUris?.Count > 0 ||
                          options.ReferenceVideoUrls?.Count > 0 ||
                          options.ReferenceAudioUrls?.Count > 0)
            ? options.Resolution
            : definition.Resolutions.Contains(options.Resolution)
                ? options.Resolution
                : definition.DefaultResolution;
        // The start and end frame flags treat blank strings as absent; they later decide
        // image-to-video versus text-to-video endpoints and how resolution is encoded.
        var isImageToVideo = !string.IsNullOrWhiteSpace(options.StartImageDataUri);
        var hasEndImage = !string.IsNullOrWhiteSpace(options.EndImageDataUri);
        // Blank reference entries are dropped, so images holds only usable values and its length
        // can be trusted as a count.
        var images = (options.ReferenceImageDataUris ?? [])
            .Where(value => !string.IsNullOrWhiteSpace(value)).ToArray();
        if (images.Length == 0 &&
            options.Model is VideoModelId.KlingO1Elements or VideoModelId.KlingO3Elements
                           or VideoModelId.KlingO3Elements4K)
        {
            // The first Element image stands in for this model's top-level reference list.
            var elementImage = options.Elements?
                .Select(element => element.ImageDataUri).FirstOrDefault(image => !string.IsNullOrWhiteSpace(image));
            if (elementImage is not null)
            {
                images = [elementImage];
            }
        }
        // This is broader than the frame flags: any non-blank Element image or Element video also
        // counts, which is what the RequiresReferenceImage check below relies on.
        var hasReferenceImage = isImageToVideo || hasEndImage || images.Length > 0 ||
                                (options.Elements?.Any(element => !string.IsNullOrWhiteSpace(element.ImageDataUri) ||
                                    !string.IsNullOrWhiteSpace(element.VideoUrl)) ?? false);

        // A non-null result means the model has its own payload rules and is complete; null means
        // the model continues through the source-video or generic path.
        var auditedRequest = CreateAuditedRequest(options, duration, resolution, images);
        if (auditedRequest is not null)
        {
            return auditedRequest;
        }

        // Source-video models must have a non-blank SourceVideoUrl and then take a separate
        // builder, so none of the generic keys below apply to them.
        if (definition.RequiresSourceVideo)
        {
            if (string.IsNullOrWhiteSpace(options.SourceVideoUrl))
            {
                throw new ArgumentException($"{definition.DisplayName} requires a source video URL.", nameof(options));
            }

            return CreateSourceVideoRequest(options, definition, duration, resolution, hasReferenceImage);
        }

        // A model that requires a reference is satisfied by a start frame, an end frame, a
        // reference image or any Element with an image or video.
        if (definition.RequiresReferenceImage && !hasReferenceImage)
        {
            throw new ArgumentException($"{definition.DisplayName} requires at least one reference image.", nameof(options));
        }

        // Either frame makes this an image-to-video call. The both-frames flag only changes the
        // path for models that have a first-last-frame endpoint.
        var endpoint = ResolveEndpoint(options.Model, isImageToVideo || hasEndImage, resolution, isImageToVideo && hasEndImage);

        // Keys whose value does not apply to the model are set to null rather than left out. For
        // example, aspect_ratio is null for models excluded by SendsAspectRatio, and
        // generate_audio is null without native audio support.
        var payload = new Dictionary<string, object?>
        {
            ["prompt"] = options.Prompt.Trim(),
            ["duration"] = EncodeDuration(options.Model, duration),
            ["aspect_ratio"] = SendsAspectRatio(options.Model)
                ? NormalizeAspectRatio(options.Model, options.AspectRatio)
                : null,
            ["resolution"] = EncodeResolution(options.Model, resolution, isImageToVideo || hasEndImage),
            ["generate_audio"] = definition.SupportsNativeAudio ? options.NativeAudio : null
        };

        if (SupportsMultiShot(options.Model) && options.MultiShotEnabled)
        {
            // A non-empty MultiPrompt selects "customize"; multi-shot with no shots lets the
            // endpoint split the video itself ("intelligent").
            payload["shot_type"] = options.MultiPrompt is { Count: > 0 } ? "customize" : "intelligent";
            if (options.MultiPrompt is { Count: > 0 })
            {
                // Validation runs before the payload is rewritten, so an invalid storyboard throws
                // with the payload untouched.
                ValidateStoryboard(options);
                // Kling owns one prompt per shot; the duration total is always authoritative on Fal.
                payload.Remove("prompt");
                // The total replaces the clamped duration; for example, shots of 4, 5 and 6
                // seconds give 15, sent as the string "15" because Kling models use the
                // invariant-string encoding.
                payload["duration"] = EncodeDuration(options.Model, options.MultiPrompt.Sum(shot => shot.Duration));
                // Each shot duration is sent as a string inside an anonymous object, matching the
                // string form used for the top-level Kling duration.
                payload["multi_prompt"] = options.MultiPrompt.Select(shot =>
                    new { prompt = shot.Prompt, duration = shot.Duration.ToString() }).ToArray();
            }
        }

        // These Kling models take separate start and end frame keys; a missing frame is sent as
        // null.
        if (options.Model is VideoModelId.Kling30 or VideoModelId.Kling26 or VideoModelId.Kling30FourK)
        {
            payload["start_image_url"] = options.StartImageDataUri;
            payload["end_image_url"] = options.EndImageDataUri;
        }
        else if (options.Model is VideoModelId.KlingO3 or VideoModelId.Sora2 or VideoModelId.GrokImagine15
                                                     or VideoModelId.GrokImagine or VideoModelId.Seedance20Fast or VideoModelId.Seedance20 or VideoModelId.Seedance20Mini
                                                     or VideoModelId.MinimaxHailuo02 or VideoModelId.Wan27 or VideoModelId.Sora2Pro
                                                     or VideoModelId.Pika22 or VideoModelId.MinimaxHailuo02Pro)
        {
            // A single image_url slot is filled from the start frame, or from the end frame when
            // there is no start frame, so an end-only request still animates from that image.
            payload["image_url"] = options.StartImageDataUri ?? options.EndImageDataUri;
            if (options.Model == VideoModelId.KlingO3)
            {
                payload["end_image_url"] = options.EndImageDataUri;
            }

            // The Seedance 2.0 text/image models and Wan27 also accept an end frame alongside
            // image_url.
            if (options.Model is VideoModelId.Seedance20Fast or VideoModelId.Seedance20 or VideoModelId.Seedance20Mini
                or VideoModelId.Wan27)
            {
                payload["end_image_url"] = options.EndImageDataUri;
            }
        }
        else if (options.Model is VideoModelId.KlingO1Elements or VideoModelId.KlingO3Elements or VideoModelId.KlingO3Elements4K)
        {
            // Elements without an image or video are dropped by EncodeElements; an empty list
            // encodes as an empty array, not null.
            payload["elements"] = EncodeElements(options.Elements, null);
            // When no reference images are present, the key is sent as null rather than as an
            // empty list.
            payload["image_urls"] = (IReadOnlyList<string>?)(images.Length == 0 ? null : images);
            // As elsewhere, the end frame fills the start slot when only an end frame is given,
            // and it is also sent as the end frame.
            payload["start_image_url"] = options.StartImageDataUri ?? options.EndImageDataUri;
            payload["end_image_url"] = options.EndImageDataUri;
        }
        else if (options.Model is VideoModelId.GeminiOmniFlash or VideoModelId.GeminiOmniFlashImage
                                      or VideoModelId.GeminiOmniFlashReference)
        {
            // Without reference images, the start and end frames, minus blanks, become the image
            // list, so the list holds zero, one or two entries.
            payload["image_urls"] = images.Length == 0
                ? new[] { options.StartImageDataUri, options.EndImageDataUri }.Where(value => !string.IsNullOrWhiteSpace(value)).ToArray()
                : images;
        }
        else if (options.Model is VideoModelId.Seedance20FastEdit or VideoModelId.Seedance20Edit
                                      or VideoModelId.Seedance20MiniEdit)
        {
            // The reference endpoints take lists of images, videos and audio; each empty or
            // missing list becomes null.
            payload["image_urls"] = (IReadOnlyList<string>?)(images.Length == 0 ? null : images);
            payload["video_urls"] = options.ReferenceVideoUrls is { Count: > 0 } ? options.ReferenceVideoUrls : null;
            payload["audio_urls"] = options.ReferenceAudioUrls is { Count: > 0 } ? options.ReferenceAudioUrls : null;
            // generate_audio is sent as the user's choice here, replacing the null it may hold
            // when the definition lacks native audio.
            payload["generate_audio"] = options.NativeAudio;
        }
        else if (options.Model == VideoModelId.Wan27Reference)
        {
            // Without reference images, the start and end frames serve as references; prompt
            // extension is forced on and the safety checker off for this endpoint.
            payload["reference_image_urls"] = images.Length == 0
                ? new[] { options.StartImageDataUri, options.EndImageDataUri }.Where(value => !string.IsNullOrWhiteSpace(value)).ToArray()
                : images;
            payload["prompt_extend"] = true;
            payload["enable_safety_checker"] = false;
        }
        else if (options.Model is VideoModelId.Veo31 or VideoModelId.Veo31Fast)
        {
            // Both frames present selects the first/last-frame keys, which matches the
            // first-last-frame endpoint chosen by ResolveEndpoint for the same condition.
            if (isImageToVideo && hasEndImage)
            {
                payload["first_frame_url"] = options.StartImageDataUri;
                payload["last_frame_url"] = options.EndImageDataUri;
            }
            else
            {
                payload["image_url"] = options.StartImageDataUri ?? options.EndImageDataUri;
            }
            // safety_tolerance is the string "4" for these models, while the Flux3 paths send the
            // integer 4.
            payload["safety_tolerance"] = "4";
            payload["auto_fix"] = true;
        }

        if (options.Model is VideoModelId.MinimaxHailuo02 or VideoModelId.MinimaxHailuo02Pro)
        {
            payload["prompt_optimizer"] = true;
            // The duration key is removed for the Pro model and for 1080p, so the endpoint uses
            // its own duration in those cases.
            if (options.Model == VideoModelId.MinimaxHailuo02Pro || resolution == "1080p")
            {
                payload.Remove("duration");
            }
        }
        if (options.Model == VideoModelId.Wan27)
        {
            payload["acceleration"] = "regular";
        }

        return new MediaGenerationRequest(endpoint, payload, "video", ".mp4");
    }

    /// <summary>
    /// Builds requests for models whose definition requires a source video; Create has already
    /// rejected a blank SourceVideoUrl. Every case sets its own endpoint, and any model without a
    /// case throws ArgumentOutOfRangeException.
    /// </summary>
    private static MediaGenerationRequest CreateSourceVideoRequest(
        VideoGenerationOptions options,
        VideoModelDefinition definition,
        int duration,
        string resolution,
        bool hasReferenceImage)
    {
        // A blank prompt is sent as null instead of as an empty string. Cases that take no prompt
        // remove the key entirely.
        var trimmedPrompt = options.Prompt.Trim();
        var payload = new Dictionary<string, object?>
        {
            ["prompt"] = string.IsNullOrWhiteSpace(trimmedPrompt) ? null : trimmedPrompt,
            ["video_url"] = options.SourceVideoUrl
        };
        string endpoint;
        switch (options.Model)
        {
            case VideoModelId.KlingO3Edit:
            case VideoModelId.KlingO3ProEdit:
                // ProEdit and Edit share the same payload and differ only in the endpoint path.
                endpoint = options.Model == VideoModelId.KlingO3ProEdit
                    ? "fal-ai/kling-video/o3/pro/video-to-video/edit"
                    : "fal-ai/kling-video/o3/standard/video-to-video/edit";
                payload["keep_audio"] = options.KeepSourceAudio;
                payload["elements"] = EncodeElements(options.Elements, null);
                // Unlike the generic path, the raw reference list is passed through without blank
                // filtering; an empty or missing list becomes null.
                payload["image_urls"] = options.ReferenceImageDataUris is { Count: > 0 }
                    ? options.ReferenceImageDataUris
                    : null;
                // These edit endpoints only get the "intelligent" shot type; a MultiPrompt
                // storyboard is not forwarded here.
                if (options.MultiShotEnabled)
                {
                    payload["shot_type"] = "intelligent";
                }
                break;
            case VideoModelId.KlingO1Edit:
                endpoint = "fal-ai/kling-video/o1/video-to-video/edit";
                payload["keep_audio"] = options.KeepSourceAudio;
                payload["elements"] = EncodeElements(options.Elements, null);
                payload["image_urls"] = options.ReferenceImageDataUris is { Count: > 0 }
                    ? options.ReferenceImageDataUris
                    : null;
                break;
            case VideoModelId.KlingMotionTransfer:
                // hasReferenceImage also counts Element images and videos, while image_url below
                // is taken only from the start or end frame, so only those frames are checked here.
                if (string.IsNullOrWhiteSpace(options.StartImageDataUri) &&
                    string.IsNullOrWhiteSpace(options.EndImageDataUri))
                {
                    throw new ArgumentException("Kling Motion Transfer requires a character reference image.", nameof(options));
                }
                endpoint = "fal-ai/kling-video/v3/standard/motion-control";
                payload["image_url"] = options.StartImageDataUri ?? options.EndImageDataUri;
                payload["keep_original_sound"] = options.MotionKeepOriginalSound;
                // Only "Image", in any letter case, selects image orientation; every other value,
                // including an empty one, becomes "video".
                payload["character_orientation"] = options.MotionCharacterOrientation
                    .Equals("Image", StringComparison.OrdinalIgnoreCase) ? "image" : "video";
                break;
            case VideoModelId.KlingLipSyncText:
                endpoint = "fal-ai/kling-video/lipsync/text-to-video";
                payload.Remove("prompt");
                // ParseCombiningCharacters returns the start index of each text element, so
                // cutting at index 120 keeps exactly the first 120 elements without splitting a
                // combined character. For example, a 125-element prompt is cut at the start of its
                // 121st element.
                var graphemes = StringInfo.ParseCombiningCharacters(trimmedPrompt);
                payload["text"] = graphemes.Length <= 120 ? trimmedPrompt : trimmedPrompt[..graphemes[120]];
                payload["voice_id"] = options.LipSyncVoiceId;
                payload["voice_language"] = options.LipSyncVoiceLanguage;
                payload["voice_speed"] = options.LipSyncVoiceSpeed;
                break;
            case VideoModelId.KlingLipSyncAudio:
                // Audio-driven lip sync cannot proceed without an audio file, so it throws before
                // the endpoint is chosen.
                if (string.IsNullOrWhiteSpace(options.SourceAudioUrl))
                {
                    throw new ArgumentException("Kling Lip Sync Audio requires an audio file.", nameof(options));
                }
                endpoint = "fal-ai/kling-video/lipsync/audio-to-video";
                payload.Remove("prompt");
                payload["audio_url"] = options.SourceAudioUrl;
                break;
            case VideoModelId.GeminiOmniFlashEdit:
                endpoint = "fal-ai/gemini-omni-flash/edit";
                payload["duration"] = duration;
                // This endpoint takes the resolution in lower case, for example "720P" becomes
                // "720p".
                payload["resolution"] = resolution.ToLowerInvariant();
                break;
            case VideoModelId.GrokImagineEdit:
                endpoint = "xai/grok-imagine-video/edit-video";
                payload["resolution"] = resolution;
                break;
            case VideoModelId.Wan27Edit:
                endpoint = "fal-ai/wan/v2.7/edit-video";
                payload["resolution"] = resolution;
                // Keeping source audio maps to "origin"; otherwise the endpoint decides ("auto").
                // Only the first reference image, if any, is sent.
                payload["audio_setting"] = options.KeepSourceAudio ? "origin" : "auto";
                payload["reference_image_url"] = options.ReferenceImageDataUris?.FirstOrDefault();
                payload["acceleration"] = "regular";
                break;
            case VideoModelId.Flux3Edit:
                endpoint = "fal-ai/flux-3/extend-video";
                payload["duration"] = duration;
                payload["resolution"] = resolution;
                payload["aspect_ratio"] = NormalizeAspectRatio(options.Model, options.AspectRatio);
                payload["generate_audio"] = options.NativeAudio;
                payload["safety_tolerance"] = 4;
                break;
            case VideoModelId.WanVaceEdit:
                endpoint = "fal-ai/wan-vace-apps/video-edit";
                // The resolution is fixed at 720p regardless of the clamped value, with auto
                // downsampling on.
                payload["resolution"] = "720p";
                payload["enable_auto_downsample"] = true;
                break;
            case VideoModelId.TopazVideoEnhance:
                endpoint = "fal-ai/topaz/upscale/video";
                payload.Remove("prompt");
                payload["model"] = "Proteus";
                // The resolution string carries the upscale factor; trailing x or X letters are
                // stripped, so "4X" gives 4. Any value other than 1, 2 or 4 throws.
                payload["upscale_factor"] = resolution.TrimEnd('x', 'X') switch
                {
                    "1" => 1,
                    "2" => 2,
                    "4" => 4,
                    _ => throw new ArgumentException("Choose 1x, 2x or 4x Topaz upscale.")
                };
                payload["H264_output"] = true;
                break;
            default:
                // Reaching this means a model requires a source video but has no case above.
                throw new ArgumentOutOfRangeException(nameof(options.Model));
        }

        return new MediaGenerationRequest(endpoint, payload, "video", ".mp4");
    }

    /// <summary>
    /// Turns Elements into the dictionaries the Kling reference and edit endpoints expect. The
    /// fallback images are used only when there are no Elements at all, each wrapped as an
    /// image-only Element.
    /// </summary>
    private static IReadOnlyList<IReadOnlyDictionary<string, object?>> EncodeElements(
        IReadOnlyList<VideoElementInput>? elements,
        IReadOnlyList<string>? fallbackImages)
    {
        IReadOnlyList<VideoElementInput> values = elements is { Count: > 0 }
            ? elements
            : fallbackImages?.Where(value => !string.IsNullOrWhiteSpace(value))
                .Select(value => new VideoElementInput(value, null)).ToArray() ?? [];
        // Entries with neither an image nor a video are skipped. For example, an Element holding
        // only a video gives a null frontal image, a null reference list and its video_url.
        return values.Where(element => !string.IsNullOrWhiteSpace(element.ImageDataUri) ||
                !string.IsNullOrWhiteSpace(element.VideoUrl))
            .Select(element => (IReadOnlyDictionary<string, object?>)new Dictionary<string, object?>
            {
                ["frontal_image_url"] = element.ImageDataUri,
                ["reference_image_urls"] = string.IsNullOrWhiteSpace(element.ImageDataUri)
                    ? null
                    : new[] { element.ImageDataUri },
                ["video_url"] = element.VideoUrl
            })
            .ToArray();
    }

    /// <summary>
    /// Only these five models get the shot_type and multi_prompt keys in Create; MultiShotEnabled
    /// is ignored for every other model.
    /// </summary>
    private static bool SupportsMultiShot(VideoModelId model) => model is VideoModelId.Kling30
        or VideoModelId.KlingO3 or VideoModelId.KlingO3Elements or VideoModelId.KlingO3Elements4K or VideoModelId.Kling30FourK;

    /// <summary>
    /// Maps a model and its inputs to a path. hasImage means either frame is present, and
    /// hasBothFrames matters only for models with a first-last-frame endpoint. Any model without an
    /// arm throws ArgumentOutOfRangeException.
    /// </summary>
    private static string ResolveEndpoint(VideoModelId model, bool hasImage, string resolution, bool hasBothFrames)
    {
        // Arms are tried in order, so the 4K guard for Kling30 and Kling30FourK is checked before
        // the plain Kling30 arm. Likewise, Sora2 and MinimaxHailuo02 switch to their pro paths
        // only at 1080p.
        return model switch
        {
            VideoModelId.Kling30 or VideoModelId.Kling30FourK when resolution == "4K" => hasImage
                ? "fal-ai/kling-video/v3/4k/image-to-video"
                : "fal-ai/kling-video/v3/4k/text-to-video",
            VideoModelId.Kling30 => hasImage
                ? "fal-ai/kling-video/v3/pro/image-to-video"
                : "fal-ai/kling-video/v3/pro/text-to-video",
            VideoModelId.KlingO3 => resolution == "4K"
                ? hasImage ? "fal-ai/kling-video/o3/4k/image-to-video" : "fal-ai/kling-video/o3/4k/text-to-video"
                : hasImage ? "fal-ai/kling-video/o3/pro/image-to-video" : "fal-ai/kling-video/o3/pro/text-to-video",
            VideoModelId.Kling26 => hasImage
                ? "fal-ai/kling-video/v2.6/pro/image-to-video"
                : "fal-ai/kling-video/v2.6/pro/text-to-video",
            VideoModelId.KlingO1Elements => "fal-ai/kling-video/o1/reference-to-video",
            VideoModelId.KlingO3Elements => "fal-ai/kling-video/o3/standard/reference-to-video",
            VideoModelId.KlingO3Elements4K => "fal-ai/kling-video/o3/4k/reference-to-video",
            VideoModelId.Veo31 => hasBothFrames
                ? "fal-ai/veo3.1/first-last-frame-to-video"
                : hasImage ? "fal-ai/veo3.1/image-to-video" : "fal-ai/veo3.1",
            VideoModelId.Veo31Fast => hasBothFrames
                ? "fal-ai/veo3.1/fast/first-last-frame-to-video"
                : hasImage ? "fal-ai/veo3.1/fast/image-to-video" : "fal-ai/veo3.1/fast",
            VideoModelId.Sora2 => resolution == "1080p"
                ? hasImage ? "fal-ai/sora-2/image-to-video/pro" : "fal-ai/sora-2/text-to-video/pro"
                : hasImage ? "fal-ai/sora-2/image-to-video" : "fal-ai/sora-2/text-to-video",
            VideoModelId.Sora2Pro => hasImage ? "fal-ai/sora-2/image-to-video/pro" : "fal-ai/sora-2/text-to-video/pro",
            VideoModelId.GeminiOmniFlash => "google/gemini-omni-flash/v1.1/text-to-video",
            VideoModelId.GeminiOmniFlashImage => "google/gemini-omni-flash/v1.1/image-to-video",
            VideoModelId.GeminiOmniFlashReference => "google/gemini-omni-flash/v1.1/reference-to-video",
            VideoModelId.Flux3 => hasBothFrames
                ? "fal-ai/flux-3/first-last-frame-to-video"
                : hasImage ? "fal-ai/flux-3/image-to-video" : "fal-ai/flux-3/text-to-video",
            VideoModelId.Pika22 => hasImage ? "fal-ai/pika/v2.2/image-to-video" : "fal-ai/pika/v2.2/text-to-video",
            VideoModelId.GrokImagine15 => "xai/grok-imagine-video/v1.5/image-to-video",
            VideoModelId.GrokImagine => hasImage ? "grok-imagine/image-to-video" : "grok-imagine/text-to-video",
            VideoModelId.Seedance20Fast => hasImage ? "bytedance/seedance-2.0/fast/image-to-video" : "bytedance/seedance-2.0/fast/text-to-video",
            VideoModelId.Seedance20 => hasImage ? "bytedance/seedance-2.0/image-to-video" : "bytedance/seedance-2.0/text-to-video",
            VideoModelId.Seedance20Mini => hasImage ? "bytedance/seedance-2.0/mini/image-to-video" : "bytedance/seedance-2.0/mini/text-to-video",
            VideoModelId.Seedance20FastEdit => "bytedance/seedance-2.0/fast/reference-to-video",
            VideoModelId.Seedance20Edit => "bytedance/seedance-2.0/reference-to-video",
            VideoModelId.Seedance20MiniEdit => "bytedance/seedance-2.0/mini/reference-to-video",
            VideoModelId.MinimaxHailuo02 => resolution == "1080p"
                ? hasImage ? "fal-ai/minimax/hailuo-02/pro/image-to-video" : "fal-ai/minimax/hailuo-02/pro/text-to-video"
                : hasImage ? "fal-ai/minimax/hailuo-02/standard/image-to-video" : "fal-ai/minimax/hailuo-02/standard/text-to-video",
            VideoModelId.MinimaxHailuo02Pro => hasImage
                ? "fal-ai/minimax/hailuo-02/pro/image-to-video"
                : "fal-ai/minimax/hailuo-02/pro/text-to-video",
            VideoModelId.Wan27 => hasImage ? "fal-ai/wan/v2.7/image-to-video" : "fal-ai/wan/v2.7/text-to-video",
            VideoModelId.Wan27Reference => "fal-ai/wan/v2.7/reference-to-video",
            _ => throw new ArgumentOutOfRangeException(nameof(model))
        };
    }

    /// <summary>
    /// Each endpoint expects duration in its own form: 8 becomes "8s" for Veo, the integer 8 for
    /// the listed models, and the invariant string "8" for every other model.
    /// </summary>
    private static object EncodeDuration(VideoModelId model, int duration) => model switch
    {
        VideoModelId.Veo31 or VideoModelId.Veo31Fast => $"{duration}s",
        VideoModelId.Sora2 or VideoModelId.GrokImagine15 or VideoModelId.Wan27 or VideoModelId.Wan27Reference or VideoModelId.Sora2Pro or VideoModelId.Flux3
            or VideoModelId.Pika22 => duration,
        _ => duration.ToString(CultureInfo.InvariantCulture)
    };

    /// <summary>
    /// Returns null where the endpoint takes no resolution key or derives it from the path. For
    /// example, Sora2 at "1080p" becomes "true_1080p", Veo at "4K" becomes "4k", and every unlisted
    /// case passes through unchanged.
    /// </summary>
    private static object? EncodeResolution(VideoModelId model, string resolution, bool hasStart) => model switch
    {
        VideoModelId.Kling30 or VideoModelId.KlingO3 or VideoModelId.Kling26 or VideoModelId.KlingO1Elements
            or VideoModelId.KlingO3Elements or VideoModelId.KlingO3Elements4K or VideoModelId.Kling30FourK => null,
        VideoModelId.Sora2 when resolution == "1080p" => "true_1080p",
        VideoModelId.MinimaxHailuo02 when !hasStart || resolution == "1080p" => null,
        VideoModelId.MinimaxHailuo02Pro => null,
        VideoModelId.Veo31 or VideoModelId.Veo31Fast when resolution == "4K" => "4k",
        _ => resolution
    };

    /// <summary>
    /// Returns false for models whose payload must leave aspect_ratio null; for these, Create skips
    /// NormalizeAspectRatio entirely.
    /// </summary>
    private static bool SendsAspectRatio(VideoModelId model) => model is not (VideoModelId.GeminiOmniFlashImage
        or VideoModelId.GeminiOmniFlashReference or VideoModelId.GrokImagine15
        or VideoModelId.MinimaxHailuo02 or VideoModelId.MinimaxHailuo02Pro);

    /// <summary>
    /// Checks a Multi-Shot storyboard and throws ArgumentException on the first broken rule. An
    /// empty or missing storyboard passes without any check.
    /// </summary>
    public static void ValidateStoryboard(
        VideoGenerationOptions options,
        AIProvider provider = AIProvider.Fal)
    {
        if (options.MultiPrompt is not { Count: > 0 })
        {
            return;
        }

        // For AIProvider.Kie, any non-null end frame is rejected when a storyboard is present.
        if (provider == AIProvider.Kie && options.EndImageDataUri is not null)
        {
            throw new ArgumentException("KIE Multi-Shot supports only a start frame.");
        }

        // The per-shot maximum is 12 seconds for AIProvider.Kie and 15 for any other provider. The
        // blank-prompt test runs here, before the length check below, so StringInfo never receives
        // a blank prompt.
        var maximumDuration = provider == AIProvider.Kie ? 12 : 15;
        if (options.MultiPrompt.Count > 6 || options.MultiPrompt.Any(shot =>
            shot.Duration < 1 || shot.Duration > maximumDuration || string.IsNullOrWhiteSpace(shot.Prompt)))
        {
            throw new ArgumentException("Multi-Shot requires 1–6 shots, a prompt and positive duration for every shot.");
        }

        // Length is counted in text elements, not chars, so a combined character counts once
        // toward the 500 limit.
        if (provider == AIProvider.Kie && options.MultiPrompt.Any(shot =>
            new StringInfo(shot.Prompt).LengthInTextElements > 500))
        {
            throw new ArgumentException("KIE Multi-Shot prompt accepts up to 500 characters per shot including shared settings.");
        }

        var totalDuration = options.MultiPrompt.Sum(shot => shot.Duration);
        // The total is checked after the per-shot rules; for example, three 6-second shots pass
        // each shot check but total 18 and throw.
        if (totalDuration is < 3 or > 15)
        {
            throw new ArgumentException("Multi-Shot total duration must be 3–15 seconds.");
        }
    }

    /// <summary>
    /// Builds complete requests for models whose payload rules differ from the generic path, and
    /// returns null for every other model. A null options.RequestOptions is replaced by a fixed
    /// default set so every branch can read its fields.
    /// </summary>
    private static MediaGenerationRequest? CreateAuditedRequest(
        VideoGenerationOptions options,
        int duration,
        string resolution,
        IReadOnlyList<string> images)
    {
        var model = options.Model;
        var requestOptions = options.RequestOptions ??
            new VideoRequestOptions("reference", false, null, "balanced", "standard", "", true, "cut_off", null,
                "", "", false, true, false, "high", "extended", null, false, "auto");
        var payload = new Dictionary<string, object?> { ["prompt"] = options.Prompt.Trim() };
        // The source video is merged into the reference videos, blanks removed, so branches that
        // treat videos as references also send the source.
        var videos = (new[] { options.SourceVideoUrl }
                .Concat(options.ReferenceVideoUrls ?? Array.Empty<string>()))
            .Where(value => !string.IsNullOrWhiteSpace(value)).ToArray();
        var audios = options.ReferenceAudioUrls ?? Array.Empty<string>();
        var hasInitialImage = !string.IsNullOrWhiteSpace(options.StartImageDataUri) ||
                              !string.IsNullOrWhiteSpace(options.EndImageDataUri);
        // Any reference image, video or audio, including a source video, counts as multimodal
        // input and takes priority over frames in the MinimaxH3 and Seedance branches.
        var hasMultimodalInputs = images.Count > 0 || videos.Length > 0 || audios.Count > 0;
        if (model == VideoModelId.Flux3VideoEdit)
        {
            // Only a null source video is rejected here; the path is fixed and no duration or
            // resolution is sent.
            if (options.SourceVideoUrl is null)
            {
                throw new ArgumentException("FLUX.3 Edit Video requires a source video.");
            }
            payload["video_url"] = options.SourceVideoUrl;
            payload["safety_tolerance"] = 2;
            return new("blackforestlabs/flux-3/edit-video", payload, "video", ".mp4");
        }
        if (model is VideoModelId.GeminiOmniFlash or VideoModelId.GeminiOmniFlashImage
            or VideoModelId.GeminiOmniFlashReference or VideoModelId.GeminiOmniFlashEdit)
        {
            // All the models in this branch take resolution in lower case; the edit model returns
            // right after adding the source video.
            payload["resolution"] = resolution.ToLowerInvariant();
            if (model == VideoModelId.GeminiOmniFlashEdit)
            {
                if (options.SourceVideoUrl is null)
                {
                    throw new ArgumentException("Gemini Omni Flash Edit requires a source video.");
                }
                payload["video_url"] = options.SourceVideoUrl;
                return new("google/gemini-omni-flash/v1.1/edit", payload, "video", ".mp4");
            }

            payload["duration"] = duration;
            // Any aspect ratio other than "9:16" is sent as "16:9".
            payload["aspect_ratio"] = options.AspectRatio == "9:16" ? "9:16" : "16:9";
            if (model == VideoModelId.GeminiOmniFlashImage)
            {
                if (string.IsNullOrWhiteSpace(options.StartImageDataUri))
                {
                    throw new ArgumentException("Gemini Omni Flash Image requires a start frame.");
                }
                payload["image_url"] = options.StartImageDataUri;
                payload["end_image_url"] = options.EndImageDataUri;
            }
            if (model == VideoModelId.GeminiOmniFlashReference)
            {
                payload["image_urls"] = images.Count > 0 ? images : null;
                payload["reference_video_urls"] = videos.Length > 0 ? videos : null;
            }
            // The Gemini arms of ResolveEndpoint ignore both frame flags, so the frame state has
            // no effect on the path.
            return new(ResolveEndpoint(model, hasInitialImage, resolution, false), payload, "video", ".mp4");
        }
        if (model is VideoModelId.Veo31 or VideoModelId.Veo31Fast)
        {
            // Reference mode applies only when there is no start or end frame but there are
            // reference images; it then forces an 8-second duration, so a requested 4 seconds is
            // sent as "8s".
            var referenceMode = !hasInitialImage && images.Count > 0;
            payload["duration"] = $"{(referenceMode ? 8 : duration)}s";
            payload["resolution"] = resolution.ToLowerInvariant();
            payload["aspect_ratio"] = options.AspectRatio == "9:16" ? "9:16" : "16:9";
            payload["generate_audio"] = options.NativeAudio;
            payload["safety_tolerance"] = "4";
            payload["auto_fix"] = requestOptions.AutoFix;
            if (referenceMode)
            {
                payload["image_urls"] = images;
            }
            else
            {
                // Seed and negative prompt are sent only outside reference mode, and only when
                // set.
                if (requestOptions.Seed is not null)
                {
                    payload["seed"] = requestOptions.Seed;
                }
                if (!string.IsNullOrWhiteSpace(requestOptions.NegativePrompt))
                {
                    payload["negative_prompt"] = requestOptions.NegativePrompt.Trim();
                }
                // Both frames use the first/last keys, and the same condition passed as
                // hasBothFrames selects the first-last-frame endpoint.
                if (options.StartImageDataUri is not null && options.EndImageDataUri is not null)
                {
                    payload["first_frame_url"] = options.StartImageDataUri;
                    payload["last_frame_url"] = options.EndImageDataUri;
                }
                else
                {
                    payload["image_url"] = options.StartImageDataUri ?? options.EndImageDataUri;
                }
            }
            var endpoint = referenceMode
                ? model == VideoModelId.Veo31Fast ? "fal-ai/veo3.1/fast/reference-to-video" : "fal-ai/veo3.1/reference-to-video"
                : ResolveEndpoint(model, hasInitialImage, resolution, options.StartImageDataUri is not null &&
                    options.EndImageDataUri is not null);
            return new(endpoint, payload, "video", ".mp4");
        }
        if (model is VideoModelId.MinimaxH3 or VideoModelId.MinimaxH3Max)
        {
            payload["duration"] = duration;
            // These endpoints take upper-case resolution, for example "768p" becomes "768P".
            payload["resolution"] = resolution.ToUpperInvariant();
            payload["aspect_ratio"] = options.AspectRatio;
            if (model == VideoModelId.MinimaxH3Max)
            {
                payload["prompt_expansion_mode"] = requestOptions.PromptExpansion;
                payload["enable_safety_checker"] = true;
                payload["seed"] = requestOptions.Seed;
            }
            // Reference inputs win over frames, so a request with both a start frame and a
            // reference image goes to reference-to-video and sends no image_url.
            if (hasMultimodalInputs)
            {
                payload["reference_image_urls"] = images.Count > 0 ? images : null;
                payload["reference_video_urls"] = videos.Length > 0 ? videos : null;
                payload["reference_audio_urls"] = audios.Count > 0 ? audios : null;
            }
            else if (hasInitialImage)
            {
                // The image-to-video call drops aspect_ratio. The Max model takes image_url only
                // from the start frame and sends the end frame separately, while the plain model
                // falls back to the end frame.
                payload.Remove("aspect_ratio");
                payload["image_url"] = model == VideoModelId.MinimaxH3Max
                    ? options.StartImageDataUri
                    : options.StartImageDataUri ?? options.EndImageDataUri;
                if (model == VideoModelId.MinimaxH3Max)
                {
                    payload["end_image_url"] = options.EndImageDataUri;
                }
            }
            // For example, MinimaxH3Max with only a start frame goes to
            // "minimax/h3-max/image-to-video".
            return new((model == VideoModelId.MinimaxH3Max ? "minimax/h3-max" : "minimax/h3") +
                (hasMultimodalInputs ? "/reference-to-video" : hasInitialImage ? "/image-to-video" : "/text-to-video"),
                payload, "video", ".mp4");
        }
        // Seedance 2.5 models always build here, while Seedance 2.0 models build here only when
        // they have reference inputs and no frames; other 2.0 requests fall through to the generic
        // path.
        if (model is VideoModelId.Seedance25 or VideoModelId.Seedance25Edit ||
            IsSeedance(model) && !hasInitialImage && hasMultimodalInputs)
        {
            var isSeedance25 = model is VideoModelId.Seedance25 or VideoModelId.Seedance25Edit;
            var referenceMode = model == VideoModelId.Seedance25Edit || !hasInitialImage && hasMultimodalInputs ||
                                IsSeedanceEdit(model);
            // Only Seedance25Edit with the "editing" task needs a source video; its duration is
            // then left to the endpoint as "auto".
            var editing = model == VideoModelId.Seedance25Edit && requestOptions.SeedanceTask == "editing";
            if (editing && options.SourceVideoUrl is null)
            {
                throw new ArgumentException("Seedance editing requires a source video.");
            }
            payload["duration"] = editing || requestOptions.AutomaticDuration ? "auto" : duration.ToString();
            payload["resolution"] = resolution;
            // With a frame, or with a Seedance25Edit task other than "reference", the aspect ratio
            // is "auto" and the user's value is ignored.
            payload["aspect_ratio"] = hasInitialImage || model == VideoModelId.Seedance25Edit &&
                requestOptions.SeedanceTask != "reference" ? "auto" : options.AspectRatio;
            payload["generate_audio"] = options.NativeAudio;
            if (isSeedance25)
            {
                payload["bitrate_mode"] = requestOptions.BitrateMode;
            }
            if (referenceMode)
            {
                if (isSeedance25)
                {
                    // Seedance25Edit sends the requested task; Seedance25 in reference mode always
                    // sends "reference".
                    payload["task"] = model == VideoModelId.Seedance25Edit ? requestOptions.SeedanceTask : "reference";
                }
                payload["image_urls"] = images.Count > 0 ? images : null;
                payload["video_urls"] = videos.Length > 0 ? videos : null;
                payload["audio_urls"] = audios.Count > 0 ? audios : null;
                payload["seed"] = requestOptions.Seed;
            }
            else
            {
                // The end frame fills image_url when only it is given, but end_image_url is sent
                // only when a start frame also exists.
                payload["image_url"] = options.StartImageDataUri ?? options.EndImageDataUri;
                if (options.StartImageDataUri is not null)
                {
                    payload["end_image_url"] = options.EndImageDataUri;
                }
            }
            var family = isSeedance25
                ? "bytedance/seedance-2.5"
                : model is VideoModelId.Seedance20Fast or VideoModelId.Seedance20FastEdit
                    ? "bytedance/seedance-2.0/fast"
                    : model is VideoModelId.Seedance20Mini or VideoModelId.Seedance20MiniEdit
                        ? "bytedance/seedance-2.0/mini"
                        : "bytedance/seedance-2.0";
            // For example, Seedance20Fast with no frames and one reference video builds
            // "bytedance/seedance-2.0/fast/reference-to-video".
            return new(family + (referenceMode ? "/reference-to-video" : hasInitialImage ? "/image-to-video" : "/text-to-video"),
                payload, "video", ".mp4");
        }
        if (model == VideoModelId.OmniHuman2)
        {
            VideoInputValidator.Validate(AIProvider.Fal, options);
            payload["image_url"] = options.StartImageDataUri ?? options.EndImageDataUri;
            payload["audio_url"] = options.SourceAudioUrl;
            // A blank prompt is removed rather than sent, leaving the request driven by the image
            // and audio.
            if (string.IsNullOrWhiteSpace(options.Prompt))
            {
                payload.Remove("prompt");
            }
            return new("bytedance/omnihuman/v2", payload, "video", ".mp4");
        }
        if (model == VideoModelId.OmniHuman15)
        {
            // Both a portrait frame and an audio file are checked before the shared validator, so
            // a missing input gets this specific message.
            if (!hasInitialImage || string.IsNullOrWhiteSpace(options.SourceAudioUrl))
            {
                throw new ArgumentException("OmniHuman 1.5 requires a portrait image and an audio file.");
            }
            VideoInputValidator.Validate(AIProvider.Fal, options);
            payload["image_url"] = options.StartImageDataUri ?? options.EndImageDataUri;
            payload["audio_url"] = options.SourceAudioUrl;
            payload["resolution"] = resolution;
            payload["turbo_mode"] = false;
            if (string.IsNullOrWhiteSpace(options.Prompt)) { payload.Remove("prompt"); }
            return new("fal-ai/bytedance/omnihuman/v1.5", payload, "video", ".mp4");
        }
        if (model is VideoModelId.KlingAvatarStandard or VideoModelId.KlingAvatarPro or VideoModelId.SyncLipSyncV3Image)
        {
            // These talking-image models need a portrait frame and an audio file; the end frame
            // serves as the portrait when no start frame is given.
            if (!hasInitialImage || string.IsNullOrWhiteSpace(options.SourceAudioUrl))
            {
                throw new ArgumentException("Talking image requires a portrait image and an audio file.");
            }
            payload["image_url"] = options.StartImageDataUri ?? options.EndImageDataUri;
            payload["audio_url"] = options.SourceAudioUrl;
            // Sync’s native request is image + audio only. A synthetic “speak” instruction is not sent.
            if (model == VideoModelId.SyncLipSyncV3Image)
            {
                payload.Remove("prompt");
            }
            else if (string.IsNullOrWhiteSpace(options.Prompt))
            {
                // The Kling avatar models get a single period when the prompt is blank, so the
                // prompt value is never blank.
                payload["prompt"] = ".";
            }
            var avatarEndpoint = model switch
            {
                VideoModelId.KlingAvatarPro => "fal-ai/kling-video/ai-avatar/v2/pro",
                VideoModelId.SyncLipSyncV3Image => "fal-ai/sync-lipsync/v3/image-to-video",
                _ => "fal-ai/kling-video/ai-avatar/v2/standard"
            };
            return new(avatarEndpoint, payload, "video", ".mp4");
        }
        // Flux3 is the last model handled here; null tells Create to continue with its own
        // branches.
        if (model != VideoModelId.Flux3)
        {
            return null;
        }
        payload["duration"] = duration;
        payload["aspect_ratio"] = options.AspectRatio;
        payload["resolution"] = resolution;
        payload["generate_audio"] = options.NativeAudio;
        payload["safety_tolerance"] = 4;
        // Both frames use start/end keys and the first-last-frame endpoint; otherwise either frame
        // goes to image_url.
        if (options.StartImageDataUri is not null && options.EndImageDataUri is not null)
        {
            payload["start_image_url"] = options.StartImageDataUri;
            payload["end_image_url"] = options.EndImageDataUri;
        }
        else
        {
            payload["image_url"] = options.StartImageDataUri ?? options.EndImageDataUri;
        }
        return new(ResolveEndpoint(model, hasInitialImage, resolution,
            options.StartImageDataUri is not null && options.EndImageDataUri is not null), payload, "video", ".mp4");
    }

    /// <summary>
    /// True for every Seedance 2.0 and 2.5 variant, both the generation and the edit models.
    /// </summary>
    public static bool IsSeedance(VideoModelId model) =>
        model is VideoModelId.Seedance20Fast or VideoModelId.Seedance20 or VideoModelId.Seedance20Mini
            or VideoModelId.Seedance20FastEdit or VideoModelId.Seedance20Edit or VideoModelId.Seedance20MiniEdit
            or VideoModelId.Seedance25 or VideoModelId.Seedance25Edit;

    /// <summary>
    /// The Kling Omni (O-series) models, which take the prompt as written.
    /// </summary>
    public static bool IsOmni(VideoModelId model) =>
        model is VideoModelId.KlingO3 or VideoModelId.KlingO3Edit or VideoModelId.KlingO3ProEdit or VideoModelId.KlingO1Edit
            or VideoModelId.KlingO1Elements or VideoModelId.KlingO3Elements or VideoModelId.KlingO3Elements4K;

    /// <summary>
    /// The edit subset of IsSeedance; in CreateAuditedRequest these models always build in
    /// reference mode.
    /// </summary>
    public static bool IsSeedanceEdit(VideoModelId model) =>
        model is VideoModelId.Seedance20FastEdit or VideoModelId.Seedance20Edit
            or VideoModelId.Seedance20MiniEdit or VideoModelId.Seedance25Edit;

    /// <summary>
    /// Returns the requested ratio only on an exact, case-sensitive match, and otherwise falls back
    /// to the first supported entry. For example, "1:1" on Veo31 becomes "16:9", and "4:3" on Sora2
    /// becomes "auto".
    /// </summary>
    private static string NormalizeAspectRatio(VideoModelId model, string aspectRatio)
    {
        var supported = model switch
        {
            VideoModelId.Veo31 or VideoModelId.Veo31Fast => new[] { "16:9", "9:16" },
            VideoModelId.Seedance20Fast or VideoModelId.Seedance20 or VideoModelId.Seedance20Mini
                or VideoModelId.Seedance20FastEdit or VideoModelId.Seedance20Edit
                or VideoModelId.Seedance20MiniEdit => new[] { "auto", "21:9", "16:9", "4:3", "1:1", "3:4", "9:16" },
            VideoModelId.Sora2 => new[] { "auto", "16:9", "9:16" },
            _ => new[] { "16:9", "9:16", "1:1" }
        };
        return supported.Contains(aspectRatio, StringComparer.Ordinal) ? aspectRatio : supported[0];
    }
}
