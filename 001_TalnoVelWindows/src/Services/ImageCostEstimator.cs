/*
 * Chooses a per-image cost and a total cost for one generation request, branching on the model.
 * Some models are handed to their own contract types. Several are priced here from fixed rates or
 * pricing tables. The rest use the live price when given, or the catalog's fallback price scaled
 * by resolution. Null means no estimate, and the order of checks decides which branch a model
 * reaches.
 */
using TalnoVel.Windows.Models;

namespace TalnoVel.Windows.Services;

public static class ImageCostEstimator
{
    public static GenerationCostEstimate? Estimate(ImageGenerationOptions options, FalPricingInfo? livePricing)
    {
        // These delegating checks run before the catalog lookup, so the models they match never
        // reach the generic pricing at the end.
        if (ModernImageContract.Contains(options.Model)) return ModernImageContract.Estimate(options);
        if (GptImage26.IsGptImage26Premium(options.Model)) return GptImage26.EstimateFal(options);
        if (options.Model == ImageModelId.GptImage26Economy) return null;
        if (options.Model == ImageModelId.NanoBanana21) return NanoBanana21Contract.Estimate(options);
        var definition = ImageModelCatalog.Get(options.Model);
        // Nano Banana Lite is estimated only when live pricing is per image and not per token;
        // passing this check means livePricing is non-null further down.
        if (options.Model == ImageModelId.NanoBananaLite && (livePricing is null || !livePricing.Unit.Contains("image", StringComparison.OrdinalIgnoreCase) || livePricing.Unit.Contains("token", StringComparison.OrdinalIgnoreCase))) return null;
        if (options.Model == ImageModelId.GptImage2)
        {
            var price = GptImage2Pricing.Estimate(options.Resolution, options.Quality);
            // The total caps the count to the range 1 to 4, so a request for 6 images is totalled
            // as 4.
            return new GenerationCostEstimate(price, price * Math.Clamp(options.ImageCount, 1, 4), "USD", "image output (planning; input tokens extra)", false, false);
        }
        if (options.Model == ImageModelId.Seedream5Pro)
        {
            // The first reference image adds nothing and each further one adds 0.0045, so three
            // references add 0.009.
            var price = Seedream5Contract.OutputPrice(options.Resolution, options.AspectRatio) + Math.Max(0, options.ReferenceDataUris.Count - 1) * 0.0045;
            return new GenerationCostEstimate(price, price * Math.Clamp(options.ImageCount, 1, 4), "USD", "image + reference images", false, false);
        }
        if (options.Model == ImageModelId.GrokImagine2)
        {
            // The quality test is case-sensitive, so only exactly "low" gets the lower rate.
            var price = options.Resolution.Equals("1K", StringComparison.OrdinalIgnoreCase) ? (options.Quality == "low" ? 0.04 : 0.06) : (options.Quality == "low" ? 0.06 : 0.08);
            // The reference fee of 0.01 each is added once to the total, not to the per-image
            // price.
            return new GenerationCostEstimate(price, price * Math.Clamp(options.ImageCount, 1, 4) + 0.01 * options.ReferenceDataUris.Count, "USD", "image + request reference fees", false, false);
        }
        if (options.Model == ImageModelId.GrokImagine)
        {
            var price = options.Resolution.Equals("2k", StringComparison.OrdinalIgnoreCase) ? 0.07 : 0.05;
            return new GenerationCostEstimate(price, price * Math.Clamp(options.ImageCount, 1, 4) + 0.01 * options.ReferenceDataUris.Count, "USD", "image + request reference fees", false, false);
        }
        if (options.Model is ImageModelId.GptImage25Flare or ImageModelId.GptImage25Sunburst)
        {
            var total = GptImage25Pricing.Estimate(options.Resolution, options.Quality, options.ImageCount, options.Prompt, options.ReferenceDataUris.Count);
            // The pricing helper returns a total, so the per-image figure divides it by the count,
            // never by less than 1.
            return new GenerationCostEstimate(total / Math.Max(1, options.ImageCount), total, "USD", "image + estimated input tokens", false, false);
        }
        // Lite takes the live price unscaled; other models multiply by the resolution factor.
        var unitPrice = options.Model == ImageModelId.NanoBananaLite
            ? livePricing!.UnitPrice
            : (livePricing?.UnitPrice ?? definition.FallbackUnitPrice) * ResolutionMultiplier(options.Model, options.Resolution);
        var tokenPriced = options.Model == ImageModelId.NanoBananaLite && (livePricing?.Unit.Contains("token", StringComparison.OrdinalIgnoreCase) ?? false);
        var currency = tokenPriced ? "USD" : livePricing?.Currency ?? "USD";
        var unit = tokenPriced ? "image" : livePricing?.Unit ?? "image";
        // The first flag is true only when a live price was supplied.
        return new GenerationCostEstimate(unitPrice, unitPrice * Math.Clamp(options.ImageCount, 1, 4), currency, unit, livePricing is not null && !tokenPriced, false);
    }

    /// <summary>
    /// Resolution matches are case-sensitive. For example, a fallback of 0.10 for Nano Banana 2 at
    /// "2K" becomes 0.15.
    /// </summary>
    private static double ResolutionMultiplier(ImageModelId model, string resolution) => model switch
    {
        ImageModelId.NanoBanana2 => resolution switch { "0.5K" => 0.75, "2K" => 1.5, "4K" => 2d, _ => 1d },
        ImageModelId.NanoBananaPro => resolution == "4K" ? 2 : 1,
        _ => 1d,
    };
}
