/*
 * Builds the endpoint and parameter map for an image generation request. Models owned by the
 * modern contract are delegated whole. For the rest, validation runs first, reference images are
 * filtered and capped, and the endpoint depends on whether any remain. Then each model adds its
 * own parameters. The helpers normalize the output format and turn size strings into width/height
 * maps, falling back to preset sizes per aspect ratio.
 */
using TalnoVel.Windows.Models;

namespace TalnoVel.Windows.Services;

public static class ImageGenerationRequestFactory
{
    public static ImageGenerationRequest Create(ImageGenerationOptions options)
    {
        // Returning early here skips every check and parameter step below.
        if (ModernImageContract.Contains(options.Model)) return ModernImageContract.Create(options);
        // These contract validations run before any reference filtering or parameter building.
        if (options.Model == ImageModelId.NanoBanana21) NanoBanana21Contract.ValidateFal(options);
        if (GptImage26.IsGptImage26(options.Model)) GptImage26.ValidateFal(options);
        var definition = ImageModelCatalog.Get(options.Model);
        // Blank entries are dropped before the cap is applied, so the cap counts only usable
        // references, in their original order.
        var references = options.ReferenceDataUris.Where(value => !string.IsNullOrWhiteSpace(value)).Take(definition.MaxReferenceCount).ToArray();
        if (definition.RequiresReference && references.Length == 0) throw new ArgumentException(definition.DisplayName + " requires a reference image.", nameof(options));
        if (options.Model == ImageModelId.FluxInpaint && string.IsNullOrWhiteSpace(options.MaskDataUri)) throw new ArgumentException("Flux Inpaint requires a mask.", nameof(options));
        var hasReferences = references.Length != 0;
        // With references the edit endpoint is used, falling back to the text endpoint when the
        // definition has none.
        var endpoint = hasReferences ? definition.EditEndpoint ?? definition.TextEndpoint : definition.TextEndpoint;
        var parameters = new Dictionary<string, object>
        {
            ["prompt"] = options.Model == ImageModelId.FluxInpaint ? BuildInpaintPrompt(options.Prompt) : options.Prompt.Trim(),
            ["num_images"] = GptImage26.IsGptImage26Premium(options.Model) ? options.ImageCount : Math.Clamp(options.ImageCount, 1, 4),
        };
        // Inpainting sends its reference as the single image_url below, not in this list.
        if (options.Model != ImageModelId.FluxInpaint && hasReferences) parameters["image_urls"] = references;
        switch (options.Model)
        {
            case ImageModelId.NanoBananaLite:
                // safety_tolerance is sent as the string "6", not a number.
                parameters["aspect_ratio"] = options.AspectRatio; parameters["output_format"] = NormalizeFormat(options.OutputFormat); parameters["safety_tolerance"] = "6"; break;
            case ImageModelId.NanoBanana2:
            case ImageModelId.NanoBananaPro:
            case ImageModelId.NanoBanana21:
                parameters["aspect_ratio"] = options.AspectRatio; parameters["resolution"] = options.Resolution; parameters["output_format"] = NormalizeFormat(options.OutputFormat); parameters["safety_tolerance"] = "6"; break;
            case ImageModelId.GptImage2:
            case ImageModelId.GptImage25Flare:
            case ImageModelId.GptImage25Sunburst:
            case ImageModelId.GptImage26Flare:
            case ImageModelId.GptImage26Sunburst:
                // image_size becomes "auto", a width/height map such as {width:1536,height:1024}
                // for "1536x1024", or the original text when it does not parse.
                parameters["image_size"] = ParseSizeOrToken(options.Resolution); parameters["quality"] = options.Quality.ToLowerInvariant(); parameters["output_format"] = NormalizeFormat(options.OutputFormat); break;
            case ImageModelId.Flux2MaxEdit:
                // A resolution that is not "WxH" falls back to the preset size for the aspect
                // ratio.
                parameters["image_size"] = ResolvePixelSize(options.Resolution, options.AspectRatio); parameters["safety_tolerance"] = "6"; parameters["output_format"] = NormalizeFormat(options.OutputFormat); break;
            case ImageModelId.FluxInpaint:
                // The first reference is the image being edited, and guidance and step count are
                // fixed values.
                parameters["image_url"] = references[0]; parameters["mask_url"] = options.MaskDataUri; parameters["image_size"] = ResolvePixelSize(options.Resolution, options.AspectRatio); parameters["guidance_scale"] = 3.5; parameters["num_inference_steps"] = 28; parameters["output_format"] = NormalizeFormat(options.OutputFormat); break;
            case ImageModelId.GrokImagine2:
                // Resolution and quality are lowercased here; plain Grok Imagine below sends no
                // quality.
                parameters["aspect_ratio"] = options.AspectRatio; parameters["resolution"] = options.Resolution.ToLowerInvariant(); parameters["quality"] = options.Quality.ToLowerInvariant(); parameters["output_format"] = NormalizeFormat(options.OutputFormat); break;
            case ImageModelId.GrokImagine:
                parameters["aspect_ratio"] = options.AspectRatio; parameters["resolution"] = options.Resolution.ToLowerInvariant(); parameters["output_format"] = NormalizeFormat(options.OutputFormat); break;
            case ImageModelId.Seedream5Pro:
                parameters["image_size"] = Seedream5Contract.PixelSize(options.Resolution, options.AspectRatio); parameters["output_format"] = NormalizeFormat(options.OutputFormat); break;
            case ImageModelId.Seedream5Flash:
                // This model always throws here, after validation and endpoint selection have
                // already run.
                throw new ArgumentException("Seedream 5.0 Flash is only available through KIE.ai.");
            case ImageModelId.Seedream45:
                // Seedream 4.5 gets no output_format.
                parameters["image_size"] = ResolvePixelSize(options.Resolution, options.AspectRatio); break;
            case ImageModelId.Seedream5Lite:
                parameters["image_size"] = ResolvePixelSize(options.Resolution, options.AspectRatio); parameters["output_format"] = NormalizeFormat(options.OutputFormat); break;
        }
        return new ImageGenerationRequest(definition, endpoint, parameters);
    }

    /// <summary>
    /// Matching happens after trimming and lowercasing, so " JPG " gives "jpeg"; any other value,
    /// including webp or empty, becomes "png".
    /// </summary>
    private static string NormalizeFormat(string outputFormat) => outputFormat.Trim().ToLowerInvariant() switch { "jpg" or "jpeg" => "jpeg", _ => "png" };

    /// <summary>
    /// The return type is object because the value is either a string or a width/height dictionary.
    /// </summary>
    private static object ParseSizeOrToken(string value)
    {
        if (string.Equals(value, "auto", StringComparison.OrdinalIgnoreCase)) return "auto";
        return TryParsePixelSize(value, out var size) ? size : value;
    }

    private static IReadOnlyDictionary<string, int> ResolvePixelSize(string value, string aspectRatio) => TryParsePixelSize(value, out var size) ? size : DefaultPixelSize(aspectRatio);

    private static bool TryParsePixelSize(string value, out IReadOnlyDictionary<string, int> size)
    {
        // Trimming and dropping empty parts let "1024 x 768" parse, while a token such as "2K"
        // splits into one part and fails.
        var dimensions = value.ToLowerInvariant().Split('x', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (dimensions.Length == 2 && int.TryParse(dimensions[0], out var width) && int.TryParse(dimensions[1], out var height) && width > 0 && height > 0)
        {
            size = new Dictionary<string, int> { ["width"] = width, ["height"] = height };
            return true;
        }
        // On failure the out value is an empty dictionary rather than null.
        size = new Dictionary<string, int>();
        return false;
    }

    private static IReadOnlyDictionary<string, int> DefaultPixelSize(string aspectRatio)
    {
        // Matching is on the exact string; "1:1" and any unlisted ratio get 1024x1024.
        var (width, height) = aspectRatio switch
        {
            "21:9" => (1792, 768), "16:9" => (1280, 720), "3:2" => (1344, 896), "4:3" => (1024, 768), "5:4" => (1280, 1024),
            "4:5" => (1024, 1280), "3:4" => (768, 1024), "2:3" => (896, 1344), "9:16" => (720, 1280), _ => (1024, 1024),
        };
        return new Dictionary<string, int> { ["width"] = width, ["height"] = height };
    }

    private static string BuildInpaintPrompt(string prompt)
    {
        // A blank prompt is replaced with an instruction to remove the masked object.
        var request = string.IsNullOrWhiteSpace(prompt) ? "Remove the masked object and reconstruct the background naturally." : prompt.Trim();
        // The user's instruction is placed inside fixed text that limits the edit to the white
        // mask area.
        return "Edit only the white masked area. Preserve every unmasked pixel, subject, color, lighting, texture and composition outside the mask. Follow this user instruction inside the mask: " + request + "\nIf the instruction asks to remove an object, replace the masked area with a natural, seamless background that matches the original image.";
    }
}
