/*
 * Maps an image model, an aspect-ratio string and a resolution tier to the size fields of a
 * Runware image request. Fields checks the tier first. It then sends only the tier (an "auto"
 * aspect with reference images) or asks Dimensions for a pixel width and height. Dimensions reads
 * the static Pairs table, except GrokImagine2 at 1K or 2K, which it hands to
 * ProviderRequestFactory. Aspects builds the list of choices from the same table, so any aspect it
 * lists for a model in the table resolves at 1K.
 */
using TalnoVel.Windows.Models;

namespace TalnoVel.Windows.Services;

public static class RunwareImageGeometry31
{
    /// <summary>
    /// Keys pair the model with "TIER|aspect": the tier in upper case and the aspect exactly as
    /// written, e.g. "9:19.5". NanoBananaPro has ten aspects at each of 1K, 2K and 4K. NanoBanana2
    /// has those ten plus 4:1, 1:4, 8:1 and 1:8. GrokImagine has thirteen aspects at 1K and 2K
    /// only. GrokImagine2 has no rows, so a lookup for it throws.
    /// </summary>
    private static readonly Dictionary<(ImageModelId Model, string Size), (int Width, int Height)> Pairs = new()
    {
        [(ImageModelId.NanoBananaPro, "1K|1:1")] = (1024, 1024), [(ImageModelId.NanoBananaPro, "1K|3:2")] = (1264, 848), [(ImageModelId.NanoBananaPro, "1K|2:3")] = (848, 1264), [(ImageModelId.NanoBananaPro, "1K|4:3")] = (1200, 896), [(ImageModelId.NanoBananaPro, "1K|3:4")] = (896, 1200), [(ImageModelId.NanoBananaPro, "1K|4:5")] = (928, 1152), [(ImageModelId.NanoBananaPro, "1K|5:4")] = (1152, 928), [(ImageModelId.NanoBananaPro, "1K|9:16")] = (768, 1376), [(ImageModelId.NanoBananaPro, "1K|16:9")] = (1376, 768), [(ImageModelId.NanoBananaPro, "1K|21:9")] = (1584, 672),
        [(ImageModelId.NanoBananaPro, "2K|1:1")] = (2048, 2048), [(ImageModelId.NanoBananaPro, "2K|3:2")] = (2528, 1696), [(ImageModelId.NanoBananaPro, "2K|2:3")] = (1696, 2528), [(ImageModelId.NanoBananaPro, "2K|4:3")] = (2400, 1792), [(ImageModelId.NanoBananaPro, "2K|3:4")] = (1792, 2400), [(ImageModelId.NanoBananaPro, "2K|4:5")] = (1856, 2304), [(ImageModelId.NanoBananaPro, "2K|5:4")] = (2304, 1856), [(ImageModelId.NanoBananaPro, "2K|9:16")] = (1536, 2752), [(ImageModelId.NanoBananaPro, "2K|16:9")] = (2752, 1536), [(ImageModelId.NanoBananaPro, "2K|21:9")] = (3168, 1344),
        [(ImageModelId.NanoBananaPro, "4K|1:1")] = (4096, 4096), [(ImageModelId.NanoBananaPro, "4K|3:2")] = (5056, 3392), [(ImageModelId.NanoBananaPro, "4K|2:3")] = (3392, 5056), [(ImageModelId.NanoBananaPro, "4K|4:3")] = (4800, 3584), [(ImageModelId.NanoBananaPro, "4K|3:4")] = (3584, 4800), [(ImageModelId.NanoBananaPro, "4K|4:5")] = (3712, 4608), [(ImageModelId.NanoBananaPro, "4K|5:4")] = (4608, 3712), [(ImageModelId.NanoBananaPro, "4K|9:16")] = (3072, 5504), [(ImageModelId.NanoBananaPro, "4K|16:9")] = (5504, 3072), [(ImageModelId.NanoBananaPro, "4K|21:9")] = (6336, 2688),
        [(ImageModelId.NanoBanana2, "1K|1:1")] = (1024, 1024), [(ImageModelId.NanoBanana2, "1K|3:2")] = (1264, 848), [(ImageModelId.NanoBanana2, "1K|2:3")] = (848, 1264), [(ImageModelId.NanoBanana2, "1K|4:3")] = (1200, 896), [(ImageModelId.NanoBanana2, "1K|3:4")] = (896, 1200), [(ImageModelId.NanoBanana2, "1K|4:5")] = (928, 1152), [(ImageModelId.NanoBanana2, "1K|5:4")] = (1152, 928), [(ImageModelId.NanoBanana2, "1K|9:16")] = (768, 1376), [(ImageModelId.NanoBanana2, "1K|16:9")] = (1376, 768), [(ImageModelId.NanoBanana2, "1K|21:9")] = (1584, 672), [(ImageModelId.NanoBanana2, "1K|4:1")] = (2048, 512), [(ImageModelId.NanoBanana2, "1K|1:4")] = (512, 2048), [(ImageModelId.NanoBanana2, "1K|8:1")] = (3072, 384), [(ImageModelId.NanoBanana2, "1K|1:8")] = (384, 3072),
        [(ImageModelId.NanoBanana2, "2K|1:1")] = (2048, 2048), [(ImageModelId.NanoBanana2, "2K|3:2")] = (2528, 1696), [(ImageModelId.NanoBanana2, "2K|2:3")] = (1696, 2528), [(ImageModelId.NanoBanana2, "2K|4:3")] = (2400, 1792), [(ImageModelId.NanoBanana2, "2K|3:4")] = (1792, 2400), [(ImageModelId.NanoBanana2, "2K|4:5")] = (1856, 2304), [(ImageModelId.NanoBanana2, "2K|5:4")] = (2304, 1856), [(ImageModelId.NanoBanana2, "2K|9:16")] = (1536, 2752), [(ImageModelId.NanoBanana2, "2K|16:9")] = (2752, 1536), [(ImageModelId.NanoBanana2, "2K|21:9")] = (3168, 1344), [(ImageModelId.NanoBanana2, "2K|4:1")] = (4096, 1024), [(ImageModelId.NanoBanana2, "2K|1:4")] = (1024, 4096), [(ImageModelId.NanoBanana2, "2K|8:1")] = (6144, 768), [(ImageModelId.NanoBanana2, "2K|1:8")] = (768, 6144),
        [(ImageModelId.NanoBanana2, "4K|1:1")] = (4096, 4096), [(ImageModelId.NanoBanana2, "4K|3:2")] = (5056, 3392), [(ImageModelId.NanoBanana2, "4K|2:3")] = (3392, 5056), [(ImageModelId.NanoBanana2, "4K|4:3")] = (4800, 3584), [(ImageModelId.NanoBanana2, "4K|3:4")] = (3584, 4800), [(ImageModelId.NanoBanana2, "4K|4:5")] = (3712, 4608), [(ImageModelId.NanoBanana2, "4K|5:4")] = (4608, 3712), [(ImageModelId.NanoBanana2, "4K|9:16")] = (3072, 5504), [(ImageModelId.NanoBanana2, "4K|16:9")] = (5504, 3072), [(ImageModelId.NanoBanana2, "4K|21:9")] = (6336, 2688), [(ImageModelId.NanoBanana2, "4K|4:1")] = (8192, 2048), [(ImageModelId.NanoBanana2, "4K|1:4")] = (2048, 8192), [(ImageModelId.NanoBanana2, "4K|8:1")] = (12288, 1536), [(ImageModelId.NanoBanana2, "4K|1:8")] = (1536, 12288),
        [(ImageModelId.GrokImagine, "1K|1:1")] = (1024, 1024), [(ImageModelId.GrokImagine, "1K|3:4")] = (896, 1280), [(ImageModelId.GrokImagine, "1K|4:3")] = (1280, 896), [(ImageModelId.GrokImagine, "1K|9:16")] = (768, 1408), [(ImageModelId.GrokImagine, "1K|16:9")] = (1408, 768), [(ImageModelId.GrokImagine, "1K|2:3")] = (864, 1296), [(ImageModelId.GrokImagine, "1K|3:2")] = (1296, 864), [(ImageModelId.GrokImagine, "1K|9:19.5")] = (576, 1248), [(ImageModelId.GrokImagine, "1K|19.5:9")] = (1248, 576), [(ImageModelId.GrokImagine, "1K|9:20")] = (576, 1280), [(ImageModelId.GrokImagine, "1K|20:9")] = (1280, 576), [(ImageModelId.GrokImagine, "1K|1:2")] = (704, 1408), [(ImageModelId.GrokImagine, "1K|2:1")] = (1408, 704),
        [(ImageModelId.GrokImagine, "2K|1:1")] = (2048, 2048), [(ImageModelId.GrokImagine, "2K|3:4")] = (1712, 2432), [(ImageModelId.GrokImagine, "2K|4:3")] = (2432, 1712), [(ImageModelId.GrokImagine, "2K|9:16")] = (1504, 2752), [(ImageModelId.GrokImagine, "2K|16:9")] = (2752, 1504), [(ImageModelId.GrokImagine, "2K|2:3")] = (1664, 2496), [(ImageModelId.GrokImagine, "2K|3:2")] = (2496, 1664), [(ImageModelId.GrokImagine, "2K|9:19.5")] = (1376, 2976), [(ImageModelId.GrokImagine, "2K|19.5:9")] = (2976, 1376), [(ImageModelId.GrokImagine, "2K|9:20")] = (1360, 3008), [(ImageModelId.GrokImagine, "2K|20:9")] = (3008, 1360), [(ImageModelId.GrokImagine, "2K|1:2")] = (1440, 2880), [(ImageModelId.GrokImagine, "2K|2:1")] = (2880, 1440),
    };

    /// <summary>
    /// Returns either a lone "resolution" entry or "width" and "height" entries. Throws
    /// ArgumentException for an unsupported tier or, through Dimensions, for a model and aspect
    /// pair with no size.
    /// </summary>
    public static IReadOnlyDictionary<string, object> Fields(ImageModelId model, string aspect, string resolution, bool hasReferences)
    {
        // The tier is matched case-insensitively: "2k" becomes "2K", which is also the form the
        // table keys use.
        var normalized = resolution.ToUpperInvariant();
        // 4K is rejected here for both Grok models. GrokImagine has no 4K rows, and the
        // GrokImagine2 path in Dimensions only covers 1K and 2K.
        if (normalized is not ("1K" or "2K" or "4K") || (normalized == "4K" && (model == ImageModelId.GrokImagine || model == ImageModelId.GrokImagine2))) throw new ArgumentException($"Unsupported Runware image resolution: {resolution}.");
        // With "auto" and reference images, no size is fixed and only the tier is sent. Without
        // references, "auto" falls through to Dimensions, which treats it as 1:1.
        if (aspect == "auto" && hasReferences) return new Dictionary<string, object> { ["resolution"] = normalized };
        // Example: NanoBananaPro with "16:9" and "2k" looks up "2K|16:9" and returns width 2752
        // and height 1536.
        var size = Dimensions(model, aspect, normalized);
        return new Dictionary<string, object> { ["width"] = size.Width, ["height"] = size.Height };
    }

    /// <summary>
    /// The tier is not validated here beyond the lookup, so a caller that skips Fields gets the
    /// lookup's ArgumentException for an unknown tier.
    /// </summary>
    public static (int Width, int Height) Dimensions(ImageModelId model, string aspect, string resolution)
    {
        // "auto" means square here; for NanoBanana2 at 1K it gives 1024 by 1024.
        if (aspect == "auto") aspect = "1:1";
        // The resolution string goes to ProviderRequestFactory as received, not upper-cased. A
        // GrokImagine2 request at any other tier falls through to the lookup and throws, because
        // the model has no rows.
        if (model == ImageModelId.GrokImagine2 && resolution.ToUpperInvariant() is "1K" or "2K") return ProviderRequestFactory.GrokImagine2Dimensions(aspect, resolution);
        // The aspect must match a key exactly and case-sensitively, while the resolution is
        // upper-cased to match the key form.
        if (!Pairs.TryGetValue((model, resolution.ToUpperInvariant() + "|" + aspect), out var value)) throw new ArgumentException($"Unsupported Runware image size: {resolution}, {aspect}.");
        return value;
    }

    /// <summary>
    /// "auto" always comes first, followed by the model's concrete aspects.
    /// </summary>
    public static IReadOnlyList<string> Aspects(ImageModelId model)
    {
        // GrokImagine2 has no table rows, so its aspects come from ImageOptionCatalog instead.
        if (model == ImageModelId.GrokImagine2) return new[] { "auto" }.Concat(ImageOptionCatalog.Aspects(model)).ToArray();
        // Takes the aspects of the model's 1K rows and strips the "1K|" prefix with Size[3..], so
        // "1K|21:9" becomes "21:9". Each table model has the same aspects at every tier it
        // supports, so the 1K rows cover them all. A model with no rows gets only "auto".
        return new[] { "auto" }.Concat(Pairs.Keys.Where(key => key.Model == model && key.Size.StartsWith("1K|")).Select(key => key.Size[3..])).ToArray();
    }
}
