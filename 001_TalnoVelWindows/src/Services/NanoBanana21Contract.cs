/*
 * Validates and builds image generation requests for a group of newer image models and estimates
 * their cost, plus a smaller validation and pricing contract for Nano Banana 2.1 on fal. Create
 * checks format, reference count, prompt and image count, rewrites @ImageN references through
 * ProviderPrompt, sizes the output through PixelSize (bounded by Resolutions) and adds
 * model-specific fields, with Layerize on its own branch. The pricing methods share OutputPrice
 * and ReferenceCharge, so Estimate and SeedreamCharge agree on per-image and per-reference
 * amounts.
 */
using System.Text.RegularExpressions;
using TalnoVel.Windows.Models;

namespace TalnoVel.Windows.Services;

public static class ModernImageContract
{
    /// <summary>
    /// Rejects unreadable sizes, proportions beyond 1:16–16:1 and areas over the maximum, then
    /// scales both sides by one factor until the area reaches the minimum, rounding up; larger
    /// images come back unchanged. Example: 300×200 (60,000 px) scales by about 2.09 to 628×419.
    /// </summary>
    public static (int Width, int Height) PreparedLayerizeSize(int width, int height)
    {
        if (width <= 0 || height <= 0)
            throw new ArgumentException("Layerize could not read the source image dimensions.");

        var aspect = (double)width / height;
        if (aspect is < 1.0 / 16.0 or > 16)
            throw new ArgumentException("Layerize supports image proportions from 1:16 to 16:1. Crop the source image before generating.");

        var area = (double)width * height;
        if (area > Seedream55LayerizeMaximumInputPixels)
            throw new ArgumentException("Layerize accepts source images up to 36 megapixels.");

        var scale = Math.Max(1, Math.Sqrt(Seedream55LayerizeMinimumInputPixels / area));
        return ((int)Math.Ceiling(width * scale), (int)Math.Ceiling(height * scale));
    }

    public static string ProviderPrompt(string prompt, ImageModelId model, bool kie)
    {
        var replacement = model switch
        {
            ImageModelId.Krea3 => "<image-$1>",
            ImageModelId.MinimaxH3Image or ImageModelId.MinimaxH3ImageHighspeed => kie ? "<Picture $1>" : "Image $1",
            ImageModelId.Flux3Klein => "image $1",
            _ => null
        };
        // Matches @ImageN case-insensitively where N has no leading zero and no letter, digit or
        // underscore follows, so for Krea 3 "@image2" becomes "<image-2>" while "@Image10x" and
        // "@Image0" stay. Models without a mapping keep the prompt unchanged.
        return replacement is null ? prompt : Regex.Replace(prompt, @"@Image([1-9][0-9]*)(?![A-Za-z0-9_])", replacement, RegexOptions.IgnoreCase);
    }

    public static bool Contains(ImageModelId model) => model is ImageModelId.Seedream55 or ImageModelId.Seedream55Layerize
        or ImageModelId.Flux3Klein or ImageModelId.MinimaxH3Image or ImageModelId.MinimaxH3ImageHighspeed or ImageModelId.Krea3;

    /// <summary>
    /// Unlisted models fall back to 1K and 2K; PixelSize and the Layerize branch of Create reject
    /// any value outside the model's list.
    /// </summary>
    public static IReadOnlyList<string> Resolutions(ImageModelId model) => model switch
    {
        ImageModelId.Flux3Klein => ["1K", "1.5K", "2K", "4K"],
        ImageModelId.MinimaxH3Image or ImageModelId.MinimaxH3ImageHighspeed => ["1K", "2K", "4K"],
        ImageModelId.Seedream55 or ImageModelId.Seedream55Layerize => ["1K", "1.5K", "2K"],
        _ => ["1K", "2K"]
    };

    /// <summary>
    /// Chooses width and height whose product is close to side² for the resolution while keeping
    /// the ratio ("auto" counts as square), floored to multiples of 16 with at least 256 per side.
    /// Example: 2K at 16:9 gives 2720×1536.
    /// </summary>
    public static Dictionary<string, int> PixelSize(ImageModelId model, string resolution, string aspect)
    {
        if (!Resolutions(model).Contains(resolution)) throw new ArgumentException("Choose a supported image resolution.");
        double ratio;
        var parts = aspect.Split(':');
        if (!aspect.Equals("auto", StringComparison.OrdinalIgnoreCase))
        {
            if (parts.Length != 2 || !double.TryParse(parts[0], out var width) ||
                !double.TryParse(parts[1], out var height) || width <= 0 || height <= 0) throw new ArgumentException("Choose a supported image aspect ratio.");
            ratio = width / height;
        }
        else ratio = 1;
        // Minimax accepts only 1:3 to 3:1; other models 1:16 to 16:1.
        var minimum = model is ImageModelId.MinimaxH3Image or ImageModelId.MinimaxH3ImageHighspeed ? 1.0 / 3 : 1.0 / 16;
        var maximum = model is ImageModelId.MinimaxH3Image or ImageModelId.MinimaxH3ImageHighspeed ? 3.0 : 16.0;
        if (ratio < minimum || ratio > maximum) throw new ArgumentException("The aspect ratio is outside this model's supported range.");
        var side = resolution switch { "4K" => 4096, "2K" => 2048, "1.5K" => 1536, _ => 1024 };
        var w = Math.Max(256, (int)Math.Floor(Math.Sqrt((double)side * side * ratio) / 16) * 16);
        var h = Math.Max(256, (int)Math.Floor(Math.Sqrt((double)side * side / ratio) / 16) * 16);
        // Per-model cap on the longer side; when exceeded both sides shrink by one factor and are
        // floored to 16 again. Krea 3 at 2K 16:1 starts at 8192×512 and ends at 3200×256, the
        // short side held at the 256 floor.
        var limit = model == ImageModelId.Krea3 ? 3200 : model == ImageModelId.Flux3Klein ? 4096 : 8192;
        if (Math.Max(w, h) > limit)
        {
            var scale = (double)limit / Math.Max(w, h);
            w = Math.Max(256, (int)Math.Floor(w * scale / 16) * 16);
            h = Math.Max(256, (int)Math.Floor(h * scale / 16) * 16);
        }
        return new Dictionary<string, int> { ["width"] = w, ["height"] = h };
    }

    public static ImageGenerationRequest Create(ImageGenerationOptions options)
    {
        var definition = ImageModelCatalog.Get(options.Model);
        var references = options.ReferenceDataUris.ToArray();
        // "jpg" is accepted in any case and sent as "jpeg".
        var outputFormat = options.OutputFormat.ToLowerInvariant() == "jpg" ? "jpeg" : options.OutputFormat.ToLowerInvariant();
        var formats = options.Model is ImageModelId.Flux3Klein or ImageModelId.MinimaxH3Image or ImageModelId.MinimaxH3ImageHighspeed
            ? new[] { "png", "jpeg", "webp" } : new[] { "png", "jpeg" };
        if (!formats.Contains(outputFormat) || references.Length > definition.MaxReferenceCount)
            throw new ArgumentException("Check the image reference count and output format.");
        // Layerize alone may have an empty prompt; Krea 3's limit counts UTF-16 characters.
        if (options.Model != ImageModelId.Seedream55Layerize && string.IsNullOrWhiteSpace(options.Prompt)) throw new ArgumentException("Write an image prompt.");
        if (options.Model == ImageModelId.Krea3 && options.Prompt.Length > 5000)
            throw new ArgumentException("Krea 3 accepts up to 5,000 prompt characters.");
        var payload = new Dictionary<string, object?> { ["prompt"] = ProviderPrompt(options.Prompt, options.Model, false), ["output_format"] = outputFormat };
        // With references, the edit endpoint is used when the model defines one, otherwise the
        // text endpoint.
        var endpoint = references.Length == 0 ? definition.TextEndpoint : definition.EditEndpoint ?? definition.TextEndpoint;
        if (options.Model == ImageModelId.Seedream55Layerize)
        {
            // Layerize takes exactly one source image, ImageCount is the maximum layer count
            // (2–100), and size is sent as a preset such as "auto_2K" rather than pixels.
            if (references.Length != 1 || options.ImageCount is < 2 or > 100 || !Resolutions(options.Model).Contains(options.Resolution))
                throw new ArgumentException("Layerize requires one image and a maximum of 2–100 output layers.");
            payload["image_url"] = references[0];
            payload["max_images"] = options.ImageCount;
            payload["image_size"] = $"auto_{options.Resolution}";
            payload["enable_text_recognition"] = true;
            return new(definition, endpoint, payload);
        }
        // Other models take 1–4 images and Krea 3 exactly one, which is why num_images is left out
        // for Krea 3.
        if (options.ImageCount is < 1 or > 4 || (options.Model == ImageModelId.Krea3 && options.ImageCount != 1)) throw new ArgumentException("Choose a supported number of output images.");
        payload["image_size"] = PixelSize(options.Model, options.Resolution, options.AspectRatio);
        if (options.Model != ImageModelId.Krea3) payload["num_images"] = options.ImageCount;
        if (references.Length > 0) payload["image_urls"] = references;
        switch (options.Model)
        {
            case ImageModelId.Flux3Klein: payload["enable_prompt_expansion"] = true; break;
            case ImageModelId.MinimaxH3Image or ImageModelId.MinimaxH3ImageHighspeed:
                // Minimax turns on prompt expansion only for text-only requests.
                if (references.Length == 0) payload["enable_prompt_expansion"] = true;
                break;
            case ImageModelId.Seedream55:
                // Quality is reused as the Seedream 5.5 background mode and the Krea 3 reasoning
                // level; unrecognized values fall back to "auto" and "medium".
                var background = new[] { "auto", "opaque", "transparent" }.Contains(options.Quality) ? options.Quality : "auto";
                if (background == "transparent" && outputFormat != "png") throw new ArgumentException("Transparent backgrounds require PNG output.");
                payload["background"] = background; payload["watermark"] = false;
                break;
            case ImageModelId.Krea3:
                payload["reasoning_level"] = new[] { "medium", "high" }.Contains(options.Quality) ? options.Quality : "medium";
                break;
        }
        return new(definition, endpoint, payload);
    }
    private const double Seedream55LayerizeMinimumInputPixels = 262_144;
    private const double Seedream55LayerizeMaximumInputPixels = 36_000_000;

    /// <summary>
    /// Per-output USD prices by resolution; 0 marks a model without pricing, for which Estimate
    /// returns null.
    /// </summary>
    public static double OutputPrice(ImageModelId model, string resolution) => model switch
    {
        ImageModelId.Flux3Klein => resolution switch { "4K" => .036, "2K" => .014, "1.5K" => .011, _ => .009 },
        ImageModelId.Seedream55 or ImageModelId.Seedream55Layerize => resolution == "2K" ? .0405 : .03,
        ImageModelId.Krea3 => resolution == "2K" ? .10 : .025,
        _ => 0
    };

    public static GenerationCostEstimate? Estimate(ImageGenerationOptions options)
    {
        var image = OutputPrice(options.Model, options.Resolution);
        if (image <= 0) return null;
        // Krea 3 is charged once per input image (the output plus each reference) and always one
        // output; other models multiply by ImageCount. Seedream 5.5 at 2K, 2 references, 3 images:
        // 0.0405×3 + 2×3×0.012 = 0.1935; Krea 3 at 2K with 2 references: 0.10×3 = 0.30.
        var extraInputs = options.Model == ImageModelId.Krea3 ? 1 + options.ReferenceDataUris.Count : 1;
        var outputs = options.Model == ImageModelId.Krea3 ? 1 : Math.Max(1, options.ImageCount);
        var reference = ReferenceCharge(options.Model, options.ReferenceDataUris.Count, outputs);
        return new GenerationCostEstimate(image, image * outputs * extraInputs + reference, "USD", options.Model == ImageModelId.Seedream55Layerize ? "maximum output layers + source image" : options.Model == ImageModelId.Krea3 ? "image + reference area (planning)" : reference > 0 ? "image + reference images" : "image", false, false);
    }

    /// <summary>
    /// Seedream 5.5 pays 0.012 per reference per output, with negative counts treated as 0;
    /// Layerize pays a flat 0.012 once a source is present.
    /// </summary>
    public static double ReferenceCharge(ImageModelId model, int references, int outputs) => model == ImageModelId.Seedream55
        ? Math.Max(0, references) * Math.Max(0, outputs) * .012
        : model == ImageModelId.Seedream55Layerize && references > 0 ? .012 : 0;

    /// <summary>
    /// Layerize at 1K with 10 layers and its source: 10×0.03 + 0.012 = 0.312.
    /// </summary>
    public static double SeedreamCharge(ImageModelId model, string resolution, int references, int outputs) =>
        Math.Max(0, outputs) * OutputPrice(model, resolution) + ReferenceCharge(model, references, outputs);
}

public static class NanoBanana21Contract
{
    public const int FalReferenceLimit = 14;

    public static IReadOnlyList<string> Resolutions { get; } = ["1K", "2K", "4K"];

    public static IReadOnlyList<string> Aspects { get; } =
    [
        "auto",
        "21:9", "16:9", "3:2", "4:3", "5:4", "1:1", "4:5", "3:4", "2:3", "9:16",
        "4:1", "1:4", "8:1", "1:8"
    ];

    /// <summary>
    /// Prompt length counts Unicode scalar values, so a surrogate pair counts once. Aspect and
    /// resolution must match the lists exactly, including case, while the output format is compared
    /// case-insensitively.
    /// </summary>
    public static void ValidateFal(ImageGenerationOptions options)
    {
        var promptLength = options.Prompt.EnumerateRunes().Count();
        if (string.IsNullOrWhiteSpace(options.Prompt) || promptLength is < 3 or > 50_000 ||
            options.ImageCount is < 1 or > 4 || !Aspects.Contains(options.AspectRatio) ||
            !Resolutions.Contains(options.Resolution) || options.OutputFormat.ToLowerInvariant() is not ("png" or "jpg" or "jpeg" or "webp") ||
            options.ReferenceDataUris.Count > FalReferenceLimit)
            throw new ArgumentException("Nano Banana 2.1 requires 3–50,000 prompt characters, 1–4 images, a supported aspect ratio, 1K/2K/4K resolution and up to 14 image references.");
    }

    /// <summary>
    /// Case-insensitive; unknown resolutions price at 0.
    /// </summary>
    public static double OutputPlanningPrice(string resolution) => resolution.ToUpperInvariant() switch
    {
        "1K" => .040,
        "2K" => .059,
        "4K" => .134,
        _ => 0
    };

    public static GenerationCostEstimate? Estimate(ImageGenerationOptions options)
    {
        // Adds 0.002 per reference to each image and clamps the count to 1–4, so 2K with 3
        // references and 2 images gives 0.065 per image and 0.13 in total. An unknown resolution
        // still yields an estimate made of the reference part alone.
        var perImage = OutputPlanningPrice(options.Resolution) + Math.Max(0, options.ReferenceDataUris.Count) * .002;
        return new GenerationCostEstimate(perImage, perImage * Math.Clamp(options.ImageCount, 1, 4), "USD", "image + estimated input tokens (thinking extra)", false, false);
    }
}
