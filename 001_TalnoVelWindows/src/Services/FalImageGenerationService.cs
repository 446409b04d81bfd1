/*
 * Generates images on fal.ai and saves them locally. GenerateAsync encodes each reference file as
 * a data URI and builds a request from the options. Queue-based models go through FalQueueRunner,
 * which reports progress and yields a submission. Other models use a single direct client call.
 * Either way, the JSON payload goes to MaterializeImagesAsync, which downloads every returned
 * image URL into the asset store. RecoverAsync resumes an existing queue submission and then takes
 * that same materialize path.
 */
using System.Text.Json;
using TalnoVel.Windows.Models;

namespace TalnoVel.Windows.Services;

public sealed class FalImageGenerationService : IImageGenerationService
{
    private readonly IFalApiClient _client;
    private readonly FalQueueRunner _queueRunner;
    private readonly IGeneratedAssetStore _assetStore;
    private readonly ISecretProvider _secretProvider;

    public FalImageGenerationService(
        IFalApiClient client,
        FalQueueRunner queueRunner,
        IGeneratedAssetStore assetStore,
        ISecretProvider secretProvider)
    {
        _client = client;
        _queueRunner = queueRunner;
        _assetStore = assetStore;
        _secretProvider = secretProvider;
    }

    /// <summary>
    /// A null, empty or whitespace-only key counts as not configured, and both public entry points
    /// throw before doing any work in that case.
    /// </summary>
    public bool IsConfigured => !string.IsNullOrWhiteSpace(_secretProvider.GetFalApiKey());

    public async Task<ImageGenerationOutcome> GenerateAsync(
        ImageGenerationOptions options,
        IReadOnlyList<string> referencePaths,
        Func<FalQueueProgress, Task>? onProgress = null,
        CancellationToken cancellationToken = default)
    {
        if (!IsConfigured)
        {
            throw new FalApiException("fal.ai Admin API key is not configured.");
        }

        // Reference files are encoded in the order given, and that order is what the request
        // factory receives.
        var dataUris = new List<string>();
        foreach (var path in referencePaths)
        {
            dataUris.Add(await ImageReferenceEncoder.EncodeFileAsDataUriAsync(path, cancellationToken).ConfigureAwait(false));
        }

        // The `with` expression leaves the caller's options untouched and hands the factory a copy
        // carrying the encoded references.
        var request = ImageGenerationRequestFactory.Create(options with { ReferenceDataUris = dataUris });
        FalQueueSubmission? submission = null;
        JsonElement payload;

        // Only queued models produce a submission, so for direct calls the outcome's submission
        // stays null.
        if (request.Model.UsesQueue)
        {
            var run = await _queueRunner.RunAsync(
                request.Endpoint,
                request.Payload,
                async progress =>
                {
                    submission ??= progress.Submission;
                    if (onProgress is not null)
                    {
                        await onProgress(progress).ConfigureAwait(false);
                    }
                },
                cancellationToken).ConfigureAwait(false);
            submission = run.Submission;
            payload = run.Payload;
        }
        else
        {
            payload = await _client.RunAsync(request.Endpoint, request.Payload, cancellationToken).ConfigureAwait(false);
        }

        var images = await MaterializeImagesAsync(payload, options.OutputFormat, cancellationToken).ConfigureAwait(false);
        return new ImageGenerationOutcome(request.Endpoint, submission, images);
    }

    public async Task<ImageGenerationOutcome> RecoverAsync(
        string endpoint,
        FalQueueSubmission submission,
        string outputFormat,
        Func<FalQueueProgress, Task>? onProgress = null,
        CancellationToken cancellationToken = default)
    {
        if (!IsConfigured)
        {
            throw new FalApiException("fal.ai Admin API key is required to recover this generation.");
        }

        // No new request is built here; the queue runner is handed the stored submission, so
        // endpoint and outputFormat only shape the returned outcome and file extension.
        var result = await _queueRunner.ResumeAsync(submission, onProgress, cancellationToken).ConfigureAwait(false);
        var images = await MaterializeImagesAsync(result.Payload, outputFormat, cancellationToken).ConfigureAwait(false);
        return new ImageGenerationOutcome(endpoint, result.Submission, images);
    }

    private async Task<IReadOnlyList<MaterializedImage>> MaterializeImagesAsync(
        JsonElement payload,
        string outputFormat,
        CancellationToken cancellationToken)
    {
        var imageResults = FalResultParser.GetImages(payload);
        // An empty image list is an error, so every outcome returned by this class holds at least
        // one image.
        if (imageResults.Count == 0)
        {
            throw new FalApiException("fal.ai response did not contain image URLs.");
        }

        // Compared case-insensitively: "jpeg" or "JPG" yields ".jpg", while any other value, such
        // as "webp", falls back to ".png".
        var extension = outputFormat.Equals("JPEG", StringComparison.OrdinalIgnoreCase)
                        || outputFormat.Equals("JPG", StringComparison.OrdinalIgnoreCase)
            ? ".jpg"
            : ".png";
        var materialized = new List<MaterializedImage>();
        foreach (var image in imageResults)
        {
            // Each download stream is disposed once its image is stored, before the next URL is
            // fetched.
            await using var source = await _client.DownloadAsync(image.Url, cancellationToken).ConfigureAwait(false);
            var stored = await _assetStore.StoreAsync(
                source,
                extension,
                "image",
                cancellationToken).ConfigureAwait(false);
            materialized.Add(new MaterializedImage(image.Url, stored, image.Width, image.Height));
        }

        return materialized;
    }
}
