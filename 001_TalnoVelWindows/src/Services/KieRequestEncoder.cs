/*
 * Validates media-generation options for each supported model and turns them into KIE.ai
 * createTask request bodies for images, speech and video. Each public method checks the options
 * against the model's KieModelDefinition row and against fixed limits, and throws
 * ArgumentException with a user-facing message at the first violation. It then fills a dictionary
 * of snake_case input fields, applies KieModelContract safety defaults on most paths, and hands
 * the result to Wrap. Wrap nests the fields under "model" and "input" and attaches the media kind
 * and file extension. The methods share no state; Count and Wrap are their only shared helpers,
 * and the two records give the JSON shape of one speech dialogue turn.
 */
using System.Text.Json.Serialization;
using TalnoVel.Windows.Models;

namespace TalnoVel.Windows.Services;

/// <summary>Pure per-model encoders for KIE.ai's single canonical createTask contract.</summary>
public static class KieRequestEncoder
{
    /// <summary>
    /// Counts Unicode scalar values rather than UTF-16 chars, so an emoji outside the Basic
    /// Multilingual Plane counts as one character. Every prompt and text limit in this class is
    /// measured this way.
    /// </summary>
    private static int Count(string text) => text.EnumerateRunes().Count();

    /// <summary>
    /// Looks up the model's contract row and filters the reference images. Topaz upscaling is
    /// handled early; every other model has its prompt, aspect ratio and resolution validated and
    /// then gets model-specific fields in the switch. Flux 3 Klein and MiniMax H3 return from
    /// inside the switch, so they skip the safety defaults applied after it.
    /// </summary>
    public static MediaGenerationRequest Image(ImageGenerationOptions options)
    {
        var model = KieModelContract.Get(options.Model) ?? throw new ArgumentException("This image model is unavailable through KIE.ai.");
        // Blank entries are dropped before counting, so empty upload slots neither use up the
        // reference limit nor reach the payload.
        var references = options.ReferenceDataUris.Where(value => !string.IsNullOrWhiteSpace(value)).ToArray();
        // The reference limit is checked before the Topaz branch, so it applies to Topaz as well.
        if (references.Length > model.MaxImageReferences) throw new ArgumentException($"KIE.ai {ImageModelCatalog.Get(options.Model).DisplayName} accepts up to {model.MaxImageReferences} reference images.");

        if (options.Model == ImageModelId.TopazImageEnhance)
        {
            if (references.Length != 1) throw new ArgumentException("Topaz requires one source image.");
            // Accepts "2x", "4X" or " 1 " and reduces them to the bare digit, which is sent as a
            // string.
            var factor = options.Resolution.Trim().TrimEnd('x', 'X');
            if (factor is not ("1" or "2" or "4")) throw new ArgumentException("Topaz supports 1x, 2x or 4x upscale.");
            // Runs only when both source dimensions are known; the long cast keeps the product
            // from overflowing int. For example, 6000×4000 at factor 4 gives 24000 and is
            // rejected, while factor 2 gives 12000 and passes. Topaz then returns without prompt
            // checks or safety defaults.
            if (options.SourceWidth is { } sourceWidth && options.SourceHeight is { } sourceHeight && (long)Math.Max(sourceWidth, sourceHeight) * int.Parse(factor) > 20000) throw new ArgumentException("Topaz output must not exceed 20,000 pixels on the longest side.");
            return Wrap(model.ModelID, new() { ["image_url"] = references[0], ["upscale_factor"] = factor }, "image", ".png");
        }
        if (options.Model == ImageModelId.NanoBanana21 && options.OutputFormat.ToLowerInvariant() is not ("png" or "jpg" or "jpeg")) throw new ArgumentException("KIE Nano Banana 2.1 supports PNG or JPEG output.");

        // The row's maxPromptCharacters wins; otherwise the fallback is 3000 for Flux 3 Klein and
        // Max, 20000 for GPT Image 2 and MiniMax H3 Image, and 8000 for everything else.
        var maximumPrompt = model.IntField("maxPromptCharacters") ?? (options.Model is ImageModelId.Flux3Klein or ImageModelId.Flux3Max ? 3000 : options.Model is ImageModelId.GptImage2 or ImageModelId.MinimaxH3Image ? 20000 : 8000);
        // A whitespace-only prompt is rejected regardless of the row's minPromptLength, which
        // defaults to 1.
        if (string.IsNullOrWhiteSpace(options.Prompt) || Count(options.Prompt) < (model.IntField("minPromptLength") ?? 1) || Count(options.Prompt) > maximumPrompt)
            throw new ArgumentException($"KIE.ai prompt requires 1–{maximumPrompt} characters.");
        // An empty list in the row means no restriction; otherwise the value must match an entry
        // exactly, including case.
        if (model.AspectRatios.Length > 0 && !model.AspectRatios.Contains(options.AspectRatio)) throw new ArgumentException("Choose a supported KIE.ai aspect ratio.");
        if (model.Resolutions.Length > 0 && !model.Resolutions.Contains(options.Resolution)) throw new ArgumentException("Choose a supported KIE.ai resolution.");

        // The endpoint is chosen per model and depends on whether any reference image is present.
        var endpoint = ProviderModelCatalog.ImageEndpoint(AIProvider.Kie, options.Model, references.Length > 0);
        var input = new Dictionary<string, object?> { ["prompt"] = options.Prompt, ["aspect_ratio"] = options.AspectRatio };
        // Normalizes the requested format to "jpg" for JPEG or JPG in any case, and to "png" for
        // anything else, including webp. The Nano Banana and Seedream cases and the final
        // extension read this value.
        var format = options.OutputFormat.Equals("JPEG", StringComparison.OrdinalIgnoreCase) || options.OutputFormat.Equals("JPG", StringComparison.OrdinalIgnoreCase) ? "jpg" : "png";
        switch (options.Model)
        {
            // These two models get a provider-specific prompt rewrite and spell JPEG as "jpeg".
            // Webp is allowed only for Klein. Klein sends enhance_prompt and num_images 1, while
            // MiniMax sends expand_prompt. The file extension follows the chosen format.
            case ImageModelId.Flux3Klein:
            case ImageModelId.MinimaxH3Image:
                input["prompt"] = ModernImageContract.ProviderPrompt(options.Prompt, options.Model, kie: true);
                var fluxFormat = options.OutputFormat.ToLowerInvariant() == "jpg" ? "jpeg" : options.OutputFormat.ToLowerInvariant();
                if (!(options.Model == ImageModelId.Flux3Klein ? new[] { "png", "jpeg", "webp" } : new[] { "png", "jpeg" }).Contains(fluxFormat)) throw new ArgumentException("Unsupported output format.");
                input["resolution"] = options.Resolution;
                input["output_format"] = fluxFormat;
                if (references.Length > 0) input["image_urls"] = references;
                if (options.Model == ImageModelId.Flux3Klein) { input["num_images"] = 1; input["enhance_prompt"] = true; }
                else input["expand_prompt"] = true;
                return Wrap(endpoint, input, "image", fluxFormat == "webp" ? ".webp" : fluxFormat == "jpeg" ? ".jpg" : ".png");
            // Nano Banana Lite adds only image_urls, and only when references exist.
            case ImageModelId.NanoBananaLite:
                if (references.Length > 0) input["image_urls"] = references; break;
            case ImageModelId.NanoBanana2:
            case ImageModelId.NanoBananaPro:
            case ImageModelId.NanoBanana21:
                // These models always send image_input, as an empty array when there are no
                // references.
                input["image_input"] = references; input["resolution"] = options.Resolution; input["output_format"] = format; break;
            case ImageModelId.GptImage26Flare:
            case ImageModelId.GptImage26Sunburst:
            case ImageModelId.GptImage26Economy:
                // JPG becomes "jpeg". Flare and Sunburst accept PNG or JPEG, and Economy accepts
                // PNG only.
                var gptFormat = options.OutputFormat.ToLowerInvariant(); if (gptFormat == "jpg") gptFormat = "jpeg";
                if (gptFormat is not ("png" or "jpeg") || options.Model == ImageModelId.GptImage26Economy && gptFormat != "png") throw new ArgumentException("Choose a supported GPT Image 2.6 still format.");
                // Only premium variants send quality and resolution; Economy sends neither. A
                // quality of "auto" maps to "medium", and the result must appear in the row's
                // qualities list.
                if (GptImage26.IsGptImage26Premium(options.Model))
                {
                    var selectedQuality = options.Quality.ToLowerInvariant() == "auto" ? "medium" : options.Quality.ToLowerInvariant();
                    if (!model.StringListField("qualities").Contains(selectedQuality)) throw new ArgumentException("Choose a supported GPT Image 2.6 quality.");
                    input["quality"] = selectedQuality;
                    input["resolution"] = options.Resolution;
                }
                input["output_format"] = gptFormat;
                if (references.Length > 0) input["input_urls"] = references;
                break;
            case ImageModelId.GptImage2:
            case ImageModelId.GptImage25Flare:
            case ImageModelId.GptImage25Sunburst:
                // The background is always sent as "auto" for these models.
                input["resolution"] = options.Resolution; input["background"] = "auto";
                if (references.Length > 0) input["input_urls"] = references; break;
            case ImageModelId.Seedream45:
            case ImageModelId.Seedream5Lite:
                // Maps resolution to a quality tier. 4K gives "high" for Seedream 4.5 and "ultra"
                // for 5 Lite, and 3K gives "high". Anything else, such as "2K", gives "basic".
                input["quality"] = options.Resolution == "4K" ? (options.Model != ImageModelId.Seedream5Lite ? "high" : "ultra") : options.Resolution == "3K" ? "high" : "basic";
                if (references.Length > 0) input["image_urls"] = references;
                if (options.Model == ImageModelId.Seedream5Lite) input["output_format"] = format == "jpg" ? "jpeg" : "png"; break;
            case ImageModelId.Seedream5Pro:
            case ImageModelId.Seedream5Flash:
                // Seedream 5 Pro sends "quality", which is "high" for 2K and "basic" otherwise.
                // Flash sends the resolution string unchanged under "size".
                input[options.Model == ImageModelId.Seedream5Pro ? "quality" : "size"] = options.Model == ImageModelId.Seedream5Pro ? (options.Resolution == "2K" ? "high" : "basic") : options.Resolution;
                if (references.Length > 0) input["image_urls"] = references;
                input["output_format"] = format == "jpg" ? "jpeg" : "png"; break;
            case ImageModelId.GrokImagine:
                // With references, Grok Imagine drops aspect_ratio. Without them, enable_pro is
                // true when the resolution contains the digit 2, for example "2K".
                if (references.Length > 0)
                {
                    input["image_urls"] = references;
                    input.Remove("aspect_ratio");
                }
                else input["enable_pro"] = options.Resolution.Contains('2'); break;
            case ImageModelId.GrokImagine2:
                if (references.Length > 0) input["image_urls"] = references;
                else if (options.AspectRatio == "auto") throw new ArgumentException("Grok Imagine 2 requires a fixed aspect ratio without an image reference.");
                break;
            default: throw new ArgumentException("Unsupported KIE.ai image encoder.");
        }
        // Safety defaults are applied after the model-specific fields, to the same dictionary that
        // is sent.
        KieModelContract.ApplySafetyDefaults(input, model);
        // The extension is ".jpg" only when JPEG was requested and the model is one of the GPT
        // Image or Seedream variants listed. For other models it stays ".png"; Nano Banana 2 with
        // JPEG, for example, sends output_format "jpg" but gets a ".png" extension.
        var usesConversionFriendlyJpeg = GptImage26.IsGptImage26Premium(options.Model) || options.Model is ImageModelId.GptImage2 or ImageModelId.GptImage26Flare or ImageModelId.GptImage26Sunburst or ImageModelId.GptImage26Economy or ImageModelId.GptImage25Flare or ImageModelId.GptImage25Sunburst or ImageModelId.Seedream45 or ImageModelId.Seedream5Lite or ImageModelId.Seedream5Pro or ImageModelId.Seedream5Flash;
        return Wrap(endpoint, input, "image", format == "jpg" && usesConversionFriendlyJpeg ? ".jpg" : ".png");
    }

    /// <summary>
    /// Only text-to-speech is accepted. Suno speech is built by Release262Audio.SunoInput and
    /// returns before the length check and safety defaults here. The Gemini TTS and ElevenLabs V3
    /// models build their own payloads, and any other model is refused.
    /// </summary>
    public static MediaGenerationRequest Speech(AudioGenerationOptions options)
    {
        var model = KieModelContract.Get(options.Model) ?? throw new ArgumentException("This audio model is unavailable through KIE.ai.");
        if (options.Mode != AudioGenerationMode.TextToSpeech) throw new ArgumentException("KIE.ai supports Text to Speech for this model; voice cloning is unavailable.");
        if (options.Model == AudioModelId.SunoSpeech) return Wrap(model.ModelID, Release262Audio.SunoInput(options), "audio", ".mp3");
        // The three Gemini TTS models allow 10000 characters and the rest allow 5000.
        var maximumCharacters = options.Model is AudioModelId.Gemini31FlashTts or AudioModelId.Gemini38FlashTts or AudioModelId.Gemini38FlashLiteTts ? 10000 : 5000;
        if (string.IsNullOrWhiteSpace(options.Text) || Count(options.Text) > maximumCharacters) throw new ArgumentException($"KIE.ai text requires 1–{maximumCharacters} characters.");
        var input = new Dictionary<string, object?>();
        if (options.Model is AudioModelId.Gemini31FlashTts or AudioModelId.Gemini38FlashTts or AudioModelId.Gemini38FlashLiteTts)
        {
            if (!KieAudioVoiceCatalog.GeminiVoices.Contains(options.Voice)) throw new ArgumentException("Choose a supported KIE.ai Gemini voice.");
            // KIE Gemini's native parameter is 0...2.
            var temperature = double.IsFinite(options.Temperature)
                ? Math.Clamp(options.Temperature, 0, 2)
                : 1;
            // NaN or infinity falls back to 1. Finite values are clamped, so 3.5 is sent as 2 and
            // -0.2 as 0.
            input["temperature"] = temperature;
            // A single-speaker narration is encoded as a one-turn dialogue.
            var selectedVoice = options.Voice;
            // The trimmed style gets a language instruction appended unless the language is blank
            // or "Auto". Empty parts are filtered out before joining, so an empty style with
            // French yields only "Speak the transcript in French." and no leading newline.
            var style = options.StyleInstructions.Trim();
            if (!string.IsNullOrWhiteSpace(options.Language) && options.Language != "Auto")
            {
                style = string.Join("\n", new[]
                {
                    style,
                    $"Speak the transcript in {options.Language}."
                }.Where(value => value.Length > 0));
            }
            // The speaker id "Speaker 1" must match the id used in the dialogue turn below, which
            // ties the turn to the chosen voice.
            input["speakers"] = new[] { new Dictionary<string, object?> { ["speaker_id"] = "Speaker 1", ["voice_name"] = selectedVoice } };
            input["dialogue_turns"] = new[] { new KieGeminiSpeechTurn("Speaker 1", options.Text, style) };
        }
        else if (options.Model == AudioModelId.ElevenLabsV3)
        {
            // The voice must match the Id of an entry in ElevenVoices.
            if (!KieAudioVoiceCatalog.ElevenVoices.Any(item => item.Id == options.Voice)) throw new ArgumentException("Choose a supported KIE.ai ElevenLabs voice.");
            // KIE.ai ElevenLabs V3 accepts voice IDs only.
            var selectedVoice = options.Voice;
            // Any non-blank style instruction is refused, because style is carried by tags inside
            // the text instead.
            if (!string.IsNullOrWhiteSpace(options.StyleInstructions)) throw new ArgumentException("KIE.ai ElevenLabs V3 has no separate style field. Use supported vocal tags inside the spoken text.");
            input["dialogue"] = new[] { new KieElevenLabsSpeechTurn(options.Text, selectedVoice) };
            // Stability is sent snapped to one of three values (see NearestStability).
            input["stability"] = NearestStability(options.Stability);
            // Ten language names map to two-letter codes, and any other language leaves
            // language_code out. The switch's fallback "ko" is reached only for Korean, because
            // the guard admits just these ten names.
            if (options.Language is "Russian" or "English" or "Spanish" or "French" or "German" or "Italian" or "Portuguese" or "Japanese" or "Chinese" or "Korean") input["language_code"] = options.Language switch { "Russian" => "ru", "English" => "en", "Spanish" => "es", "French" => "fr", "German" => "de", "Italian" => "it", "Portuguese" => "pt", "Japanese" => "ja", "Chinese" => "zh", _ => "ko" };
        }
        else throw new ArgumentException("Unsupported KIE.ai speech encoder.");
        KieModelContract.ApplySafetyDefaults(input, model);
        return Wrap(model.ModelID, input, "audio", ".mp3");
    }

    /// <summary>
    /// Snaps to 0, 0.5 or 1, treating a non-finite input as 0.5. For example, 0.3 gives 0.5 and 0.8
    /// gives 1. On a tie MinBy keeps the first candidate, so 0.25 gives 0.0.
    /// </summary>
    public static double NearestStability(double value) => new[] { 0.0, 0.5, 1.0 }.MinBy(item => Math.Abs(item - (double.IsFinite(value) ? value : 0.5)));

    /// <summary>
    /// Builds Kling 3.0 Omni requests. The Edit model goes to the transformation endpoint. Other
    /// models use image-to-video when a Start frame is set, reference-to-video when any reference
    /// or element exists, and text-to-video otherwise. The row feeds only the safety defaults and
    /// one error message.
    /// </summary>
    public static MediaGenerationRequest OmniVideo(VideoGenerationOptions options, KieModelDefinition row)
    {
        // The prompt may be blank only when a multi-shot prompt list has entries. More than 3072
        // runes is always refused.
        if (Count(options.Prompt) > 3072 || string.IsNullOrWhiteSpace(options.Prompt) && options.MultiPrompt is not { Count: > 0 }) throw new ArgumentException("Kling 3.0 Omni requires 1–3072 prompt characters.");
        var images = options.ReferenceImageDataUris ?? Array.Empty<string>();
        var elements = options.Elements ?? Array.Empty<VideoElementInput>();
        // Elements carrying a photo are refused outright, so elements reaching the payload are
        // sent through their VideoUrl.
        if (elements.Any(element => element.ImageDataUri is not null)) throw new ArgumentException("KIE.ai photo Elements require multiple photos per subject. Add a single photo to Image Refs instead.");
        if (options.Model == VideoModelId.KlingO3Edit)
        {
            if (string.IsNullOrWhiteSpace(options.SourceVideoUrl)) throw new ArgumentException("Kling Omni Edit requires a source video.");
            if (options.StartImageDataUri is not null || options.EndImageDataUri is not null) throw new ArgumentException("Kling Omni Edit uses Image Refs with Source Video, not Start/End frames.");
            if (elements.Count > 0) throw new ArgumentException("KIE.ai Kling Omni Edit currently supports Image Refs; move image elements to Image Refs.");
            if (images.Count > 4) throw new ArgumentException("Kling Omni Edit accepts up to 4 reference images.");
            // The source video is sent as a one-item video_urls list, with the resolution
            // lowercased and the native-audio flag.
            var editInput = new Dictionary<string, object?> { ["prompt"] = options.Prompt, ["video_urls"] = new[] { options.SourceVideoUrl! }, ["resolution"] = options.Resolution.ToLowerInvariant(), ["audio"] = options.NativeAudio };
            // With image refs, an "auto" aspect becomes "16:9". Without refs, aspect is forced to
            // "auto".
            if (images.Count > 0) { editInput["image_urls"] = images; editInput["aspect_ratio"] = options.AspectRatio == "auto" ? "16:9" : options.AspectRatio; }
            else editInput["aspect_ratio"] = "auto";
            return Wrap("kling-3.0-omni/transformation", editInput, "video", ".mp4");
        }
        // Collects the Source Video first, skipping it when null, followed by any reference
        // videos.
        var referenceVideos = new[] { options.SourceVideoUrl }.Where(value => value is not null).Concat(options.ReferenceVideoUrls ?? Array.Empty<string>()).ToArray();
        var video = elements.Count(item => item.VideoUrl is not null);
        var photos = images.Count + elements.Count(item => item.ImageDataUri is not null);
        // Allows at most one reference video. Up to three video elements are allowed without a
        // reference video, but only one with it. For example, one reference video plus two video
        // elements is refused.
        if (referenceVideos.Length > 1 || video > (referenceVideos.Length == 0 ? 3 : 1)) throw new ArgumentException("Kling Omni allows one reference video and up to three video characters, or one character with a reference video.");
        if (referenceVideos.Length > 0 && video > 0 && photos > 0) throw new ArgumentException("Kling Omni cannot combine video characters and image subjects with a reference video.");
        if (referenceVideos.Length > 0 && options.MultiShotEnabled) throw new ArgumentException("Kling Omni multi shot is unavailable with a reference video.");
        // The photo cap is 4 when a reference video or video element is present, and 7 otherwise.
        if (photos > (referenceVideos.Length + video > 0 ? 4 : 7)) throw new ArgumentException($"Kling Omni accepts up to {row.MaxImageReferences} image references.");
        var input = new Dictionary<string, object?> { ["prompt"] = options.Prompt, ["duration"] = options.Duration, ["resolution"] = options.Resolution.ToLowerInvariant(), ["audio"] = options.NativeAudio, ["aspect_ratio"] = options.AspectRatio };
        string endpoint;
        if (options.StartImageDataUri is not null)
        {
            endpoint = "kling-3.0-omni/image-to-video";
            input["image_urls"] = new[] { options.StartImageDataUri, options.EndImageDataUri }.Where(value => value is not null).Select(value => value!).ToArray();
            if (elements.Count + images.Count + referenceVideos.Length > 0) throw new ArgumentException("KIE.ai elements and references require the References workflow without Start/End frames.");
            // Image-to-video forces aspect "auto" unless multi-shot is enabled.
            if (!options.MultiShotEnabled) input["aspect_ratio"] = "auto";
        }
        else if (images.Count + elements.Count + referenceVideos.Length > 0)
        {
            endpoint = "kling-3.0-omni/reference-to-video";
            // image_urls is sent when images exist or when no reference video is present, so an
            // element-only request carries an empty list.
            if (images.Count > 0 || referenceVideos.Length == 0) input["image_urls"] = images;
            if (referenceVideos.Length > 0)
            {
                input["video_urls"] = referenceVideos; input["audio"] = false;
                // A reference video turns native audio off. With no photos, aspect is forced to
                // "auto" and duration is removed, so the clip length comes from the video.
                if (images.Count + elements.Count(item => item.ImageDataUri is not null) == 0) { input["aspect_ratio"] = "auto"; input.Remove("duration"); }
            }
        }
        else endpoint = "kling-3.0-omni/text-to-video";
        // Elements are named Element1, Element2 and so on, in order, each carrying a single URL.
        if (elements.Count > 0) input["elements"] = elements.Select((item, index) => new { name = "Element" + (index + 1), description = "Reference subject " + (index + 1), element_input_urls = new[] { item.ImageDataUri ?? item.VideoUrl! } }).ToArray();
        // Multi-shot needs both the flag and a non-empty list: up to 6 shots, each with 1–512
        // runes. A blank main prompt is replaced by the first shot's prompt.
        if (options.MultiShotEnabled && options.MultiPrompt is { Count: > 0 })
        {
            if (options.MultiPrompt.Count > 6) throw new ArgumentException("Kling Omni accepts up to 6 shots.");
            if (options.MultiPrompt.Any(item => Count(item.Prompt) is < 1 or > 512)) throw new ArgumentException("Kling Omni shot prompts require 1–512 characters.");
            input["customize_multi_shots"] = true;
            input["multi_prompt"] = options.MultiPrompt.Select(item => new { prompt = item.Prompt, duration = item.Duration }).ToArray();
            if (string.IsNullOrWhiteSpace(options.Prompt)) input["prompt"] = options.MultiPrompt[0].Prompt;
        }
        KieModelContract.ApplySafetyDefaults(input, row);
        return Wrap(endpoint, input, "video", ".mp4");
    }

    /// <summary>
    /// Builds MiniMax H3 video requests with a prompt of 1–7000 runes. The endpoint is
    /// image-to-video when either frame is set, reference-to-video when any reference exists, and
    /// text-to-video otherwise.
    /// </summary>
    public static MediaGenerationRequest H3Video(VideoGenerationOptions options, KieModelDefinition row)
    {
        if (Count(options.Prompt) is < 1 or > 7000) throw new ArgumentException("MiniMax H3 requires 1–7000 prompt characters.");
        var input = new Dictionary<string, object?> { ["prompt"] = options.Prompt, ["duration"] = options.Duration, ["resolution"] = options.Resolution };
        var referenceImages = options.ReferenceImageDataUris ?? Array.Empty<string>();
        var referenceVideos = new[] { options.SourceVideoUrl }.Where(value => value is not null).Concat(options.ReferenceVideoUrls ?? Array.Empty<string>()).ToArray();
        var referenceAudios = options.ReferenceAudioUrls ?? Array.Empty<string>();
        string endpoint;
        // Frames cannot be combined with references. Both frame keys are always written, so a
        // missing frame is sent as null.
        if (options.StartImageDataUri is not null || options.EndImageDataUri is not null)
        {
            if (referenceImages.Count + referenceVideos.Length + referenceAudios.Count > 0) throw new ArgumentException("MiniMax H3 Start/End frames cannot be mixed with references.");
            endpoint = "minimax-h3/image-to-video"; input["first_frame_url"] = options.StartImageDataUri; input["last_frame_url"] = options.EndImageDataUri;
        }
        else if (referenceImages.Count + referenceVideos.Length + referenceAudios.Count > 0)
        {
            // Limits are 9 images, 3 videos (the Source Video counts as one) and 3 audio
            // references.
            if (referenceImages.Count > 9 || referenceVideos.Length > 3 || referenceAudios.Count > 3) throw new ArgumentException("MiniMax H3 accepts up to 9 images, 3 videos and 3 audio references.");
            if (referenceAudios.Count > 0 && referenceImages.Count + referenceVideos.Length == 0) throw new ArgumentException("MiniMax H3 audio requires an image or video reference.");
            // The reference path maps "auto" to "adaptive". The text path maps "adaptive" to
            // "16:9" instead, so each endpoint receives a ratio form that path expects.
            endpoint = "minimax-h3/reference-to-video"; input["reference_image_urls"] = referenceImages; input["reference_video_urls"] = referenceVideos; input["reference_audio_urls"] = referenceAudios; input["aspect_ratio"] = options.AspectRatio == "auto" ? "adaptive" : options.AspectRatio;
        }
        else { endpoint = "minimax-h3/text-to-video"; input["aspect_ratio"] = options.AspectRatio == "adaptive" ? "16:9" : options.AspectRatio; }
        KieModelContract.ApplySafetyDefaults(input, row);
        return Wrap(endpoint, input, "video", ".mp4");
    }

    /// <summary>
    /// KieVideoInputValidator runs before this method's own checks. The request goes to
    /// row.ModelID, and no safety defaults are applied on this path.
    /// </summary>
    public static MediaGenerationRequest GeminiOmni(VideoGenerationOptions o, KieModelDefinition row)
    {
        KieVideoInputValidator.Validate(o);
        if (Count(o.Prompt) is < 1 or > 20000) throw new ArgumentException("Gemini Omni requires 1–20000 prompt characters.");
        // Resolution is matched ignoring case, while aspect ratio must match exactly.
        if (!row.Resolutions.Contains(o.Resolution, StringComparer.OrdinalIgnoreCase) || !row.AspectRatios.Contains(o.AspectRatio)) throw new ArgumentException("Choose a supported Gemini Omni 1.2 resolution and aspect ratio.");
        var images = o.ReferenceImageDataUris ?? Array.Empty<string>();
        var videos = new[] { o.SourceVideoUrl }.Where(value => value is not null).Concat(o.ReferenceVideoUrls ?? Array.Empty<string>()).ToArray();
        if ((o.ReferenceAudioUrls?.Count ?? 0) > 0 || o.SourceAudioUrl is not null) throw new ArgumentException("KIE.ai Gemini Omni accepts voice configuration IDs, not uploaded audio files.");
        // At most one video is allowed, with up to 5 images alongside it or up to 6 images without
        // it.
        if (videos.Length > 1 || images.Count > (videos.Length > 0 ? 5 : 6)) throw new ArgumentException("Gemini Omni 1.2 accepts one video with up to 5 images, or up to 6 images without video.");
        if (o.EndImageDataUri is not null && o.StartImageDataUri is null) throw new ArgumentException("Gemini Omni End Frame requires Start Frame.");
        if (o.StartImageDataUri is not null && images.Count + videos.Length > 0) throw new ArgumentException("Gemini Omni Start/End frames cannot be mixed with reference images or video.");
        var input = new Dictionary<string, object?> { ["prompt"] = o.Prompt, ["resolution"] = o.Resolution.ToLowerInvariant(), ["aspect_ratio"] = o.AspectRatio };
        if (o.Model == VideoModelId.GeminiOmniFlashEdit && videos.Length == 0) throw new ArgumentException("Add Source Video for Gemini Omni Edit.");
        if (o.Model == VideoModelId.GeminiOmniFlashImage && o.StartImageDataUri is null) throw new ArgumentException("Add the Start frame for Gemini Omni Image.");
        // Duration is sent only when no video is attached: 3–15 seconds, or 3–10 with an End
        // frame. With a video, the video's own length is checked below instead.
        if (videos.Length == 0) { if (o.Duration < 3 || o.Duration > (o.EndImageDataUri is null ? 15 : 10)) throw new ArgumentException("Gemini Omni 1.2 supports 3–15 seconds, or 3–10 seconds with an End frame."); input["duration"] = o.Duration; }
        if (o.StartImageDataUri is not null) input["first_frame_url"] = o.StartImageDataUri;
        if (o.EndImageDataUri is not null) input["last_frame_url"] = o.EndImageDataUri;
        if (images.Count > 0) input["image_urls"] = images;
        if (videos.Length > 0)
        {
            // Reads the Source Video's metadata when there is one, otherwise the first reference
            // video's. Missing metadata becomes NaN and is refused.
            var duration = (o.SourceVideoUrl is null ? o.ReferenceVideoMetadata?.FirstOrDefault() : o.SourceVideoMetadata)?.DurationSeconds ?? double.NaN;
            if (!double.IsFinite(duration) || duration <= 0) throw new ArgumentException("Read the video duration before submitting Gemini Omni references.");
            // The small margin above 15 absorbs rounding in measured durations, so 15.00005 passes
            // and 15.1 does not.
            if (duration is < 3 or > 15.0001) throw new ArgumentException("Gemini Omni 1.2 input video must be 3–15 seconds. Use Prepare short references or Trim; the original is preserved.");
            input["video_list"] = videos;
        }
        // The seed must be five digits, 10000–99999, and is sent as a single value under "seeds".
        if (o.RequestOptions?.Seed is { } seed && seed is not (>= 10000 and <= 99999)) throw new ArgumentException("Gemini Omni 1.2 seed must be 10000–99999.");
        if (o.RequestOptions?.Seed is { } acceptedSeed) input["seeds"] = acceptedSeed;
        return Wrap(row.ModelID, input, "video", ".mp4");
    }

    /// <summary>
    /// Builds Seedance requests. Frames and references are mutually exclusive, and Seedance 2.5 has
    /// extra task rules. Auto duration is encoded as -1, and 2.5-only fields are added before the
    /// safety defaults.
    /// </summary>
    public static MediaGenerationRequest Seedance(VideoGenerationOptions o, KieModelDefinition row)
    {
        // Without a row limit, prompts may be up to 30000 runes.
        var maximumPrompt = row.IntField("maxPromptCharacters") ?? 30000;
        if (Count(o.Prompt) is < 1 || Count(o.Prompt) > maximumPrompt) throw new ArgumentException($"Seedance requires 1–{maximumPrompt} prompt characters.");
        var images = o.ReferenceImageDataUris ?? Array.Empty<string>();
        var audio = o.ReferenceAudioUrls ?? Array.Empty<string>();
        var videos = new[] { o.SourceVideoUrl }.Where(value => value is not null).Concat(o.ReferenceVideoUrls ?? Array.Empty<string>()).ToArray();
        if (videos.Length > row.MaxVideoReferences) throw new ArgumentException($"Seedance accepts up to {row.MaxVideoReferences} video references including Source Video.");
        if (o.EndImageDataUri is not null && o.StartImageDataUri is null) throw new ArgumentException("Seedance End Frame requires Start Frame.");
        if (o.StartImageDataUri is not null && images.Count + videos.Length + audio.Count > 0) throw new ArgumentException("Seedance Start/End frames cannot be mixed with references.");
        var seedanceTwoPointFive = o.Model is VideoModelId.SeedanceV25Pro or VideoModelId.SeedanceV25Fast;
        if (seedanceTwoPointFive)
        {
            var task = o.RequestOptions?.SeedanceTask;
            // A null or "reference" task passes. "editing" needs a Source Video and explicit Auto
            // duration, and any other value is refused.
            if (task is not null and not "reference" && (task != "editing" || o.SourceVideoUrl is null || o.RequestOptions?.AutomaticDuration != true))
                throw new ArgumentException("Seedance 2.5 Edit requires Source Video and explicit Auto. Choose References for fixed duration.");
        }
        // Auto duration bypasses the row's duration list; a manual duration must appear in it.
        if (o.RequestOptions?.AutomaticDuration != true && !row.Durations.Contains(o.Duration))
            throw new ArgumentException($"Seedance manual duration must be {row.Durations.Min()}–{row.Durations.Max()} seconds. Auto is a separate choice.");
        var seedanceEditing = seedanceTwoPointFive && o.SourceVideoUrl is not null;
        // Aspect is "adaptive" for 2.5 editing (a 2.5 model with a Source Video), for 2.5 with a
        // Start frame, or when "auto" is chosen. For example, Seedance 2.5 Fast with a Source
        // Video and "16:9" sends "adaptive".
        var input = new Dictionary<string, object?> { ["prompt"] = o.Prompt, ["duration"] = o.RequestOptions?.AutomaticDuration == true ? -1 : o.Duration, ["resolution"] = o.Resolution.ToLowerInvariant(), ["aspect_ratio"] = seedanceEditing || seedanceTwoPointFive && o.StartImageDataUri is not null || o.AspectRatio == "auto" ? "adaptive" : o.AspectRatio, ["generate_audio"] = o.NativeAudio, ["return_last_frame"] = false };
        if (seedanceTwoPointFive)
        {
            // Only the editing task rewrites the prompt, through SeedanceTiming.EditingPrompt.
            if (o.RequestOptions?.SeedanceTask == "editing") input["prompt"] = SeedanceTiming.EditingPrompt(o.Prompt);
        }
        if (o.StartImageDataUri is not null) input["first_frame_url"] = o.StartImageDataUri;
        if (o.EndImageDataUri is not null) input["last_frame_url"] = o.EndImageDataUri;
        if (images.Count > 0) input["reference_image_urls"] = images;
        if (videos.Length > 0) input["reference_video_urls"] = videos;
        if (audio.Count > 0) input["reference_audio_urls"] = audio;
        // Seedance 2.5 models also pin mp4 output and turn web search off.
        if (o.Model is VideoModelId.SeedanceV25Pro or VideoModelId.SeedanceV25Fast) { input["output_format"] = "mp4"; input["web_search"] = false; }
        KieModelContract.ApplySafetyDefaults(input, row);
        return Wrap(row.ModelID, input, "video", ".mp4");
    }

    /// <summary>
    /// Builds Topaz video upscaling requests. A Source Video is required before the shared
    /// validator runs, and no safety defaults are applied.
    /// </summary>
    public static MediaGenerationRequest Topaz(VideoGenerationOptions o, KieModelDefinition row)
    {
        if (string.IsNullOrWhiteSpace(o.SourceVideoUrl)) throw new ArgumentException("Topaz requires Source Video.");
        KieVideoInputValidator.Validate(o);
        var factors = row.StringListField("upscaleFactors");
        var factor = o.Resolution.Trim().TrimEnd('x', 'X');
        // "2x" becomes "2". When the row lists upscaleFactors the value must also be in that list;
        // an empty list leaves only the 1/2/4 check.
        if (factor is not ("1" or "2" or "4") || factors.Length > 0 && !factors.Contains(factor)) throw new ArgumentException("Choose a supported Topaz upscale factor: 1x, 2x or 4x.");
        return Wrap(row.ModelID, new() { ["video_url"] = o.SourceVideoUrl, ["upscale_factor"] = factor }, "video", ".mp4");
    }

    /// <summary>
    /// The endpoint string is used both as the request target and as the body's "model" field. The
    /// body has exactly two keys, "model" and "input", and the kind and extension travel alongside
    /// it for the caller.
    /// </summary>
    private static MediaGenerationRequest Wrap(string endpoint, Dictionary<string, object?> input, string kind, string extension) => new(endpoint, new Dictionary<string, object?> { ["model"] = endpoint, ["input"] = input }, kind, extension);
}

/// <summary>One turn of a KIE.ai Gemini dialogue: the speaker, the words and their style.</summary>
public sealed record KieGeminiSpeechTurn(
    [property: JsonPropertyName("speaker_id")] string SpeakerId,
    [property: JsonPropertyName("text")] string Text,
    [property: JsonPropertyName("style")] string Style);

/// <summary>One turn of a KIE.ai ElevenLabs dialogue: the words and the voice id.</summary>
public sealed record KieElevenLabsSpeechTurn(
    [property: JsonPropertyName("text")] string Text,
    [property: JsonPropertyName("voice")] string? Voice);
