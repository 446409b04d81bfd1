/*
 * Turns the verified pricing rules stored in a model definition's "verifiedPricing" JSON field
 * into credit estimates and per-unit tariffs for image, video and audio generation, and picks live
 * pricing records that agree with those rules. Each public entry looks up the model definition and
 * derives the endpoint and mode the request will use. It then filters rules through Matches and,
 * where it orders them, prefers the one ranked highest by Specificity. Estimates multiply the rule
 * price by a quantity taken from the billing unit, and input-image rules add a surcharge on top.
 * Unknown models, unmatched rules, unknown billing units and unusable quantities give null rather
 * than a guessed price.
 */
using System.Text.Json;
using TalnoVel.Windows.Models;

namespace TalnoVel.Windows.Services;

public static partial class KieVerifiedPricing
{
    /// <summary>
    /// Property names bind regardless of letter case, so rule keys in any casing fill the
    /// KieVerifiedPrice properties.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Gives an empty list when the model is null, has no "verifiedPricing" field, or that field is
    /// not a JSON array. The array is deserialized again on every call.
    /// </summary>
    public static IReadOnlyList<KieVerifiedPrice> Rules(KieModelDefinition? model)
    {
        if (model?.Fields.TryGetValue("verifiedPricing", out var rules) != true || rules.ValueKind != JsonValueKind.Array)
        {
            return [];
        }

        return JsonSerializer.Deserialize<KieVerifiedPrice[]>(rules, JsonOptions) ?? [];
    }

    /// <summary>
    /// True only when "verifiedPricingMetadata" exists and its "pricingStatus" is exactly the
    /// string "unavailable".
    /// </summary>
    public static bool PricingUnavailable(KieModelDefinition? model) =>
        model?.Fields.TryGetValue("verifiedPricingMetadata", out var metadata) == true
        && metadata.TryGetProperty("pricingStatus", out var status)
        && status.GetString() == "unavailable";

    /// <summary>
    /// An unknown model falls back to the enum name as its label. Otherwise this derives the same
    /// endpoint that VideoRules filters on, so live lookups and rule matching use one key.
    /// </summary>
    public static string VideoEndpointForPricing(VideoGenerationOptions options)
    {
        var model = KieModelContract.Get(options.Model);
        if (model is null)
        {
            return options.Model.ToString();
        }

        return VideoEndpoint(options, model, VideoMode(options, model));
    }

    /// <summary>
    /// Topaz enhance is priced by output size tier rather than by endpoint rules. The image count
    /// is clamped to at least one.
    /// </summary>
    public static GenerationCostEstimate Image(ImageGenerationOptions options)
    {
        if (options.Model == ImageModelId.TopazImageEnhance)
        {
            var tier = TopazOutputTier(options);
            if (tier is null)
            {
                return null;
            }

            // Only current, per-image rules whose Resolution equals the tier qualify. No endpoint
            // or mode check is made here.
            var topaz = Rules(KieModelContract.Get(options.Model)).FirstOrDefault(x =>
                x.Resolution == tier && x.BillingUnit == "image" && IsCurrent(x));
            return topaz is null ? null : Estimate(topaz, Math.Max(1, options.ImageCount), "image");
        }

        // The endpoint depends on whether reference images are present. The same flag selects
        // "image" or "text" mode in ImageRules.
        var endpoint = ProviderModelCatalog.ImageEndpoint(AIProvider.Kie, options.Model, options.ReferenceDataUris.Count > 0);
        var selected = ImageRules(
                KieModelContract.Get(options.Model),
                endpoint,
                options.Resolution,
                options.ReferenceDataUris.Count > 0,
                options.Quality)
            .OrderByDescending(Specificity)
            .FirstOrDefault();
        if (selected is null)
        {
            return null;
        }

        // Per-image prices go through ImageEstimate to add reference charges, and per-request
        // prices count once. Any other unit is left unpriced.
        return selected.BillingUnit switch
        {
            "image" => ImageEstimate(options, selected, endpoint),
            "request" => Estimate(selected, 1, "request"),
            _ => null
        };
    }

    private static GenerationCostEstimate ImageEstimate(ImageGenerationOptions options, KieVerifiedPrice selected, string endpoint)
    {
        var estimate = Estimate(selected, Math.Max(1, options.ImageCount), "image");
        // Each current inputImage rule for this endpoint charges for references beyond its
        // FreeImageCount, once per output image. Example: 3 references, FreeImageCount 1, price 2
        // and ImageCount 4 add (3 - 1) * 2 * 4 = 16 credits.
        var references = Rules(KieModelContract.Get(options.Model)).Where(rule =>
                rule.Component == "inputImage" && rule.ModelIDs.Contains(endpoint) && IsCurrent(rule))
            .Sum(rule => Math.Max(0, options.ReferenceDataUris.Count - (rule.FreeImageCount ?? 0)) *
                rule.CreditPrice * Math.Max(1, options.ImageCount));
        // Without a surcharge the plain per-image estimate and its "image" unit are kept.
        return references == 0 ? estimate : estimate with { Total = estimate.Total + references, Unit = "image + reference images" };
    }

    public static string TopazOutputTier(ImageGenerationOptions options)
    {
        // Accepts forms such as "2", "2x" or " 4X ". Only the 1, 2 and 4 multipliers pass, and
        // both source dimensions must be positive.
        var requested = options.Resolution.Trim().TrimEnd('x', 'X');
        if (requested is not ("1" or "2" or "4") || options.SourceWidth is not > 0 || options.SourceHeight is not > 0)
        {
            return null;
        }

        // The long edge is multiplied as long to avoid int overflow. Example: a 1500x1000 source
        // at 2x gives 3000, so "4K". At 4x it gives 6000, which has no tier, so null.
        var outputLongEdge = (long)Math.Max(options.SourceWidth.Value, options.SourceHeight.Value) * int.Parse(requested);
        return outputLongEdge switch
        {
            <= 2048 => "2K",
            <= 4096 => "4K",
            _ => null
        };
    }

    /// <summary>
    /// Expired rules are included here so a live record can still be paired with them. SelectLive
    /// decides expiry from the record's fetch time.
    /// </summary>
    public static FalPricingInfo SelectImagePricing(KieModelDefinition model, string endpoint, string resolution, bool hasReferences, string quality, IReadOnlyList<KiePricingRecord> records) =>
        SelectLive(ImageRules(model, endpoint, resolution, hasReferences, quality, true), records, endpoint);

    private static IEnumerable<KieVerifiedPrice> ImageRules(KieModelDefinition model, string endpoint, string resolution, bool hasReferences, string quality, bool includeExpired = false)
    {
        // Seedream keys ignore the caller's quality and derive it from resolution. For
        // seedream5Lite, 4K gives ultra, 3K gives high and anything else gives basic.
        quality = model?.Key switch
        {
            "seedream45" => resolution == "4K" ? "high" : "basic",
            "seedream5Lite" => resolution == "4K" ? "ultra" : resolution == "3K" ? "high" : "basic",
            _ => quality
        };
        // A null Component leaves out add-on rules such as inputImage. Native audio and video are
        // passed as false and duration as null, so rules that require native audio, a video input
        // or a fixed duration never match images.
        return Rules(model).Where(rule => rule.Component is null &&
            Matches(rule, endpoint, hasReferences ? "image" : "text", resolution, false, false, null, quality, includeExpired));
    }

    public static GenerationCostEstimate Video(VideoGenerationOptions options, double inputDuration)
    {
        var model = KieModelContract.Get(options.Model);
        if (model is null)
        {
            return null;
        }

        // The whole filtered set is kept so its inputImage add-ons can be priced later. The base
        // price comes from the most specific rule without a component.
        var rules = VideoRules(options, model).OrderByDescending(Specificity).ToArray();
        var selected = rules.FirstOrDefault(rule => rule.Component is null);
        if (selected is null)
        {
            return null;
        }

        // Example with Duration 5 and a 12 s input: inputPlusOutputSecond gives 17, and the
        // minimum-double unit gives max(10, 17) = 17. With a 3 s input the minimum-double unit
        // gives max(10, 8) = 10. An input-priced unit without a known input duration gives NaN.
        var quantity = selected.BillingUnit switch
        {
            "outputSecond" => options.Duration,
            "inputPlusOutputSecond" => options.Duration + Math.Max(0, inputDuration),
            "inputPlusOutputMinimumDoubleSecond" => Math.Max(options.Duration * 2, options.Duration + Math.Max(0, inputDuration)),
            "sourceVideoSecond" or "audioSecond" => inputDuration > 0 ? inputDuration : double.NaN,
            "audioSecondRoundedUp" => inputDuration > 0 ? Math.Ceiling(inputDuration) : double.NaN,
            "request" => 1,
            _ => double.NaN
        };
        if (options.Model == VideoModelId.KlingO3Edit)
        {
            // Kling O3 video edit is billed by source duration;
            // never fall back to a user-specified requested length.
            quantity = inputDuration > 0 ? inputDuration : double.NaN;
        }
        if (Release262Video.IsKieOmni(options.Model) && (options.SourceVideoUrl is not null ||
            options.ReferenceVideoUrls?.Count > 0))
        {
            // Omni edits with source or reference video are billed by the input video duration;
            // never quote a custom-length edit from the requested duration alone.
            quantity = inputDuration > 0 ? inputDuration : double.NaN;
        }
        // NaN from unknown units or missing input durations, along with zero or negative
        // quantities, all end here as null.
        if (!double.IsFinite(quantity) || quantity <= 0)
        {
            return null;
        }

        // Request-billed rules are labelled per video, and the others per second.
        var estimate = Estimate(selected, quantity, selected.BillingUnit == "request" ? "video" : "second");
        // Reference images and elements that carry an image both count as image inputs. Each
        // image-priced inputImage rule charges once per input beyond its free allowance. Example:
        // 4 inputs, 2 free, price 3 adds 6 credits.
        var imageInputs = (options.ReferenceImageDataUris?.Count ?? 0) +
            (options.Elements?.Count(element => element.ImageDataUri is not null) ?? 0);
        var references = rules.Where(item => item.Component == "inputImage" && item.BillingUnit == "image")
            .Sum(item => Math.Max(0, imageInputs - (item.FreeImageCount ?? 0)) * item.CreditPrice);
        return references == 0 ? estimate : estimate with { Total = estimate.Total + references, Unit = "second + image input" };
    }

    public static FalPricingInfo SelectVideoPricing(VideoGenerationOptions options, IReadOnlyList<KiePricingRecord> records)
    {
        var model = KieModelContract.Get(options.Model);
        // Only rules without a component are offered, including expired ones, and the request's
        // pricing endpoint labels the result.
        return model is null ? null : SelectLive(VideoRules(options, model, includeExpired: true).Where(rule => rule.Component is null),
            records, VideoEndpointForPricing(options));
    }

    public static KieTariff VideoTariff(VideoGenerationOptions options)
    {
        var model = KieModelContract.Get(options.Model);
        // Only current rules are considered, and the first component-less match is used without
        // Specificity ordering. tariffOnly makes KlingO3Edit count as having video input, so its
        // rule matches before any source is attached.
        var rule = model is null ? null : VideoRules(options, model, tariffOnly: true)
            .FirstOrDefault(item => item.Component is null);
        // A tariff is returned only for the three per-second units. Anything else gives null.
        return rule is { BillingUnit: "outputSecond" or "inputPlusOutputSecond" or "sourceVideoSecond" }
            ? new(rule.CreditPrice, "second") : null;
    }

    private static IEnumerable<KieVerifiedPrice> VideoRules(VideoGenerationOptions options, KieModelDefinition model, bool tariffOnly = false, bool includeExpired = false)
    {
        // Kling 3.0 omni requests whose elements carry video but that have no source or reference
        // video have no priced combination, so no rule is returned.
        if (model.ModelID.StartsWith("kling-3.0-omni/", StringComparison.Ordinal) &&
            (options.Elements?.Any(element => element.VideoUrl is not null) == true) &&
            options.SourceVideoUrl is null && options.ReferenceVideoUrls is not { Count: > 0 })
        {
            return [];
        }
        var mode = VideoMode(options, model);
        var endpoint = VideoEndpoint(options, model, mode);
        // Video input is inferred from the edit model itself, a source video, reference videos or
        // any element with a video URL.
        var hasVideo = options.Model == VideoModelId.GeminiOmniFlashEdit || options.SourceVideoUrl is not null ||
            options.ReferenceVideoUrls is { Count: > 0 } ||
            options.Elements?.Any(element => element.VideoUrl is not null) == true ||
            (tariffOnly && options.Model == VideoModelId.KlingO3Edit);
        // Kling omni reference-to-video with a source or reference video is matched as if native
        // audio were off, whatever the option says.
        var nativeAudio = endpoint == "kling-3.0-omni/reference-to-video" &&
            (options.SourceVideoUrl is not null || options.ReferenceVideoUrls is { Count: > 0 }) ? false : options.NativeAudio;
        return Rules(model).Where(rule => Matches(
            rule, endpoint, mode, options.Resolution, nativeAudio, hasVideo, options.Duration, null, includeExpired));
    }

    private static FalPricingInfo SelectLive(IEnumerable<KieVerifiedPrice> rules, IReadOnlyList<KiePricingRecord> records, string endpoint)
    {
        // Only the group with the highest Specificity is searched. Lower groups are never
        // consulted, even when none of the top group's rules find a record.
        var selected = rules.GroupBy(Specificity)
            .MaxBy(group => group.Key);
        if (selected is not null)
        {
            foreach (var rule in selected)
            {
                if (string.IsNullOrWhiteSpace(rule.ModelDescription))
                {
                    continue;
                }
                // A record must have a positive finite price, a description equal to the rule's
                // after normalising, and a matching unit if the rule names one. A rule past
                // ValidUntil still pairs with a record fetched at or after that moment.
                var record = records.FirstOrDefault(item => double.IsFinite(item.CreditPrice) && item.CreditPrice > 0 &&
                    (rule.ValidUntil is not { } validUntil ||
                        DateTimeOffset.UtcNow < validUntil || (item.FetchedAt is { } fetchedAt && fetchedAt >= validUntil)) &&
                    Normalize(item.ModelDescription) == Normalize(rule.ModelDescription) &&
                    (string.IsNullOrWhiteSpace(rule.CreditUnit) || Normalize(item.CreditUnit) == Normalize(rule.CreditUnit)));
                if (record is not null)
                {
                    return new(endpoint, record.CreditPrice, record.CreditUnit, "KIE");
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Whitespace runs collapse to single spaces and the text is lower-cased, so " Per  Second "
    /// becomes "per second".
    /// </summary>
    private static string Normalize(string text) => string.Join(" ", text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)).ToLowerInvariant();

    public static GenerationCostEstimate Audio(AudioGenerationOptions options)
    {
        var model = KieModelContract.Get(options.Model);
        if (model is null)
        {
            return null;
        }

        if (options.Model is AudioModelId.Gemini31FlashTts or AudioModelId.Gemini38FlashTts or AudioModelId.Gemini38FlashLiteTts)
        {
            return null; // Speech tokens are known only after a call; never synthesise per-character.
        }

        // Audio rules are matched against the model's own ID in text mode, with no resolution,
        // quality or duration.
        var selected = Rules(model)
            .FirstOrDefault(rule => rule.Component is null && Matches(rule, model.ModelID, "text", null, false, false, null, null));
        if (selected is null)
        {
            return null;
        }
        // Runes are counted after trimming, so an emoji stored as a surrogate pair counts as one
        // character, and whitespace-only text gives null.
        var characters = options.Text.Trim().EnumerateRunes().Count();
        if (characters == 0)
        {
            return null;
        }

        // Example: 2500 characters under thousandCharacters gives a quantity of 2.5, billed at the
        // rule price times 2.5.
        return selected.BillingUnit switch
        {
            "thousandCharacters" => Estimate(selected, characters / 1000.0, "1K characters"),
            "character" => Estimate(selected, characters, "character"),
            "request" => Estimate(selected, 1, "request"),
            _ => null
        };
    }

    public static KieTariff AudioTariff(AudioGenerationOptions options)
    {
        var model = KieModelContract.Get(options.Model);
        if (model is null)
        {
            return null;
        }

        if (options.Model is AudioModelId.Gemini31FlashTts or AudioModelId.Gemini38FlashTts or AudioModelId.Gemini38FlashLiteTts)
        {
            // Credits per 1M speech tokens multiplied by output tokens per 60 s of
            // speech give credits per minute. The input-token price is passed on
            // separately for pricing a typed transcript.
            if (!model.Fields.TryGetValue("verifiedPricingMetadata", out var metadata) ||
                !metadata.TryGetProperty("speechTokenPricing", out var pricing) ||
                !pricing.TryGetProperty("modelID", out var modelId) || modelId.GetString() != model.ModelID ||
                !pricing.TryGetProperty("outputCreditsPerMillionAudioTokens", out var output) ||
                !output.TryGetDouble(out var creditsPerMillionTokens) ||
                !pricing.TryGetProperty("outputAudioTokensPerSecond", out var tokenRate) ||
                !tokenRate.TryGetDouble(out var tokensPerSecond) ||
                !pricing.TryGetProperty("inputCreditsPerMillionTokens", out var input) ||
                !input.TryGetDouble(out var inputCreditsPerMillionTokens) ||
                !double.IsFinite(creditsPerMillionTokens) || creditsPerMillionTokens <= 0 ||
                !double.IsFinite(tokensPerSecond) || tokensPerSecond <= 0 ||
                !double.IsFinite(inputCreditsPerMillionTokens) || inputCreditsPerMillionTokens <= 0)
            {
                return null;
            }

            // Example: 20 credits per million tokens at 25 tokens per second gives 20 * 25 * 60 /
            // 1,000,000 = 0.03 credits per minute.
            return new(creditsPerMillionTokens * tokensPerSecond * 60 / 1_000_000, "minute",
                inputCreditsPerMillionTokens);
        }

        var selected = Rules(model)
            .FirstOrDefault(rule => rule.Component is null && Matches(rule, model.ModelID, "text", null, false, false, null, null));
        // Only thousand-character rules produce a tariff for the other audio models.
        return selected?.BillingUnit == "thousandCharacters" ? new(selected.CreditPrice, "1K characters") : null;
    }

    /// <summary>
    /// The unit price is reported alongside a total equal to that price times the quantity, tagged
    /// with the "KIE" source.
    /// </summary>
    private static GenerationCostEstimate Estimate(KieVerifiedPrice rule, double quantity, string unit) =>
        new(rule.CreditPrice, rule.CreditPrice * quantity, "KIE", unit, false, false);

    /// <summary>
    /// A rule qualifies only if it is current (unless expired rules are allowed), has a positive
    /// finite price, a source and a verification stamp, lists the endpoint exactly and has the same
    /// mode. Optional rule attributes left null match anything, and set ones must equal the
    /// request.
    /// </summary>
    private static bool Matches(KieVerifiedPrice rule, string endpoint, string mode, string? resolution, bool nativeAudio,
        bool hasVideo, int? duration, string? quality, bool includeExpired = false) =>
        (includeExpired || IsCurrent(rule))
        && rule is { CreditPrice: > 0 and not double.NaN and not double.PositiveInfinity }
        && !string.IsNullOrWhiteSpace(rule.Source)
        && !string.IsNullOrWhiteSpace(rule.VerifiedAt)
        && Array.Exists(rule.ModelIDs, value => string.Equals(value, endpoint, StringComparison.Ordinal)) && rule.Mode == mode
        && (rule.Resolution is null || rule.Resolution.Equals(resolution, StringComparison.OrdinalIgnoreCase))
        && (rule.NativeAudio is null || rule.NativeAudio == nativeAudio)
        && (rule.HasVideoInput is null || rule.HasVideoInput == hasVideo)
        && (rule.DurationSeconds is null || rule.DurationSeconds == duration)
        && (rule.Quality is null || rule.Quality.Equals(quality, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// ValidUntil is exclusive, and a rule without it is always current. now defaults to the
    /// current UTC time.
    /// </summary>
    public static bool IsCurrent(KieVerifiedPrice rule, DateTimeOffset? now = null) =>
        rule.ValidUntil is not { } validUntil || (now ?? DateTimeOffset.UtcNow) < validUntil;

    /// <summary>
    /// Named models are checked first, then model IDs that mark transformations, then start or end
    /// images. A request with no references, elements or source on a non-reference endpoint is
    /// text, and everything else is reference. The order matters: an "upscale" ID is a
    /// transformation even when a start image is given.
    /// </summary>
    private static string VideoMode(VideoGenerationOptions options, KieModelDefinition model) => options.Model switch
    {
        VideoModelId.Pixverse6MaxImage or VideoModelId.Grok15Keyframes => "image",
        VideoModelId.Pixverse6MaxText => "text",
        VideoModelId.GeminiOmniFlashEdit => "transformation",
        VideoModelId.GeminiOmniFlashReference => "reference",
        VideoModelId.GeminiOmniFlashImage => "image",
        var wan when Wan3Contract.Mode(wan) is { } wanMode => wanMode == "frames" ? "image" :
            wanMode == "references" ? "reference" : "text",
        VideoModelId.ViduQ4Image => "image",
        VideoModelId.ViduQ4References => "reference",
        VideoModelId.Seedance20FastImage or VideoModelId.Seedance20StandardImage => "image",
        VideoModelId.Seedance20FastEdit or VideoModelId.Seedance20StandardEdit or VideoModelId.Seedance20Reference or VideoModelId.Seedance25Edit => "reference",
        VideoModelId.Seedance25 => options.StartImageDataUri is null && options.EndImageDataUri is null ? "text" : "image",
        VideoModelId.KlingO3Edit => "transformation",
        _ when model.ModelID.Contains("upscale") || model.ModelID.Contains("videoedit") || model.ModelID.Contains("video-to-video") || model.ModelID.Contains("aleph") => "transformation",
        _ when options.StartImageDataUri is not null || options.EndImageDataUri is not null => "image",
        _ when options.ReferenceImageDataUris is not { Count: > 0 } && options.ReferenceVideoUrls is not { Count: > 0 } && options.ReferenceAudioUrls is not { Count: > 0 } &&
              options.Elements is not { Count: > 0 } && options.SourceVideoUrl is null && !model.ModelID.Contains("reference-to-video") &&
              !model.ModelID.EndsWith("r2v", StringComparison.Ordinal) => "text",
        _ => "reference"
    };

    private static string VideoEndpoint(VideoGenerationOptions options, KieModelDefinition model, string mode)
    {
        if (options.Model == VideoModelId.KlingO3Edit)
        {
            return "kling-3.0-omni/transformation";
        }

        // For these prefixes the last path segment is rebuilt from the mode. Example:
        // "kling-3.0-omni/text-to-video" in image mode becomes "kling-3.0-omni/image-to-video".
        if ((model.ModelID.StartsWith("kling-3.0-omni/", StringComparison.Ordinal) ||
             model.ModelID.StartsWith("minimax-h3/", StringComparison.Ordinal)) &&
            model.ModelID.LastIndexOf('/') is var separator && separator >= 0)
        {
            return $"{model.ModelID[..separator]}/{mode}-to-video";
        }

        // A text-to-video ID switches to its image-to-video twin only when the "variantInputKeys"
        // object lists that twin. Otherwise the model ID is kept.
        if (mode == "image" && model.ModelID.Contains("text-to-video"))
        {
            var imageEndpoint = model.ModelID.Replace("text-to-video", "image-to-video", StringComparison.Ordinal);
            if (model.Fields.TryGetValue("variantInputKeys", out var variants) &&
                variants.ValueKind == JsonValueKind.Object && variants.TryGetProperty(imageEndpoint, out _))
            {
                return imageEndpoint;
            }
        }
        return model.ModelID;
    }
}
