/*
 * Builds provider-specific generation requests for audio, image and video, each as an endpoint, a
 * payload, a media kind and a file extension. Every entry point first checks the provider and
 * model pair against ProviderModelCatalog. It then either hands off to a model-specific encoder or
 * builds a dictionary payload here. For video, CreateVideoCore snaps duration, resolution and
 * aspect ratio to the provider's spec, checks required inputs and dispatches to one private
 * builder per provider; CreateVideo then passes the result through PreviewSeedanceDraftStore.
 * Helpers at the end merge reference URLs, rewrite prompt tags and map aspect and resolution pairs
 * to pixel sizes, and no state is kept between calls.
 */
namespace TalnoVel.Windows.Services;

using System.Text.Json;
using TalnoVel.Windows.Models;

/// <summary>
/// Stateless: every member is static and works only from its arguments and other static helpers, so
/// concurrent calls do not interfere.
/// </summary>
public static class ProviderRequestFactory
{
    /// <summary>
    /// The with expression copies options and sets SpeakerEmbeddingUrl and ClonedVoiceId to fixed
    /// values only where they are null, so CreateAudio always receives non-null values for both.
    /// Only the Endpoint of the built request is returned and its payload is discarded, which lets
    /// a caller learn the endpoint before any voice input exists.
    /// </summary>
    public static string AudioSpeechPricingEndpoint(AIProvider provider, AudioGenerationOptions options) =>
        CreateAudio(provider, options with
        {
            SpeakerEmbeddingUrl = options.SpeakerEmbeddingUrl ?? "https://fal.media/validation/embedding",
            ClonedVoiceId = options.ClonedVoiceId ?? "validation-voice"
        }).Endpoint;
    public static MediaGenerationRequest CreateAudio(AIProvider provider, AudioGenerationOptions options)
    {
        // The catalog check comes first, so an unsupported provider and model pair throws before
        // any encoder runs.
        if (!ProviderModelCatalog.Supports(provider, options.Model)) throw new ArgumentException(
            "This audio model is unavailable through the selected provider.");
        // Order matters: on Kie every non-Suno model goes to KieRequestEncoder, non-Suno models on
        // any other provider go to the shared audio factory, and Suno falls through to
        // SunoRequestFactory whatever the provider.
        if (provider == AIProvider.Kie && options.Model != AudioModelId.Suno)
            return KieRequestEncoder.Speech(options);
        if (options.Model != AudioModelId.Suno)
            return AudioGenerationRequestFactory.Create(options);
        return SunoRequestFactory.Create(options);
    }
    public static MediaGenerationRequest CreateImage(AIProvider provider, ImageGenerationOptions o)
    {
        if (!ProviderModelCatalog.Supports(provider, o.Model))
            throw new ArgumentException($"This image model is unavailable through {provider}.");
        if (provider == AIProvider.Fal)
        {
            // Fal reuses the shared image factory, then its endpoint and payload are rewrapped so
            // the media kind is "image" and the extension comes from ImageExtension.
            var fal = ImageGenerationRequestFactory.Create(o);
            return new MediaGenerationRequest(fal.Endpoint, fal.Payload, "image", ImageExtension(o.OutputFormat));
        }
        if (provider == AIProvider.Kie)
        {
            return KieRequestEncoder.Image(o);
        }
        // Blank or whitespace reference entries are dropped first, and refs.Length then decides
        // both the endpoint variant and whether any reference fields are written.
        var refs = o.ReferenceDataUris.Where(value => !string.IsNullOrWhiteSpace(value)).ToArray();
        // The catalog picks a different endpoint when at least one reference survives the filter.
        var endpoint = ProviderModelCatalog.ImageEndpoint(provider, o.Model, refs.Length > 0);
        var payload = new Dictionary<string, object?>
        {
            ["prompt"] = o.Prompt,
            ["aspect_ratio"] = o.AspectRatio
        };
        // The payload format is "jpg" for "jpg" or "jpeg" in any case and "png" for every other
        // value, including "webp". The returned extension is chosen separately by ImageExtension
        // from the raw OutputFormat.
        var normalizedFormat = o.OutputFormat.ToLowerInvariant();
        var format = normalizedFormat == "jpg" || normalizedFormat == "jpeg" ? "jpg" : "png";
        if (provider == AIProvider.Replicate)
        {
            payload["resolution"] = o.Resolution;
            // With references present, the requested aspect ratio is replaced by
            // "match_input_image", overwriting the value set in the shared dictionary above.
            payload["aspect_ratio"] = refs.Length > 0 ? "match_input_image" : o.AspectRatio;
            payload["output_format"] = format;
            payload["safety_filter_level"] = "block_only_high";
            if (refs.Length > 0) payload["image_input"] = refs;
        }
        else if (provider == AIProvider.Runware)
        {
            // Geometry is computed before the payload is replaced and merged in at the loop below.
            // Because it is merged after the base keys, a geometry key with the same name as a
            // base key wins.
            var geometry = RunwareImageGeometry31.Fields(o.Model, o.AspectRatio, o.Resolution,
                refs.Length > 0);
            // Runware discards the shared dictionary entirely. The catalog endpoint is also sent
            // as the "model" field, and a fresh taskUUID makes two calls with identical options
            // differ. Math.Max turns an ImageCount of 0 or less into 1.
            payload = new Dictionary<string, object?>
            {
                ["taskType"] = "imageInference",
                ["taskUUID"] = Guid.NewGuid().ToString(),
                ["model"] = endpoint,
                ["positivePrompt"] = o.Prompt,
                ["numberResults"] = Math.Max(1, o.ImageCount),
                ["outputFormat"] = format.ToUpperInvariant(),
                ["includeCost"] = true
            };
            foreach (var pair in geometry) payload[pair.Key] = pair.Value;
            // The reference limit is checked only on this branch. For example, a limit of 4 with 5
            // non-blank references throws before any inputs are attached.
            var limit = ProviderModelCatalog.ImageReferenceLimit(provider, o.Model);
            if (refs.Length > limit)
                throw new ArgumentException($"This Runware model accepts at most {limit} image references.");
            if (refs.Length > 0)
                payload["inputs"] = new { referenceImages = refs };
            // Quality "low" in any case stays "low", and every other value, including an empty
            // string, is sent as "medium".
            if (o.Model == ImageModelId.GrokImagine2)
                payload["settings"] = new
                {
                    quality = o.Quality.ToLowerInvariant() == "low" ? "low" : "medium"
                };
        }
        else
        {
            // Every provider other than Fal, Kie, Replicate and Runware reaches this branch. It
            // keeps the prompt and aspect ratio, lowercases the resolution, sends at least one
            // image and puts references under "images".
            payload["resolution"] = o.Resolution.ToLowerInvariant();
            payload["output_format"] = format;
            payload["num_images"] = Math.Max(1, o.ImageCount);
            if (refs.Length > 0) payload["images"] = refs;
        }
        return new MediaGenerationRequest(endpoint, payload, "image", ImageExtension(o.OutputFormat));
    }
    public static MediaGenerationRequest CreateVideo(AIProvider provider, VideoGenerationOptions original)
    {
        // The preview flag is true only when a draft is requested, the provider is Fal or
        // WaveSpeed and the model is Seedance25 or Seedance25Edit. A null RequestOptions counts as
        // false, and Apply is called in every case.
        var request = CreateVideoCore(provider, original);
        var preview = original.RequestOptions?.SeedanceDraft == true &&
                      provider is AIProvider.Fal or AIProvider.WaveSpeed &&
                      original.Model is VideoModelId.Seedance25 or VideoModelId.Seedance25Edit;
        return PreviewSeedanceDraftStore.Apply(request, preview);
    }

    private static MediaGenerationRequest CreateVideoCore(AIProvider provider, VideoGenerationOptions original)
    {
        // Catalog- and contract-specific models are handled before ValidateReferenceMode and
        // before spec snapping, so those paths skip both steps.
        if (!ProviderModelCatalog.Supports(provider, original.Model))
            throw new ArgumentException($"This video model is unavailable through {provider}.");
        // A Fal model with a FalCatalogVideo entry returns that entry's request directly. A Fal
        // model without one continues and reaches the shared video factory further down.
        if (provider == AIProvider.Fal && FalCatalogVideo.Get(original.Model) is { } catalog)
            return catalog.Request(original);
        if (provider == AIProvider.Kie && Release262Video.IsKieCatalog(original.Model)) return Release262Video.KieRequest(original);
        if (provider == AIProvider.Kie && Release262Video.IsKieOmni(original.Model))
            return KieRequestEncoder.GeminiOmni(original, KieModelContract.Get(original.Model)!);
        // Kling4 models are routed on every provider: Fal uses FalKling4Contract and all others
        // use Kling4Contract.
        if (Kling4Contract.IsKling4(original.Model))
            return provider == AIProvider.Fal ? FalKling4Contract.Request(original) : Kling4Contract.Request(original);
        if (Wan3Contract.IsWan3(original.Model)) return Wan3Contract.Request(provider, original);
        if (ViduQ4Contract.IsVidu(original.Model)) return ViduQ4Contract.Request(provider, original);
        // Seedance keyframe and reference mixing is checked only for models that reach this line;
        // the contract paths above never run it.
        ValidateReferenceMode(provider, original);
        // Fal requests that reach here are built without snapping to a provider spec.
        if (provider == AIProvider.Fal) return VideoGenerationRequestFactory.Create(original);
        // For Topaz on Kie the resolution is trimmed and any trailing x or X removed, then one
        // lowercase "x" is appended. For example, " 2X " becomes "2x" and "4" becomes "4x". This
        // runs before snapping so the spec comparison sees the normalized value.
        if (provider == AIProvider.Kie && original.Model == VideoModelId.TopazVideoEnhance)
            original = original with { Resolution = original.Resolution.Trim().TrimEnd('x', 'X') + "x" };
        // Values the spec does not list are snapped: duration to the first listed, resolution to
        // the last and aspect ratio to the first. For example, a duration of 7 against durations
        // [5, 10] becomes 5. First and Last throw on an empty list.
        var spec0 = ProviderModelCatalog.GetVideoSpec(provider, original.Model);
        var o = original with
        {
            Duration = spec0.Durations.Contains(original.Duration) ? original.Duration : spec0.Durations.First(),
            Resolution = spec0.Resolutions.Contains(original.Resolution) ? original.Resolution : spec0.Resolutions.Last(),
            AspectRatio = spec0.AspectRatios.Contains(original.AspectRatio) ? original.AspectRatio : spec0.AspectRatios.First()
        };
        // VideoRequired specs need a non-blank source video URL.
        if (spec0.InputKind == ProviderVideoInputKind.VideoRequired && string.IsNullOrWhiteSpace(o.SourceVideoUrl))
            throw new ArgumentException("A source video is required.");
        // ImageRequired specs accept either frame, because the end frame is tested when the start
        // frame is null.
        if (spec0.InputKind == ProviderVideoInputKind.ImageRequired &&
            string.IsNullOrWhiteSpace(o.StartImageDataUri ?? o.EndImageDataUri))
            throw new ArgumentException("A start frame is required.");
        // Storyboard validation sees the snapped options, not the caller's originals.
        VideoGenerationRequestFactory.ValidateStoryboard(o, provider);
        // Any provider other than Kie, Replicate and Runware falls through to the WaveSpeed
        // builder.
        if (provider == AIProvider.Kie) return KieVideo(o, spec0);
        if (provider == AIProvider.Replicate) return ReplicateVideo(o, spec0);
        if (provider == AIProvider.Runware) return RunwareVideo(o, spec0);
        return WaveSpeedVideo(o, spec0);
    }

    private static MediaGenerationRequest KieVideo(VideoGenerationOptions o, ProviderVideoSpec spec)
    {
        // Input validation runs before the contract lookup, and a missing contract throws.
        KieVideoInputValidator.Validate(o);
        var contract = KieModelContract.Get(o.Model) ??
            throw new ArgumentException("KIE.ai model contract is unavailable.");
        // Models with dedicated encoders return here and bypass both the generic switch and the
        // nsfw, safety and field filtering applied after it.
        if (o.Model is VideoModelId.KlingO3 or VideoModelId.KlingO3Edit or VideoModelId.KlingO3Elements)
            return KieRequestEncoder.OmniVideo(o, contract);
        if (o.Model == VideoModelId.KlingO3Elements4K)
            return KieRequestEncoder.OmniVideo(o, contract);
        if (o.Model == VideoModelId.MinimaxH3)
            return KieRequestEncoder.H3Video(o, contract);
        if (o.Model is VideoModelId.GeminiOmni or VideoModelId.GeminiOmniFast or VideoModelId.GeminiOmniPro or VideoModelId.GeminiOmniLite)
            return KieRequestEncoder.GeminiOmni(o, contract);
        if (VideoGenerationRequestFactory.IsSeedance(o.Model))
            return KieRequestEncoder.Seedance(o, contract);
        if (o.Model == VideoModelId.TopazVideoEnhance)
            return KieRequestEncoder.Topaz(o, contract);
        var model = o.Model;
        // The start falls back to the end frame, so an end-only input is sent as the start.
        // Because end still holds the same URI in that case, later branches compare end != start
        // before sending a tail frame.
        var start = o.StartImageDataUri ?? o.EndImageDataUri;
        var end = o.EndImageDataUri;
        // Null reference lists become empty ones, so the branches below can call Count and
        // FirstOrDefault without null checks.
        var references = o.ReferenceImageDataUris ?? [];
        var referenceVideos = o.ReferenceVideoUrls ?? [];
        var referenceAudio = o.ReferenceAudioUrls ?? [];
        // A blank prompt is sent as "." by default. Several branches remove the prompt or
        // aspect_ratio again when their model does not take them.
        var payload = new Dictionary<string, object?>
        {
            ["prompt"] = string.IsNullOrWhiteSpace(o.Prompt) ? "." : o.Prompt,
            ["aspect_ratio"] = o.AspectRatio
        };
        // The endpoint defaults to the spec's model ID, and a branch overrides it only when the
        // model has separate text and image routes.
        var endpoint = spec.ModelId;
        switch (model)
        {
            case VideoModelId.Kling30 or VideoModelId.Kling30FourK:
                // Start and end are sent together with nulls dropped and duplicates removed, so an
                // end-only input yields a single image.
                if (start is not null)
                    payload["image_urls"] = new[] { start, end }.Where(value => value is not null).Distinct().ToArray();
                payload["sound"] = o.NativeAudio;
                // In multi-shot mode the duration is the sum of the shot durations, for example
                // shots of 3 and 5 give "8". Otherwise it is o.Duration. Either value is sent as a
                // string.
                payload["duration"] = (o.MultiShotEnabled && o.MultiPrompt is { Count: > 0 }
                    ? o.MultiPrompt.Sum(s => s.Duration)
                    : o.Duration).ToString();
                // The 4K model or a "4K" resolution gives mode "4K", "720p" gives "std", and every
                // other resolution gives "pro".
                payload["mode"] = model == VideoModelId.Kling30FourK || o.Resolution == "4K" ? "4K" : o.Resolution == "720p" ? "std" : "pro";
                payload["multi_shots"] = o.MultiShotEnabled;
                // Multi-shot with at least one shot replaces the single prompt with the per-shot
                // list.
                if (o.MultiShotEnabled && o.MultiPrompt is { Count: > 0 })
                {
                    payload.Remove("prompt");
                    payload["multi_prompt"] = o.MultiPrompt
                        .Select(s => new { prompt = s.Prompt, duration = s.Duration }).ToArray();
                }
                break;
            case VideoModelId.Kling26 or VideoModelId.Kling3Turbo:
                payload["duration"] = o.Duration.ToString();
                if (model == VideoModelId.Kling26) payload["sound"] = o.NativeAudio;
                else payload["resolution"] = o.Resolution;
                // Worked endpoints: Kling26 gives "kling-2.6/text-to-video" or
                // "kling-2.6/image-to-video", and Kling3Turbo gives "kling/v3-turbo-text-to-video"
                // or "kling/v3-turbo-image-to-video". The aspect ratio is dropped when a start
                // image is sent.
                endpoint = model == VideoModelId.Kling26 ? "kling-2.6" : "kling/v3-turbo";
                if (start is not null)
                {
                    payload.Remove("aspect_ratio");
                    payload["image_urls"] = new[] { start };
                    endpoint += "-image-to-video";
                    if (model == VideoModelId.Kling26) endpoint = "kling-2.6/image-to-video";
                }
                else endpoint += model == VideoModelId.Kling26 ? "/text-to-video" : "-text-to-video";
                break;
            // These models get a fixed empty negative prompt and a cfg_scale of 0.5. A tail frame
            // is sent only when it differs from the start.
            case VideoModelId.Kling25Turbo or VideoModelId.Kling21Master or VideoModelId.Kling21Pro or VideoModelId.Kling21Standard:
                payload["duration"] = o.Duration.ToString();
                payload["negative_prompt"] = "";
                payload["cfg_scale"] = 0.5;
                if (start is not null)
                {
                    payload.Remove("aspect_ratio");
                    payload["image_url"] = start;
                    if (end is not null && end != start) payload["tail_image_url"] = end;
                }
                // Only Kling25Turbo and Kling21Master derive text or image endpoints, and
                // Kling21Pro and Kling21Standard keep the spec's model ID.
                endpoint = model switch
                {
                    VideoModelId.Kling25Turbo => "kling/v2-5-turbo-" + (start is null ? "text-to-video-pro" : "image-to-video-pro"),
                    VideoModelId.Kling21Master => "kling/v2-1-master-" + (start is null ? "text-to-video" : "image-to-video"),
                    _ => spec.ModelId
                };
                break;
            case VideoModelId.KlingMotionTransfer or VideoModelId.Kling26MotionControl:
                // Both a character image and a motion video must be present.
                if (start is null || o.SourceVideoUrl is null)
                    throw new ArgumentException("Motion control needs a character image and motion video.");
                payload.Remove("aspect_ratio");
                payload["input_urls"] = new[] { start };
                payload["video_urls"] = new[] { o.SourceVideoUrl };
                // KlingMotionTransfer maps "720p" to "std" and every other value to "pro".
                // Kling26MotionControl sends the resolution itself as the mode.
                payload["mode"] = model == VideoModelId.KlingMotionTransfer
                    ? o.Resolution == "720p" ? "std" : "pro" : o.Resolution;
                payload["character_orientation"] = o.MotionCharacterOrientation.ToLowerInvariant();
                if (model == VideoModelId.KlingMotionTransfer) payload["background_source"] = "video";
                break;
            case VideoModelId.OmniHuman2:
                if (start is null || o.SourceAudioUrl is null)
                    throw new ArgumentException("OmniHuman 2.0 needs one image and one audio file.");
                payload.Remove("aspect_ratio");
                payload["image_urls"] = new[] { start };
                payload["audio_url"] = o.SourceAudioUrl;
                payload["enable_watermark"] = false;
                // The "." default is removed again, so a blank prompt is omitted rather than sent.
                if (string.IsNullOrWhiteSpace(o.Prompt)) payload.Remove("prompt");
                break;
            case VideoModelId.OmniHuman15:
                if (start is null || o.SourceAudioUrl is null)
                    throw new ArgumentException("OmniHuman 1.5 requires a portrait image and an audio file.");
                payload.Remove("aspect_ratio");
                payload["image_url"] = start;
                payload["audio_url"] = o.SourceAudioUrl;
                // "720p" maps to "720" and every other resolution to "1080".
                payload["output_resolution"] = o.Resolution == "720p" ? "720" : "1080";
                payload["pe_fast_mode"] = false;
                if (string.IsNullOrWhiteSpace(o.Prompt)) payload.Remove("prompt");
                // A seed is sent only when one is given, clamped at zero, so -3 becomes 0.
                if (o.RequestOptions?.Seed is { } seed) payload["seed"] = Math.Max(0, seed);
                break;
            case VideoModelId.KlingAvatarStandard or VideoModelId.KlingAvatarPro or VideoModelId.Wan22Speech:
                if (start is null || o.SourceAudioUrl is null)
                    throw new ArgumentException("Talking image needs a portrait and audio.");
                payload.Remove("aspect_ratio");
                payload["image_url"] = start;
                payload["audio_url"] = o.SourceAudioUrl;
                // Only Wan22Speech gets these fixed sampler settings; the Kling avatar models send
                // just the image, audio and prompt.
                if (model == VideoModelId.Wan22Speech)
                {
                    payload["frames_per_second"] = 16;
                    payload["resolution"] = o.Resolution;
                    payload["negative_prompt"] = "";
                    payload["num_inference_steps"] = 27;
                    payload["guidance_scale"] = 3.5;
                    payload["shift"] = 5;
                    payload["nsfw_checker"] = false;
                }
                break;
            case VideoModelId.Wan22AnimateMove or VideoModelId.Wan22AnimateReplace:
                // AnimateReplace takes its character from the first reference image, while
                // AnimateMove uses the start frame, which may itself be the end frame.
                var wanAnimateImage = model == VideoModelId.Wan22AnimateReplace ? references.FirstOrDefault() : start;
                if (wanAnimateImage is null || o.SourceVideoUrl is null)
                    throw new ArgumentException("Wan Animate requires a character image and source video.");
                payload.Remove("prompt");
                payload.Remove("aspect_ratio");
                payload["image_url"] = wanAnimateImage;
                payload["video_url"] = o.SourceVideoUrl;
                payload["resolution"] = o.Resolution;
                payload["nsfw_checker"] = false;
                break;
            case VideoModelId.Seedance15Pro:
                // The raw StartImageDataUri is used here rather than start, so an end-only input
                // is not counted twice. For example, start plus end plus one reference makes 3 and
                // throws.
                var seedanceInputs = new[] { o.StartImageDataUri, end }.Where(v => v is not null)
                    .Concat(references).ToArray();
                if (seedanceInputs.Length > 2)
                    throw new ArgumentException("Seedance 1.5 accepts at most 2 input images.");
                payload["input_urls"] = seedanceInputs;
                payload["duration"] = o.Duration;
                payload["resolution"] = o.Resolution;
                payload["generate_audio"] = o.NativeAudio;
                payload["fixed_lens"] = false;
                payload["nsfw_checker"] = false;
                break;
            case VideoModelId.GrokImagine15 or VideoModelId.GrokImagine:
                // The start frame comes first, followed by references. The cap is 1 image at
                // "1080p" and 7 otherwise.
                var grokInputs = (start is null ? Array.Empty<string>() : [start]).Concat(references).ToArray();
                if (grokInputs.Length > (o.Resolution == "1080p" ? 1 : 7))
                    throw new ArgumentException("Grok video accepts up to 7 images, or one image at 1080p.");
                if (grokInputs.Length > 0) payload["image_urls"] = grokInputs;
                payload["duration"] = o.Duration;
                payload["resolution"] = o.Resolution;
                payload["nsfw_checker"] = false;
                // GrokImagine picks its endpoint from whether any image is sent and sends the
                // duration as a string only with images. GrokImagine15 keeps the spec endpoint and
                // a numeric duration.
                if (model == VideoModelId.GrokImagine)
                {
                    payload["mode"] = "normal";
                    endpoint = "grok-imagine/" + (grokInputs.Length == 0 ? "text-to-video" : "image-to-video");
                    if (grokInputs.Length > 0) payload["duration"] = o.Duration.ToString();
                }
                break;
            case VideoModelId.Veo31 or VideoModelId.Veo31Fast or VideoModelId.Veo31Lite:
                // Frames use the raw start and end values, so an end-only input stays a single
                // last frame. Mixing frames with references throws, and Veo31 rejects references
                // entirely.
                var frames = new[] { o.StartImageDataUri, end }.Where(v => v is not null).ToArray();
                if (frames.Length > 0 && references.Count > 0)
                    throw new ArgumentException("KIE.ai Veo Start/End frames cannot be mixed with Image Refs.");
                if (references.Count > 0 && model == VideoModelId.Veo31)
                    throw new ArgumentException("KIE.ai Veo Quality supports Start/End frames. Choose Fast or Lite for Image Refs.");
                // References select REFERENCE_2_VIDEO with the duration forced to 8, frames select
                // FIRST_AND_LAST_FRAMES_2_VIDEO, and neither selects TEXT_2_VIDEO. The payload is
                // rebuilt, so the "." prompt default is not applied.
                var useReference = frames.Length == 0 && references.Count > 0 && model != VideoModelId.Veo31;
                payload = new Dictionary<string, object?>
                {
                    ["prompt"] = o.Prompt,
                    ["imageUrls"] = useReference ? references.ToArray() : frames,
                    ["model"] = spec.ModelId,
                    ["generationType"] = useReference ? "REFERENCE_2_VIDEO"
                        : frames.Length > 0 ? "FIRST_AND_LAST_FRAMES_2_VIDEO" : "TEXT_2_VIDEO",
                    ["aspect_ratio"] = o.AspectRatio,
                    ["resolution"] = o.Resolution.ToLowerInvariant(),
                    ["duration"] = useReference ? 8 : o.Duration,
                    ["enableFallback"] = false,
                    ["enableTranslation"] = false,
                    ["callBackUrl"] = "https://api.mediastudio.example/api/kie-callback"
                };
                break;
            case VideoModelId.MinimaxHailuo02 or VideoModelId.MinimaxHailuo02Pro:
                payload.Remove("aspect_ratio");
                payload["prompt_optimizer"] = true;
                payload["nsfw_checker"] = false;
                // Only the standard variant sends duration and resolution, with the resolution
                // uppercased, for example "768p" becomes "768P".
                if (model == VideoModelId.MinimaxHailuo02)
                {
                    payload["duration"] = o.Duration.ToString();
                    payload["resolution"] = o.Resolution.ToUpperInvariant();
                }
                if (start is not null)
                {
                    payload["image_url"] = start;
                    if (end is not null && end != start) payload["end_image_url"] = end;
                }
                // For example, the Pro variant with a start frame yields
                // "hailuo/02-image-to-video-pro".
                endpoint = "hailuo/02-" + (start is null ? "text-to-video-" : "image-to-video-") +
                    (model == VideoModelId.MinimaxHailuo02Pro ? "pro" : "standard");
                break;
            case VideoModelId.Hailuo23Standard or VideoModelId.Hailuo23Pro:
                // Hailuo 2.3 has image-to-video endpoints only, so a missing start throws.
                if (start is null) throw new ArgumentException("Hailuo 2.3 requires a start frame.");
                payload.Remove("aspect_ratio");
                payload["image_url"] = start;
                payload["duration"] = o.Duration.ToString();
                payload["resolution"] = o.Resolution.ToUpperInvariant();
                payload["nsfw_checker"] = false;
                endpoint = model == VideoModelId.Hailuo23Pro
                    ? "hailuo/2-3-image-to-video-pro" : "hailuo/2-3-image-to-video-standard";
                break;
            case VideoModelId.Wan27:
                payload["negative_prompt"] = "";
                payload["resolution"] = o.Resolution;
                payload["duration"] = o.Duration;
                payload["prompt_extend"] = true;
                payload["nsfw_checker"] = false;
                // This model takes the aspect ratio under "ratio", so the shared key is moved.
                payload["ratio"] = o.AspectRatio;
                payload.Remove("aspect_ratio");
                if (start is not null)
                {
                    payload["first_frame_url"] = start;
                    if (end is not null && end != start) payload["last_frame_url"] = end;
                }
                endpoint = "wan/2-7-" + (start is null ? "text-to-video" : "image-to-video");
                break;
            case VideoModelId.Wan27Reference:
                payload["reference_image"] = references;
                // The source video goes first, followed by reference videos; blanks are dropped
                // and the value is null when none remain. Only the first reference audio is used.
                payload["reference_video"] =
                    Combine(o.SourceVideoUrl, referenceVideos);
                payload["first_frame"] = start;
                payload["reference_voice"] = referenceAudio.FirstOrDefault();
                payload["resolution"] = o.Resolution;
                payload["duration"] = o.Duration;
                payload["prompt_extend"] = true;
                payload["nsfw_checker"] = false;
                break;
            case VideoModelId.Wan27Edit:
                payload["video_url"] = o.SourceVideoUrl;
                payload["reference_image"] = references.FirstOrDefault();
                payload["resolution"] = o.Resolution;
                payload["duration"] = o.Duration;
                // KeepSourceAudio selects "origin", and otherwise the setting is "auto".
                payload["audio_setting"] = o.KeepSourceAudio ? "origin" : "auto";
                payload["prompt_extend"] = true;
                payload["nsfw_checker"] = false;
                break;
            case VideoModelId.Wan26 or VideoModelId.Wan26Flash or VideoModelId.Wan26VideoEdit or VideoModelId.Wan26FlashVideoEdit:
                payload["duration"] = o.Duration.ToString();
                payload["resolution"] = o.Resolution;
                payload["nsfw_checker"] = false;
                // Edit variants send the source video instead of an image. Flash variants add an
                // audio flag with multi-shot off, and only Wan26 switches between text and image
                // endpoints.
                if (model is VideoModelId.Wan26VideoEdit or VideoModelId.Wan26FlashVideoEdit)
                    payload["video_urls"] = new[] { o.SourceVideoUrl };
                else if (start is not null) payload["image_urls"] = new[] { start };
                if (model is VideoModelId.Wan26Flash or VideoModelId.Wan26FlashVideoEdit)
                {
                    payload["audio"] = o.NativeAudio;
                    payload["multi_shots"] = false;
                }
                else if (model == VideoModelId.Wan26)
                    endpoint = "wan/2-6-" + (start is null ? "text-to-video" : "image-to-video");
                break;
            case VideoModelId.Wan25 or VideoModelId.Wan22Turbo:
                payload["resolution"] = o.Resolution;
                payload["enable_prompt_expansion"] = true;
                payload["nsfw_checker"] = false;
                if (start is not null) payload["image_url"] = start;
                // Wan25 gets a string duration and an empty negative prompt, while Wan22Turbo gets
                // regular acceleration and its own turbo endpoint.
                if (model == VideoModelId.Wan25)
                {
                    payload["duration"] = o.Duration.ToString();
                    payload["negative_prompt"] = "";
                    endpoint = "wan/2-5-" + (start is null ? "text-to-video" : "image-to-video");
                }
                else
                {
                    payload["acceleration"] = "regular";
                    endpoint = "wan/2-2-a14b-" + (start is null ? "text-to-video-turbo" : "image-to-video-turbo");
                }
                break;
            case VideoModelId.RunwayGen4:
                // Runway models rebuild the payload with camelCase keys and send the resolution as
                // "quality". The callback field is fixed.
                payload = new Dictionary<string, object?>
                {
                    ["prompt"] = o.Prompt,
                    ["duration"] = o.Duration,
                    ["quality"] = o.Resolution,
                    ["aspectRatio"] = o.AspectRatio,
                    ["imageUrl"] = start,
                    ["callBackUrl"] = "https://api.mediastudio.example/api/kie-callback"
                };
                break;
            case VideoModelId.RunwayAleph:
                payload = new Dictionary<string, object?>
                {
                    ["prompt"] = o.Prompt,
                    ["videoUrl"] = o.SourceVideoUrl,
                    ["aspectRatio"] = o.AspectRatio,
                    ["referenceImage"] = references.FirstOrDefault(),
                    ["callBackUrl"] = "https://api.mediastudio.example/api/kie-callback"
                };
                break;
            default:
                // Any Kie model not matched above fails here rather than sending an empty
                // contract.
                throw new ArgumentException("Unsupported KIE.ai video contract.");
        }
        // The nsfw_checker values set by the branches are always removed, then the contract
        // applies its own safety defaults and strips fields it does not accept for this endpoint.
        // Doing it in this order leaves the safety settings to the contract alone.
        payload.Remove("nsfw_checker");
        KieModelContract.ApplySafetyDefaults(payload, contract);
        KieModelContract.KeepSupportedInputFields(payload, contract, endpoint);
        // The endpoint is both the request target and the "model" field, with the model's fields
        // nested under "input".
        return new MediaGenerationRequest(endpoint,
            new Dictionary<string, object?> { ["model"] = endpoint, ["input"] = payload }, "video", ".mp4");
    }

    private static MediaGenerationRequest ReplicateVideo(VideoGenerationOptions o, ProviderVideoSpec spec)
    {
        var seedance = VideoGenerationRequestFactory.IsSeedance(o.Model);
        var references = o.ReferenceImageDataUris ?? [];
        // A single frame on either side counts as keyframe mode.
        var keyframes = o.StartImageDataUri is not null || o.EndImageDataUri is not null;
        var payload = new Dictionary<string, object?>
        {
            ["prompt"] = o.Prompt, ["duration"] = o.Duration, ["aspect_ratio"] = o.AspectRatio
        };
        // RunwayAleph edits a source video, so it has no duration field.
        if (o.Model == VideoModelId.RunwayAleph)
        {
            payload["video"] = o.SourceVideoUrl;
            payload["reference_image"] = references.FirstOrDefault();
            payload.Remove("duration");
        }
        else if (seedance)
        {
            payload["resolution"] = o.Resolution.ToLowerInvariant();
            payload["generate_audio"] = o.NativeAudio;
            payload["image"] = o.StartImageDataUri;
            payload["last_frame_image"] = o.EndImageDataUri;
            // Reference images, videos and audio are attached only without keyframes, matching the
            // mixing rule enforced by ValidateReferenceMode. Keys whose value is null stay in the
            // dictionary with a null value.
            if (!keyframes)
            {
                payload["reference_images"] = references.Count > 0 ? references : null;
                payload["reference_videos"] = Combine(o.SourceVideoUrl, o.ReferenceVideoUrls);
                payload["reference_audios"] = o.ReferenceAudioUrls;
            }
        }
        else
        {
            // "4K" maps to "4k", "1080p" to "pro", and every other resolution to "standard".
            payload["mode"] = o.Resolution == "4K" ? "4k" : o.Resolution == "1080p" ? "pro" : "standard";
            payload["start_image"] = o.StartImageDataUri;
            payload["end_image"] = o.EndImageDataUri;
            payload["reference_images"] = references.Count > 0 ? references : null;
            if (o.SourceVideoUrl is not null)
            {
                payload["reference_video"] = o.SourceVideoUrl;
                // KlingO3Edit treats the video as the base to edit, while other models use it as a
                // feature reference. Duration and aspect ratio are removed because the video
                // supplies them.
                payload["video_reference_type"] = o.Model == VideoModelId.KlingO3Edit ? "base" : "feature";
                payload["keep_original_sound"] = o.KeepSourceAudio;
                payload.Remove("duration");
                payload.Remove("aspect_ratio");
            }
            else
            {
                payload["generate_audio"] = o.NativeAudio;
                if (o.MultiPrompt is { Count: > 0 })
                    payload["multi_prompt"] = JsonSerializer.Serialize(
                        o.MultiPrompt.Select(s => new { prompt = s.Prompt, duration = s.Duration.ToString() }));
            }
        }
        return new MediaGenerationRequest(spec.ModelId, payload, "video", ".mp4");
    }

    private static MediaGenerationRequest RunwareVideo(VideoGenerationOptions o, ProviderVideoSpec spec)
    {
        var seedance = VideoGenerationRequestFactory.IsSeedance(o.Model);
        var fluxMotion = o.Model is VideoModelId.Flux3Pro or VideoModelId.Flux3Master;
        // Flux3 models use their own size table, Seedance models use the Seedance table with a
        // flag for the 2.5 variants, and all others use the general table.
        var (width, height) = fluxMotion ? Flux3Dimensions(o.AspectRatio, o.Resolution)
            : seedance ? SeedanceDimensions(o.AspectRatio, o.Resolution, o.Model is VideoModelId.Seedance25 or VideoModelId.Seedance25Edit)
            : Dimensions(o.AspectRatio, o.Resolution);
        var payload = new Dictionary<string, object?>
        {
            ["taskType"] = "videoInference", ["taskUUID"] = Guid.NewGuid().ToString(),
            ["model"] = spec.ModelId, ["positivePrompt"] = NormalizeTags(o.Prompt, false),
            ["width"] = width, ["height"] = height, ["duration"] = o.Duration,
            ["deliveryMethod"] = "async", ["outputFormat"] = "MP4", ["includeCost"] = true
        };
        var inputs = new Dictionary<string, object?>();
        // Each present frame becomes an object tagged "first" or "last", and absent frames are
        // filtered out.
        var keyframes = new[]
        {
            o.StartImageDataUri is null ? null : new { image = o.StartImageDataUri, frame = "first" },
            o.EndImageDataUri is null ? null : new { image = o.EndImageDataUri, frame = "last" }
        }.Where(x => x is not null).ToArray();
        // An "auto" aspect ratio on the Seedance 2.5 models sends no explicit size.
        if (o.Model is VideoModelId.Seedance25 or VideoModelId.Seedance25Edit && o.AspectRatio == "auto")
        {
            payload.Remove("width");
            payload.Remove("height");
        }
        if (o.SourceVideoUrl is not null)
        {
            // Seedance25Edit sends the video as the edit input with an "auto" duration and a named
            // resolution in place of width and height.
            if (o.Model == VideoModelId.Seedance25Edit)
            {
                inputs["video"] = o.SourceVideoUrl;
                payload["duration"] = "auto";
                payload["resolution"] = o.Resolution.ToLowerInvariant();
                payload.Remove("width");
                payload.Remove("height");
            }
            else if (fluxMotion)
            {
                inputs["video"] = o.SourceVideoUrl;
                payload["resolution"] = o.Resolution.ToLowerInvariant();
                payload.Remove("width");
                payload.Remove("height");
            }
            else if (seedance || o.Model == VideoModelId.MinimaxH3)
            {
                inputs["referenceVideos"] = Combine(o.SourceVideoUrl, o.ReferenceVideoUrls);
            }
            else
            {
                // Remaining models edit the source video directly, so duration and size are left
                // to the video.
                inputs["video"] = o.SourceVideoUrl;
                payload.Remove("duration");
                payload.Remove("width");
                payload.Remove("height");
            }
        }
        if (keyframes.Length > 0)
        {
            // Keyframes always drop the explicit size. For Seedance they also drop the reference
            // videos set above, so keyframes win over video references.
            inputs["frameImages"] = keyframes;
            payload.Remove("width");
            payload.Remove("height");
            if (seedance)
            {
                inputs.Remove("referenceVideos");
                payload["resolution"] = o.Resolution.ToLowerInvariant();
            }
            else if (fluxMotion)
            {
                payload["resolution"] = o.Resolution.ToLowerInvariant();
            }
        }
        // Reference images are never sent for Flux3 models, and for Seedance only when there are
        // no keyframes.
        if (!fluxMotion && (!seedance || keyframes.Length == 0) && o.ReferenceImageDataUris is { Count: > 0 })
            inputs["referenceImages"] = o.ReferenceImageDataUris;
        // This reassigns the same merged list whenever extra reference videos exist. It is skipped
        // for Seedance with keyframes so the removal above holds.
        if ((o.Model == VideoModelId.MinimaxH3 || seedance && keyframes.Length == 0) && o.ReferenceVideoUrls is { Count: > 0 })
            inputs["referenceVideos"] = Combine(o.SourceVideoUrl, o.ReferenceVideoUrls);
        // Reference audio is sent even alongside keyframes for these models, which is the one mix
        // ValidateReferenceMode allows on Runware.
        if (o.Model == VideoModelId.MinimaxH3 || seedance)
            if (o.ReferenceAudioUrls is { Count: > 0 }) inputs["referenceAudios"] = o.ReferenceAudioUrls;
        // An empty inputs object is never sent.
        if (inputs.Count > 0) payload["inputs"] = inputs;
        // The Kling models send sound through provider settings only when there is no source
        // video. Shots replace the positive prompt with multiPrompt.
        if (o.Model is VideoModelId.Kling30 or VideoModelId.KlingO3 or VideoModelId.KlingO3Edit or VideoModelId.Kling30FourK && o.SourceVideoUrl is null)
        {
            var klingSettings = new Dictionary<string, object?> { ["sound"] = o.NativeAudio };
            if (o.MultiPrompt is { Count: > 0 })
            {
                klingSettings["multiPrompt"] = o.MultiPrompt
                    .Select(s => new { prompt = s.Prompt, duration = s.Duration }).ToArray();
                payload.Remove("positivePrompt");
            }
            payload["providerSettings"] = new Dictionary<string, object?> { ["klingai"] = klingSettings };
        }
        else if (seedance || fluxMotion)
        {
            // Seedance and Flux3 models turn off public gallery sharing.
            payload["settings"] = new { shareGeneratedContentOnPublicgallery = false };
        }
        else if (o.Model is VideoModelId.Veo31 or VideoModelId.Veo31Fast)
        {
            payload["providerSettings"] = new
            {
                google = new { generateAudio = o.NativeAudio, enhancePrompt = true }
            };
        }
        return new MediaGenerationRequest(spec.ModelId, payload, "video", ".mp4");
    }

    private static MediaGenerationRequest WaveSpeedVideo(VideoGenerationOptions o, ProviderVideoSpec spec)
    {
        var seedance = VideoGenerationRequestFactory.IsSeedance(o.Model);
        var seedanceEdit = VideoGenerationRequestFactory.IsSeedanceEdit(o.Model);
        var keyframes = o.StartImageDataUri is not null || o.EndImageDataUri is not null;
        var references = o.ReferenceImageDataUris ?? [];
        var endpoint = spec.ModelId;
        // Seedance25Edit uses a fixed path, "video-edit" with a source video and "text-to-video"
        // otherwise. Non-edit models get a suffix: KlingO3 with references gets
        // "/reference-to-video", any keyframe gets "/image-to-video", Seedance or no references
        // gets "/text-to-video", and other references get "/image-to-video". For example, Seedance
        // with only references gets "/text-to-video".
        if (o.Model == VideoModelId.Seedance25Edit)
            endpoint = "bytedance/seedance-2.5/" + (o.SourceVideoUrl is null ? "text-to-video" : "video-edit");
        else if (!seedanceEdit && o.Model is not (VideoModelId.KlingO3Edit or VideoModelId.Wan27Edit)) endpoint += o.Model switch
        {
            VideoModelId.KlingO3 when references.Count > 0 => "/reference-to-video",
            _ when keyframes => "/image-to-video",
            _ when seedance || references.Count == 0 => "/text-to-video",
            _ => "/image-to-video"
        };
        // Tags are lowercased only for the Seedance 2.5 models. For Seedance25Edit with a source
        // video, "[Video1]" first becomes "@video1" and is then rewritten to "input video".
        var prompt = NormalizeTags(o.Prompt, o.Model == VideoModelId.Seedance25 || o.Model == VideoModelId.Seedance25Edit);
        if (o.Model == VideoModelId.Seedance25Edit && o.SourceVideoUrl is not null)
            prompt = prompt.Replace("@video1", "input video");
        var payload = new Dictionary<string, object?> { ["prompt"] = prompt };
        // The edit shape is used only when a source video exists; an edit model without one falls
        // to the generation shape below.
        if (o.SourceVideoUrl is not null && (seedanceEdit || o.Model is VideoModelId.KlingO3Edit or VideoModelId.Wan27Edit))
        {
            // The Seedance edit routes accept one video, so extra reference videos throw instead
            // of being dropped.
            if (seedanceEdit && o.ReferenceVideoUrls?.Count > 0)
                throw new ArgumentException("WaveSpeedAI Edit accepts one source video; use the reference variant for additional videos.");
            payload["video"] = o.SourceVideoUrl;
            // Seedance edit models name the field "reference_images", KlingO3Edit and Wan27Edit
            // name it "images", and an empty list is sent as null.
            payload[seedanceEdit ? "reference_images" : "images"] = references.Count > 0 ? references : null;
            if (seedanceEdit)
            {
                payload["reference_audios"] = o.ReferenceAudioUrls;
                payload["resolution"] = o.Resolution.ToLowerInvariant();
                payload["generate_audio"] = o.NativeAudio;
                // Seedance25Edit omits duration, aspect ratio and web search and sends only
                // resolution, audio and references.
                if (o.Model != VideoModelId.Seedance25Edit)
                {
                    payload["duration"] = o.Duration;
                    payload["aspect_ratio"] = o.AspectRatio;
                    payload["enable_web_search"] = false;
                }
            }
            else if (o.Model == VideoModelId.KlingO3Edit)
            {
                payload["keep_original_sound"] = o.KeepSourceAudio;
                payload["shot_type"] = "intelligent";
            }
            else
            {
                payload["duration"] = o.Duration;
                payload["resolution"] = o.Resolution.ToLowerInvariant();
                payload["audio_setting"] = o.KeepSourceAudio ? "origin" : "auto";
                payload["enable_prompt_expansion"] = false;
            }
        }
        else
        {
            payload["duration"] = o.Duration;
            payload["aspect_ratio"] = o.AspectRatio;
            payload["resolution"] = o.Resolution.ToLowerInvariant();
            // KlingO3 takes "sound", while Seedance takes "generate_audio" and turns web search
            // off on every version except 2.5.
            if (o.Model == VideoModelId.KlingO3) payload["sound"] = o.NativeAudio;
            else if (seedance)
            {
                payload["generate_audio"] = o.NativeAudio;
                if (o.Model != VideoModelId.Seedance25 && o.Model != VideoModelId.Seedance25Edit)
                    payload["enable_web_search"] = false;
            }
            // With only an end frame, Seedance sends it as "image" and sets "last_image" to null
            // so it is not sent twice. Other models always send the raw end frame as "end_image".
            payload["image"] = o.StartImageDataUri ?? o.EndImageDataUri;
            payload[seedance ? "last_image" : "end_image"] = o.StartImageDataUri is null && seedance ? null : o.EndImageDataUri;
            // Seedance sends references only without keyframes, while other models always send
            // them.
            if (!seedance || !keyframes)
                payload[seedance ? "reference_images" : "images"] = references.Count > 0 ? references : null;
            if (seedance && !keyframes)
            {
                payload["reference_videos"] = Combine(o.SourceVideoUrl, o.ReferenceVideoUrls);
                payload["reference_audios"] = o.ReferenceAudioUrls;
            }
        }
        return new MediaGenerationRequest(endpoint, payload, "video", ".mp4");
    }

    /// <summary>
    /// The source comes first, then the extras, with blank entries dropped. For example, (null,
    /// ["a", " "]) gives ["a"], and when nothing remains the result is null rather than an empty
    /// list.
    /// </summary>
    private static IReadOnlyList<string>? Combine(string? source, IReadOnlyList<string>? extra)
    {
        var values = new[] { source }.Concat(extra ?? []).Where(v => !string.IsNullOrWhiteSpace(v)).Select(v => v!).ToArray();
        return values.Length > 0 ? values : null;
    }
    /// <summary>
    /// The check is case-insensitive and the result is uppercased, so "2k" returns "2K", while any
    /// unlisted value such as "8K" returns "1K".
    /// </summary>
    private static string KResolution(string resolution)
    {
        ReadOnlySpan<string> supported = ["1K", "2K", "4K"];
        return supported.Contains(resolution.ToUpperInvariant()) ? resolution.ToUpperInvariant() : "1K";
    }

    /// <summary>
    /// The comparison ignores case: "JPEG" gives ".jpg", "WebP" gives ".webp", and every other
    /// format gives ".png".
    /// </summary>
    public static string ImageExtension(string format)
    {
        var normalized = format.ToLowerInvariant();
        return normalized == "jpg" || normalized == "jpeg" ? ".jpg"
            : format.Equals("webp", StringComparison.OrdinalIgnoreCase) ? ".webp"
            : ".png";
    }

    public static string NormalizeTags(string prompt, bool lower)
    {
        // A closing bracket ends each tag, so "[Image1]" never matches inside "[Image10]".
        for (var index = 1; index <= 30; index++)
        {
            foreach (var kind in new[] { "Image", "Video", "Audio" })
            {
                var display = kind;
                prompt = prompt.Replace($"[{display}{index}]", $"@{(lower ? kind.ToLowerInvariant() : display)}{index}");
            }

            // In lower mode, existing "@Image3"-style tags are lowercased too. Replacing "@Image1"
            // also lowercases the prefix of "@Image10", which still gives "@image10".
            if (lower)
            {
                foreach (var kind in new[] { "Image", "Video", "Audio" })
                {
                    prompt = prompt.Replace($"@{kind}{index}", $"@{kind.ToLowerInvariant()}{index}");
                }
            }
        }

        return prompt;
    }

    public static void ValidateReferenceMode(AIProvider provider, VideoGenerationOptions options)
    {
        // Seedance can mix image/video/audio references. Keep keyframes and
        // references mutually exclusive because they select different modes.
        if (!VideoGenerationRequestFactory.IsSeedance(options.Model)) return;
        // Provider-specific reference checks run first, so their errors take precedence over the
        // mixing error below.
        SeedanceReferenceValidator.Validate(provider, options);
        var keyframes = !string.IsNullOrWhiteSpace(options.StartImageDataUri) || !string.IsNullOrWhiteSpace(options.EndImageDataUri);
        // A source video counts as a media reference, so a source video together with a start
        // frame throws on every provider.
        var mediaRefs = !string.IsNullOrWhiteSpace(options.SourceVideoUrl) ||
                        options.ReferenceImageDataUris?.Count > 0 || options.ReferenceVideoUrls?.Count > 0;
        var audioRefs = options.ReferenceAudioUrls?.Count > 0;
        // Runware supports keyframe plus reference-audio Seedance tasks; other
        // providers still require all inputs to be either fixed frames or refs.
        if (keyframes && (mediaRefs || audioRefs && provider != AIProvider.Runware))
            throw new ArgumentException("Seedance reference images, videos and audio cannot be mixed with fixed start/end frames.");
    }

    /// <summary>
    /// Delegates image sizes to the shared image geometry table used by the Runware image path.
    /// </summary>
    public static (int Width, int Height) RunwareNanoDimensions(ImageModelId model, string aspect, string resolution)
        => RunwareImageGeometry31.Dimensions(model, aspect, resolution);

    /// <summary>
    /// The grok flag diverts to the Grok table. "2K" and "768P" have their own tables, any
    /// resolution containing "1080" uses the high sizes, and every other value uses the 720-class
    /// sizes. Unknown aspects fall back to 16:9. For example, ("4:3", "1080p") gives (1440, 1080)
    /// and ("5:4", "480p") gives (1280, 720).
    /// </summary>
    public static (int Width, int Height) Dimensions(string aspect, string resolution, bool grok = false)
    {
        if (grok) return GrokImagine2Dimensions(aspect, resolution);
        if (resolution.Equals("2K", StringComparison.OrdinalIgnoreCase))
            return aspect switch { "9:16" => (1440, 2560), "4:3" => (1920, 1440), "3:4" => (1440, 1920), "1:1" => (1440, 1440), "21:9" => (2944, 1248), _ => (2560, 1440) };
        if (resolution.Equals("768P", StringComparison.OrdinalIgnoreCase))
            return aspect switch { "9:16" => (768, 1344), "4:3" => (1024, 768), "3:4" => (768, 1024), "1:1" => (768, 768), "21:9" => (1536, 672), _ => (1344, 768) };
        var high = resolution.Contains("1080", StringComparison.OrdinalIgnoreCase);
        return aspect switch
        {
            "9:16" => high ? (1080, 1920) : (720, 1280),
            "4:3" => high ? (1440, 1080) : (960, 720),
            "3:4" => high ? (1080, 1440) : (720, 960),
            "1:1" => high ? (1080, 1080) : (960, 960),
            "21:9" => high ? (1920, 824) : (1280, 548),
            _ => high ? (1920, 1080) : (1280, 720)
        };
    }

    /// <summary>
    /// Every resolution other than "2K" uses the base table, and unknown aspects fall back to
    /// landscape 16:9 in both tables.
    /// </summary>
    public static (int Width, int Height) GrokImagine2Dimensions(string aspect, string resolution)
    {
        if (resolution.Equals("2K", StringComparison.OrdinalIgnoreCase)) return aspect switch
        {
            "9:16" => (1584, 2816), "4:3" => (2368, 1776), "3:4" => (1776, 2368),
            "3:2" => (2496, 1664), "2:3" => (1664, 2496), "2:1" => (2912, 1456), "1:2" => (1456, 2912),
            "19.5:9" => (2912, 1344), "9:19.5" => (1344, 2912), "20:9" => (3200, 1440),
            "9:20" => (1440, 3200), "1:1" => (2048, 2048), _ => (2816, 1584)
        };
        return aspect switch
        {
            "9:16" => (720, 1280), "4:3" => (1152, 864), "3:4" => (864, 1152),
            "3:2" => (1248, 832), "2:3" => (832, 1248), "2:1" => (1408, 704), "1:2" => (704, 1408),
            "19.5:9" => (1248, 576), "9:19.5" => (576, 1248), "20:9" => (1280, 576),
            "9:20" => (576, 1280), "1:1" => (1024, 1024), _ => (1280, 720)
        };
    }

    /// <summary>
    /// Only "1080p", ignoring case, selects the larger table; every other resolution uses the
    /// smaller one. For example, ("2:1", "720p") gives (1344, 672).
    /// </summary>
    public static (int Width, int Height) Flux3Dimensions(string aspect, string resolution)
    {
        if (resolution.Equals("1080p", StringComparison.OrdinalIgnoreCase))
            return aspect switch { "21:9" => (2176, 928), "2:1" => (2016, 1024), "4:3" => (1632, 1216), "1:1" => (1440, 1440), "3:4" => (1216, 1632), "9:16" => (1088, 1920), _ => (1920, 1088) };
        return aspect switch { "21:9" => (1440, 608), "2:1" => (1344, 672), "4:3" => (1088, 800), "1:1" => (960, 960), "3:4" => (800, 1088), "9:16" => (704, 1280), _ => (1280, 704) };
    }
    /// <summary>
    /// The resolution is lowercased first, and any value other than "480p", "1080p" or "4k",
    /// including "720p", uses the last table. The seedance25 flag changes only the 480p 9:16 and
    /// default landscape sizes, for example ("9:16", "480p", true) gives (480, 854) and false gives
    /// (496, 864).
    /// </summary>
    public static (int Width, int Height) SeedanceDimensions(string aspect, string resolution, bool seedance25)
    {
        return resolution.ToLowerInvariant() switch
        {
            "480p" => aspect switch
            {
                "9:16" => seedance25 ? (480, 854) : (496, 864),
                "4:3" => (752, 560), "3:4" => (560, 752), "1:1" => (640, 640),
                "21:9" => (992, 432), _ => seedance25 ? (854, 480) : (864, 496)
            },
            "1080p" => aspect switch
            {
                "9:16" => (1080, 1920), "4:3" => (1664, 1248), "3:4" => (1248, 1664),
                "1:1" => (1440, 1440), "21:9" => (2206, 946), _ => (1920, 1080)
            },
            "4k" => aspect switch
            {
                "9:16" => (2160, 3840), "4:3" => (3326, 2494), "3:4" => (2496, 3328),
                "1:1" => (2880, 2880), "21:9" => (4398, 1886), _ => (3840, 2160)
            },
            _ => aspect switch
            {
                "9:16" => (720, 1280), "4:3" => (1112, 834), "3:4" => (834, 1112),
                "1:1" => (960, 960), "21:9" => (1470, 630), _ => (1280, 720)
            }
        };
    }
}
