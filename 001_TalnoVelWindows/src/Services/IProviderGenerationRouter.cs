/*
 * Defines a single routing surface for generating images, video, audio and lyrics across AI
 * providers, as well as uploading files, reading billing and pricing, and cancelling or recovering
 * queued work. Most members take an AIProvider. Several default members build on others:
 * UploadKlingVideoAsync and UploadSunoMediaAsync call UploadFileAsync, and ResolveImagesAsync
 * calls ResolveFrameAsync, which uploads to ActiveProvider. Long-running calls accept an optional
 * progress callback and a cancellation token, and the Recover methods identify earlier work by a
 * FalQueueSubmission. Some defaults return neutral values or throw NotSupportedException until an
 * implementation overrides them.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using TalnoVel.Windows.Models;

namespace TalnoVel.Windows.Services;

public interface IProviderGenerationRouter
{
    bool IsConfigured(AIProvider provider);
    /// <summary>
    /// The default returns an empty string for every provider, so implementations that do not
    /// override it cannot tell accounts apart.
    /// </summary>
    string AccountFingerprint(AIProvider provider) => "";
    /// <summary>
    /// The default hands back this same router rather than a new object, so ActiveProvider is not
    /// fixed to the given provider unless an implementation overrides this.
    /// </summary>
    IProviderGenerationRouter CaptureSession(AIProvider provider) => this;
    /// <summary>
    /// The default discards the supplied results.
    /// </summary>
    void SetKnownRecoveryResults(IReadOnlyDictionary<string, string> results) { }
    Task<ImageGenerationOutcome> GenerateImageAsync(AIProvider provider, ImageGenerationOptions options, IReadOnlyList<string> referencePaths, Func<FalQueueProgress, Task>? onProgress = null, CancellationToken cancellationToken = default);
    Task<MediaGenerationOutcome> GenerateVideoAsync(AIProvider provider, VideoGenerationOptions options, Func<FalQueueProgress, Task>? onProgress = null, CancellationToken cancellationToken = default);
    Task<MediaGenerationOutcome> GenerateAudioAsync(AIProvider provider, AudioGenerationOptions options, Func<FalQueueProgress, Task>? onProgress = null, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<MediaGenerationOutcome>> GenerateAudioVariationsAsync(AIProvider provider, AudioGenerationOptions options, Func<FalQueueProgress, Task>? onProgress = null, CancellationToken cancellationToken = default);
    Task<MediaGenerationOutcome> GenerateRequestAsync(AIProvider provider, MediaGenerationRequest request, Func<FalQueueProgress, Task>? onProgress = null, CancellationToken cancellationToken = default);
    Task<MediaGenerationOutcome> RecoverAsync(AIProvider provider, MediaGenerationRequest request, FalQueueSubmission submission, Func<FalQueueProgress, Task>? onProgress = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// The upload always goes to AIProvider.Kie, whatever ActiveProvider is.
    /// </summary>
    Task<string> UploadKlingVideoAsync(string path, CancellationToken cancellationToken) => UploadFileAsync(AIProvider.Kie, path, cancellationToken);
    Task<string> UploadFileAsync(AIProvider provider, string path, CancellationToken cancellationToken = default);
    /// <summary>
    /// The provider this router sends to; a captured session keeps the provider it was captured
    /// for.
    /// </summary>
    AIProvider ActiveProvider { get; }
    /// <summary>
    /// Uploads each file in order and returns the hosted URLs in the same order.
    /// </summary>
    async Task<IReadOnlyList<string>> UploadSunoMediaAsync(AIProvider provider, IReadOnlyList<string> paths, CancellationToken cancellationToken = default)
    {
        var urls = new List<string>(paths.Count);
        // The uploads run one after another, which keeps the URLs in input order. An empty list
        // yields an empty result. If an upload throws, the remaining files are not uploaded, and
        // the exception reaches the caller without any partial list.
        foreach (var path in paths) urls.Add(await UploadFileAsync(provider, path, cancellationToken).ConfigureAwait(false));
        return urls;
    }
    /// <summary>
    /// A local file is uploaded to the active provider and the asset points at its URL; a missing
    /// asset or one that is already remote comes back unchanged.
    /// </summary>
    async Task<Kling4Asset?> ResolveFrameAsync(Kling4Asset? asset, CancellationToken cancellationToken = default) =>
        asset is null || !File.Exists(asset.Path) ? asset
            : asset with { Path = await UploadFileAsync(ActiveProvider, asset.Path, cancellationToken).ConfigureAwait(false) };
    /// <summary>
    /// Resolves each asset through ResolveFrameAsync, so only entries whose Path is an existing
    /// local file are uploaded. The others are copied into the result unchanged.
    /// </summary>
    async Task<Kling4Asset[]> ResolveImagesAsync(IReadOnlyList<Kling4Asset> assets, CancellationToken cancellationToken = default)
    {
        var resolved = new Kling4Asset[assets.Count];
        // The assets are awaited one at a time and written back at the same index, so the output
        // array lines up with the input list. An empty list gives an empty array.
        for (var index = 0; index < assets.Count; index++) resolved[index] = (await ResolveFrameAsync(assets[index], cancellationToken).ConfigureAwait(false))!;
        return resolved;
    }
    Task<ProviderBillingInfo?> GetBillingAsync(AIProvider provider, CancellationToken cancellationToken = default);
    Task<FalPricingInfo?> GetPricingAsync(AIProvider provider, string endpoint, IReadOnlyDictionary<string, object?>? inputs = null, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<KiePricingRecord>> GetKiePricingAsync(string query, CancellationToken cancellationToken = default);
    /// <summary>
    /// The default throws NotSupportedException, so persona creation works only where an
    /// implementation overrides it.
    /// </summary>
    Task<SunoPersona> CreateSunoPersonaAsync(SunoPersonaRequest request, FalQueueSubmission? submission = null, Func<FalQueueProgress, Task>? onProgress = null, CancellationToken cancellationToken = default) => throw new NotSupportedException("Persona creation is unavailable.");
    Task CancelAsync(AIProvider provider, FalQueueSubmission submission, CancellationToken cancellationToken = default);
    Task<ImageGenerationOutcome> GenerateImageRequestAsync(AIProvider provider, MediaGenerationRequest request, int maximumImages, Func<FalQueueProgress, Task>? onProgress = null, CancellationToken cancellationToken = default);
    Task<ImageGenerationOutcome> RecoverImageAsync(AIProvider provider, MediaGenerationRequest request, FalQueueSubmission submission, Func<FalQueueProgress, Task>? onProgress = null, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<MediaGenerationOutcome>> RecoverAudioVariationsAsync(AIProvider provider, AudioGenerationOptions options, MediaGenerationRequest request, FalQueueSubmission submission, Func<FalQueueProgress, Task>? onProgress = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// The default throws NotSupportedException, so request-based audio variations need an
    /// implementation override.
    /// </summary>
    Task<IReadOnlyList<MediaGenerationOutcome>> GenerateAudioRequestVariationsAsync(
        AIProvider provider,
        MediaGenerationRequest request,
        FalQueueSubmission? submission = null,
        Func<FalQueueProgress, Task>? onProgress = null,
        CancellationToken cancellationToken = default) => throw new NotSupportedException("Audio processing is unavailable.");
    Task<IReadOnlyList<SunoLyricsCandidate>> GenerateSunoLyricsAsync(string prompt, Func<FalQueueProgress, Task>? onProgress = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes only the submission, unlike the other Recover methods, which also take the provider
    /// and request.
    /// </summary>
    Task<IReadOnlyList<SunoLyricsCandidate>> RecoverSunoLyricsAsync(FalQueueSubmission submission, Func<FalQueueProgress, Task>? onProgress = null, CancellationToken cancellationToken = default);
}
