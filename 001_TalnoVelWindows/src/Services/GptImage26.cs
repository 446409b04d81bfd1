/*
 * Classifies the GPT Image 2.6 model variants, and checks and prices their requests for two
 * providers. For Fal, ValidateFal enforces the catalog's limits and EstimateFal turns an output
 * token estimate into dollars. For KIE, KieTariff gathers per-million-token credit rates from
 * supplied records or from the contract's verified metadata. EstimateKie combines those rates with
 * the contract's size table, sharing OutputTokens with the Fal path.
 */
using System.Text.Json;
using TalnoVel.Windows.Models;

namespace TalnoVel.Windows.Services;

public static class GptImage26
{
    public static bool IsGptImage26Premium(this ImageModelId model)
        => model is ImageModelId.GptImage26Fast or ImageModelId.GptImage26;

    public static bool IsGptImage26(this ImageModelId model)
        => model.IsGptImage26Premium() || model == ImageModelId.GptImage26Economy;

    public static bool HasFalGptQualityTiers(this ImageModelId model)
        => model.IsGptImage26Premium()
            || model is ImageModelId.GptImage25 or ImageModelId.GptImage25Edit;

    public static void ValidateFal(ImageGenerationOptions options)
    {
        if (!options.Model.IsGptImage26Premium())
            throw new ArgumentException("GPT Image 2.6 Economy requires KIE.ai.");
        // Prompts are counted in Unicode scalar values. A whitespace-only prompt fails, and 32,000
        // runes is the maximum.
        if (string.IsNullOrWhiteSpace(options.Prompt)
            || options.Prompt.EnumerateRunes().Count() > 32_000)
            throw new ArgumentException("GPT Image 2.6 requires a prompt of 1–32000 characters.");
        if (options.ImageCount is < 1 or > 10 || options.ReferenceDataUris.Count > 16)
            throw new ArgumentException("GPT Image 2.6 accepts 1–10 images and up to 16 references.");
        var resolutions = ImageOptionCatalog.Resolutions(
            AIProvider.Fal, options.Model, options.AspectRatio);
        // The resolution must be in the catalog list for Fal with this model and aspect ratio. The
        // quality is matched case-insensitively, and the format must be png, jpg or jpeg in any
        // case.
        if (!resolutions.Contains(options.Resolution)
            || !ImageOptionCatalog.Qualities(options.Model)
                .Contains(options.Quality, StringComparer.OrdinalIgnoreCase)
            || options.OutputFormat.ToLowerInvariant() is not ("png" or "jpg" or "jpeg"))
            throw new ArgumentException(
                "Choose a supported GPT Image 2.6 size, quality and still format.");
    }

    public static GenerationCostEstimate EstimateFal(ImageGenerationOptions options)
    {
        var dimensions = options.Resolution.Split('x');
        var width = 1920;
        var height = 1088;
        // An unparsable resolution, or a side outside 1 to 3840, falls back to 1920x1088.
        if (dimensions.Length == 2 && int.TryParse(dimensions[0], out var w)
            && int.TryParse(dimensions[1], out var h) && w is > 0 and <= 3840
            && h is > 0 and <= 3840)
        {
            (width, height) = (w, h);
        }

        // Output tokens cost 30 per million. The total is rounded up to four decimals before the
        // per-image share is taken.
        var output = OutputTokens(width, height, options.Quality) * 30d / 1_000_000;
        var input = GptImage25Pricing.EstimatedInputPerImage(
            options.Prompt, options.ReferenceDataUris.Count);
        var count = Math.Max(1, options.ImageCount);
        var total = Math.Ceiling((output + input) * count * 10_000d) / 10_000d;
        return new(total / count, total, "USD",
            "image + estimated input tokens", false, false);
    }

    private static double OutputTokens(int width, int height, string quality)
    {
        var (maximum, multiplier) = quality.ToLowerInvariant() switch
        {
            "low" => (16, 4.2), "medium" => (24, 3.3), "xhigh" => (64, 1d),
            "max" => (96, 1d), _ => (48, 1d),
        };
        // Unknown qualities use the (48, 1) tier. The short side is scaled onto the tier's
        // maximum: for 1920x1088, 48 × 1088 / 1920 = 27.2, which rounds to 27.
        var minimumDimension = Math.Round(
            maximum * (double)Math.Min(width, height)
            / Math.Max(width, height), MidpointRounding.ToEven);
        // Continuing, ceil(48 × 27 × (2,000,000 + 2,088,960) / 4,000,000) = ceil(1324.82) = 1325
        // tokens, times 1. At low, 1024x1024 gives ceil(195.11) = 196, times 4.2 = 823.2, rounded
        // to 823.
        return Math.Round(
            Math.Ceiling(maximum * minimumDimension
                * (2_000_000 + width * height) / 4_000_000d) * multiplier,
            MidpointRounding.AwayFromZero);
    }

    public static GenerationCostEstimate? EstimateKie(
        ImageGenerationOptions options,
        IReadOnlyList<KiePricingRecord>? records = null)
    {
        var contract = KieModelContract.Get(options.Model);
        var tariff = KieTariff(options.Model, records);
        // Any missing piece yields null rather than a partial estimate: no contract, no tariff or
        // input rates, or no static size list for the chosen aspect ratio.
        if (contract is null
            || tariff?.InputCreditsPerMillionTokens is not double inputRate
            || tariff.ImageInputCreditsPerMillionTokens is not double imageInputRate
            || !contract.Fields.TryGetValue("staticImageSizes", out var staticSizes)
            || !staticSizes.TryGetProperty(options.AspectRatio, out var sizeValues))
            return null;
        // The resolution's position in the contract's list selects the pixel size from the aspect
        // ratio's array, so both lists must share one order.
        var resolutionIndex = Array.IndexOf(contract.Resolutions, options.Resolution);
        var quality = options.Quality.ToLowerInvariant() == "auto"
            ? "medium" : options.Quality.ToLowerInvariant();
        if (resolutionIndex < 0
            || resolutionIndex >= sizeValues.GetArrayLength()
            || !contract.StringListField("qualities").Contains(quality))
            return null;
        var size = sizeValues[resolutionIndex].GetString()?.Split('x');
        if (size?.Length != 2 || !int.TryParse(size[0], out var width)
            || !int.TryParse(size[1], out var height))
            return null;
        // Auto quality is priced as medium. Text tokens here count runes, one per three rounded
        // up, and each reference adds 2,000 times the image input rate.
        var textTokens = Math.Ceiling(
            options.Prompt.EnumerateRunes().Count() / 3d);
        var credits = (OutputTokens(width, height, quality)
            * tariff.CreditsPerUnit + textTokens * inputRate
            + options.ReferenceDataUris.Count * 2_000 * imageInputRate)
            / 1_000_000d;
        // The first value is per image, and the second multiplies it by the image count, at least
        // 1. The fifth argument is true only when a non-empty record list was passed.
        return new(credits, credits * Math.Max(1, options.ImageCount),
            "KIE", "image", records?.Count > 0, false);
    }

    public static KieTariff? KieTariff(
        ImageModelId model,
        IReadOnlyList<KiePricingRecord>? records = null)
    {
        // Only premium variants get a tariff, and only when their contract has a pricingQuery
        // family and verifiedPricingMetadata with an imageTokenPricing object.
        if (!model.IsGptImage26Premium()
            || KieModelContract.Get(model)?.StringField("pricingQuery")
                is not string family
            || KieModelContract.Get(model)?.Fields
                .TryGetValue("verifiedPricingMetadata", out var metadata) != true
            || !metadata.TryGetProperty("imageTokenPricing",
                out var fallback))
        {
            return null;
        }

        double? Rate(string component)
        {
            // A record must match this label apart from case, for example the family plus ",
            // text-to-image / image-to-image, Image Output". It must also have the unit per
            // million tokens and a positive finite price. The first match wins; otherwise the
            // component's positive number in imageTokenPricing is used.
            var label = family + ", text-to-image / image-to-image, " + component;
            var row = records?.FirstOrDefault(r =>
                r.ModelDescription.Equals(
                    label, StringComparison.OrdinalIgnoreCase)
                && r.CreditUnit.Equals(
                    "per million tokens", StringComparison.OrdinalIgnoreCase)
                && double.IsFinite(r.CreditPrice)
                && r.CreditPrice > 0);
            if (row is not null)
                return row.CreditPrice;
            return fallback.TryGetProperty(component, out var value)
                && value.TryGetDouble(out var rate) && rate > 0
                ? rate : null;
        }

        // All three rates are required. If any is missing, there is no tariff at all.
        return Rate("Image Output") is not double outputRate
            || Rate("Text Input") is not double textInputRate
            || Rate("Image Input") is not double imageInputRate
                ? null
                : new(outputRate, "1M image output tokens",
                    textInputRate, imageInputRate);
    }
}
