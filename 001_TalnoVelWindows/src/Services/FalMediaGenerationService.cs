/*
 * Runs a prepared MediaGenerationRequest through the fal.ai queue, or resumes an existing
 * submission. Both paths share MaterializeAsync, which takes the first media URL from the result,
 * downloads it and stores it under the request's extension and media type. The outcome pairs that
 * local path with the remote URL and the submission.
 */
using TalnoVel.Windows.Models;

namespace TalnoVel.Windows.Services;

public sealed class FalMediaGenerationService : IMediaGenerationService
{
    private readonly FalQueueRunner _queueRunner;
    private readonly IFalApiClient _client;
    private readonly IGeneratedAssetStore _assetStore;

    public FalMediaGenerationService(FalQueueRunner queueRunner, IFalApiClient client, IGeneratedAssetStore assetStore)
    {
        _queueRunner = queueRunner;
        _client = client;
        _assetStore = assetStore;
    }

    public async Task<MediaGenerationOutcome> GenerateAsync(
        MediaGenerationRequest request,
        Func<FalQueueProgress, Task>? onProgress = null,
        CancellationToken cancellationToken = default)
    {
        var result = await _queueRunner.RunAsync(request.Endpoint, request.Payload, onProgress, cancellationToken).ConfigureAwait(false);
        return await MaterializeAsync(request, result, cancellationToken).ConfigureAwait(false);
    }

    public async Task<MediaGenerationOutcome> RecoverAsync(
        MediaGenerationRequest request,
        FalQueueSubmission submission,
        Func<FalQueueProgress, Task>? onProgress = null,
        CancellationToken cancellationToken = default)
    {
        // Resuming needs the original request too, because its media type and extension decide
        // which URL is read and how the file is stored.
        var result = await _queueRunner.ResumeAsync(submission, onProgress, cancellationToken).ConfigureAwait(false);
        return await MaterializeAsync(request, result, cancellationToken).ConfigureAwait(false);
    }

    private async Task<MediaGenerationOutcome> MaterializeAsync(
        MediaGenerationRequest request,
        FalQueueResult result,
        CancellationToken cancellationToken)
    {
        // The candidate keys come from the media type: for "video" they are "video", "video_url"
        // and "url".
        var remoteUrl = FalResultParser.GetFirstMediaUrl(
            result.Payload,
            request.MediaType,
            $"{request.MediaType}_url",
            "url");
        // A missing or blank URL throws before any download starts, so nothing is stored.
        if (string.IsNullOrWhiteSpace(remoteUrl))
        {
            throw new FalApiException($"fal.ai response did not contain a {request.MediaType} URL.");
        }

        // The download stream is disposed after the asset store has consumed it.
        await using var source = await _client.DownloadAsync(remoteUrl, cancellationToken).ConfigureAwait(false);
        var localPath = await _assetStore.StoreAsync(
            source,
            request.Extension,
            request.MediaType,
            cancellationToken).ConfigureAwait(false);
        return new MediaGenerationOutcome(request.Endpoint, result.Submission, remoteUrl, localPath);
    }
}
