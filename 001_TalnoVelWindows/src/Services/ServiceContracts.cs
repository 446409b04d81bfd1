/*
 * Declares the service contracts the Windows app works through. They cover state persistence,
 * calls to the fal API for queued generation, billing, pricing and downloads, usage reports,
 * storage of generated files, image and media generation, license activation, media import,
 * protected activation storage and secret storage. Every I/O member is asynchronous and takes an
 * optional cancellation token, except the secret store and the storage provider's directory
 * members, which are synchronous.
 */
using System.Text.Json;
using TalnoVel.Windows.Models;

namespace TalnoVel.Windows.Services;

public interface IAppStateStore
{
    string StateFilePath { get; }
    Task<AppStateLoadResult> LoadAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(AppStateSnapshot state, CancellationToken cancellationToken = default);
}

public interface ICapturedStateStore : IAppStateStore
{
    /// <summary>
    /// The snapshot is bound when this is called, but the returned delegate runs only when the
    /// caller invokes it, with a cancellation token supplied at that time.
    /// </summary>
    Func<CancellationToken, Task> CaptureDetached(AppStateSnapshot snapshot);
}

public interface IFalApiClient
{
    /// <summary>
    /// RunAsync returns the result JSON in one call. SubmitAsync instead returns a queue
    /// submission, whose status and result are fetched separately by URL through the next two
    /// members.
    /// </summary>
    Task<JsonElement> RunAsync(string endpoint, object payload, CancellationToken cancellationToken = default);
    Task<FalQueueSubmission> SubmitAsync(string endpoint, object payload, CancellationToken cancellationToken = default);
    Task<FalQueueStatus> GetQueueStatusAsync(string statusUrl, CancellationToken cancellationToken = default);
    Task<JsonElement> GetQueueResultAsync(string responseUrl, CancellationToken cancellationToken = default);
    Task<FalBillingInfo> GetBillingAsync(CancellationToken cancellationToken = default);
    Task<FalPricingInfo> GetPricingAsync(string endpoint, CancellationToken cancellationToken = default);
    Task<Stream> DownloadAsync(string url, CancellationToken cancellationToken = default);
    Task<string> UploadFileAsync(string path, CancellationToken cancellationToken = default);
}

public interface IFalPricingService
{
    /// <summary>
    /// forceRefresh defaults to false, so callers must opt in to bypass whatever the implementation
    /// keeps.
    /// </summary>
    Task<FalPricingInfo> GetPricingAsync(string endpoint, bool forceRefresh = false, CancellationToken cancellationToken = default);
}

public interface IFalUsageService
{
    /// <summary>
    /// The timeframe is a free string defaulting to "day", not an enum, so implementations decide
    /// which values they accept.
    /// </summary>
    Task<UsageReport> GetReportAsync(DateTimeOffset start, DateTimeOffset end, string timeframe = "day", bool force = false, CancellationToken cancellationToken = default);
}

public interface IGeneratedAssetStore
{
    Task<string> StoreAsync(Stream source, string @extension, string prefix, CancellationToken cancellationToken = default);
}

public interface IGenerationStorageProvider
{
    string DefaultDirectory { get; }
    string CurrentDirectory { get; }
    string? CustomDirectory { get; }
    /// <summary>
    /// Accepts null as well as a directory path.
    /// </summary>
    void UseDirectory(string? directory);
    string GetMediaDirectory(string mediaKind);
    bool IsManagedPath(string path);
}

public interface IImageGenerationService
{
    bool IsConfigured { get; }
    /// <summary>
    /// onProgress is optional and awaited, so progress reporting can itself do asynchronous work.
    /// </summary>
    Task<ImageGenerationOutcome> GenerateAsync(ImageGenerationOptions options, IReadOnlyList<string> referencePaths, Func<FalQueueProgress, Task>? onProgress = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// Recovery starts from an existing submission and endpoint instead of options, so a generation
    /// submitted earlier can be resumed without resubmitting.
    /// </summary>
    Task<ImageGenerationOutcome> RecoverAsync(string endpoint, FalQueueSubmission submission, string outputFormat, Func<FalQueueProgress, Task>? onProgress = null, CancellationToken cancellationToken = default);
}

public interface ILicenseClient
{
    /// <summary>
    /// All three license operations share one request and one response type.
    /// </summary>
    Task<LicenseResponse> ActivateAsync(LicenseRequest request, CancellationToken cancellationToken = default);
    Task<LicenseResponse> ValidateAsync(LicenseRequest request, CancellationToken cancellationToken = default);
    Task<LicenseResponse> DeactivateAsync(LicenseRequest request, CancellationToken cancellationToken = default);
}

public interface IMediaGenerationService
{
    Task<MediaGenerationOutcome> GenerateAsync(MediaGenerationRequest request, Func<FalQueueProgress, Task>? onProgress = null, CancellationToken cancellationToken = default);
    Task<MediaGenerationOutcome> RecoverAsync(MediaGenerationRequest request, FalQueueSubmission submission, Func<FalQueueProgress, Task>? onProgress = null, CancellationToken cancellationToken = default);
}

public interface IMediaLibrary
{
    bool IsSupportedImage(string path);
    bool IsSupportedVideo(string path);
    bool IsSupportedAudio(string path);
    /// <summary>
    /// IMediaLibrary and IGenerationStorageProvider both expose IsManagedPath, and deletion below
    /// is limited to managed files.
    /// </summary>
    bool IsManagedPath(string path);
    Task<MediaImportResult> ImportImageFileAsync(string sourcePath, CancellationToken cancellationToken = default);
    Task<MediaImportResult> ImportImageStreamAsync(Stream source, string @extension, CancellationToken cancellationToken = default);
    Task<MediaImportResult> ImportVideoFileAsync(string sourcePath, CancellationToken cancellationToken = default);
    Task<MediaImportResult> ImportAudioFileAsync(string sourcePath, CancellationToken cancellationToken = default);
    /// <summary>
    /// Imports an image, video or audio reference, chosen by the file's extension.
    /// </summary>
    Task<MediaImportResult> ImportReferenceFileAsync(string sourcePath, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns a success flag instead of throwing for the caller to handle.
    /// </summary>
    Task<bool> DeleteManagedFileAsync(string path, CancellationToken cancellationToken = default);
}

public interface IProtectedActivationStore
{
    /// <summary>
    /// Returns null when no activation is available.
    /// </summary>
    Task<LicenseActivation?> LoadAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(LicenseActivation activation, CancellationToken cancellationToken = default);
    Task ClearAsync(CancellationToken cancellationToken = default);
}

public interface ISecretStore
{
    /// <summary>
    /// Read is synchronous and returns null for a missing key.
    /// </summary>
    string? Read(string key);
    void Write(string key, string value);
    void Remove(string key);
}
