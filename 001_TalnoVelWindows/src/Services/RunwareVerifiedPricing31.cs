/*
 * Prices image and video generation requests in US dollars from fixed per-unit rates, returning
 * null whenever a model, resolution or input combination has no rate. Each method picks a unit
 * price with a switch on the model and its normalised resolution, adds any per-reference or
 * auxiliary fee, and multiplies the unit price by the image count or billed seconds. Video pricing
 * first works out whether the request carries video input, because that flag changes rates and
 * rejects some models. For edit models it also bills the input clip's length instead of the
 * requested duration.
 */
using TalnoVel.Windows.Models;
namespace TalnoVel.Windows.Services;
/// <summary>Runware unit pricing for supported image and video models.
/// Missing metadata, transformed clips, or underspecified durations return null.</summary>
public static class RunwareVerifiedPricing31
{
    /// <summary>
    /// The total is unit price times count plus the reference fee. For example, the first case at
    /// 2K with three images and two references gives 0.10255 × 3 + 0.00028 × 2 = 0.30821.
    /// </summary>
    public static GenerationCostEstimate? Image(ImageGenerationOptions options)
    {
        // Upper-casing lets "2k" match the "2K" patterns; any other resolution yields null below.
        var resolution = options.Resolution.ToUpperInvariant();
        // An ImageCount of zero or less is still priced as one image.
        var count = Math.Max(1, options.ImageCount);
        // References beyond the model's catalog limit are not charged.
        var references = Math.Min(ProviderModelCatalog.ImageReferenceLimit(AIProvider.Runware, options.Model), options.ReferenceDataUris.Count);
        var unit = "image";
        double? unitUsd;
        double referenceFeeUsd = 0;
        switch (options.Model)
        {
            case ImageModelId.NanoBanana2:
                unitUsd = resolution switch { "1K" => 0.06895, "2K" => 0.10255, "4K" => 0.15295, _ => null };
                referenceFeeUsd = 0.00028 * references;
                unit = "image (from)";
                break;
            case ImageModelId.NanoBananaPro:
                unitUsd = resolution switch { "1K" or "2K" => 0.138, "4K" => 0.244, _ => null };
                unit = "image (from)";
                break;
            case ImageModelId.GrokImagine2:
                unitUsd = (resolution, options.Quality) switch
                {
                    ("1K", "low") => 0.04, ("1K", _) => 0.06, ("2K", "low") => 0.06, ("2K", _) => 0.08,
                    _ => null
                };
                referenceFeeUsd = 0.01 * references;
                break;
            case ImageModelId.GrokImagine:
                unitUsd = resolution switch { "1K" => 0.05, "2K" => 0.07, _ => null };
                referenceFeeUsd = 0.01 * references;
                break;
            default:
                return null;
        }
        if (unitUsd is null || !double.IsFinite(unitUsd.Value)) return null;
        // The last argument is true only for the two cases that set the "image (from)" label.
        return new GenerationCostEstimate(unitUsd.Value, unitUsd.Value * count + referenceFeeUsd, "USD",
            unit, false, unit.Contains("from"));
    }

    /// <summary>
    /// Without a video-input change, the total is unit price × requested seconds + auxiliary fee.
    /// For example, a 5-second 720p request in the 480p/720p/1080p tier case costs 0.14 × 5 = 0.70.
    /// </summary>
    public static GenerationCostEstimate? Video(VideoGenerationOptions options, double inputDuration)
    {
        // Lower-casing lets "4K" match the "4k" checks.
        var resolution = options.Resolution.ToLowerInvariant();
        var audio = options.NativeAudio;
        // Any source URL, at least one reference video, or a positive input duration counts as
        // video input.
        var video = options.SourceVideoUrl is not null || options.ReferenceVideoUrls is { Count: > 0 } || inputDuration > 0;
        // Start frame, end frame and each reference image each count as one reference; a null list
        // adds nothing.
        var references = (options.StartImageDataUri is null ? 0 : 1) + (options.EndImageDataUri is null ? 0 : 1)
                         + (options.ReferenceImageDataUris?.Count ?? 0);
        // Edit cases replace this with the input clip's length.
        double billed = options.Duration;
        double auxFeeUsd = 0;
        string unit = "second";
        double? unitUsd;
        switch (options.Model)
        {
            case VideoModelId.Kling30:
                unitUsd = audio ? 0.168 : 0.112;
                break;
            case VideoModelId.Kling30FourK:
                unitUsd = 0.42;
                break;
            case VideoModelId.Kling3Turbo:
                // Only 720p and 1080p have a rate; anything else returns null.
                unitUsd = resolution == "720p" ? 0.112 : resolution == "1080p" ? 0.14 : null;
                break;
            case VideoModelId.KlingO3:
            case VideoModelId.KlingO3Edit:
                // Video input takes precedence over audio, so video with audio is still 0.168.
                unitUsd = video ? 0.168 : audio ? 0.14 : 0.112;
                if (options.Model == VideoModelId.KlingO3Edit)
                {
                    if (inputDuration <= 0) return null;
                    billed = inputDuration;
                }
                break;
            case VideoModelId.Veo31:
                // Every resolution other than "4k" uses the lower tier.
                unitUsd = resolution == "4k" ? (audio ? 0.6 : 0.4) : (audio ? 0.4 : 0.2);
                break;
            case VideoModelId.Veo31Fast:
                unitUsd = resolution == "4k" ? (audio ? 0.35 : 0.3) : (audio ? 0.15 : 0.1);
                break;
            case VideoModelId.GrokImagine15:
                unitUsd = resolution switch { "480p" => 0.08, "720p" => 0.14, "1080p" => 0.25, _ => null };
                auxFeeUsd = 0.01 * references;
                break;
            case VideoModelId.MinimaxH3:
                // Video input is priced only when a positive input duration is given and the other
                // pricing class's duration check returns non-null.
                if (video && (inputDuration <= 0 || WaveSpeedVerifiedPricing31.CompleteInputDurations(options) is null)) return null;
                unitUsd = resolution switch { "768p" => 0.08, "2k" => 0.13, _ => null };
                // Adds 0.13 per input second and 0.04 per reference beyond five. For example, 10
                // input seconds and 7 references give 1.30 + 0.08 = 1.38.
                auxFeeUsd = 0.13 * Math.Max(0, inputDuration) + 0.04 * Math.Max(0, references - 5);
                break;
            case VideoModelId.RunwayAleph:
                if (inputDuration <= 0) return null;
                unitUsd = 0.28;
                billed = inputDuration;
                break;
            case VideoModelId.Flux3:
            case VideoModelId.Flux3Edit:
                // Any resolution other than "720p" takes the higher rate in its branch.
                unitUsd = video ? resolution == "720p" ? 0.43 : 0.54 : resolution == "720p" ? 0.17 : 0.29;
                if (options.Model == VideoModelId.Flux3Edit)
                {
                    if (inputDuration <= 0) return null;
                    billed = inputDuration;
                }
                break;
            case VideoModelId.Seedance25:
            case VideoModelId.Seedance25Edit:
                unitUsd = resolution switch { "480p" => video ? 0.1313 : 0.1025, "720p" => video ? 0.2953 : 0.2304, _ => null };
                if (options.Model == VideoModelId.Seedance25Edit && video)
                {
                    if (inputDuration <= 0) return null;
                    // Billing is held to 4–30 seconds, so a 2 s clip bills 4 and a 45 s clip bills
                    // 30.
                    billed = Math.Clamp(inputDuration, 4, 30);
                }
                break;
            case VideoModelId.Seedance20:
            case VideoModelId.Seedance20Edit:
                // These cases have no video-input rate, so a request carrying video is unpriced.
                if (video) return null;
                unitUsd = resolution switch { "480p" => 0.07, "720p" => 0.16, "1080p" => 0.40, _ => null };
                break;
            case VideoModelId.Seedance20Fast:
            case VideoModelId.Seedance20FastEdit:
                if (video) return null;
                unitUsd = resolution switch { "480p" => 0.06, "720p" => 0.13, _ => null };
                break;
            case VideoModelId.Seedance20Mini:
            case VideoModelId.Seedance20MiniEdit:
                if (video) return null;
                unitUsd = resolution switch { "480p" => 0.036, "720p" => 0.081, _ => null };
                break;
            default:
                return null;
        }
        if (unitUsd is null || !double.IsFinite(unitUsd.Value)) return null;
        // The unit is always "second" here, so the final argument is always false.
        return new GenerationCostEstimate(unitUsd.Value, unitUsd.Value * billed + auxFeeUsd, "USD",
            unit, false, unit.Contains("from"));
    }
}
