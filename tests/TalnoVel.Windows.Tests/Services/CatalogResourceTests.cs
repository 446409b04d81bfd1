/*
 * Checks that the embedded catalogs load and contain the entries the code asks for by id, and that
 * every video model listed for the Kie provider has a spec.
 */
using TalnoVel.Windows.Models;
using TalnoVel.Windows.Services;

namespace TalnoVel.Windows.Tests.Services;

public class CatalogResourceTests
{
    [Fact]
    public void EmbeddedCatalogsLoadWithTheEntriesTheCodeNames()
    {
        Assert.Equal("PixVerse 6 Max · Text", VideoModelCatalog.Get(VideoModelId.Pixverse6MaxText).DisplayName);
        Assert.Equal("Wan 3 Prime · Frames", VideoModelCatalog.Get(VideoModelId.Wan3PrimeFrames).DisplayName);
        Assert.Equal("nano-banana-pro", KieModelContract.Get(ImageModelId.NanoBananaPro)!.ModelID);
        Assert.NotEmpty(KieAudioVoiceCatalog.ElevenVoices);
        Assert.Contains("Tilt-shift", CameraPresetCatalog.Options("Lens"));
        Assert.Contains("Orbit", GenerationPromptCompiler.CameraMovementOptions);
        // The image and video enhancement policies have to differ, so one entry cannot serve both.
        Assert.NotEqual(PromptEnhancementService.Policy("Image"), PromptEnhancementService.Policy("Video"));
    }

    [Fact]
    public void EveryKieVideoModelResolvesASpec()
    {
        foreach (var model in ProviderModelCatalog.GetVideos(AIProvider.Kie))
            Assert.NotNull(ProviderModelCatalog.GetVideoSpec(AIProvider.Kie, model.Id));
        Assert.Contains(ProviderModelCatalog.GetImages(AIProvider.Kie), image => image.Id == ImageModelId.Seedream5Flash);
    }
}
