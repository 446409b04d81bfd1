/*
 * Builds the picker entries for video models and checks and shapes requests for one model family.
 * VideoVariantCatalog filters a model group by provider support, then expands each model into one
 * or more labelled variants: plain, with references, or one per task. ViduQ4Contract holds that
 * family's allowed values and limits. Its Request method runs ValidationMessage first, then builds
 * the provider-specific endpoint and input dictionary. VoicePreviewAudioFormat identifies a saved
 * audio file from its first bytes and throws when the format is not recognised.
 */
namespace TalnoVel.Windows.Services;

using TalnoVel.Windows.Models;

/// <summary>
/// UsesReferences and SeedanceTask stay false and null for plain variants; Make sets them for the
/// reference and per-task variants that ForGroup creates.
/// </summary>
public sealed record VideoVariantDefinition(
    VideoModelId Model, string Label, bool UsesReferences = false, string? SeedanceTask = null);

public static class VideoVariantCatalog {
    /// <summary>
    /// &amp;&amp; binds tighter than ||, so this reads (Fal and Veo31 or Veo31Fast) or (Kie and
    /// Veo31Fast or Veo31Lite); Veo31Lite on Fal gets no reference variant.
    /// </summary>
    public static bool SupportsReferences(AIProvider provider, VideoModelId model) =>
        provider == AIProvider.Fal && model is VideoModelId.Veo31 or VideoModelId.Veo31Fast ||
        provider == AIProvider.Kie && model is
        VideoModelId.Veo31Fast or VideoModelId.Veo31Lite;

    public static bool SupportsSeedanceTasks(AIProvider provider, VideoModelId model) =>
        provider is AIProvider.Fal or AIProvider.Kie && model == VideoModelId.Seedance25Edit;

    /// <summary>
    /// Each supported model expands into variants. Seedance25Edit gives one variant per task, with
    /// "extension" kept only on Fal. Kie therefore gets reference and editing. A reference-capable
    /// model gives a plain and a references variant. Every other model gives one.
    /// </summary>
    public static IReadOnlyList<VideoVariantDefinition> ForGroup(AIProvider provider, VideoModelGroupId group) =>
        VideoModelCatalog.ForGroup(group).Where(x => ProviderModelCatalog.Supports(provider, x.Id)).SelectMany(model =>
            SupportsSeedanceTasks(provider, model.Id)
                ? new[] { "reference", "editing", "extension" }.Where(task => provider == AIProvider.Fal || task != "extension")
                    .Select(task => Make(provider, model, group, task: task))
                : SupportsReferences(provider, model.Id)
                ? new[] { Make(provider, model, group), Make(provider, model, group, true) }
                : new[] { Make(provider, model, group) }).ToArray();

    private static VideoVariantDefinition Make(AIProvider provider, VideoModelDefinition model,
        VideoModelGroupId group, bool references = false, string? task = null) {
        // Later assignments override earlier ones, so the Kie-only Kling O3 names hold only when
        // no later rule matches that model.
        var label = provider == AIProvider.Kie
            ? model.Id switch {
                VideoModelId.KlingO3 => "3.0 Omni · Text / Images",
                VideoModelId.KlingO3Edit => "3.0 Omni · Edit Video",
                VideoModelId.KlingO3Elements => "3.0 Omni · References",
                _ => model.DisplayName
            } : model.DisplayName;
        // A Flash model keeps its display name minus the "Kling " prefix; any other Kling4 id not
        // listed falls through to "4.0 · References".
        if (Kling4Contract.IsFlash(model.Id)) label = model.DisplayName.Replace("Kling ", "");
        else if (Kling4Contract.IsKling4(model.Id)) label = model.Id switch {
            VideoModelId.Kling4Text => "4.0 · Text",
            VideoModelId.Kling4Keyframes => "4.0 · Keyframes",
            VideoModelId.Kling4Image => "4.0 · Image",
            VideoModelId.Kling4Edit => "4.0 · Edit",
            _ => "4.0 · References"
        };
        if (Wan3Contract.IsWan3(model.Id)) label = Wan3Contract.Label(model.Id);
        if (ViduQ4Contract.IsVidu(model.Id))
            label = model.Id == VideoModelId.ViduQ4Image ? "Q4 · Image" : "Q4 · References";
        // A non-null task always takes this branch. Example: Kie, Seedance25Edit, task "editing"
        // in the Seedance group gives "2.5 · Edit"; in another group it gives "Seedance 2.5 ·
        // Edit". Seedance25 with no task gives "Text / Images".
        if (model.Id == VideoModelId.Seedance25 || task is not null) {
            var seedTask = task switch {
                "reference" => "References", "editing" => "Edit", "extension" => "Extend", _ => "Text / Images" };
            label = (group == VideoModelGroupId.Seedance ? "2.5" : "Seedance 2.5") + " · " + seedTask;
        } else if (model.Id is VideoModelId.Veo31 or VideoModelId.Veo31Fast or VideoModelId.Veo31Lite)
            label = $"Veo {(model.Id == VideoModelId.Veo31Fast ? "3.1 Fast" : model.Id == VideoModelId.Veo31Lite ? "3.1 Lite" : "3.1")}" +
                    (references ? " · References" : " · Text / Images");
        else if (model.Id is VideoModelId.GeminiOmniFlash or VideoModelId.GeminiOmniFlashImage
            or VideoModelId.GeminiOmniFlashReference or VideoModelId.GeminiOmniFlashEdit) {
            // The same model ids get a different version prefix on Kie than on other providers.
            var version = provider == AIProvider.Kie ? "Flash 1.2 · " : "Flash · ";
            label = version + (model.Id switch {
                VideoModelId.GeminiOmniFlash => "Text",
                VideoModelId.GeminiOmniFlashImage => "Images",
                VideoModelId.GeminiOmniFlashReference => "References",
                _ => "Edit Video"
            });
        }
        return new VideoVariantDefinition(model.Id, label, references, task);
    }
}

// Vidu Q4 launcher surface.
public static class ViduQ4Contract {
    public static readonly string[] Resolutions = ["540p", "720p", "1080p", "2K", "4K"];
    public static readonly string[] AspectRatios = ["16:9", "9:16", "1:1", "4:3", "3:4"];
    /// <summary>
    /// Range(3, 14) yields 14 values starting at 3, so durations 3 through 16 inclusive.
    /// </summary>
    public static readonly int[] Durations = Enumerable.Range(3, 14).ToArray();
    public static readonly DateTimeOffset PromotionEnd = new(2026, 11, 30, 0, 0, 0, TimeSpan.Zero);
    public static bool IsVidu(VideoModelId model) => model is VideoModelId.ViduQ4Image or VideoModelId.ViduQ4References;
    /// <summary>
    /// Kie allows up to 15 reference images and every other provider 12; ValidationMessage and its
    /// error text both use this.
    /// </summary>
    public static int ImageLimit(AIProvider provider) => provider == AIProvider.Kie ? 15 : 12;
    /// <summary>
    /// Kie gets lowercase text, so "2K" becomes "2k". Otherwise the value maps to the casing stored
    /// in Resolutions. First throws if nothing matches, which Request avoids by validating
    /// beforehand.
    /// </summary>
    public static string Resolution(string value, AIProvider provider) => provider == AIProvider.Kie
        ? value.ToLowerInvariant() : Resolutions.First(x => x.Equals(value, StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Returns the first failing rule as a user-facing message, or null when the options pass or
    /// the model is not in this family.
    /// </summary>
    public static string? ValidationMessage(AIProvider provider, VideoGenerationOptions o) {
        if (!IsVidu(o.Model)) return null;
        if (provider is not AIProvider.Fal and not AIProvider.Kie)
            return "Vidu Q4 is available through fal.ai and KIE.ai.";
        if (!Durations.Contains(o.Duration) || !Resolutions.Contains(o.Resolution, StringComparer.OrdinalIgnoreCase))
            return "Vidu Q4 supports 3–16 seconds and 540p, 720p, 1080p, 2K or 4K.";
        // Missing lists count as zero, so null and empty behave the same in every check below.
        var images = o.ReferenceImageDataUris?.Count ?? 0; var audio = o.ReferenceAudioUrls?.Count ?? 0;
        if (o.EndImageDataUri is not null || o.SourceVideoUrl is not null ||
            (o.ReferenceVideoUrls?.Count ?? 0) > 0 || (o.Elements?.Count ?? 0) > 0)
            return "Vidu Q4 does not accept End Frame, source video, video references or Elements.";
        // Counts Unicode scalar values, not UTF-16 chars: the limit is 20,000 on Kie and 5000
        // otherwise.
        if (o.Prompt.EnumerateRunes().Count() > (provider == AIProvider.Kie ? 20_000 : 5000))
            return "Vidu Q4 prompt exceeds this provider's character limit.";
        if (o.Model == VideoModelId.ViduQ4Image) {
            // The Image model needs a Start Frame and rejects any image or audio references.
            if (string.IsNullOrWhiteSpace(o.StartImageDataUri))
                return "Add Start Frame for Vidu Q4 Image.";
            if (images > 0 || audio > 0)
                return "Vidu Q4 Image accepts only Start Frame; use Q4 References for image and voice references.";
        } else {
            // References rejects any non-null Start Frame, even an empty string, unlike the
            // whitespace check in the Image branch.
            if (o.StartImageDataUri is not null)
                return "Use image references in Q4 References; clear Start Frame.";
            if (string.IsNullOrWhiteSpace(o.Prompt)) return "Enter a prompt for Vidu Q4 References.";
            // Contains uses exact ordinal matching, so the ratio must match one of the listed
            // strings character for character.
            if (!AspectRatios.Contains(o.AspectRatio)) return "Unsupported Vidu Q4 reference aspect ratio.";
            if (images > ImageLimit(provider) || audio > 3)
                return $"Vidu Q4 accepts up to {ImageLimit(provider)} images and 3 voice references.";
            if (provider == AIProvider.Kie && images == 0)
                return "Add at least one image reference for Vidu Q4 on KIE.ai.";
            // Voice files are checked from their metadata, which is separate from
            // ReferenceAudioUrls; a null list skips the loop.
            foreach (var voice in o.ReferenceAudioMetadata ?? []) {
                if (!Path.GetExtension(voice.FileName).Equals(".mp3", StringComparison.OrdinalIgnoreCase) ||
                    voice.ByteCount > 50 * 1024 * 1024)
                    return "Vidu Q4 voice references must be MP3 files up to 50 MB.";
                // A missing, NaN or infinite duration fails just like one outside 3 to 12 seconds.
                if (voice.DurationSeconds is not { } seconds || !double.IsFinite(seconds) || seconds < 3 || seconds > 12)
                    return "Each Vidu Q4 voice reference must be 3–12 seconds. Use Trim.";
            }
        }
        // These two request options are rejected for both the Image and References models.
        if (o.RequestOptions?.AutomaticDuration == true || !string.IsNullOrWhiteSpace(o.RequestOptions?.NegativePrompt))
            return "Vidu Q4 does not support Auto duration or Negative Prompt.";
        if (provider == AIProvider.Kie && o.RequestOptions?.Seed is not null)
            return "Vidu Q4 on KIE.ai does not support Seed.";
        return null;
    }
    /// <summary>
    /// Throws ArgumentException carrying the validation message, so callers get the same text
    /// ValidationMessage would return.
    /// </summary>
    public static MediaGenerationRequest Request(AIProvider provider, VideoGenerationOptions o) {
        var reason = ValidationMessage(provider, o);
        if (reason is not null) throw new ArgumentException(reason, nameof(o));
        var reference = o.Model == VideoModelId.ViduQ4References;
        // Example: Kie with the References model gives "vidu-q4/reference-to-video"; Fal with the
        // Image model gives "fal-ai/vidu/q4/image-to-video".
        var endpoint = (provider == AIProvider.Kie ? "vidu-q4/" : "fal-ai/vidu/q4/") +
                       (reference ? "reference-to-video" : "image-to-video");
        var input = new Dictionary<string, object?> { ["prompt"] = o.Prompt, ["duration"] = o.Duration,
            ["resolution"] = Resolution(o.Resolution, provider) };
        // Only Fal gets the safety flag and seed; ValidationMessage already rejects a seed on Kie.
        if (provider == AIProvider.Fal) {
            input["enable_safety_checker"] = false;
            if (o.RequestOptions?.Seed is { } seed) input["seed"] = seed;
        }
        // The audio flag is sent for both models on Kie but only for References on Fal.
        if (provider == AIProvider.Kie || reference) input["audio"] = o.NativeAudio;
        if (reference) {
            input["aspect_ratio"] = o.AspectRatio;
            if (o.ReferenceImageDataUris is { Count: > 0 }) input["reference_image_urls"] = o.ReferenceImageDataUris;
            if (o.ReferenceAudioUrls is { Count: > 0 }) input["reference_audio_urls"] = o.ReferenceAudioUrls;
        } else input["image_url"] = o.StartImageDataUri;
        // Kie wraps the input under "input" next to a "model" key equal to the endpoint, while Fal
        // sends the input dictionary itself as the body.
        return provider == AIProvider.Kie
            ? new MediaGenerationRequest(endpoint, new Dictionary<string, object?> { ["model"] = endpoint,
                ["input"] = input }, "video", ".mp4")
            : new MediaGenerationRequest(endpoint, input, "video", ".mp4");
    }
}

// Detects the audio format of a voice preview from its header bytes.
public static class VoicePreviewAudioFormat {
    /// <summary>
    /// Lists the same eight names that Detect can return.
    /// </summary>
    public static IReadOnlyList<string> Extensions { get; } =
        ["wav", "mp3", "aac", "m4a", "aiff", "caf", "flac", "ogg"];

    /// <summary>
    /// Checks run in a fixed order on prefixes and fixed offsets, and a header too short for a
    /// check skips it. Returns null when nothing matches, including on an empty span.
    /// </summary>
    public static string? Detect(ReadOnlySpan<byte> header) {
        if (header.Length >= 12 && (header[..4].SequenceEqual("RIFF"u8) || header[..4].SequenceEqual("RIFX"u8) ||
            header[..4].SequenceEqual("RF64"u8)) && header[8..12].SequenceEqual("WAVE"u8)) return "wav";
        if (header.Length >= 3 && header[..3].SequenceEqual("ID3"u8)) return "mp3";
        // Example: second byte 0xFB has 0x02 within mask 0x06, so "mp3"; 0xF1 has none there and
        // masks to 0xF0 with 0xF6, so "aac".
        if (header.Length >= 2 && header[0] == 0xFF && (header[1] & 0xE0) == 0xE0) {
            if ((header[1] & 0x06) != 0) return "mp3";
            if ((header[1] & 0xF6) == 0xF0) return "aac";
        }
        // Any header with "ftyp" at offset 4 is reported as m4a.
        if (header.Length >= 8 && header[4..8].SequenceEqual("ftyp"u8)) return "m4a";
        if (header.Length >= 12 && header[..4].SequenceEqual("FORM"u8) &&
            (header[8..12].SequenceEqual("AIFF"u8) || header[8..12].SequenceEqual("AIFC"u8))) return "aiff";
        if (header.Length >= 4 && header[..4].SequenceEqual("caff"u8)) return "caf";
        if (header.Length >= 4 && header[..4].SequenceEqual("fLaC"u8)) return "flac";
        if (header.Length >= 4 && header[..4].SequenceEqual("OggS"u8)) return "ogg";
        return null;
    }
    public static string ExtensionForFile(string path) {
        // A single Read fills at most 32 bytes and may return fewer; the slice keeps only the
        // bytes read, so an empty file yields null and then the exception.
        using var stream = File.OpenRead(path); Span<byte> buffer = stackalloc byte[32];
        return Detect(buffer[..stream.Read(buffer)]) ?? throw new InvalidDataException(
            "The saved voice preview is not a supported audio file. No new generation was submitted.");
    }
}
