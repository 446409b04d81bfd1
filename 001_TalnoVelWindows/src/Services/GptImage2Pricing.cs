/*
 * Turns an image size written as "WxH" and a quality tier into a price per image, using a fixed
 * table of six sizes by three tiers. OutputRange only answers for sizes in the table, in either
 * orientation, and gives one price, or the low-to-high span for "auto". Estimate uses that exact
 * price when it can; otherwise it picks the table sizes whose aspect ratio is closest and
 * interpolates between them by pixel area, or scales beyond them with a power curve. Geometry
 * parses sizes for both steps.
 */
namespace TalnoVel.Windows.Services;

public static class GptImage2Pricing
{
    /// <summary>
    /// The position of each tier here is the column index used in every price array below.
    /// </summary>
    private static readonly string[] Qualities = ["low", "medium", "high"];

    private static readonly Dictionary<string, double[]> Prices = new(StringComparer.OrdinalIgnoreCase)
    {
        ["1024x768"] = [0.005, 0.037, 0.145],
        ["1024x1024"] = [0.006, 0.053, 0.211],
        ["1024x1536"] = [0.005, 0.042, 0.165],
        ["1920x1080"] = [0.005, 0.04, 0.158],
        ["2560x1440"] = [0.007, 0.056, 0.222],
        ["3840x2160"] = [0.012, 0.101, 0.401],
    };

    public static (double, double)? OutputRange(string size, string quality)
    {
        // A miss is retried with width and height swapped, so "1536x1024" finds the "1024x1536"
        // row.
        if (!Prices.TryGetValue(size, out var prices) && !Prices.TryGetValue(string.Join("x", Enumerable.Reverse(size.ToLowerInvariant().Split('x'))), out prices)) return null;
        // "auto" returns the span from the low column to the high column.
        if (quality.Equals("auto", StringComparison.OrdinalIgnoreCase)) return (prices[0], prices[2]);
        var index = Array.IndexOf(Qualities, quality.ToLowerInvariant());
        if (index >= 0) return (prices[index], prices[index]);
        return null;
    }

    public static double Estimate(string size, string quality)
    {
        var target = Geometry(size) ?? Geometry("1920x1080")!.Value;
        var pricedSize = Geometry(size) is null ? "1920x1080" : size;
        var index = Array.IndexOf(Qualities, quality.ToLowerInvariant());
        // An unknown tier, including "auto", is priced as high.
        if (index < 0) index = 2;
        if (OutputRange(pricedSize, Qualities[index]) is { } exact) return exact.Item1;

        var points = Prices.Select(x => (Geometry: Geometry(x.Key)!.Value, Price: x.Value[index])).ToArray();
        // Using the log of the ratio makes being twice as wide and being twice as narrow count as
        // equally far.
        var nearestAspect = points.MinBy(x => Math.Abs(Math.Log(x.Geometry.Aspect / target.Aspect))).Geometry.Aspect;
        var sameAspect = points.Where(x => Math.Abs(x.Geometry.Aspect - nearestAspect) < 0.001).OrderBy(x => x.Geometry.Area).ToArray();
        var lower = sameAspect.LastOrDefault(x => x.Geometry.Area <= target.Area);
        var upper = sameAspect.FirstOrDefault(x => x.Geometry.Area >= target.Area);
        // A default tuple has area 0, so both bounds are positive only when the target area lies
        // inside the group's range.
        if (lower.Geometry.Area > 0 && upper.Geometry.Area > 0)
        {
            if (lower.Geometry.Area == upper.Geometry.Area) return lower.Price;
            // For example, high 3200x1800 (5,760,000 px) falls between 2560x1440 at 0.222 and
            // 3840x2160 at 0.401: fraction 0.45, price about 0.3026.
            var fraction = (target.Area - lower.Geometry.Area) / (upper.Geometry.Area - lower.Geometry.Area);
            return lower.Price + (upper.Price - lower.Price) * fraction;
        }
        var nearest = sameAspect.MinBy(x => Math.Abs(Math.Log(x.Geometry.Area / target.Area)));
        // For example, high 512x512 is a quarter of 1024x1024's area, so 0.211 × 0.25^0.67 ≈
        // 0.083.
        return nearest.Price * Math.Pow(target.Area / nearest.Geometry.Area, 0.67);
    }

    private static (double Area, double Aspect)? Geometry(string size)
    {
        var parts = size.ToLowerInvariant().Split('x');
        if (parts.Length != 2 || !double.TryParse(parts[0], out var width) || !double.TryParse(parts[1], out var height) || !double.IsFinite(width) || !double.IsFinite(height) || width <= 0 || height <= 0) return null;
        // The aspect ratio is long side over short side, so it is always at least 1 and portrait
        // and landscape give the same value.
        return (width * height, Math.Max(width, height) / Math.Min(width, height));
    }
}
