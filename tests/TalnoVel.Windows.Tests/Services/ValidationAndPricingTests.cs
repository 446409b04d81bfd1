/*
 * Checks the messages of the video validators and the figures of the cost estimators for fixed
 * inputs. Validation returns null for acceptable options and otherwise a sentence for the user,
 * chosen by the model's mode and the provider. The pricing tests compare quotes to six decimal
 * places against totals worked out from per-second or per-image rates.
 */
using TalnoVel.Windows.Models;
using TalnoVel.Windows.Services;

namespace TalnoVel.Windows.Tests.Services;

public class ValidationAndPricingTests
{
    /// <summary>
    /// Five seconds at 720p is the base that every case changes in one field.
    /// </summary>
    private static VideoGenerationOptions Video(VideoModelId model) => new(model, "A fox runs through snow", 5, "16:9", "720p", true);

    [Fact]
    public void Wan3ValidationFollowsTheModeOfTheModel()
    {
        // The unchanged text mode passes, so each later message comes from the one field that case
        // changes.
        Assert.Null(VideoInputValidator.ValidationMessage(AIProvider.Fal, Video(VideoModelId.Wan3Text)));
        Assert.Equal("Start and End frames belong to Wan 3 Frames.",
            VideoInputValidator.ValidationMessage(AIProvider.Fal, Video(VideoModelId.Wan3Text) with { StartImageDataUri = "https://files/a.png" }));
        // The Kie validator reports the start frame that the frames mode requires.
        Assert.Equal("Add the Start frame for Wan 3 Frames.", KieVideoInputValidator.ValidationMessage(Video(VideoModelId.Wan3Frames)));
        // A file: URL is refused, because only http or https document addresses pass.
        Assert.Equal("Enter a public document URL (http or https).",
            VideoInputValidator.ValidationMessage(AIProvider.Kie, Video(VideoModelId.Wan3File) with { RequestOptions = new(WanDocumentURL: "file:///tmp/a.pdf") }));
        // 20 seconds falls outside 2–15. Duration and resolution limits share one message.
        Assert.Equal("Wan 3 supports 2–15 seconds at 720p or 1080p.", VideoInputValidator.ValidationMessage(AIProvider.Fal, Video(VideoModelId.Wan3Text) with { Duration = 20 }));
    }

    [Fact]
    public void CatalogModesCheckTheirReferenceLimits()
    {
        // Two reference videos are more than this mode accepts on Fal.
        var tooMany = Video(VideoModelId.Omni12References) with { ReferenceVideoUrls = ["https://v/1.mp4", "https://v/2.mp4"] };
        Assert.Equal("Too many references for Gemini Omni 1.2 · References.", VideoInputValidator.ValidationMessage(AIProvider.Fal, tooMany));
        // This catalog mode exists only on Fal, so on Kie it is refused as a whole.
        Assert.Equal("This mode is unavailable through the selected provider.", VideoInputValidator.ValidationMessage(AIProvider.Kie, Video(VideoModelId.H3TurboText)));
    }

    [Fact]
    public void KieValidatorChecksTheContractReferenceLimits()
    {
        // Four reference videos against Kie's limit of three for this model.
        var options = Video(VideoModelId.Kling4References) with { ReferenceVideoUrls = ["a", "b", "c", "d"] };
        Assert.Equal("KIE.ai accepts up to 3 reference videos for this model.", KieVideoInputValidator.ValidationMessage(options));
    }

    [Fact]
    public void ImagePricesFollowResolutionAndCount()
    {
        // Three images at 4K cost 0.30 each, so 3 × 0.30 = 0.90. With no live price given, the
        // built-in table is used.
        var options = new ImageGenerationOptions(ImageModelId.NanoBananaPro, "p", 3, "16:9", "4K", "PNG", "auto", []);
        var estimate = ImageCostEstimator.Estimate(options, null)!;
        Assert.Equal(0.30, estimate.UnitPrice, 6);
        Assert.Equal(0.90, estimate.Total, 6);
        Assert.False(estimate.UsesLivePricing);
        // A live price of 0.25 for the endpoint makes the 4K unit price 0.5, twice the live rate.
        Assert.Equal(0.5, ImageCostEstimator.Estimate(options, new FalPricingInfo("fal-ai/nano-banana-pro", 0.25, "image", "USD"))!.UnitPrice, 6);
    }

    [Fact]
    public void Wan3ReferencePriceAddsTheInputLength()
    {
        var text = FalVerifiedPricing31.Quote(Video(VideoModelId.Wan3Text) with { Resolution = "1080p" })!;
        // inputDuration 3 is the length of the reference input. It is charged on top of the 5
        // output seconds.
        var references = FalVerifiedPricing31.Quote(Video(VideoModelId.Wan3PrimeReferences), inputDuration: 3)!;
        // 1080p for 5 seconds totals 0.75, which is 0.15 per second.
        Assert.Equal(0.75, text.TotalUSD!.Value, 6);
        // Reference mode charges 0.20 per second over 5 output seconds plus 3 input seconds: 1.00
        // + 0.60 = 1.60.
        Assert.Equal(0.20 * 5 + 0.20 * 3, references.TotalUSD!.Value, 6);
        // A resolution missing from the table yields no quote at all rather than a guessed price.
        Assert.Null(FalVerifiedPricing31.Quote(Video(VideoModelId.Wan3Text) with { Resolution = "4k" }));
    }

    [Fact]
    public void ProviderEstimatesUseTheVerifiedTables()
    {
        var fal = ProviderCostEstimator.EstimateVideo(AIProvider.Fal, Video(VideoModelId.Wan3Text))!;
        // 720p for 5 seconds totals 0.5, which is 0.10 per second.
        Assert.Equal(0.5, fal.Total, 6);
        var kling4 = ProviderCostEstimator.EstimateVideo(AIProvider.Kie, Video(VideoModelId.Kling4Text))!;
        // For the Kie table the test only checks that the total is positive.
        Assert.True(kling4.Total > 0);
    }
}
