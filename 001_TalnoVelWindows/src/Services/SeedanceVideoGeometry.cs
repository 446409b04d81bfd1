/*
 * Checks that a prepared reference video for Seedance on Fal or Kie meets the duration, size,
 * frame rate and byte limits. Compatible returns the input dimensions when they already fit.
 * Otherwise it computes an even-sided size at a clamped aspect within the pixel budget.
 * ValidatePrepared treats any change from Compatible as a failure and throws instead of resizing.
 */
using TalnoVel.Windows.Models;

namespace TalnoVel.Windows.Services;

public sealed record SeedanceVideoGeometry(int Width, int Height)
{
    public static SeedanceVideoGeometry Compatible(double width, double height, int maximumPixels)
    {
        if (double.IsNaN(width) || double.IsNaN(height) || double.IsInfinity(width) || double.IsInfinity(height) ||
            width <= 0 || height <= 0)
        {
            throw new ArgumentException("Could not read reference video dimensions.");
        }

        var aspect = width / height;
        // The rules: each side is 300–6000, the aspect is 0.4–2.5, the area is at least 409,600
        // and within budget, and both sides are even after truncation to int.
        static bool IsCompatible(double width, double height, double aspect, int pixelBudget) =>
            width is >= 300 and <= 6000 && height is >= 300 and <= 6000 &&
            aspect is >= 0.4 and <= 2.5 && width * height is >= 4096 * 100 and var pixels &&
            pixels <= pixelBudget &&
            (int)width % 2 == 0 && (int)height % 2 == 0;

        if (IsCompatible(width, height, aspect, maximumPixels))
        {
            return new((int)width, (int)height);
        }

        // Example: 1920x1080 with a budget of 927408. The area is capped at 918,133.92, divided by
        // an aspect of 1.778 gives about 516,450, and the square root is about 718.6. That yields
        // 1278x718, or 917,604 pixels.
        var clamped = Math.Clamp(aspect, 0.401, 2.49);
        var scale = Math.Sqrt(Math.Min(maximumPixels * 0.99, Math.Max(4096.0 * 101, width * height)) / clamped);
        return new((int)Math.Round(scale * clamped / 2, MidpointRounding.AwayFromZero) * 2,
            (int)Math.Round(scale / 2, MidpointRounding.AwayFromZero) * 2);
    }

    /// <summary>
    /// Other providers and models skip every check in ValidatePrepared.
    /// </summary>
    public static bool Supported(AIProvider provider, VideoModelId model) =>
        provider is AIProvider.Fal or AIProvider.Kie && VideoGenerationRequestFactory.IsSeedance(model);

    public static void ValidatePrepared(AIProvider provider, VideoModelId model, VideoMediaReferenceMetadata video)
    {
        if (!Supported(provider, model))
        {
            return;
        }

        if (DurationError(provider, model, video.DurationSeconds) is { } duration)
        {
            throw new ArgumentException(duration);
        }
        // The pixel budget is 927408 on Kie and 3840x2160 on Fal.
        var budget = provider == AIProvider.Kie ? 927408 : 3840 * 2160;
        var geometry = Compatible(video.Width, video.Height, budget);
        var isSeedance25 = model is VideoModelId.Seedance25 or VideoModelId.Seedance25Edit;
        var maximumBytes = isSeedance25 ? 200_000_000L : 50_000_000L;
        // A size that differs from the Compatible result means the input broke a dimension rule.
        // The frame rate must be 24–60, and the file must be non-empty and within 200 MB for 2.5
        // or 50 MB otherwise.
        if (geometry.Width != video.Width || geometry.Height != video.Height ||
            video.FrameRate is not (>= 24 and <= 60) ||
            video.ByteCount is <= 0 || video.ByteCount > maximumBytes)
        {
            throw new ArgumentException(
                "Prepared Seedance video does not meet the dimensions, frame rate or file size limits. Nothing was sent.");
        }
    }

    public static double MinimumDuration(AIProvider provider, VideoModelId model) =>
        provider == AIProvider.Fal && model is VideoModelId.Seedance25 or VideoModelId.Seedance25Edit
            ? 1.8
            : 2;

    /// <summary>
    /// This returns null when the duration is valid. A null, NaN or infinite value yields the
    /// message, and so does one outside 1.8–30.2 on Fal 2.5, 2–30 on other 2.5, or 2–15 otherwise.
    /// </summary>
    public static string? DurationError(AIProvider provider, VideoModelId model, double? seconds)
    {
        var minimum = MinimumDuration(provider, model);
        var isSeedance25 = model is VideoModelId.Seedance25 or VideoModelId.Seedance25Edit;
        var maximum = isSeedance25 ? provider == AIProvider.Fal ? 30.2 : 30 : 15;
        return seconds is { } duration && !double.IsNaN(duration) && !double.IsInfinity(duration) &&
               duration >= minimum && duration <= maximum
            ? null
            : $"Seedance video references require {minimum:0.#}–{maximum:0.#} seconds. Select a compatible range; no video was sent.";
    }
}
