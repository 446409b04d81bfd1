/*
 * Exercises the fal services over the HTTP host that StandInFixture provides: queued image and
 * video generation, cancellation, error reporting, pricing with a file cache, billing and usage,
 * prompt improvement and licence activation. Each test builds its own FalApiClient from
 * standIn.Http() and writes outputs to new temporary folders. A separate class checks that
 * FalQueueRunner retries a status poll after a transient failure, using a hand-written client with
 * no network.
 */
using System.Text.Json;
using TalnoVel.Windows.Models;
using TalnoVel.Windows.Services;
using TalnoVel.Windows.Tests.Support;

namespace TalnoVel.Windows.Tests.Services;

/// <summary>
/// The xUnit collection shares one StandInFixture, and tests in one collection never run in
/// parallel, so the shared balance and job state stay predictable.
/// </summary>
[Collection("stand-in")]
public class FalServiceTests(StandInFixture standIn)
{
    /// <summary>
    /// Fixed secret provider: only the fal key is set; the licence key is always null.
    /// </summary>
    private sealed class Key(string? fal) : ISecretProvider
    {
        public string? GetFalApiKey() => fal;
        public string? GetLicenseKey() => null;
    }

    /// <summary>
    /// Without an argument the client sends "fal-test-key"; passing null gives a client that has no
    /// key.
    /// </summary>
    private FalApiClient Client(string? key = "fal-test-key") => new(standIn.Http(), () => key);

    /// <summary>
    /// Every call gets a new temporary folder, so stored files from different tests never collide.
    /// </summary>
    private FileSystemGeneratedAssetStore Assets(out string directory)
    {
        directory = System.IO.Directory.CreateTempSubdirectory().FullName;
        return new FileSystemGeneratedAssetStore(new GenerationStorageProvider(directory));
    }

    [Fact]
    public async Task ImageGenerationRunsThroughTheQueueAndStoresTheImages()
    {
        var client = Client();
        // A 10 ms poll interval keeps queue waits short.
        var service = new FalImageGenerationService(client, new FalQueueRunner(client, TimeSpan.FromMilliseconds(10)), Assets(out _), new Key("fal-test-key"));
        var stages = new List<string>();
        var outcome = await service.GenerateAsync(new ImageGenerationOptions(ImageModelId.NanoBananaPro, "A red kite", 2, "16:9", "1K", "PNG", "auto", []), [],
            progress => { stages.Add(progress.Stage); return Task.CompletedTask; });
        Assert.Equal(2, outcome.Images.Count);
        // 16:9 at 1K gives 1024 wide and 1024 × 9 / 16 = 576 high.
        Assert.Equal((1024, 576), (outcome.Images[0].Width, outcome.Images[0].Height));
        Assert.True(new FileInfo(outcome.Images[0].LocalPath).Length > 0);
        Assert.Contains("running", stages);
        Assert.Equal("fal-ai/nano-banana-pro", outcome.Endpoint);
    }

    [Fact]
    public async Task VideoGenerationStoresAVideoOfTheAskedLength()
    {
        var client = Client();
        var service = new FalMediaGenerationService(new FalQueueRunner(client, TimeSpan.FromMilliseconds(10)), client, Assets(out _));
        var request = ProviderRequestFactory.CreateVideo(AIProvider.Fal, new VideoGenerationOptions(VideoModelId.Wan3Text, "Waves", 2, "16:9", "720p", true));
        var outcome = await service.GenerateAsync(request);
        Assert.EndsWith(".mp4", outcome.LocalPath);
        var bytes = await File.ReadAllBytesAsync(outcome.LocalPath);
        // An MP4 starts with a box whose four-byte size is followed by its type "ftyp", so bytes 4
        // to 7 prove the stored file is an MP4 container.
        Assert.Equal("ftyp", System.Text.Encoding.ASCII.GetString(bytes, 4, 4));
    }

    [Fact]
    public async Task QueueReportsACancelledJobAsAFailure()
    {
        var client = Client();
        var submission = await client.SubmitAsync("fal-ai/nano-banana-pro", new { prompt = "x" });
        using (var cancel = new HttpRequestMessage(HttpMethod.Put, submission.CancelUrl))
        {
            // The queue expects the "Key <key>" form; TryAddWithoutValidation lets a header value
            // in that form through without format checks.
            cancel.Headers.TryAddWithoutValidation("Authorization", "Key fal-test-key");
            (await standIn.Http().SendAsync(cancel)).EnsureSuccessStatusCode();
        }
        // Polling a job that the queue reports as CANCELLED ends in a FalApiException rather than
        // a result.
        var error = await Assert.ThrowsAsync<FalApiException>(() => new FalQueueRunner(client, TimeSpan.FromMilliseconds(1)).ResumeAsync(submission));
        Assert.Contains("CANCELLED", error.Message);
    }

    [Fact]
    public async Task ClientErrorsCarryStatusAndBody()
    {
        // A whitespace-only key counts as missing, and the exception then has no HTTP status code.
        var error = await Assert.ThrowsAsync<FalApiException>(() => new FalApiClient(standIn.Http(), () => " ").SubmitAsync("fal-ai/x", new { }));
        Assert.Null(error.StatusCode);
        // An unknown request id comes back as a 404, and the exception keeps the response body.
        var missing = await Assert.ThrowsAsync<FalApiException>(() => Client().GetQueueResultAsync("https://queue.fal.run/fal-ai/x/requests/nope"));
        Assert.Equal(404, missing.StatusCode);
        Assert.Contains("Request not found", missing.ResponseBody);
    }

    [Fact]
    public async Task PricingFallsBackToItsCacheWhenTheServiceFails()
    {
        var paths = new AppPaths(System.IO.Directory.CreateTempSubdirectory().FullName);
        // The first successful fetch is stored under the AppPaths folder, and the next service
        // instance reads it from there.
        var live = await new FalPricingService(Client(), paths).GetPricingAsync("fal-ai/veo3.1");
        Assert.Equal(("second", 0.10), (live!.Unit, live.UnitPrice));
        // Without a key the forced refresh fails, so the price comes from the cache written above.
        var cached = await new FalPricingService(Client(key: null), paths).GetPricingAsync("fal-ai/veo3.1", forceRefresh: true);
        Assert.Equal(live, cached);
        // An endpoint that was never fetched has nothing cached, so the result is null rather than
        // an exception.
        Assert.Null(await new FalPricingService(Client(key: null), paths).GetPricingAsync("fal-ai/other", forceRefresh: true));
    }

    [Fact]
    public async Task BillingAndUsageFollowTheFinishedJobs()
    {
        var client = Client();
        var before = (await client.GetBillingAsync()).Balance;
        await client.RunAsync("fal-ai/nano-banana-2", new { prompt = "two", num_images = 2 });
        // Two images at 0.04 each lower the balance by 0.08; comparing to six decimals tolerates
        // floating-point rounding.
        Assert.Equal(before - 0.08, (await client.GetBillingAsync()).Balance, 6);

        // A unique JSON path per run keeps the usage cache of this test separate from any other.
        var usage = new FalUsageService(standIn.Http(), new Key("fal-test-key"), Path.Combine(standIn.Directory, Guid.NewGuid() + ".json"));
        // The window reaches a minute past now, so the job that just finished falls inside it.
        var report = await usage.GetReportAsync(DateTimeOffset.UtcNow.AddHours(-1), DateTimeOffset.UtcNow.AddMinutes(1));
        Assert.Contains(report.LineItems, item => item.Endpoint == "fal-ai/nano-banana-2" && Math.Abs(item.Cost - 0.08) < 1e-9);
    }

    [Fact]
    public async Task PromptImprovementReturnsTheTidiedPromptAndKeepsTokens()
    {
        var service = new PromptEnhancementService(standIn.Http(), () => "fal-test-key");
        var result = await service.ExecuteAsync("a  cat chasing @Image1", "Mode: Image", "Image", [], false);
        // The double space collapses, the first letter is capitalised and a full stop is added,
        // while the @Image1 token survives unchanged.
        Assert.Equal("A cat chasing @Image1.", result.Prompt);
        Assert.True(result.ActualCost > 0);
    }

    [Fact]
    public async Task LicenceGatewayRefuses()
    {
        // The licence client gets its own gateway address, and the standIn host answers activation
        // with 403.
        var client = new LicenseClient(standIn.Http(), new Uri("https://license-gateway.example"));
        var error = await Assert.ThrowsAsync<LicenseException>(() => client.ActivateAsync(new LicenseRequest("TV-KEY", "pc-hw-1", "1.0", "pc", "test")));
        Assert.Equal(403, error.StatusCode);
    }
}

/// <summary>
/// Needs no HTTP host: FlakyClient scripts the only two calls the runner makes while it resumes.
/// </summary>
public class FalQueueRunnerTests
{
    /// <summary>
    /// The first status poll throws a transient HttpRequestException and every later one reports
    /// COMPLETED; every member the runner must not call throws NotSupportedException.
    /// </summary>
    private sealed class FlakyClient : IFalApiClient
    {
        /// <summary>
        /// Counts status polls so the test can prove exactly one retry happened.
        /// </summary>
        public int StatusCalls;
        public Task<FalQueueStatus> GetQueueStatusAsync(string statusUrl, CancellationToken cancellationToken = default) =>
            ++StatusCalls == 1 ? throw new HttpRequestException("reset") : Task.FromResult(new FalQueueStatus("COMPLETED", null, "https://r", []));
        public Task<JsonElement> GetQueueResultAsync(string responseUrl, CancellationToken cancellationToken = default) => Task.FromResult(JsonDocument.Parse("{\"ok\":1}").RootElement);
        public Task<JsonElement> RunAsync(string endpoint, object payload, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<FalQueueSubmission> SubmitAsync(string endpoint, object payload, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<FalBillingInfo> GetBillingAsync(CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<FalPricingInfo> GetPricingAsync(string endpoint, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<Stream> DownloadAsync(string url, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<string> UploadFileAsync(string path, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    }

    [Fact]
    public async Task TransientStatusErrorIsRetried()
    {
        var client = new FlakyClient();
        var stages = new List<string>();
        // A zero poll interval makes the retry immediate.
        var result = await new FalQueueRunner(client, TimeSpan.Zero).ResumeAsync(new FalQueueSubmission("id", "https://r", "https://s"),
            progress => { stages.Add(progress.Stage); return Task.CompletedTask; });
        Assert.Equal(2, client.StatusCalls);
        // The failed poll reports "recovering"; the next poll is already COMPLETED, so "queued"
        // and "running" never appear before "downloading".
        Assert.Equal(new[] { "recovering", "downloading" }, stages);
        Assert.Equal("https://r", result.Submission.ResponseUrl);
    }
}
