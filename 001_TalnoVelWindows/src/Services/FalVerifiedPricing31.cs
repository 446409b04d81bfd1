/*
 * Prices a video-generation request on the Fal provider from its options and returns a per-unit
 * rate plus, when usage is known, a total charge. Quote lowercases the resolution, handles Wan3
 * models through Wan3Contract, then switches on the model to pick a rate table. Two local helpers
 * build the result: Duration bills by the requested output length in o.Duration, and Seconds bills
 * by the length of the input media. A null result means the model or resolution has no price here.
 * The optional now parameter sets the clock used for promotional discounts.
 */
using TalnoVel.Windows.Models;

namespace TalnoVel.Windows.Services;

public static class FalVerifiedPricing31
{
    public static FalConfigurationQuote? Quote(VideoGenerationOptions o, double inputDuration = 0, DateTimeOffset? now = null)
    {
        var resolution = o.Resolution.ToLowerInvariant();
        var referenceCount = o.ReferenceImageDataUris?.Count ?? 0;
        // Any reference media, source video or elements count as an edit request, but only the
        // MinimaxH3Max branch reads this flag.
        bool editVideo = referenceCount > 0 ||
                         o.ReferenceVideoUrls is { Count: > 0 } || o.ReferenceAudioUrls is { Count: > 0 } ||
                         o.SourceVideoUrl is not null || o.Elements is { Count: > 0 };

        if (Wan3Contract.IsWan3(o.Model))
        {
            var rate = Wan3Contract.Rate(o.Model, AIProvider.Fal, resolution);
            // A non-finite rate from Wan3Contract marks an unpriced resolution, so no quote is
            // given.
            if (!double.IsFinite(rate)) return null;
            // Only the "references" mode adds a surcharge, billing the input length at the same
            // rate; a negative input length is treated as zero.
            return Duration(rate, Wan3Contract.Mode(o.Model) == "references" ? rate * Math.Max(inputDuration, 0) : 0);
        }

        switch (o.Model)
        {
            case VideoModelId.ViduQ4Image or VideoModelId.ViduQ4References:
                {
                    var rate = resolution switch { "540p" => .045, "720p" => .095, "1080p" => .12, "2k" => .19, "4k" => .39, _ => Double.NaN };
                    if (!double.IsFinite(rate)) return null;
                    // Before ViduQ4Contract.PromotionEnd the rate is cut to 70%, so 1080p is
                    // billed at .084 instead of .12.
                    return Duration((now ?? DateTimeOffset.UtcNow) < ViduQ4Contract.PromotionEnd ? rate * .7 : rate);
                }
            case VideoModelId.MinimaxH3:
                {
                    var rate = resolution switch { "480p" => .05, "768p" => .06, "2k" => .13, "4k" => .16, _ => Double.NaN };
                    if (!double.IsFinite(rate)) return null;
                    // The first five reference images are free and each one after that adds .08.
                    // For example, 7 images at 768p for 5 seconds cost .06*5 + 2*.08 = .46.
                    return Duration(rate, Math.Max(0, referenceCount - 5) * .08);
                }
            case VideoModelId.MinimaxH3Max:
                {
                    var rate = resolution switch { "480p" => .05, "768p" => .08, "1080p" => .16, _ => Double.NaN };
                    if (!double.IsFinite(rate)) return null;
                    if (editVideo)
                    {
                        var tokens = o.ReferenceTokens;
                        // A missing, non-finite or negative token count gives only the rate.
                        // Otherwise tokens above 4096 cost .02 per thousand, so 10096 tokens add
                        // .12.
                        return tokens is not { } count || !double.IsFinite(count) || count < 0
                            ? new(rate, null)
                            : Duration(rate, Math.Max(0, count - 4096) * .02 / 1000);
                    }
                    return Duration(rate * ((now ?? DateTimeOffset.UtcNow) < H3MaxPromotionEnd ? .6 : 1));
                }
            case VideoModelId.TopazVideoEnhance:
                {
                    // This uses the raw resolution as an upscale factor such as "2x". Factors
                    // other than 1, 2 or 4 give no quote.
                    var multiplier = o.Resolution.TrimEnd('x', 'X') switch { "1" => 1, "2" => 2, "4" => 4, _ => 0 };
                    if (multiplier == 0) return null;
                    var original = o.SourceVideoMetadata;
                    // Without known source dimensions the lowest tier rate is returned with no
                    // total.
                    if (original is not { Width: > 0, Height: > 0 }) return new(.01, null);
                    var longEdge = (long)Math.Max(original.Width, original.Height) * multiplier;
                    var shortEdge = (long)Math.Min(original.Width, original.Height) * multiplier;
                    // Tiers come from the upscaled size. A 1920x1080 source at 2x becomes
                    // 3840x2160, which lands in the .08 tier.
                    var rate = longEdge <= 1280 && shortEdge <= 720 ? .01 : longEdge <= 1920 && shortEdge <= 1080 ? .02 : .08;
                    var frameRate = original.FrameRate;
                    if (frameRate is not { } fps || !double.IsFinite(fps) || fps <= 0) return new(rate, null);
                    // Sources of about 60 fps or more cost double, so the 3840x2160 case at 60 fps
                    // is billed .16 per input second.
                    if (fps >= 59.5) rate *= 2;
                    return Seconds(rate);
                }
            case VideoModelId.GrokImagine15:
                {
                    var rate = resolution switch { "480p" => .08, "720p" => .14, "1080p" => .25, _ => Double.NaN };
                    if (!double.IsFinite(rate)) return null;
                    // Extra images are billed at .01 each. The count is the number of reference
                    // images, or 1 when only a start image is given.
                    return Duration(rate, Math.Max(referenceCount, o.StartImageDataUri is null ? 0 : 1) * .01);
                }
            case VideoModelId.GrokImagineEdit:
                // The billed input is capped at 8 seconds. With no input length the total stays
                // null.
                return Seconds((resolution == "480p" ? .06 : .08), inputDuration > 0 ? Math.Min(inputDuration, 8) : null);
            case VideoModelId.Kling30:
                return Duration(resolution == "4k" ? .42 : o.NativeAudio ? .168 : .112);
            case VideoModelId.KlingO3Elements4K or VideoModelId.Kling30FourK:
                return Duration(.42);
            case VideoModelId.KlingO3:
                return Duration(resolution == "4k" ? .42 : o.NativeAudio ? .14 : .112);
            case VideoModelId.KlingO3Elements:
                return Duration(o.NativeAudio ? .112 : .084);
            case VideoModelId.KlingO1Edit:
            case VideoModelId.KlingO3ProEdit:
                return Seconds(.168);
            case VideoModelId.KlingO3Edit:
                return Seconds(.126);
            case VideoModelId.KlingLipSyncAudio:
            case VideoModelId.KlingLipSyncText:
                // Input length is rounded up to whole 5-second blocks, so 7 seconds bills as 10,
                // which gives .14.
                return Seconds(.014, inputDuration > 0 ? Math.Ceiling(inputDuration / 5) * 5 : null);
            case VideoModelId.KlingMotionTransfer:
                return Seconds(.126);
            case VideoModelId.Kling26:
                return Duration(o.NativeAudio ? .14 : .07);
            case VideoModelId.Wan27 or VideoModelId.Wan27Edit:
                if (resolution is not ("720p" or "1080p")) return null;
                return Duration(resolution == "720p" ? .10 : .15);
            case VideoModelId.MinimaxHailuo02:
                // The 512p tier needs a start image. Without one, only 768p is priced.
                if (resolution == "512p" && o.StartImageDataUri is not null) return Duration(.017);
                return resolution == "768p" ? Duration(.045) : null;
            case VideoModelId.MinimaxHailuo02Pro:
                return Duration(.08);
            default:
                return null;
        }

        // The total is null when no positive output length is set, even if there is an extra
        // charge.
        FalConfigurationQuote Duration(double rate, double extra = 0)
            => new(rate, o.Duration > 0 ? rate * o.Duration + extra : null);
        FalConfigurationQuote Seconds(double rate, double? seconds = null)
        {
            // An explicit seconds value overrides inputDuration.
            var usage = seconds ?? inputDuration;
            return new(rate, usage > 0 ? rate * usage : null);
        }
    }

    /// <summary>
    /// This lists every model that Quote has a case for. A model added to the switch must also be
    /// added here. Quote can still return null for a listed model when the resolution is
    /// unsupported.
    /// </summary>
    public static bool Applies(VideoModelId model) => Wan3Contract.IsWan3(model) || model is
        VideoModelId.Kling30 or VideoModelId.KlingO3 or VideoModelId.KlingO3Edit or VideoModelId.KlingO1Edit or
        VideoModelId.Kling26 or VideoModelId.KlingMotionTransfer or VideoModelId.KlingO3Elements or VideoModelId.KlingO3Elements4K or
        VideoModelId.KlingLipSyncAudio or VideoModelId.KlingLipSyncText or VideoModelId.GrokImagine15 or VideoModelId.GrokImagineEdit or
        VideoModelId.MinimaxHailuo02 or VideoModelId.Wan27 or VideoModelId.Wan27Edit or
        VideoModelId.TopazVideoEnhance or VideoModelId.Kling30FourK or VideoModelId.KlingO3ProEdit or
        VideoModelId.MinimaxHailuo02Pro or VideoModelId.MinimaxH3 or VideoModelId.MinimaxH3Max or
        VideoModelId.ViduQ4Image or VideoModelId.ViduQ4References;

    /// <summary>
    /// Before this moment, MinimaxH3Max requests that are not edits are billed at 60% of the rate.
    /// </summary>
    public static readonly DateTimeOffset H3MaxPromotionEnd = new(2026, 10, 15, 0, 0, 0, TimeSpan.Zero);
}
