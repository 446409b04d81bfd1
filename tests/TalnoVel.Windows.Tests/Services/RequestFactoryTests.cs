/*
 * Checks that the request factories turn generation options into an endpoint string and a payload
 * dictionary for each provider, and that they reject incomplete options with an ArgumentException
 * whose message names the missing field. Each test builds options with the Image or Video helper,
 * changes one field through a `with` expression, and reads Endpoint and Payload from the result.
 * Payloads for AIProvider.Fal keep their inputs as top-level keys. Payloads for AIProvider.Kie put
 * the model name at the top level and nest the inputs in an "input" dictionary, so those tests
 * unwrap it with Assert.IsType before reading keys.
 */
using TalnoVel.Windows.Models;
using TalnoVel.Windows.Services;

namespace TalnoVel.Windows.Tests.Services;

public class RequestFactoryTests
{
    /// <summary>
    /// Builds fixed image options: a count of 2, 16:9, 2K and PNG. Only the model and the reference
    /// list vary, so any payload difference between cases comes from those two arguments.
    /// </summary>
    private static ImageGenerationOptions Image(ImageModelId model, params string[] references) =>
        new(model, "A lighthouse at dawn", 2, "16:9", "2K", "PNG", "auto", references);

    /// <summary>
    /// Builds a five-second 16:9 clip at 720p. Tests derive variants from it with `with`, and the 5
    /// is the value a payload's "duration" must echo.
    /// </summary>
    private static VideoGenerationOptions Video(VideoModelId model) => new(model, "A fox runs through snow", 5, "16:9", "720p", true);

    [Fact]
    public void ImageRequestsUseTheEditEndpointWithReferencesAndFollowTheProvider()
    {
        // A reference image moves the Fal request onto the edit route, and the resolution is
        // passed through unchanged as a top-level key.
        var fal = ProviderRequestFactory.CreateImage(AIProvider.Fal, Image(ImageModelId.NanoBananaPro, "data:image/png;base64,AA=="));
        Assert.Equal("fal-ai/nano-banana-pro/edit", fal.Endpoint);
        Assert.Equal("2K", fal.Payload["resolution"]);

        // On Kie the references travel as a list inside the nested input dictionary, under
        // image_input.
        var kie = ProviderRequestFactory.CreateImage(AIProvider.Kie, Image(ImageModelId.NanoBananaPro, "https://files/ref.png"));
        Assert.Equal("nano-banana-pro", kie.Payload["model"]);
        var input = Assert.IsType<Dictionary<string, object?>>(kie.Payload["input"]);
        Assert.Equal(new[] { "https://files/ref.png" }, input["image_input"]);
    }

    [Fact]
    public void FluxInpaintNeedsAMask()
    {
        // The inpaint model gets a reference image but no mask, so the image factory throws before
        // any payload is built.
        var error = Assert.Throws<ArgumentException>(() => ImageGenerationRequestFactory.Create(Image(ImageModelId.FluxInpaint, "data:image/png;base64,AA==")));
        Assert.Contains("mask", error.Message);
    }

    [Fact]
    public void Wan3RequestsCarryTheirModeInputsOnBothProviders()
    {
        // ReferenceImageDataUris also accepts plain URLs. The audio reference list must reach the
        // Fal payload exactly as given.
        var references = Video(VideoModelId.Wan3References) with { ReferenceImageDataUris = ["https://files/a.png"], ReferenceAudioUrls = ["https://files/v.mp3"] };
        var fal = ProviderRequestFactory.CreateVideo(AIProvider.Fal, references);
        Assert.Equal("fal-ai/wan/v3/reference-to-video", fal.Endpoint);
        Assert.Equal(new[] { "https://files/v.mp3" }, fal.Payload["reference_audio_urls"]);

        // RequestOptions carries the web page address, which must land under input as webpage_url
        // on Kie.
        var link = Video(VideoModelId.Wan3PrimeLink) with { RequestOptions = new(WanWebURL: "https://example.org/story") };
        var kie = ProviderRequestFactory.CreateVideo(AIProvider.Kie, link);
        Assert.Equal("wan/3-0-prime-webpage-to-video", kie.Endpoint);
        Assert.Equal("https://example.org/story", Assert.IsType<Dictionary<string, object?>>(kie.Payload["input"])["webpage_url"]);
    }

    [Fact]
    public void CatalogModesOnFalSendOnlyTheirInputKeys()
    {
        // In this catalog mode only the mode's own keys are sent. The audio flag set by the Video
        // helper is dropped, while the duration 5 is kept as an int.
        var request = ProviderRequestFactory.CreateVideo(AIProvider.Fal, Video(VideoModelId.H3TurboText) with { Resolution = "768p" });
        Assert.Equal("fal-ai/minimax/h3-turbo/text-to-video", request.Endpoint);
        Assert.False(request.Payload.ContainsKey("generate_audio"));
        Assert.Equal(5, request.Payload["duration"]);
    }

    [Fact]
    public void SpeechRequestsOfRelease262UseTheSharedSpeechSettings()
    {
        // The speech settings become flat payload keys: the voice name under "voice" and 0.4 under
        // "expressiveness".
        var heygen = AudioGenerationRequestFactory.Create(new AudioGenerationOptions(AudioModelId.HeygenVoice, "Hello there", "Nadine", "English", null, Speech: new(Expressiveness: 0.4)));
        Assert.Equal("heygen/heygen-voice", heygen.Endpoint);
        Assert.Equal("Nadine", heygen.Payload["voice"]);
        Assert.Equal(0.4, heygen.Payload["expressiveness"]);

        // The Kie speech encoder nests the prompt and the short gender code under input when
        // OwnScript is false.
        var suno = KieRequestEncoder.Speech(new AudioGenerationOptions(AudioModelId.SunoSpeech, "A calm bedtime story", null, "Auto", null, Speech: new(OwnScript: false, Gender: "f")));
        var input = Assert.IsType<Dictionary<string, object?>>(suno.Payload["input"]);
        Assert.Equal("A calm bedtime story", input["prompt"]);
        Assert.Equal("f", input["gender"]);
    }

    [Fact]
    public void SunoSongsInCustomModeNeedATitle()
    {
        // CustomMode with a style but no title is rejected. Adding only Title through a nested
        // `with` is enough for the request to build on the generate endpoint.
        var options = new AudioGenerationOptions(AudioModelId.Suno, "verse one", null, "Auto", null, Suno: new(CustomMode: true, Style: "lofi"));
        Assert.Contains("title", Assert.Throws<ArgumentException>(() => SunoRequestFactory.Create(options)).Message);
        Assert.Equal("ai-music-api/generate", SunoRequestFactory.Create(options with { Suno = options.Suno! with { Title = "Night" } }).Endpoint);
    }
}
