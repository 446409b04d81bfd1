/*
 * Holds the fixed list of image models and, in ImageOptionCatalog, the choices the UI offers for
 * each model. ImageModelCatalog resolves a model by id, by display name or by a stored selection
 * string, so saved settings in either form map back to one definition. ImageOptionCatalog answers
 * aspect ratios, qualities, resolutions and output formats per model; for KIE.ai it prefers lists
 * from KieModelContract where the contract has them and otherwise uses the same built-in lists as
 * fal.ai. Resolutions also depend on the chosen aspect for the models IsGpt matches.
 */
using TalnoVel.Windows.Models;

namespace TalnoVel.Windows.Services;

/// <summary>
/// Fixed table of image models: display name, fal.ai text and edit endpoints, whether the job runs
/// through the queue, reference rules, default resolution and the price used without live pricing.
/// Which provider offers a model is decided by ProviderModelCatalog.
/// </summary>
public static class ImageModelCatalog
{
    /// <summary>
    /// Each row gives id, display name, text endpoint, edit endpoint, two flags, reference limit,
    /// default resolution and fallback price. Rows with no edit endpoint set the second flag and
    /// rows with one clear it, while all rows set the first flag. The list order is the order All
    /// returns.
    /// </summary>
    private static readonly IReadOnlyList<ImageModelDefinition> Definitions =
    [
        new(ImageModelId.NanoBananaPro, "Nano Banana Pro", "fal-ai/nano-banana-pro", "fal-ai/nano-banana-pro/edit", true, false, 14, "2K", 0.15),
        new(ImageModelId.NanoBanana2, "Nano Banana 2", "fal-ai/nano-banana-2", "fal-ai/nano-banana-2/edit", true, false, 14, "1K", 0.08),
        new(ImageModelId.NanoBanana21, "Nano Banana 2.1", "fal-ai/nano-banana-2.1", "fal-ai/nano-banana-2.1/edit", true, false, NanoBanana21Contract.FalReferenceLimit, "1K", 0.04),
        new(ImageModelId.NanoBananaLite, "Nano Banana Lite", "fal-ai/nano-banana", "fal-ai/nano-banana/edit", true, false, 3, "1K", 0.039),
        new(ImageModelId.GptImage2, "GPT Image 2", "fal-ai/gpt-image-2", "fal-ai/gpt-image-2/edit", true, false, 16, "1024x1024", 0.04),
        new(ImageModelId.GptImage25Flare, "GPT Image 2.5 Flare", "fal-ai/gpt-image-2.5/flare", "fal-ai/gpt-image-2.5/flare/edit", true, false, 16, "1024x1024", 0.05),
        new(ImageModelId.GptImage25Sunburst, "GPT Image 2.5 Sunburst", "fal-ai/gpt-image-2.5/sunburst", "fal-ai/gpt-image-2.5/sunburst/edit", true, false, 16, "1024x1024", 0.05),
        new(ImageModelId.GptImage26Flare, "GPT Image 2.6 Flare", "fal-ai/gpt-image-2.6/flare", "fal-ai/gpt-image-2.6/flare/edit", true, false, 16, "1024x1024", 0.05),
        new(ImageModelId.GptImage26Sunburst, "GPT Image 2.6 Sunburst", "fal-ai/gpt-image-2.6/sunburst", "fal-ai/gpt-image-2.6/sunburst/edit", true, false, 16, "1024x1024", 0.05),
        new(ImageModelId.GptImage26Economy, "GPT Image 2.6 Economy", "fal-ai/gpt-image-2.6/economy", "fal-ai/gpt-image-2.6/economy/edit", true, false, 16, "1024x1024", 0.02),
        new(ImageModelId.Seedream55, "Seedream 5.5", "fal-ai/bytedance/seedream/v5.5/text-to-image", "fal-ai/bytedance/seedream/v5.5/edit", true, false, 10, "2K", 0.03),
        new(ImageModelId.Seedream55Layerize, "Seedream 5.5 Layerize", "fal-ai/bytedance/seedream/v5.5/layerize", null, true, true, 1, "2K", 0.0405),
        new(ImageModelId.Seedream5Pro, "Seedream 5.0 Pro", "fal-ai/bytedance/seedream/v5/pro/text-to-image", "fal-ai/bytedance/seedream/v5/pro/edit", true, false, 10, "2K", 0.0675),
        new(ImageModelId.Seedream5Lite, "Seedream 5.0 Lite", "fal-ai/bytedance/seedream/v5/lite/text-to-image", "fal-ai/bytedance/seedream/v5/lite/edit", true, false, 10, "2K", 0.035),
        new(ImageModelId.Seedream5Flash, "Seedream 5.0 Flash", "fal-ai/bytedance/seedream/v5/flash/text-to-image", "fal-ai/bytedance/seedream/v5/flash/edit", true, false, 10, "2K", 0.02),
        new(ImageModelId.Seedream45, "Seedream 4.5", "fal-ai/bytedance/seedream/v4.5/text-to-image", "fal-ai/bytedance/seedream/v4.5/edit", true, false, 10, "2K", 0.04),
        new(ImageModelId.Flux3Klein, "FLUX 3 Klein", "fal-ai/flux-3/klein", "fal-ai/flux-3/klein/edit", true, false, 4, "1K", 0.009),
        new(ImageModelId.Flux2MaxEdit, "Flux 2 Max Edit", "fal-ai/flux-2-max/edit", null, true, true, 8, "2K", 0.07),
        new(ImageModelId.FluxInpaint, "Flux Inpaint", "fal-ai/flux-pro/v1/fill", null, true, true, 1, "1K", 0.05),
        new(ImageModelId.Krea3, "Krea 3", "fal-ai/krea/v3", "fal-ai/krea/v3/edit", true, false, 5, "1K", 0.025),
        new(ImageModelId.MinimaxH3Image, "MiniMax H3 Image", "fal-ai/minimax/h3-image", "fal-ai/minimax/h3-image/edit", true, false, 9, "1K", 0.03),
        new(ImageModelId.MinimaxH3ImageHighspeed, "MiniMax H3 Image Highspeed", "fal-ai/minimax/h3-image/highspeed", "fal-ai/minimax/h3-image/highspeed/edit", true, false, 9, "1K", 0.02),
        new(ImageModelId.GrokImagine2, "Grok Imagine 2", "xai/grok-imagine-image-2", "xai/grok-imagine-image-2/edit", true, false, 3, "1K", 0.06),
        new(ImageModelId.GrokImagine, "Grok Imagine", "xai/grok-imagine-image", "xai/grok-imagine-image/edit", true, false, 3, "1k", 0.05),
        new(ImageModelId.TopazImageEnhance, "Topaz Image Enhance", "fal-ai/topaz/upscale/image", null, true, true, 1, "2x", 0.08),
    ];

    /// <summary>
    /// All exposes the table itself in its declared order, with no copy.
    /// </summary>
    public static IReadOnlyList<ImageModelDefinition> All => Definitions;

    /// <summary>
    /// Throws KeyNotFoundException for a model that is not in the table.
    /// </summary>
    public static ImageModelDefinition Get(ImageModelId id) =>
        Definitions.FirstOrDefault(item => item.Id == id) ?? throw new KeyNotFoundException($"Image model {id} is not in the catalog.");

    /// <summary>
    /// The input is trimmed and compared ignoring case; a null or unmatched name returns null.
    /// </summary>
    public static ImageModelDefinition? FindByDisplayName(string displayName) =>
        Definitions.FirstOrDefault(item => item.DisplayName.Equals(displayName?.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A stored selection may be a display name in any letter case or a model's enum name; it
    /// comes back as the catalog's display name, and anything else is returned unchanged.
    /// </summary>
    public static string NormalizeStoredSelection(string selection) => FindStoredSelection(selection)?.DisplayName ?? selection;

    /// <summary>
    /// Display names are tried first, then enum names ignoring case. The int.TryParse guard exists
    /// because Enum.TryParse also accepts numbers: without it "5" would parse to an enum value, and
    /// with it "5" returns null. A name that parses but has no table row also returns null.
    /// </summary>
    public static ImageModelDefinition? FindStoredSelection(string selection) =>
        FindByDisplayName(selection)
        ?? (Enum.TryParse<ImageModelId>(selection?.Trim(), true, out var id) && !int.TryParse(selection, out _)
            ? Definitions.FirstOrDefault(item => item.Id == id)
            : null);
}

/// <summary>
/// The choices each image model offers: aspect ratios, quality tiers, resolutions (which can
/// depend on the aspect ratio) and output formats. KIE.ai takes its lists from the model's
/// contract where the contract names them.
/// </summary>
public static class ImageOptionCatalog
{
    /// <summary>
    /// Standard ratios run from widest to tallest, and the option lists below reuse this order.
    /// </summary>
    public static IReadOnlyList<string> StandardAspects { get; } = ["21:9", "16:9", "3:2", "4:3", "5:4", "1:1", "4:5", "3:4", "2:3", "9:16"];

    /// <summary>
    /// The IsGpt models accept only these ratios plus "auto", which Resolutions maps to its
    /// fallback list.
    /// </summary>
    private static readonly IReadOnlyList<string> GptAspects = ["auto", "1:1", "3:2", "2:3", "16:9", "9:16"];

    /// <summary>
    /// IsGptImage26Premium extends the explicit list, so any id it matches shares the same aspect,
    /// quality and resolution rules.
    /// </summary>
    private static bool IsGpt(ImageModelId model) => model is ImageModelId.GptImage2 or ImageModelId.GptImage25Flare
        or ImageModelId.GptImage25Sunburst or ImageModelId.GptImage26Flare or ImageModelId.GptImage26Sunburst
        or ImageModelId.GptImage26Economy || model.IsGptImage26Premium();

    /// <summary>
    /// The IsGpt check is the first arm, so it decides before any id-specific arm. Models in the
    /// "auto" plus standard arm get "auto" prepended to the ten standard ratios, eleven entries in
    /// all; models in no arm get the standard ten without "auto".
    /// </summary>
    public static IReadOnlyList<string> Aspects(ImageModelId model) => model switch
    {
        _ when IsGpt(model) => GptAspects,
        ImageModelId.NanoBanana21 => NanoBanana21Contract.Aspects,
        ImageModelId.NanoBananaLite or ImageModelId.NanoBanana2 or ImageModelId.NanoBananaPro or ImageModelId.Seedream55
            or ImageModelId.Flux3Klein or ImageModelId.MinimaxH3Image or ImageModelId.MinimaxH3ImageHighspeed or ImageModelId.Krea3
            => ["auto", .. StandardAspects],
        ImageModelId.GrokImagine or ImageModelId.GrokImagine2 => ["2:1", "16:9", "4:3", "1:1", "3:4", "9:16", "1:2"],
        ImageModelId.TopazImageEnhance or ImageModelId.Seedream55Layerize or ImageModelId.FluxInpaint => ["auto"],
        _ => StandardAspects
    };

    /// <summary>
    /// For KIE.ai a contract with at least one aspect ratio replaces the list; a missing contract
    /// or an empty list falls back to the model's default, which fal.ai always uses.
    /// </summary>
    public static IReadOnlyList<string> Aspects(AIProvider provider, ImageModelId model) =>
        provider == AIProvider.Kie && KieModelContract.Get(model) is { AspectRatios.Length: > 0 } contract ? contract.AspectRatios : Aspects(model);

    /// <summary>
    /// A model with no special arm offers only "auto".
    /// </summary>
    public static IReadOnlyList<string> Qualities(ImageModelId model) => model switch
    {
        _ when IsGpt(model) => ["auto", "low", "medium", "high"],
        ImageModelId.GrokImagine2 => ["low", "high"],
        // Seedream 5.5 carries its background mode and MiniMax H3 its reasoning level here.
        ImageModelId.Seedream55 or ImageModelId.Seedream55Layerize => ["auto", "opaque", "transparent"],
        ImageModelId.MinimaxH3Image or ImageModelId.MinimaxH3ImageHighspeed => ["medium", "high"],
        _ => ["auto"]
    };

    /// <summary>
    /// KIE.ai uses the contract's "qualities" list when it is non-empty; otherwise the
    /// provider-independent list applies.
    /// </summary>
    public static IReadOnlyList<string> Qualities(AIProvider provider, ImageModelId model) =>
        provider == AIProvider.Kie && KieModelContract.Get(model)?.StringListField("qualities") is { Length: > 0 } qualities
            ? qualities
            : Qualities(model);

    /// <summary>
    /// Resolutions depend on provider, model and, for the IsGpt models, the chosen aspect.
    /// </summary>
    public static IReadOnlyList<string> Resolutions(AIProvider provider, ImageModelId model, string aspect)
    {
        // A KIE.ai contract's resolutions win regardless of aspect, so the aspect is ignored on
        // that path.
        if (provider == AIProvider.Kie && KieModelContract.Get(model) is { Resolutions.Length: > 0 } contract) return contract.Resolutions;
        // Each listed GPT aspect gets a standard and a doubled size, for example "16:9" gives
        // 1920x1088 and 3840x2160; "auto" or any other ratio gets "auto" plus the three base
        // sizes.
        if (IsGpt(model)) return aspect switch
        {
            "1:1" => ["1024x1024", "2048x2048"],
            "3:2" => ["1536x1024", "3072x2048"],
            "2:3" => ["1024x1536", "2048x3072"],
            "16:9" => ["1920x1088", "3840x2160"],
            "9:16" => ["1088x1920", "2160x3840"],
            _ => ["auto", "1024x1024", "1536x1024", "1024x1536"]
        };
        // ModernImageContract is checked before the explicit ids, so a model it contains uses its
        // list even if an arm below names the same model; a model in no arm gets only "1K".
        return model switch
        {
            _ when ModernImageContract.Contains(model) => ModernImageContract.Resolutions(model),
            ImageModelId.NanoBanana21 => NanoBanana21Contract.Resolutions,
            ImageModelId.NanoBananaLite or ImageModelId.FluxInpaint => ["1K"],
            ImageModelId.NanoBanana2 => ["0.5K", "1K", "2K", "4K"],
            ImageModelId.NanoBananaPro => ["1K", "2K", "4K"],
            ImageModelId.GrokImagine => ["1k", "2k"],
            ImageModelId.GrokImagine2 or ImageModelId.Flux2MaxEdit or ImageModelId.Seedream5Pro => ["1K", "2K"],
            ImageModelId.Seedream5Lite or ImageModelId.Seedream5Flash => ["2K", "3K", "4K"],
            ImageModelId.Seedream45 => ["2K", "4K"],
            ImageModelId.TopazImageEnhance => ["1x", "2x", "4x"],
            _ => ["1K"]
        };
    }

    /// <summary>
    /// Every model offers PNG and JPEG; only Flux3Klein adds WEBP.
    /// </summary>
    public static IReadOnlyList<string> OutputFormats(AIProvider provider, ImageModelId model) =>
        model == ImageModelId.Flux3Klein ? ["PNG", "JPEG", "WEBP"] : ["PNG", "JPEG"];
}
