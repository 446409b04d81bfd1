/*
 * Estimates the dollar cost of an image request. It adds a per-image output price, taken from a
 * table by size and quality, to an input charge for prompt text and reference images. Sizes
 * missing from the table are priced from the entries of the nearest aspect ratio.
 */
using TalnoVel.Windows.Models;

namespace TalnoVel.Windows.Services;

public static class GptImage25Pricing
{
    public const string DefaultSize = "1920x1088";

    private static readonly string[] Qualities = ["low", "medium", "high", "xhigh", "max"];
    private static readonly IReadOnlyDictionary<string, double[]> Prices = new Dictionary<string, double[]>
    {
        ["1024x768"] = [0.00402, 0.00903, 0.03612, 0.0642, 0.14445],
        ["1024x1024"] = [0.00588, 0.01317, 0.05268, 0.09366, 0.21072],
        ["1024x1536"] = [0.00474, 0.01029, 0.04116, 0.07377, 0.16464],
        ["1920x1080"] = [0.00441, 0.01029, 0.03960, 0.07041, 0.15840],
        ["2560x1440"] = [0.00615, 0.01434, 0.05529, 0.09828, 0.22110],
        ["3840x2160"] = [0.01113, 0.02595, 0.10008, 0.17790, 0.40026]
    };

    public static double Estimate(string size, string quality, int count, string prompt, int referenceCount)
    {
        var normalizedSize = Dimensions(size) is null ? DefaultSize : size.ToLowerInvariant();
        // The quality picks a column of the price rows in the order of Qualities. An unknown
        // quality uses index 2, high.
        var index = Array.IndexOf(Qualities, quality.ToLowerInvariant());
        if (index < 0) index = 2;
        var output = EstimatedOutput(normalizedSize, index);
        var input = EstimatedInputPerImage(prompt, referenceCount);
        // The total is rounded up to four decimals. For example, 1024x1024 high for two images
        // with a 30-character prompt gives (0.05268 + 0.00005) × 2 = 0.10546, returned as 0.1055.
        return Math.Ceiling((output + input) * Math.Max(1, count) * 10_000d) / 10_000d;
    }

    internal static double EstimatedInputPerImage(string prompt, int referenceCount)
    {
        // Tokens are counted as one per three text elements, rounded up, at 5 per million. Each
        // reference adds 0.016.
        var textTokens = Math.Ceiling(new System.Globalization.StringInfo(prompt).LengthInTextElements / 3d);
        return textTokens * 5d / 1_000_000d + Math.Max(0, referenceCount) * 0.016d;
    }

    private static double EstimatedOutput(string size, int quality)
    {
        if (Prices.TryGetValue(size, out var exact)) return exact[quality];
        var target = Dimensions(size)!.Value;
        var anchors = Prices.Select(p => (Dimensions: Dimensions(p.Key)!.Value, Price: p.Value[quality])).ToArray();
        // Aspect is the long side over the short side, so orientation is ignored. The anchor
        // closest in log ratio sets the aspect to price from.
        var aspect = anchors.MinBy(a => Math.Abs(Math.Log(a.Dimensions.Aspect / target.Aspect))).Dimensions.Aspect;
        var aspectMatching = anchors.Where(a => Math.Abs(a.Dimensions.Aspect - aspect) < .001).OrderBy(a => a.Dimensions.Area).ToArray();
        var lower = aspectMatching.LastOrDefault(a => a.Dimensions.Area <= target.Area);
        var upper = aspectMatching.FirstOrDefault(a => a.Dimensions.Area >= target.Area);
        // Between two anchors the price is linear in area. The default 1920x1088 lies between
        // 1920x1080 and 2560x1440, about 1% of the way up.
        if (lower.Dimensions.Area > 0 && upper.Dimensions.Area > 0)
            return lower.Dimensions.Area == upper.Dimensions.Area
                ? lower.Price
                : lower.Price + (upper.Price - lower.Price) * (target.Area - lower.Dimensions.Area)
                      / (upper.Dimensions.Area - lower.Dimensions.Area);
        // Outside the anchors' range, the unmatched bound has area 0. The nearest anchor is then
        // scaled by the area ratio to the power 0.67.
        var nearest = aspectMatching.MinBy(a => Math.Abs(Math.Log(a.Dimensions.Area / target.Area)));
        return nearest.Price * Math.Pow(target.Area / nearest.Dimensions.Area, 0.67d);
    }

    private static (double Area, double Aspect)? Dimensions(string size)
    {
        // Returns null unless the text is two positive finite numbers separated by an x.
        var values = size.ToLowerInvariant().Split('x');
        return values.Length == 2 && double.TryParse(values[0], out var width) && double.TryParse(values[1], out var height)
            && width > 0 && height > 0 && double.IsFinite(width) && double.IsFinite(height)
            ? (width * height, Math.Max(width, height) / Math.Min(width, height))
            : null;
    }
}
