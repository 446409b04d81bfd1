/*
 * Turns an embedded JSON catalog of video modes into records keyed by VideoModelId, then uses one
 * record to describe, price, check and build a generation request. Static Get looks a mode up and,
 * for the Kie provider, overlays a few Pixverse modes with fields from KieModelContract. The
 * instance members read InputKeys to decide which options apply. Request calls ValidationMessage
 * first, so any options that fail the checks never become a payload.
 */
namespace TalnoVel.Windows.Services;

using System.IO;
using System.Reflection;
using System.Text.Json;
using TalnoVel.Windows.Models;

public sealed record FalCatalogVideo(
    string Key, string Family, string Mode, string Label, string Endpoint, string[] Resolutions,
    string[] Aspects, string DefaultResolution, int MinSeconds, int MaxSeconds, int DefaultSeconds,
    int? PromptLimit, string[] InputKeys, int MaxImages, int MaxVideoRefs, int MaxAudioRefs,
    Dictionary<string, double> Rates, Dictionary<string, double>? PromotionalRates,
    DateTimeOffset? StandardFrom, Dictionary<string, double>? AudioRates = null,
    double InputImagePrice = 0)
{
    /// <summary>
    /// Loaded once when the type is first used. A missing resource, an empty array, a Key that is
    /// no VideoModelId name (matched ignoring case) or a duplicate Key throws there, and the static
    /// initializer fails for every later caller.
    /// </summary>
    static readonly IReadOnlyDictionary<VideoModelId, FalCatalogVideo> Modes = Load();
    static Dictionary<VideoModelId, FalCatalogVideo> Load()
    {
        using var s = typeof(FalCatalogVideo).Assembly.GetManifestResourceStream("TalnoVel.Windows.FalVideoModes.json")
            ?? throw new InvalidDataException("Missing fal video catalog.");
        // Web defaults map camelCase JSON names to the record's parameters, matching names without
        // regard to case.
        return (JsonSerializer.Deserialize<FalCatalogVideo[]>(s, new JsonSerializerOptions(JsonSerializerDefaults.Web))
            ?? throw new InvalidDataException("Empty fal video catalog."))
            .ToDictionary(r => Enum.Parse<VideoModelId>(r.Key, true));
    }
    public static FalCatalogVideo? Get(VideoModelId? model) => model is { } m && Modes.TryGetValue(m, out var v) ? v : null;
    /// <summary>
    /// Fal gets the catalog record only when it has an endpoint. Kie gets only the four listed
    /// Pixverse ids, and only when a contract exists. Every other provider gets null.
    /// </summary>
    public static FalCatalogVideo? Get(VideoModelId? model, AIProvider provider)
    {
        if (Get(model) is not { } local) return null;
        if (provider == AIProvider.Fal)
            return string.IsNullOrWhiteSpace(local.Endpoint) ? null : local;
        if (provider != AIProvider.Kie
            || model is not (VideoModelId.Pixverse6Max or VideoModelId.Pixverse6MaxZdr or VideoModelId.Pixverse6MaxImage or VideoModelId.Pixverse6MaxImageZdr)
            || KieModelContract.Get(model!.Value) is not { } c)
            return null;
        // The contract replaces the endpoint, resolutions, prompt limit and input keys. Aspect
        // ratios are kept only if the contract accepts aspect_ratio, so an empty array turns the
        // aspect check in ValidationMessage off.
        return local with {
            Endpoint = c.ModelID,
            Resolutions = c.Resolutions,
            Aspects = c.StringListField("supportedInputKeys").Contains("aspect_ratio") ? c.AspectRatios : [],
            PromptLimit = c.IntField("maxPromptCharacters") ?? local.PromptLimit,
            InputKeys = c.StringListField("supportedInputKeys"),
        };
    }
    public bool Has(string key) => InputKeys.Contains(key);
    public bool Source => Has("video_url");
    public bool Frames => Mode is "image" or "keyframesSeconds";
    public bool EndFrame => Has("end_image_url") || Has("last_frame_url");
    public bool SupportsAudio => Has("generate_audio") || Has("generate_audio_switch") || Has("enable_audio");
    public bool Timed => Has("duration"); public bool HasReferencePanel => Source || MaxImages + MaxVideoRefs + MaxAudioRefs > 0;
    /// <summary>
    /// Uses the indexer, so an id missing from the catalog throws instead of returning null.
    /// Durations are every whole second from min to max inclusive: min 4 and max 8 gives 4, 5, 6,
    /// 7, 8.
    /// </summary>
    public static VideoModelDefinition Definition(VideoModelId id, VideoModelGroupId group)
    { var m = Modes[id]; return new VideoModelDefinition(id, group, m.Label, Enumerable.Range(m.MinSeconds, m.MaxSeconds - m.MinSeconds + 1).ToArray(), m.Resolutions, m.DefaultSeconds, m.DefaultResolution, m.SupportsAudio, 0, m.Source, false, m.Has("prompt")); }
    /// <summary>
    /// Takes the shorter side when both dimensions are positive, so a portrait 1080×1920 source
    /// counts as 1080. Otherwise it falls back to Height, or 0.
    /// </summary>
    static int SourceHeight(VideoGenerationOptions o) => o.SourceVideoMetadata is { Width: > 0 and var w, Height: > 0 and var h } ? (int)Math.Min(w, h) : (int)(o.SourceVideoMetadata?.Height ?? 0);
    public double? UnitRate(string resolution, int sourceHeight, DateTimeOffset now)
    {
        // Upscale prices come from the source height bucket and the target resolution. A 480-pixel
        // source falls in the 720 bucket, where 1080p costs .041. A height of 0 or less, or an
        // unlisted pair, gives null.
        if (Mode == "upscale") return sourceHeight switch
        {
            <= 0 => null,
            <= 360 => resolution switch { "720p" => .041, "1080p" => .0819, _ => null },
            <= 720 => resolution switch { "1080p" => .041, "4k" => .1638, _ => null },
            <= 1080 => resolution == "4k" ? .1638 : null,
            _ => null,
        };
        // When StandardFrom is null the lifted comparison is false, so promotional rates apply
        // only before a set StandardFrom. If the resolution is missing from the promotional table,
        // the standard rate is used.
        if (now < StandardFrom && PromotionalRates?.TryGetValue(resolution, out var p) == true) return p;
        return Rates.TryGetValue(resolution, out var v) ? v : null;
    }
    public GenerationCostEstimate? Estimate(VideoGenerationOptions o, DateTimeOffset now)
    {
        // Timed modes bill the requested duration. Other modes bill the source video's length.
        var duration = Timed ? o.Duration : o.SourceVideoMetadata?.DurationSeconds;
        // With native audio on, a per-resolution audio rate replaces the normal unit rate when the
        // table has one.
        var rate = o.NativeAudio && AudioRates?.TryGetValue(o.Resolution, out var reliable) == true
            ? reliable : UnitRate(o.Resolution, SourceHeight(o), now);
        // A missing or non-positive duration, or no rate, means no estimate.
        if (duration is not > 0 or null || rate is null) return null;
        // Reference tokens above 4096 are billed per thousand: 5096 tokens adds 1000 × 0.016 /
        // 1000 = 0.016.
        var extra = Key == "h3TurboReferences" ? Math.Max(0, (o.ReferenceTokens ?? 0) - 4096) * 0.016 / 1000 : 0;
        // Total is rate × seconds plus the token extra, plus InputImagePrice when a start image is
        // set. For example, 0.1 × 5 s = 0.5 before extras.
        return new(rate.Value, rate.Value * duration.Value + extra + (o.StartImageDataUri is null ? 0 : InputImagePrice), "USD", InputImagePrice > 0 ? "second + image input" : "second",
            ReferenceTokenNote: Key == "h3TurboReferences" && o.ReferenceTokens is null);
    }
    public string? ValidationMessage(VideoGenerationOptions o)
    {
        if (Has("prompt") && string.IsNullOrWhiteSpace(o.Prompt)) return "Enter a prompt.";
        // Counts runes, so a character outside the Basic Multilingual Plane counts as one, not two
        // UTF-16 units.
        if (PromptLimit is { } promptLimit && o.Prompt.EnumerateRunes().Count() > promptLimit) return $"Prompt limit: {promptLimit} characters.";
        if (!Resolutions.Contains(o.Resolution) || (Timed && (o.Duration < MinSeconds || o.Duration > MaxSeconds))) return "Choose a supported resolution and duration.";
        if (Aspects.Length > 0 && !Aspects.Contains(o.AspectRatio)) return "Choose a supported aspect ratio.";
        // Frame modes need a start image, but h3Turbo also accepts an end image alone.
        if (Frames && string.IsNullOrWhiteSpace(o.StartImageDataUri) && (Family != "h3Turbo" || string.IsNullOrWhiteSpace(o.EndImageDataUri))) return "Add the Start frame.";
        if (Source && string.IsNullOrWhiteSpace(o.SourceVideoUrl)) return "Add the Source video.";
        int imageCount = o.ReferenceImageDataUris?.Count ?? 0;
        int videoCount = o.ReferenceVideoUrls?.Count ?? 0;
        int audioCount = o.ReferenceAudioUrls?.Count ?? 0;
        // Missing reference lists count as zero.
        if (imageCount > MaxImages || videoCount > MaxVideoRefs || audioCount > MaxAudioRefs) return "Too many references for " + Label + ".";
        var config = o.RequestOptions ?? new VideoRequestOptions();
        // This limit is in UTF-8 bytes, separate from the rune limit above, so multibyte text can
        // pass one check and fail this one.
        if (Family == "pixverse6Max" && Has("negative_prompt")
            && (System.Text.Encoding.UTF8.GetByteCount(o.Prompt) > 2048
                || System.Text.Encoding.UTF8.GetByteCount(config.NegativePrompt) > 2048))
            return "PixVerse fal prompts must be at most 2048 UTF-8 bytes.";
        if (Has("thinking_type") && config.ThinkingType is not ("auto" or "enabled" or "disabled"))
            return "Choose a supported prompt optimization mode.";
        if (Family == "pixverse6Max" && config.Seed is < 0)
            return "Seed must be 0–2147483647.";
        if (Mode == "keyframes")
        {
            if (imageCount == 0) return "Add at least one keyframe.";
            var positions = config.FramePositions;
            // Explicit positions must give one distinct frame per image, each from 0 to duration ×
            // 24. An empty or null list means automatic spacing in Request.
            if (positions is { Count: > 0 } && (positions.Count != imageCount || positions.Distinct().Count() != imageCount || positions.Any(i => i is < 0 || i > o.Duration * 24)))
                return $"Enter one unique frame index per image (0–{o.Duration * 24}) or use Auto timing.";
        }
        if (Has("reasoning_level") && config.ReasoningLevel is not ("low" or "high")) return "Choose a supported reasoning level.";
        if (Has("prompt_expansion_mode") && config.PromptExpansion is not ("disabled" or "balanced" or "quality")) return "Choose a supported prompt expansion mode.";
        if (Has("output") && config.ExtensionOutput is not ("extended" or "continuation")) return "Choose a supported extension output.";
        var refVideos = o.ReferenceVideoMetadata ?? [];
        var refAudio = o.ReferenceAudioMetadata ?? [];
        var source = o.SourceVideoMetadata;
        // Reference mode needs 1 to 12 references in total. Each video clip must be 2 to 15.05 s,
        // and the clips together at most 15.05 s; clips with unknown length count as 0 in the sum.
        if (Family == "h3Turbo" && Mode == "references" && (imageCount + videoCount + audioCount == 0 || imageCount + videoCount + audioCount > 12
            || refVideos.Sum(v => v.DurationSeconds ?? 0) > 15.05 || refVideos.Any(v => v.DurationSeconds is < 2 or > 15.05)))
            return imageCount + videoCount + audioCount == 0 ? "Add an image, video or audio reference." : "Use up to 12 references and 2–15s video clips, at most 15s total.";
        if (Family == "h3Turbo" && Has("reference_audio_urls") && (refAudio.Sum(a => a.DurationSeconds ?? 0) > 15.05 || refAudio.Any(a => a.DurationSeconds is < 2 or > 15.05)))
            return "Audio references must be 2–15s each, at most 15s total.";
        if (Has("target_audio_url") && audioCount > 0 && o.Duration < 2) return "Choose an output duration of at least 2s with target audio.";
        // Reads the audio metadata, not the count, so this check runs even when no target audio
        // URL was given.
        if (Has("target_audio_url") && refAudio.Any(a => a.DurationSeconds is < 2 || a.ByteCount > 15 * 1024 * 1024))
            return "Target audio must be at least 2s and up to 15 MB.";
        if (Family == "h3Turbo" && Mode == "extend" && source is not null && (source.DurationSeconds is < 1.625 or > 60.05 || source.ByteCount > 50 * 1024 * 1024))
            return "Trim the source to 1.625–60s and up to 50 MB.";
        // Width divided by height, for example 1920/1080 ≈ 1.78, must fall between 0.4 and 2.5.
        if (Family == "h3Turbo" && Mode == "extend" && source is { Height: > 0, Width: > 0 }
            && ((double)source.Width / source.Height is < 0.4 or > 2.5))
            return "Source aspect ratio must be between 0.4 and 2.5.";
        if (Family == "omni12" && (refVideos.Any(v => v.DurationSeconds > 15.05) || (Mode is "edit" or "upscale" && (source?.DurationSeconds ?? 0) > 15.05)))
            return "Gemini Omni 1.2 accepts clips up to 15 seconds in this mode.";
        // The shorter source side must be below the target's height, so a 1080-pixel source can go
        // to 4k but not to 1080p.
        if (Family == "omni12" && Mode == "upscale" && SourceHeight(o) >= (o.Resolution == "4k" ? 2160 : o.Resolution == "1080p" ? 1080 : 720))
            return "Choose a target resolution higher than the source.";
        return null;
    }
    public MediaGenerationRequest Request(VideoGenerationOptions o)
    {
        // Checks run before anything is built, and a failure message comes back as an
        // ArgumentException on o.
        if (string.IsNullOrWhiteSpace(Endpoint)) throw new ArgumentException("This mode is unavailable through fal.ai.");
        if (ValidationMessage(o) is { } message) throw new ArgumentException(message, nameof(o));
        var p = new Dictionary<string, object>();
        // Drops null values and keys the mode does not accept. This lets one options object feed
        // every mode: of alias pairs such as image_urls and reference_image_urls, only the
        // accepted key is sent.
        void Set(string key, object? value) { if (value != null && Has(key)) p[key] = value; }
        var config = o.RequestOptions ?? new VideoRequestOptions();
        Set("prompt", o.Prompt);
        Set("resolution", o.Resolution);
        Set("duration", o.Duration);
        Set("aspect_ratio", o.AspectRatio);
        Set("image_url", o.StartImageDataUri);
        Set("end_image_url", o.EndImageDataUri);
        Set("video_url", o.SourceVideoUrl);
        var images = o.ReferenceImageDataUris;
        if (images is { Count: > 0 })
        {
            Set("image_urls", images); Set("reference_image_urls", images);
            // Without explicit positions, keyframes are spread evenly from frame 0 to duration ×
            // 24. With 3 images and 5 s this gives 0, 60 and 120; the Max keeps a single image
            // from dividing by zero.
            if (Mode == "keyframes")
                Set("keyframes", images.Select((uri, i) => new { image_url = uri, frame_position = config.FramePositions is { Count: > 0 } positions ? positions[i] : i * o.Duration * 24 / Math.Max(1, images.Count - 1) }).ToArray());
        }
        if (o.ReferenceVideoUrls is { Count: > 0 } videos) Set("reference_video_urls", videos);
        // The first audio reference also serves as target audio, for modes that accept that key.
        if (o.ReferenceAudioUrls is { Count: > 0 } audio) { Set("reference_audio_urls", audio); Set("target_audio_url", audio[0]); }
        Set("generate_audio", o.NativeAudio); Set("seed", config.Seed); Set("enable_safety_checker", false);
        Set("generate_audio_switch", o.NativeAudio); Set("generate_multi_clip_switch", config.GenerateMultiClip);
        Set("thinking_type", config.ThinkingType); Set("negative_prompt", config.NegativePrompt); Set("reasoning_level", config.ReasoningLevel);
        // A null PromptExpansion also sends enable_prompt_expansion as true, because only the
        // exact value "disabled" turns it off.
        Set("prompt_expansion_mode", config.PromptExpansion); Set("enable_prompt_expansion", config.PromptExpansion != "disabled"); Set("output", config.ExtensionOutput);
        return new(Endpoint, p, "video", ".mp4");
    }
}
