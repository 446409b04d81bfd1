/*
 * Runs ProviderGenerationRouter for both fal and Kie against the host behind StandInFixture: full
 * image, video and speech jobs, recovery of a saved submission, cancellation, missing keys,
 * billing, Kie prices and Suno music, lyrics and personas. Router builds the router from
 * secret-store keys with 5 ms polling. SubmitOnlyAsync stops a job once it is queued and returns
 * its submission, so later calls can recover or cancel it without a second submit.
 */
using ProviderStandIn;
using TalnoVel.Windows.Models;
using TalnoVel.Windows.Services;
using TalnoVel.Windows.Tests.Support;

namespace TalnoVel.Windows.Tests.Services;

[Collection("stand-in")]
public class ProviderRouterTests(StandInFixture standIn)
{
    /// <summary>The router as App builds it, with keys in the secret store and short poll intervals.</summary>
    private ProviderGenerationRouter Router(bool withKeys = true)
    {
        var store = new InMemorySecretStore();
        if (withKeys)
        {
            store.Write(SecretKeys.FalApiKey, "fal-test-key");
            store.Write(SecretKeys.ForProvider(AIProvider.Kie), "kie-test-key");
        }
        var secrets = new SecretStoreProvider(store);
        var http = standIn.Http();
        // The fal client reads its key from the secret provider through the method group.
        var fal = new FalApiClient(http, secrets.GetFalApiKey);
        var directory = System.IO.Directory.CreateTempSubdirectory().FullName;
        // Both the fal runner and the router poll every 5 ms; the Kie price cache lives in the
        // same temporary folder as the stored assets.
        return new ProviderGenerationRouter(http, secrets, fal, new FalQueueRunner(fal, TimeSpan.FromMilliseconds(5)),
            new FileSystemGeneratedAssetStore(new GenerationStorageProvider(directory)), new KiePricingCache(Path.Combine(directory, "kie-pricing.json")), TimeSpan.FromMilliseconds(5));
    }

    /// <summary>
    /// Records each reported stage in order, so a test can check the sequence.
    /// </summary>
    private static Func<FalQueueProgress, Task> Trail(List<string> stages) => progress => { stages.Add(progress.Stage); return Task.CompletedTask; };

    [Theory]
    [InlineData(AIProvider.Fal)]
    [InlineData(AIProvider.Kie)]
    public async Task ImageVideoAndSpeechJobsEndInStoredFiles(AIProvider provider)
    {
        var router = Router().CaptureSession(provider);
        var stages = new List<string>();
        var image = await router.GenerateImageAsync(provider, new ImageGenerationOptions(ImageModelId.NanoBananaPro, "A kite", 1, "1:1", "1K", "PNG", "auto", []), [], Trail(stages));
        Assert.True(File.Exists(image.Images.Single().LocalPath));

        var video = await router.GenerateVideoAsync(provider, new VideoGenerationOptions(VideoModelId.Wan3Text, "Waves", 2, "16:9", "720p", false), Trail(stages));
        Assert.EndsWith(".mp4", video.LocalPath);

        // Each provider gets speech options for its own audio model and a voice that model
        // accepts.
        var speech = provider == AIProvider.Fal
            ? new AudioGenerationOptions(AudioModelId.HeygenVoice, "Hello there", "Jonah", "English", null)
            : new AudioGenerationOptions(AudioModelId.ElevenLabsV3, "Hello there", KieAudioVoiceCatalog.ElevenVoices[0].Id, "English", null);
        var audio = await router.GenerateAudioAsync(provider, speech, Trail(stages));
        Assert.True(new FileInfo(audio.LocalPath).Length > 0);
        // Across all three jobs the distinct stages, in order of first appearance, must be the
        // same four for either provider.
        Assert.Equal(new[] { "submitting", "queued", "running", "downloading" }, stages.Distinct().ToArray());
    }

    [Theory]
    [InlineData(AIProvider.Fal)]
    [InlineData(AIProvider.Kie)]
    public async Task ASavedSubmissionRecoversWithoutSubmittingAgainAndCancelReachesTheProvider(AIProvider provider)
    {
        var router = Router();
        var request = ProviderRequestFactory.CreateVideo(provider, new VideoGenerationOptions(VideoModelId.Wan3Text, "Rain", 2, "16:9", "720p", false));
        var saved = await SubmitOnlyAsync(router, provider, request);
        // The host's job count before recovery; it must not grow while the saved job is resumed.
        var jobs = standIn.Host.State.Jobs.Count;
        var recovered = await router.RecoverAsync(provider, request, saved);
        Assert.True(File.Exists(recovered.LocalPath));
        Assert.Equal(jobs, standIn.Host.State.Jobs.Count);

        var another = await SubmitOnlyAsync(router, provider, request);
        await router.CancelAsync(provider, another);
        // After cancellation, recovering the same submission must fail.
        await Assert.ThrowsAnyAsync<Exception>(() => router.RecoverAsync(provider, request, another));
    }

    /// <summary>Submits the job and stops waiting once it is queued, as a closed window would.</summary>
    private static async Task<FalQueueSubmission> SubmitOnlyAsync(IProviderGenerationRouter router, AIProvider provider, MediaGenerationRequest request)
    {
        // Cancelling on the "queued" stage ends the wait with OperationCanceledException, while
        // the job stays on the provider side.
        FalQueueSubmission? saved = null;
        using var stop = new CancellationTokenSource();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => router.GenerateRequestAsync(provider, request, progress =>
        {
            if (progress.Stage == "queued") { saved = progress.Submission; stop.Cancel(); }
            return Task.CompletedTask;
        }, stop.Token));
        return saved!;
    }

    [Fact]
    public async Task AProviderWithoutAKeyIsNotConfiguredAndRefusesToRun()
    {
        var router = Router(withKeys: false);
        // With no Kie key the router reports Kie as not configured, gives an empty fingerprint,
        // throws ProviderApiException on generation, and has no fal billing.
        Assert.False(router.IsConfigured(AIProvider.Kie));
        Assert.Equal("", router.AccountFingerprint(AIProvider.Kie));
        await Assert.ThrowsAsync<ProviderApiException>(() => router.GenerateVideoAsync(AIProvider.Kie, new VideoGenerationOptions(VideoModelId.Wan3Text, "x", 2, "16:9", "720p", false)));
        Assert.Null(await router.GetBillingAsync(AIProvider.Fal));
    }

    [Fact]
    public async Task BillingAndKiePricesAreWhatTheProviderReports()
    {
        var router = Router();
        var fal = await router.GetBillingAsync(AIProvider.Fal);
        // The fal balance is rounded to four places in USD, and Kie credits to two places, as the
        // host reports them.
        Assert.Equal((Math.Round(standIn.Host.State.FalBalance, 4), "USD"), (fal!.Balance, fal.Currency));
        var kie = await router.GetBillingAsync(AIProvider.Kie);
        Assert.Equal(Math.Round(standIn.Host.State.KieCredits, 2), kie!.Balance);
        var prices = await router.GetKiePricingAsync("kling 3.0 video");
        // The router's credit price matches the route table the host uses for the same model.
        Assert.Equal(KieRoutes.Price("kling 3.0 video"), prices.Single().CreditPrice);
    }

    [Fact]
    public async Task SunoSongsLyricsAndPersonasRunOnKie()
    {
        var router = Router();
        // Music mode with an empty prompt and only a style.
        var song = new AudioGenerationOptions(AudioModelId.Suno, "", null, "Auto", null, Mode: AudioGenerationMode.Music, Suno: new(Style: "lofi piano"));
        var takes = await router.GenerateAudioVariationsAsync(AIProvider.Kie, song);
        Assert.Equal(2, takes.Count);
        // Suno returns two takes; only the first is primary, and each carries its own audio id.
        Assert.True(takes[0].IsPrimary && !takes[1].IsPrimary);
        Assert.All(takes, take => Assert.False(string.IsNullOrEmpty(take.SunoAudioId)));

        // A persona needs the request id and audio id of an existing take.
        var persona = await router.CreateSunoPersonaAsync(new SunoPersonaRequest(takes[0].Submission.RequestId, takes[0].SunoAudioId!, "Nova", "Warm alto"));
        Assert.StartsWith("persona_", persona.Id);

        var lyrics = await router.GenerateSunoLyricsAsync("rainy city lights");
        // Two lyric variants come back, and the first contains the given theme.
        Assert.Equal(2, lyrics.Count);
        Assert.Contains("rainy city lights", lyrics[0].Text);
    }
}
