/*
 * Decides which image, video and audio models each AI provider can run, and supplies the
 * per-provider limits, defaults and endpoint identifiers for those models. The Supports overloads
 * are the gate. GetImages, GetVideos, GetActiveVideos and GetAudio filter the shared model
 * catalogs through them and then rewrite each remaining definition with provider-specific values.
 * For Kie, most values come from KieModelContract, and the VideoSpecs row for the pair is handed
 * to it. Other providers read VideoSpecs directly. This class keeps no mutable state: its tables
 * are built once, and every other member is an expression over them and the other catalogs.
 */
using System.Text.Json;
using TalnoVel.Windows.Models;

namespace TalnoVel.Windows.Services;

/// <summary>
/// Static lookup with no instances and no mutable fields of its own; callers can use its members in
/// any order.
/// </summary>
public static class ProviderModelCatalog
{
    /// <summary>
    /// Holds exactly one entry per provider, five in all, in fixed order, which ActiveProviders
    /// keeps. Get relies on the requested provider appearing here, and the trailing flag is false
    /// only for the Replicate entry.
    /// </summary>
    public static IReadOnlyList<ProviderDefinition> Providers { get; } =
    [
        new(AIProvider.Fal, "fal.ai", "fal.ai Admin API Key", "https://fal.ai/dashboard/keys", "https://fal.ai/dashboard/billing", true),
        new(AIProvider.Kie, "KIE.ai", "KIE.ai API Key", "https://kie.ai/api-key", "https://kie.ai/billing", true),
        new(AIProvider.Replicate, "Replicate", "Replicate API Token", "https://replicate.com/account/api-tokens", "https://replicate.com/account/billing", false),
        new(AIProvider.Runware, "Runware", "Runware API Key", "https://my.runware.ai/keys", "https://my.runware.ai/billing", true),
        new(AIProvider.WaveSpeed, "WaveSpeedAI", "WaveSpeedAI API Key", "https://wavespeed.ai/accesskey", "https://wavespeed.ai/billing", true)
    ];

    /// <summary>
    /// Builds a new array on every access, filtering on IsAvailable rather than the flag in the
    /// entries. With the current list this yields Fal then Kie, in Providers order.
    /// </summary>
    public static IReadOnlyList<ProviderDefinition> ActiveProviders => Providers.Where(provider => IsAvailable(provider.Id)).ToArray();

    /// <summary>
    /// Only Fal and Kie count as available. Replicate, Runware and WaveSpeed still have Supports
    /// rules, VideoSpecs rows and endpoints, so direct calls for them still return results even
    /// though ActiveProviders omits them.
    /// </summary>
    public static bool IsAvailable(AIProvider provider) => provider is AIProvider.Fal or AIProvider.Kie;

    /// <summary>
    /// First throws InvalidOperationException when no entry has this id, so an enum value cast from
    /// an out-of-range number fails here rather than returning null.
    /// </summary>
    public static ProviderDefinition Get(AIProvider provider) => Providers.First(item => item.Id == provider);

    /// <summary>
    /// Image gate per provider. Fal uses a deny list: every image model except the nine named ones.
    /// Kie excludes four models and also needs a KieModelContract whose Modality is "image". A
    /// missing contract makes the null-conditional yield null, which never equals "image", so the
    /// result is false. The `is not … and not …` pattern binds before `&amp;&amp;`, so both
    /// conditions must hold. Replicate and WaveSpeed accept only NanoBananaPro, Runware accepts
    /// four models, and any other provider value gets false.
    /// </summary>
    public static bool Supports(AIProvider provider, ImageModelId model) => provider switch
    {
        AIProvider.Fal =>
            model is not ImageModelId.GptImage26Economy
                and not ImageModelId.GptImage25Flare
                and not ImageModelId.GptImage25Sunburst
                and not ImageModelId.Seedream5Flash
                and not ImageModelId.GptImage2
                and not ImageModelId.GrokImagine
                and not ImageModelId.Flux2MaxEdit
                and not ImageModelId.FluxInpaint
                and not ImageModelId.TopazImageEnhance,
        AIProvider.Kie =>
            model is not ImageModelId.GptImage25Flare
                and not ImageModelId.GptImage25Sunburst
                and not ImageModelId.GptImage2
                and not ImageModelId.GrokImagine
                && KieModelContract.Get(model)?.Modality == "image",
        AIProvider.Replicate or AIProvider.WaveSpeed => model == ImageModelId.NanoBananaPro,
        AIProvider.Runware => model is ImageModelId.NanoBanana2 or ImageModelId.NanoBananaPro or ImageModelId.GrokImagine or ImageModelId.GrokImagine2,
        _ => false
    };

    /// <summary>
    /// Video models that the Fal arm of the video Supports overload must reject. This set is read
    /// nowhere else, so adding a model here changes only Fal's listings.
    /// </summary>
    private static readonly HashSet<VideoModelId> KieOnly =
    [
        VideoModelId.Grok15Keyframes, VideoModelId.KieVideoUpscale, VideoModelId.Kling4Keyframes,
        VideoModelId.Kling3Turbo, VideoModelId.Kling25Turbo, VideoModelId.Kling21Master,
        VideoModelId.Kling21Pro, VideoModelId.Kling21Standard, VideoModelId.Kling26MotionControl,
        VideoModelId.Veo31Lite, VideoModelId.GrokImagine, VideoModelId.Seedance15Pro,
        VideoModelId.Hailuo23Standard, VideoModelId.Hailuo23Pro, VideoModelId.Wan27Reference, VideoModelId.Wan26,
        VideoModelId.Wan26Flash, VideoModelId.Wan26VideoEdit, VideoModelId.Wan26FlashVideoEdit,
        VideoModelId.Wan25, VideoModelId.Wan22Turbo, VideoModelId.Wan22Speech,
        VideoModelId.Wan22AnimateMove, VideoModelId.Wan22AnimateReplace,
        VideoModelId.RunwayGen4, VideoModelId.RunwayAleph
    ];

    /// <summary>
    /// The switch is on the model, not the provider, so the first arm rejects Sora2, Sora2Pro and
    /// GrokImagine for every provider before any provider rule runs. Kie then needs a contract with
    /// Modality "video", excluding Kling30FourK. Fal accepts anything outside KieOnly without
    /// needing a VideoSpecs row. Every other provider is supported only where the (provider, model)
    /// key exists in VideoSpecs. For example, (Runware, Flux3) has a row and yields true, while
    /// (Replicate, Kling30) has none and yields false.
    /// </summary>
    public static bool Supports(AIProvider provider, VideoModelId model) => model switch
    {
        VideoModelId.Sora2 or VideoModelId.Sora2Pro or VideoModelId.GrokImagine => false,
        _ when provider is AIProvider.Kie =>
            KieModelContract.Get(model)?.Modality == "video"
                && model is not VideoModelId.Kling30FourK,
        _ when provider is AIProvider.Fal => !KieOnly.Contains(model),
        _ => VideoSpecs.ContainsKey((provider, model))
    };

    /// <summary>
    /// Audio gate: Kie needs a real model (not None) with a contract whose Modality is "audio". Fal
    /// takes every audio model except Suno and SunoSpeech. Replicate, Runware and WaveSpeed never
    /// support audio, so GetAudio returns empty for them.
    /// </summary>
    public static bool Supports(AIProvider provider, AudioModelId model) => provider switch
    {
        AIProvider.Kie => model != AudioModelId.None && KieModelContract.Get(model)?.Modality == "audio",
        AIProvider.Fal => model is not (AudioModelId.Suno or AudioModelId.SunoSpeech),
        _ => false
    };

    /// <summary>
    /// Runware answers with 14 for NanoBanana2 and NanoBananaPro and 3 for any other model, even
    /// models its Supports rule rejects. Kie reads the contract limit and falls back to 0 when no
    /// contract exists. Every other provider uses the catalog's MaxReferenceCount unchanged.
    /// </summary>
    public static int ImageReferenceLimit(AIProvider provider, ImageModelId model) =>
        provider is AIProvider.Runware
            ? model is ImageModelId.NanoBanana2 or ImageModelId.NanoBananaPro ? 14 : 3
            : provider is AIProvider.Kie
            ? KieModelContract.Get(model)?.MaxImageReferences ?? 0
            : ImageModelCatalog.Get(model).MaxReferenceCount;

    /// <summary>
    /// Keeps ImageModelCatalog.All order. Each supported model is passed through unchanged or as a
    /// copy made with a `with` expression, so the shared catalog entries themselves are never
    /// modified.
    /// </summary>
    public static IReadOnlyList<ImageModelDefinition> GetImages(AIProvider provider) =>
        ImageModelCatalog.All
            .Where(item => Supports(provider, item.Id))
            .Select(item =>
            {
                // Supports has already required a Kie contract for this model, so Kie items take
                // this branch. The reference count comes from the contract. The default resolution
                // is "Auto" when the contract lists none, the catalog default when the contract
                // lists it, and otherwise the contract's first entry. For example, a catalog
                // default of "2K" against a contract list of "1K","4K" becomes "1K". The Contains
                // check is case-sensitive.
                if (provider is AIProvider.Kie && KieModelContract.Get(item.Id) is { } contract)
                    return item with
                    {
                        MaxReferenceCount = contract.MaxImageReferences,
                        DefaultResolution = contract.Resolutions.Length == 0 ? "Auto" :
                            contract.Resolutions.Contains(item.DefaultResolution) ? item.DefaultResolution : contract.Resolutions.First()
                    };
                // Fal, Replicate and WaveSpeed keep the catalog definition exactly as it is.
                if (provider is not AIProvider.Runware) return item;
                // Runware gets its fixed reference limit, so a catalog model allowing, say, 8
                // references is rewritten to 14 or 3 depending on the model.
                return item with { MaxReferenceCount = ImageReferenceLimit(provider, item.Id) };
            })
            .ToArray();

    /// <summary>
    /// Lists supported models in VideoModelCatalog.All order, each adjusted by WithProviderOptions.
    /// Fal has no VideoSpecs rows, so its definitions come back unchanged.
    /// </summary>
    public static IReadOnlyList<VideoModelDefinition> GetVideos(AIProvider provider) =>
        VideoModelCatalog.All.Where(item => Supports(provider, item.Id)).Select(item => WithProviderOptions(provider, item)).ToArray();

    /// <summary>
    /// Builds the list from the catalog groups instead of All, so a model that belongs to no group
    /// is left out. DistinctBy keeps only the first occurrence of a model that appears in several
    /// groups, and the order follows the group order.
    /// </summary>
    public static IReadOnlyList<VideoModelDefinition> GetActiveVideos(AIProvider provider) =>
        VideoModelCatalog.Groups.SelectMany(group => VideoModelCatalog.ForGroup(group.Id))
            .DistinctBy(item => item.Id)
            .Where(item => Supports(provider, item.Id))
            .Select(item => WithProviderOptions(provider, item))
            .ToArray();

    /// <summary>
    /// All audio models the provider supports, in catalog order, with no per-provider rewriting.
    /// </summary>
    public static IReadOnlyList<AudioModelDefinition> GetAudio(AIProvider provider) =>
        AudioModelCatalog.All.Where(item => Supports(provider, item.Id)).ToArray();

    /// <summary>
    /// Same filter limited to one mode, with one extra rule: Kie returns nothing for VoiceClone,
    /// even when a Kie audio contract exists for a voice-clone model.
    /// </summary>
    public static IReadOnlyList<AudioModelDefinition> GetAudio(AIProvider provider, AudioGenerationMode mode) =>
        AudioModelCatalog.ForMode(mode)
            .Where(item => Supports(provider, item.Id) && (provider is not AIProvider.Kie || mode is not AudioGenerationMode.VoiceClone))
            .ToArray();

    /// <summary>
    /// Non-Kie providers get the VideoSpecs row for the pair, or null when there is none. Kie
    /// passes that row, possibly null, into KieModelContract.VideoSpec, and the result comes from
    /// that call, so a Kie model can get a spec without having a row here.
    /// </summary>
    public static ProviderVideoSpec? GetVideoSpec(AIProvider provider, VideoModelId model) =>
        provider is not AIProvider.Kie ? VideoSpecs.GetValueOrDefault((provider, model))
        : KieModelContract.VideoSpec(model, VideoSpecs.GetValueOrDefault((provider, model)));

    /// <summary>
    /// Copies a video definition with provider-specific options. For TopazVideoEnhance on Kie, the
    /// default "resolution" is actually an upscale factor taken from the contract's
    /// defaultUpscaleFactor field, or "2" when that field is absent. All trailing x/X characters
    /// are trimmed and one "x" is appended, so "4X" becomes "4x", "2" becomes "2x" and "3xx"
    /// becomes "3x".
    /// </summary>
    public static VideoModelDefinition WithProviderOptions(AIProvider provider, VideoModelDefinition model)
    {
        // With no spec, the definition is returned as is. This is always the case for Fal, and for
        // any non-Kie pair missing from VideoSpecs.
        if (GetVideoSpec(provider, model.Id) is not { } spec) return model;
        // A duration or resolution default is kept only when the spec lists it. Otherwise the
        // first duration and the last resolution are used, and the tables list resolutions from
        // lowest to highest. For example, Kie Kling26 allows durations 5 and 10, so a catalog
        // default of 8 becomes 5. A missing resolution default under Kie Kling30 becomes "4K".
        // Only ProviderVideoInputKind.VideoRequired sets RequiresSourceVideo. On Kie, a present
        // promptRequired field makes the prompt required unless its JSON value is literally false,
        // so null, 0 or "no" still count as required. When the field is absent, the catalog value
        // is kept.
        return model with
        {
            Resolutions = spec.Resolutions,
            Durations = spec.Durations,
            DefaultDuration = spec.Durations.Contains(model.DefaultDuration) ? model.DefaultDuration : spec.Durations.First(),
            DefaultResolution = provider is AIProvider.Kie && model.Id is VideoModelId.TopazVideoEnhance
                ? (KieModelContract.Get(model.Id)?.StringField("defaultUpscaleFactor") ?? "2").TrimEnd('x', 'X') + "x"
                : spec.Resolutions.Contains(model.DefaultResolution) ? model.DefaultResolution : spec.Resolutions.Last(),
            SupportsNativeAudio = spec.SupportsNativeAudio,
            RequiresSourceVideo = spec.InputKind is ProviderVideoInputKind.VideoRequired,
            RequiresPrompt = provider is AIProvider.Kie &&
                KieModelContract.Get(model.Id)?.Fields.TryGetValue("promptRequired", out var required) == true
                    ? required.ValueKind is not JsonValueKind.False
                    : model.RequiresPrompt
        };
    }

    /// <summary>
    /// Returns the model identifier to call for this provider. Kie always goes to KieImageEndpoint,
    /// which can throw. The listed provider and model pairs map to fixed ids, and only the
    /// WaveSpeed one depends on whether references are sent. Everything else, including all Fal
    /// calls and unlisted Runware models, falls back to the catalog. With references, that is the
    /// EditEndpoint, or the TextEndpoint when EditEndpoint is null. Without references, it is the
    /// TextEndpoint.
    /// </summary>
    public static string ImageEndpoint(AIProvider provider, ImageModelId model, bool references = false) => provider switch
    {
        AIProvider.Kie => KieImageEndpoint(model, references),
        AIProvider.Replicate when model is ImageModelId.NanoBananaPro => "google/nano-banana-pro",
        AIProvider.Runware when model is ImageModelId.NanoBananaPro => "google:4@2",
        AIProvider.Runware when model is ImageModelId.NanoBanana2 => "google:4@3",
        AIProvider.Runware when model is ImageModelId.GrokImagine2 => "xai:grok-imagine@image-2.0",
        AIProvider.Runware when model is ImageModelId.GrokImagine => "xai:grok-imagine@image-quality",
        AIProvider.WaveSpeed when model is ImageModelId.NanoBananaPro => references ? "google/nano-banana-pro/edit" : "google/nano-banana-pro/text-to-image",
        _ => references ? ImageModelCatalog.Get(model).EditEndpoint ?? ImageModelCatalog.Get(model).TextEndpoint : ImageModelCatalog.Get(model).TextEndpoint
    };

    /// <summary>
    /// Resolves Kie ids from the model's contract. Contract fields take priority over the fixed
    /// names below, so a contract change can redirect a model without touching this switch.
    /// </summary>
    private static string KieImageEndpoint(ImageModelId model, bool references)
    {
        // Unlike the other providers, Kie throws ArgumentException for a model with no contract,
        // so callers should only request models that GetImages listed for Kie.
        var contract = KieModelContract.Get(model) ?? throw new ArgumentException("This image model is unavailable through KIE.ai.");
        // Text-only requests use the contract's textModelID field when present, and otherwise its
        // ModelID.
        if (!references) return contract.StringField("textModelID") ?? contract.ModelID;
        // Reference requests try the imageModelID field first, then a fixed image-to-image id for
        // seven models, then the plain ModelID. For example, Seedream45 without an imageModelID
        // field resolves to "seedream/4.5-edit", while a model missing from the switch reuses its
        // text id.
        return contract.StringField("imageModelID") ?? (model switch
        {
            ImageModelId.GptImage2 => "gpt-image-2-image-to-image",
            ImageModelId.GptImage25Flare => "gpt-image-2-5-flare-image-to-image",
            ImageModelId.GptImage25Sunburst => "gpt-image-2-5-sunburst-image-to-image",
            ImageModelId.Seedream45 => "seedream/4.5-edit",
            ImageModelId.Seedream5Lite => "seedream/5-lite-image-to-image",
            ImageModelId.GrokImagine => "grok-imagine/image-to-image",
            ImageModelId.GrokImagine2 => "grok-imagine-image-2-0/image-edit",
            _ => contract.ModelID
        });
    }

    /// <summary>
    /// Per-pair video specs for every provider except Fal. Each row holds an endpoint id, a
    /// resolution list, a duration list, an aspect-ratio list, a ProviderVideoInputKind, a flag and
    /// a label; non-Kie rows use an empty label. Enumerable.Range(start, count) produces
    /// consecutive seconds, for example Range(3, 13) gives 3 through 15, Range(4, 27) gives 4
    /// through 30 and Range(2, 9) gives 2 through 10. The initializer uses the indexer, so a
    /// repeated key replaces the earlier row instead of throwing. Resolution strings are compared
    /// case-sensitively, so "1080P" and "1080p" do not match each other.
    /// </summary>
    private static readonly IReadOnlyDictionary<(AIProvider Provider, VideoModelId Model), ProviderVideoSpec> VideoSpecs =
        new Dictionary<(AIProvider, VideoModelId), ProviderVideoSpec>
    {
        // Several rows share one endpoint and differ only by key or input kind, as the Kling30 and
        // Kling30FourK rows here do. Keep each resolution list in ascending order, because
        // WithProviderOptions falls back to its last element.
        [(AIProvider.Kie, VideoModelId.Kling30)] = new(
            "kling-3.0/video",
            new[] { "720p", "1080p", "4K" },
            Enumerable.Range(3, 13).ToArray(),
            new[] { "16:9", "9:16", "1:1" }, ProviderVideoInputKind.PromptOrImage, true, "Kling 3.0, video"),
        [(AIProvider.Kie, VideoModelId.Kling30FourK)] = new(
            "kling-3.0/video",
            new[] { "720p", "1080p", "4K" },
            Enumerable.Range(3, 13).ToArray(),
            new[] { "16:9", "9:16", "1:1" }, ProviderVideoInputKind.PromptOrImage, true, "Kling 3.0, video"),
        [(AIProvider.Kie, VideoModelId.Kling3Turbo)] = new(
            "kling/v3-turbo",
            new[] { "720p", "1080p" },
            Enumerable.Range(3, 13).ToArray(),
            new[] { "16:9", "9:16", "1:1" }, ProviderVideoInputKind.PromptOrImage, false, "kling 3.0 turbo"),
        [(AIProvider.Kie, VideoModelId.Kling26)] = new(
            "kling-2.6",
            new[] { "1080p" },
            [5, 10],
            new[] { "16:9", "9:16", "1:1" }, ProviderVideoInputKind.PromptOrImage, true, "kling 2.6"),
        [(AIProvider.Kie, VideoModelId.Kling26MotionControl)] = new(
            "kling-2.6/motion-control",
            new[] { "720p", "1080p" }, [5, 10, 15, 30],
            new[] { "16:9", "9:16", "1:1" }, ProviderVideoInputKind.VideoRequired, false, "kling 2.6 motion control"),
        [(AIProvider.Kie, VideoModelId.Kling25Turbo)] = new(
            "kling/v2-5-turbo",
            new[] { "1080p" }, [5, 10],
            new[] { "16:9", "9:16", "1:1" }, ProviderVideoInputKind.PromptOrImage, false, "kling 2.5 turbo"),
        [(AIProvider.Kie, VideoModelId.Kling21Master)] = new(
            "kling/v2-1-master",
            new[] { "1080p" }, [5, 10],
            new[] { "16:9", "9:16", "1:1" }, ProviderVideoInputKind.PromptOrImage, false, "Kling 2.1, image-to-video, Master"),
        [(AIProvider.Kie, VideoModelId.Kling21Pro)] = new(
            "kling/v2-1-pro",
            new[] { "1080p" }, [5, 10],
            new[] { "16:9", "9:16", "1:1" }, ProviderVideoInputKind.ImageRequired, false, "Kling 2.1, video-generation, Pro"),
        [(AIProvider.Kie, VideoModelId.Kling21Standard)] = new(
            "kling/v2-1-standard",
            new[] { "720p" }, [5, 10],
            new[] { "16:9", "9:16", "1:1" }, ProviderVideoInputKind.ImageRequired, false, "Kling 2.1, video-generation, Standard"),
        [(AIProvider.Kie, VideoModelId.KlingMotionTransfer)] = new(
            "kling-3.0/motion-control",
            new[] { "720p", "1080p" }, [5, 10, 15, 30],
            new[] { "16:9", "9:16", "1:1" }, ProviderVideoInputKind.VideoRequired, false, "kling 3.0 motion control"),
        [(AIProvider.Kie, VideoModelId.KlingAvatarStandard)] = new(
            "kling/ai-avatar-standard",
            new[] { "720p" }, [5, 10, 15, 30, 60],
            new[] { "16:9", "9:16", "1:1" }, ProviderVideoInputKind.ReferenceMedia, false, "Kling AI Avtar , lip sync, Standard"),
        [(AIProvider.Kie, VideoModelId.KlingAvatarPro)] = new(
            "kling/ai-avatar-pro",
            new[] { "1080p" }, [5, 10, 15, 30, 60],
            new[] { "16:9", "9:16", "1:1" }, ProviderVideoInputKind.ReferenceMedia, false, "Kling AI Avtar , lip sync, Pro"),
        [(AIProvider.Kie, VideoModelId.Veo31)] = new(
            "veo3",
            new[] { "720p", "1080p", "4K" }, [4, 6, 8],
            new[] { "16:9", "9:16", "Auto" }, ProviderVideoInputKind.PromptOrImage, false, "Google veo 3.1"),
        [(AIProvider.Kie, VideoModelId.Veo31Fast)] = new(
            "veo3_fast",
            new[] { "720p", "1080p", "4K" }, [4, 6, 8],
            new[] { "16:9", "9:16", "Auto" }, ProviderVideoInputKind.PromptOrImage, false, "Google veo 3.1"),
        [(AIProvider.Kie, VideoModelId.Veo31Lite)] = new(
            "veo3_lite",
            new[] { "720p", "1080p", "4K" }, [4, 6, 8],
            new[] { "16:9", "9:16", "Auto" }, ProviderVideoInputKind.PromptOrImage, false, "Google veo 3.1"),
        [(AIProvider.Kie, VideoModelId.GeminiOmniFlash)] = new(
            "gemini-omni-video",
            new[] { "720p", "1080p", "4K" }, [4, 6, 8, 10],
            new[] { "16:9", "9:16" }, ProviderVideoInputKind.ReferenceMedia, false, "gemini-omni-video"),
        [(AIProvider.Kie, VideoModelId.GeminiOmniFlashImage)] = new(
            "gemini-omni-video",
            new[] { "720p", "1080p", "4K" }, [4, 6, 8, 10],
            new[] { "16:9", "9:16" }, ProviderVideoInputKind.ReferenceMedia, false, "gemini-omni-video"),
        [(AIProvider.Kie, VideoModelId.GeminiOmniFlashReference)] = new(
            "gemini-omni-video",
            new[] { "720p", "1080p", "4K" }, [4, 6, 8, 10],
            new[] { "16:9", "9:16" }, ProviderVideoInputKind.ReferenceMedia, false, "gemini-omni-video"),
        [(AIProvider.Kie, VideoModelId.GeminiOmniFlashEdit)] = new(
            "gemini-omni-video",
            new[] { "720p", "1080p", "4K" }, [4, 6, 8, 10],
            new[] { "16:9", "9:16" }, ProviderVideoInputKind.VideoRequired, false, "gemini-omni-video"),
        [(AIProvider.Kie, VideoModelId.Seedance20)] = new(
            "bytedance/seedance-2",
            new[] { "480p", "720p", "1080p", "4K" }, Enumerable.Range(4, 12).ToArray(),
            new[] { "adaptive", "21:9", "16:9", "4:3", "1:1", "3:4", "9:16" }, ProviderVideoInputKind.ReferenceMedia, true, "bytedance/seedance-2"),
        [(AIProvider.Kie, VideoModelId.Seedance20Edit)] = new(
            "bytedance/seedance-2",
            new[] { "480p", "720p", "1080p", "4K" }, Enumerable.Range(4, 12).ToArray(),
            new[] { "adaptive", "21:9", "16:9", "4:3", "1:1", "3:4", "9:16" }, ProviderVideoInputKind.ReferenceMedia, true, "bytedance/seedance-2"),
        [(AIProvider.Kie, VideoModelId.Seedance20Fast)] = new(
            "bytedance/seedance-2-fast",
            new[] { "480p", "720p" }, Enumerable.Range(4, 12).ToArray(),
            new[] { "adaptive", "21:9", "16:9", "4:3", "1:1", "3:4", "9:16" }, ProviderVideoInputKind.ReferenceMedia, true, "bytedance/seedance-2 fast"),
        [(AIProvider.Kie, VideoModelId.Seedance20FastEdit)] = new(
            "bytedance/seedance-2-fast",
            new[] { "480p", "720p" }, Enumerable.Range(4, 12).ToArray(),
            new[] { "adaptive", "21:9", "16:9", "4:3", "1:1", "3:4", "9:16" }, ProviderVideoInputKind.ReferenceMedia, true, "bytedance/seedance-2 fast"),
        [(AIProvider.Kie, VideoModelId.Seedance20Mini)] = new(
            "bytedance/seedance-2-mini",
            new[] { "480p", "720p" }, Enumerable.Range(4, 12).ToArray(),
            new[] { "adaptive", "21:9", "16:9", "4:3", "1:1", "3:4", "9:16" }, ProviderVideoInputKind.ReferenceMedia, true, "bytedance/seedance-2-mini"),
        [(AIProvider.Kie, VideoModelId.Seedance20MiniEdit)] = new(
            "bytedance/seedance-2-mini",
            new[] { "480p", "720p" }, Enumerable.Range(4, 12).ToArray(),
            new[] { "adaptive", "21:9", "16:9", "4:3", "1:1", "3:4", "9:16" }, ProviderVideoInputKind.ReferenceMedia, true, "bytedance/seedance-2-mini"),
        [(AIProvider.Kie, VideoModelId.Seedance15Pro)] = new(
            "bytedance/seedance-1.5-pro",
            new[] { "480p", "720p", "1080p" }, [5, 10],
            new[] { "21:9", "16:9", "4:3", "1:1", "3:4", "9:16" }, ProviderVideoInputKind.PromptOrImage, true, "seedance-1.5"),
        [(AIProvider.Kie, VideoModelId.GrokImagine15)] = new(
            "grok-imagine-video-1-5-preview",
            new[] { "480p", "720p" }, Enumerable.Range(1, 15).ToArray(),
            new[] { "auto", "16:9", "9:16", "1:1", "3:2", "2:3" }, ProviderVideoInputKind.PromptOrImage, false, "grok-imagine-video-1-5-preview"),
        [(AIProvider.Kie, VideoModelId.GrokImagine)] = new(
            "grok-imagine",
            new[] { "480p", "720p" }, Enumerable.Range(1, 15).ToArray(),
            new[] { "16:9", "9:16", "1:1", "3:2", "2:3" }, ProviderVideoInputKind.PromptOrImage, false, "grok-imagine, text-to-video"),
        [(AIProvider.Kie, VideoModelId.MinimaxHailuo02)] = new(
            "hailuo/02-standard",
            new[] { "512P", "768P" }, [6, 10],
            new[] { "16:9" }, ProviderVideoInputKind.PromptOrImage, false, "hailuo 02"),
        [(AIProvider.Kie, VideoModelId.MinimaxHailuo02Pro)] = new(
            "hailuo/02-pro",
            new[] { "1080p" }, [6],
            new[] { "16:9" }, ProviderVideoInputKind.PromptOrImage, false, "hailuo 02"),
        [(AIProvider.Kie, VideoModelId.Hailuo23Standard)] = new(
            "hailuo/2-3-image-to-video-standard",
            new[] { "768P", "1080P" }, [6, 10],
            new[] { "16:9" }, ProviderVideoInputKind.ImageRequired, false, "hailuo 2.3, image-to-video, Standard"),
        [(AIProvider.Kie, VideoModelId.Hailuo23Pro)] = new(
            "hailuo/2-3-image-to-video-pro",
            new[] { "768P", "1080P" }, [6, 10],
            new[] { "16:9" }, ProviderVideoInputKind.ImageRequired, false, "hailuo 2.3, image-to-video, Pro"),
        [(AIProvider.Kie, VideoModelId.Wan27)] = new(
            "wan/2-7",
            new[] { "720p", "1080p" }, Enumerable.Range(2, 14).ToArray(),
            new[] { "16:9", "9:16", "1:1", "4:3", "3:4" }, ProviderVideoInputKind.PromptOrImage, false, "wan 2.7 video"),
        [(AIProvider.Kie, VideoModelId.Wan27Reference)] = new(
            "wan/2-7-r2v",
            new[] { "720p", "1080p" }, Enumerable.Range(2, 9).ToArray(),
            new[] { "16:9", "9:16", "1:1", "4:3", "3:4" }, ProviderVideoInputKind.ReferenceMedia, false, "wan 2.7 video, r2v"),
        [(AIProvider.Kie, VideoModelId.Wan27Edit)] = new(
            "wan/2-7-videoedit",
            new[] { "720p", "1080p" }, Enumerable.Range(2, 9).ToArray(),
            new[] { "16:9", "9:16", "1:1", "4:3", "3:4" }, ProviderVideoInputKind.VideoRequired, true, "wan 2.7 video, videoedit"),
        [(AIProvider.Kie, VideoModelId.Wan26)] = new(
            "wan/2-6",
            new[] { "720p", "1080p" }, [5, 10, 15],
            new[] { "16:9", "9:16", "1:1" }, ProviderVideoInputKind.PromptOrImage, false, "wan 2.6"),
        [(AIProvider.Kie, VideoModelId.Wan26Flash)] = new(
            "wan/2-6-flash-image-to-video",
            new[] { "720p", "1080p" }, [5, 10, 15],
            new[] { "16:9", "9:16", "1:1" }, ProviderVideoInputKind.ImageRequired, true, "wan 2.6 flash"),
        [(AIProvider.Kie, VideoModelId.Wan26VideoEdit)] = new(
            "wan/2-6-video-to-video",
            new[] { "720p", "1080p" }, [5, 10],
            new[] { "16:9", "9:16", "1:1" }, ProviderVideoInputKind.VideoRequired, false, "wan 2.6"),
        [(AIProvider.Kie, VideoModelId.Wan26FlashVideoEdit)] = new(
            "wan/2-6-flash-video-to-video",
            new[] { "720p", "1080p" }, [5, 10],
            new[] { "16:9", "9:16", "1:1" }, ProviderVideoInputKind.VideoRequired, true, "wan 2.6 flash video-to-video"),
        [(AIProvider.Kie, VideoModelId.Wan25)] = new(
            "wan/2-5",
            new[] { "720p", "1080p" }, [5, 10],
            new[] { "16:9", "9:16", "1:1" }, ProviderVideoInputKind.PromptOrImage, false, "wan 2.5"),
        [(AIProvider.Kie, VideoModelId.Wan22Turbo)] = new(
            "wan/2-2-a14b",
            new[] { "480p", "580p", "720p" }, [5],
            new[] { "16:9", "9:16" }, ProviderVideoInputKind.PromptOrImage, false, "wan 2.2"),
        [(AIProvider.Kie, VideoModelId.Wan22Speech)] = new(
            "wan/2-2-a14b-speech-to-video-turbo",
            new[] { "480p", "580p", "720p" }, [5],
            new[] { "16:9", "9:16" }, ProviderVideoInputKind.ReferenceMedia, true, "Speech to Video"),
        [(AIProvider.Kie, VideoModelId.Wan22AnimateMove)] = new(
            "wan/2-2-animate-move",
            new[] { "480p", "580p", "720p" }, [5],
            new[] { "16:9", "9:16" }, ProviderVideoInputKind.ReferenceMedia, false, "2.2 Animate"),
        [(AIProvider.Kie, VideoModelId.Wan22AnimateReplace)] = new(
            "wan/2-2-animate-replace",
            new[] { "480p", "580p", "720p" }, [5],
            new[] { "16:9", "9:16" }, ProviderVideoInputKind.VideoRequired, false, "2.2 Animate"),
        [(AIProvider.Kie, VideoModelId.RunwayGen4)] = new(
            "runway/generate",
            new[] { "720p", "1080p" }, [5, 10],
            new[] { "16:9", "4:3", "1:1", "3:4", "9:16" }, ProviderVideoInputKind.PromptOrImage, false, "Runway"),
        [(AIProvider.Kie, VideoModelId.RunwayAleph)] = new(
            "runway/aleph",
            new[] { "720p" }, [5],
            new[] { "16:9", "9:16", "4:3", "3:4", "1:1", "21:9" }, ProviderVideoInputKind.VideoRequired, false, "Runway Aleph"),
        [(AIProvider.Replicate, VideoModelId.KlingO3)] = new(
            "kwaivgi/kling-v3-omni-video",
            new[] { "720p", "1080p", "4K" }, Enumerable.Range(3, 13).ToArray(),
            new[] { "16:9", "9:16", "1:1" }, ProviderVideoInputKind.ReferenceMedia, true, ""),
        [(AIProvider.Replicate, VideoModelId.KlingO3Edit)] = new(
            "kwaivgi/kling-v3-omni-video",
            new[] { "720p", "1080p" }, Enumerable.Range(3, 8).ToArray(),
            new[] { "16:9", "9:16", "1:1" }, ProviderVideoInputKind.VideoRequired, true, ""),
        [(AIProvider.Replicate, VideoModelId.Seedance20)] = new(
            "bytedance/seedance-2.0",
            new[] { "480p", "720p", "1080p", "4K" }, Enumerable.Range(4, 12).ToArray(),
            new[] { "adaptive", "21:9", "16:9", "4:3", "1:1", "3:4", "9:16" }, ProviderVideoInputKind.ReferenceMedia, true, ""),
        [(AIProvider.Replicate, VideoModelId.Seedance20Edit)] = new(
            "bytedance/seedance-2.0",
            new[] { "480p", "720p", "1080p", "4K" }, Enumerable.Range(4, 12).ToArray(),
            new[] { "adaptive", "21:9", "16:9", "4:3", "1:1", "3:4", "9:16" }, ProviderVideoInputKind.VideoRequired, true, ""),
        [(AIProvider.Replicate, VideoModelId.Seedance20Fast)] = new(
            "bytedance/seedance-2.0-fast",
            new[] { "480p", "720p" }, Enumerable.Range(4, 12).ToArray(),
            new[] { "adaptive", "21:9", "16:9", "4:3", "1:1", "3:4", "9:16" }, ProviderVideoInputKind.ReferenceMedia, true, ""),
        [(AIProvider.Replicate, VideoModelId.Seedance20FastEdit)] = new(
            "bytedance/seedance-2.0-fast",
            new[] { "480p", "720p" }, Enumerable.Range(4, 12).ToArray(),
            new[] { "adaptive", "21:9", "16:9", "4:3", "1:1", "3:4", "9:16" }, ProviderVideoInputKind.VideoRequired, true, ""),
        [(AIProvider.Replicate, VideoModelId.Seedance20Mini)] = new(
            "bytedance/seedance-2.0-mini",
            new[] { "480p", "720p" }, Enumerable.Range(4, 12).ToArray(),
            new[] { "adaptive", "21:9", "16:9", "4:3", "1:1", "3:4", "9:16" }, ProviderVideoInputKind.ReferenceMedia, true, ""),
        [(AIProvider.Replicate, VideoModelId.Seedance20MiniEdit)] = new(
            "bytedance/seedance-2.0-mini",
            new[] { "480p", "720p" }, Enumerable.Range(4, 12).ToArray(),
            new[] { "adaptive", "21:9", "16:9", "4:3", "1:1", "3:4", "9:16" }, ProviderVideoInputKind.VideoRequired, true, ""),
        [(AIProvider.Replicate, VideoModelId.RunwayAleph)] = new(
            "runwayml/gen4-aleph",
            new[] { "720p" }, [5],
            new[] { "16:9", "9:16", "4:3", "3:4", "1:1", "21:9" }, ProviderVideoInputKind.VideoRequired, false, ""),
        [(AIProvider.Runware, VideoModelId.Kling30)] = new(
            "klingai:kling-video@3-pro",
            new[] { "1080p" }, Enumerable.Range(3, 13).ToArray(),
            new[] { "16:9", "9:16", "1:1" }, ProviderVideoInputKind.PromptOrImage, true, ""),
        [(AIProvider.Runware, VideoModelId.Kling30FourK)] = new(
            "klingai:kling-video@3-4k",
            new[] { "4K" }, Enumerable.Range(3, 13).ToArray(),
            new[] { "16:9", "9:16", "1:1" }, ProviderVideoInputKind.PromptOrImage, true, ""),
        [(AIProvider.Runware, VideoModelId.Kling3Turbo)] = new(
            "klingai:kling-video@3.0-turbo",
            new[] { "720p", "1080p" }, Enumerable.Range(3, 13).ToArray(),
            new[] { "16:9", "9:16", "1:1" }, ProviderVideoInputKind.PromptOrImage, true, ""),
        [(AIProvider.Runware, VideoModelId.KlingO3)] = new(
            "klingai:kling-video@o3-pro",
            new[] { "1080p" }, Enumerable.Range(3, 13).ToArray(),
            new[] { "16:9", "9:16", "1:1" }, ProviderVideoInputKind.ReferenceMedia, true, ""),
        [(AIProvider.Runware, VideoModelId.KlingO3Edit)] = new(
            "klingai:kling-video@o3-pro",
            new[] { "1080p" }, Enumerable.Range(3, 13).ToArray(),
            new[] { "16:9", "9:16", "1:1" }, ProviderVideoInputKind.VideoRequired, true, ""),
        [(AIProvider.Runware, VideoModelId.MinimaxH3)] = new(
            "minimax:h3@0",
            new[] { "768P", "2K" }, Enumerable.Range(5, 11).ToArray(),
            new[] { "16:9", "9:16", "4:3", "3:4", "1:1", "21:9" }, ProviderVideoInputKind.ReferenceMedia, false, ""),
        [(AIProvider.Runware, VideoModelId.RunwayAleph)] = new(
            "runway:aleph@2.0",
            new[] { "720p", "1080p" }, Enumerable.Range(2, 29).ToArray(),
            new[] { "16:9", "9:16", "4:3", "3:4", "1:1", "21:9" }, ProviderVideoInputKind.VideoRequired, false, ""),
        [(AIProvider.Runware, VideoModelId.GrokImagine15)] = new(
            "xai:grok-imagine@video-1.5",
            new[] { "480p", "720p" }, Enumerable.Range(1, 15).ToArray(),
            new[] { "16:9", "9:16", "1:1", "3:2", "2:3" }, ProviderVideoInputKind.PromptOrImage, false, ""),
        [(AIProvider.Runware, VideoModelId.Flux3)] = new(
            "bfl:flux@3-video",
            new[] { "720p", "1080p" }, Enumerable.Range(5, 16).ToArray(),
            new[] { "16:9", "9:16", "4:3", "3:4", "1:1", "2:1", "21:9" }, ProviderVideoInputKind.PromptOrImage, true, ""),
        [(AIProvider.Runware, VideoModelId.Flux3Edit)] = new(
            "bfl:flux@3-video",
            new[] { "720p", "1080p" }, Enumerable.Range(5, 16).ToArray(),
            new[] { "16:9", "9:16", "4:3", "3:4", "1:1", "2:1", "21:9" }, ProviderVideoInputKind.VideoRequired, true, ""),
        [(AIProvider.Runware, VideoModelId.Seedance20)] = new(
            "bytedance:seedance@2.0",
            new[] { "480p", "720p", "1080p", "4K" }, Enumerable.Range(4, 12).ToArray(),
            new[] { "16:9", "9:16", "4:3", "3:4", "1:1", "21:9" }, ProviderVideoInputKind.ReferenceMedia, true, ""),
        [(AIProvider.Runware, VideoModelId.Seedance20Edit)] = new(
            "bytedance:seedance@2.0",
            new[] { "480p", "720p", "1080p", "4K" }, Enumerable.Range(4, 12).ToArray(),
            new[] { "16:9", "9:16", "4:3", "3:4", "1:1", "21:9" }, ProviderVideoInputKind.VideoRequired, true, ""),
        [(AIProvider.Runware, VideoModelId.Seedance20Fast)] = new(
            "bytedance:seedance@2.0-fast",
            new[] { "480p", "720p" }, Enumerable.Range(4, 12).ToArray(),
            new[] { "16:9", "9:16", "4:3", "3:4", "1:1", "21:9" }, ProviderVideoInputKind.ReferenceMedia, true, ""),
        [(AIProvider.Runware, VideoModelId.Seedance20FastEdit)] = new(
            "bytedance:seedance@2.0-fast",
            new[] { "480p", "720p" }, Enumerable.Range(4, 12).ToArray(),
            new[] { "16:9", "9:16", "4:3", "3:4", "1:1", "21:9" }, ProviderVideoInputKind.VideoRequired, true, ""),
        [(AIProvider.Runware, VideoModelId.Seedance20Mini)] = new(
            "bytedance:seedance@2.0-mini",
            new[] { "480p", "720p" }, Enumerable.Range(4, 12).ToArray(),
            new[] { "16:9", "9:16", "4:3", "3:4", "1:1", "21:9" }, ProviderVideoInputKind.ReferenceMedia, true, ""),
        [(AIProvider.Runware, VideoModelId.Seedance20MiniEdit)] = new(
            "bytedance:seedance@2.0-mini",
            new[] { "480p", "720p" }, Enumerable.Range(4, 12).ToArray(),
            new[] { "16:9", "9:16", "4:3", "3:4", "1:1", "21:9" }, ProviderVideoInputKind.VideoRequired, true, ""),
        [(AIProvider.Runware, VideoModelId.Seedance25)] = new(
            "bytedance:seedance@2.5",
            new[] { "480p", "720p" }, Enumerable.Range(4, 27).ToArray(),
            new[] { "auto", "21:9", "16:9", "4:3", "1:1", "3:4", "9:16" }, ProviderVideoInputKind.ReferenceMedia, true, ""),
        [(AIProvider.Runware, VideoModelId.Seedance25Edit)] = new(
            "bytedance:seedance@2.5",
            new[] { "480p", "720p" }, Enumerable.Range(4, 27).ToArray(),
            new[] { "auto", "21:9", "16:9", "4:3", "1:1", "3:4", "9:16" }, ProviderVideoInputKind.ReferenceMedia, true, ""),
        [(AIProvider.Runware, VideoModelId.Veo31)] = new(
            "google:3@2",
            new[] { "720p", "1080p" }, [4, 6, 8],
            new[] { "16:9", "9:16" }, ProviderVideoInputKind.ReferenceMedia, true, ""),
        [(AIProvider.Runware, VideoModelId.Veo31Fast)] = new(
            "google:3@3",
            new[] { "720p", "1080p" }, [4, 6, 8],
            new[] { "16:9", "9:16" }, ProviderVideoInputKind.ReferenceMedia, true, ""),
        [(AIProvider.Runware, VideoModelId.Wan27)] = new(
            "alibaba:wan@2.7",
            new[] { "720p", "1080p" }, Enumerable.Range(2, 14).ToArray(),
            new[] { "16:9", "9:16", "4:3", "3:4", "1:1" }, ProviderVideoInputKind.PromptOrImage, false, ""),
        [(AIProvider.Runware, VideoModelId.Wan27Edit)] = new(
            "alibaba:wan@2.7",
            new[] { "720p", "1080p" }, Enumerable.Range(2, 14).ToArray(),
            new[] { "16:9", "9:16", "4:3", "3:4", "1:1" }, ProviderVideoInputKind.VideoRequired, false, ""),
        [(AIProvider.WaveSpeed, VideoModelId.KlingO3)] = new(
            "kwaivgi/kling-video-o3-pro",
            new[] { "1080p" }, Enumerable.Range(3, 13).ToArray(),
            new[] { "16:9", "9:16", "1:1" }, ProviderVideoInputKind.ReferenceMedia, true, ""),
        [(AIProvider.WaveSpeed, VideoModelId.KlingO3Edit)] = new(
            "kwaivgi/kling-video-o3-pro/video-edit",
            new[] { "1080p" }, Enumerable.Range(3, 8).ToArray(),
            new[] { "16:9", "9:16", "1:1" }, ProviderVideoInputKind.VideoRequired, false, ""),
        [(AIProvider.WaveSpeed, VideoModelId.Seedance20)] = new(
            "bytedance/seedance-2.0",
            new[] { "480p", "720p", "1080p", "4K" }, Enumerable.Range(4, 12).ToArray(),
            new[] { "16:9", "9:16", "4:3", "3:4", "1:1", "21:9" }, ProviderVideoInputKind.ReferenceMedia, true, ""),
        [(AIProvider.WaveSpeed, VideoModelId.Seedance20Edit)] = new(
            "bytedance/seedance-2.0/video-edit",
            new[] { "480p", "720p", "1080p", "4K" }, Enumerable.Range(4, 12).ToArray(),
            new[] { "16:9", "9:16", "4:3", "3:4", "1:1", "21:9" }, ProviderVideoInputKind.VideoRequired, true, ""),
        [(AIProvider.WaveSpeed, VideoModelId.Seedance20Fast)] = new(
            "bytedance/seedance-2.0-fast",
            new[] { "480p", "720p", "1080p", "4K" }, Enumerable.Range(4, 12).ToArray(),
            new[] { "16:9", "9:16", "4:3", "3:4", "1:1", "21:9" }, ProviderVideoInputKind.ReferenceMedia, true, ""),
        [(AIProvider.WaveSpeed, VideoModelId.Seedance20FastEdit)] = new(
            "bytedance/seedance-2.0-fast/video-edit",
            new[] { "480p", "720p", "1080p", "4K" }, Enumerable.Range(4, 12).ToArray(),
            new[] { "16:9", "9:16", "4:3", "3:4", "1:1", "21:9" }, ProviderVideoInputKind.VideoRequired, true, ""),
        [(AIProvider.WaveSpeed, VideoModelId.Seedance20Mini)] = new(
            "bytedance/seedance-2.0-mini",
            new[] { "480p", "720p", "1080p", "4K" }, Enumerable.Range(4, 12).ToArray(),
            new[] { "16:9", "9:16", "4:3", "3:4", "1:1", "21:9" }, ProviderVideoInputKind.ReferenceMedia, true, ""),
        [(AIProvider.WaveSpeed, VideoModelId.Seedance20MiniEdit)] = new(
            "bytedance/seedance-2.0-mini/video-edit",
            new[] { "480p", "720p", "1080p", "4K" }, Enumerable.Range(4, 12).ToArray(),
            new[] { "16:9", "9:16", "4:3", "3:4", "1:1", "21:9" }, ProviderVideoInputKind.VideoRequired, true, ""),
        [(AIProvider.WaveSpeed, VideoModelId.Seedance25)] = new(
            "bytedance/seedance-2.5",
            new[] { "480p", "720p", "1080p", "4K" }, Enumerable.Range(4, 27).ToArray(),
            new[] { "16:9", "9:16", "4:3", "3:4", "1:1", "21:9" }, ProviderVideoInputKind.ReferenceMedia, true, ""),
        [(AIProvider.WaveSpeed, VideoModelId.Seedance25Edit)] = new(
            "bytedance/seedance-2.5",
            new[] { "480p", "720p", "1080p", "4K" }, Enumerable.Range(4, 27).ToArray(),
            new[] { "16:9", "9:16", "4:3", "3:4", "1:1", "21:9" }, ProviderVideoInputKind.ReferenceMedia, true, ""),
        [(AIProvider.WaveSpeed, VideoModelId.Wan27)] = new(
            "alibaba/wan-2.7",
            new[] { "720p", "1080p" }, Enumerable.Range(2, 14).ToArray(),
            new[] { "16:9", "9:16", "4:3", "3:4", "1:1" }, ProviderVideoInputKind.PromptOrImage, false, ""),
        [(AIProvider.WaveSpeed, VideoModelId.Wan27Edit)] = new(
            "alibaba/wan-2.7/video-edit",
            new[] { "720p", "1080p" }, Enumerable.Range(2, 9).ToArray(),
            new[] { "16:9", "9:16", "4:3", "3:4", "1:1" }, ProviderVideoInputKind.VideoRequired, false, "")
    };
}
