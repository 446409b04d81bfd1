/*
 * Routes paid generation jobs to fal.ai or KIE.ai and hands back stored local files. fal.ai jobs
 * go through FalQueueRunner or FalImageGenerationService; KIE.ai jobs are created with createTask
 * and polled through their record URL, with the task id and record URL packed into a
 * FalQueueSubmission, so RecoverAsync and RecoverImageAsync can resume either kind from a saved
 * submission. ExecuteAsync produces a submission and result payload, and RunAsync or
 * MaterializeImagesAsync extracts URLs, downloads each through StoreAsync, and builds outcomes.
 * Keys are read from ISecretProvider on each call; a router made by CaptureSession shares the HTTP
 * client, fal client, queue runner, asset store and pricing cache, but starts with its own empty
 * map of known results.
 */
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TalnoVel.Windows.Models;

namespace TalnoVel.Windows.Services;

/// <summary>
/// Sends every paid job to its provider: fal.ai through FalApiClient and its queue, KIE.ai through
/// its task API (createTask, then the task record is polled until it succeeds or fails). Both
/// report progress as FalQueueProgress with a FalQueueSubmission, so a saved submission recovers
/// the job on either provider. A captured session stays bound to the provider it was captured for.
/// </summary>
public sealed class ProviderGenerationRouter : IProviderGenerationRouter
{
    /// <summary>
    /// KIE.ai endpoints are appended to this base; uploads go to the separate upload host below,
    /// still with the bearer key.
    /// </summary>
    private const string KieApi = "https://api.kie.ai/api/v1/";
    private const string KieUpload = "https://kieai.redpandaai.co/api/file-stream-upload";
    /// <summary>
    /// Web defaults serialize request payloads with camelCase names for createTask.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _http;
    private readonly ISecretProvider _secrets;
    private readonly FalApiClient _fal;
    private readonly FalQueueRunner _queue;
    private readonly FileSystemGeneratedAssetStore _assets;
    private readonly KiePricingCache _cache;
    /// <summary>
    /// Wait between KIE.ai polls; the public constructor defaults it to three seconds.
    /// </summary>
    private readonly TimeSpan _pollInterval;
    /// <summary>
    /// Null for a router built by the public constructor; CaptureSession sets it.
    /// </summary>
    private readonly AIProvider? _boundProvider;
    /// <summary>
    /// Maps a remote result URL to a local file already holding it, so StoreAsync can skip the
    /// download; entries are added but never removed.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _knownResults = new(StringComparer.Ordinal);

    /// <summary>
    /// Missing cache and poll interval get defaults here, and the router is unbound.
    /// </summary>
    public ProviderGenerationRouter(HttpClient http, ISecretProvider secrets, FalApiClient fal, FalQueueRunner queue,
        FileSystemGeneratedAssetStore assets, KiePricingCache? cache = null, TimeSpan? pollInterval = null)
        : this(http, secrets, fal, queue, assets, cache ?? new KiePricingCache(), pollInterval ?? TimeSpan.FromSeconds(3), null)
    {
    }

    /// <summary>
    /// The private constructor lets CaptureSession reuse every dependency and set the bound
    /// provider.
    /// </summary>
    private ProviderGenerationRouter(HttpClient http, ISecretProvider secrets, FalApiClient fal, FalQueueRunner queue,
        FileSystemGeneratedAssetStore assets, KiePricingCache cache, TimeSpan pollInterval, AIProvider? boundProvider)
    {
        _http = http; _secrets = secrets; _fal = fal; _queue = queue; _assets = assets; _cache = cache;
        _pollInterval = pollInterval; _boundProvider = boundProvider;
    }

    /// <summary>
    /// ActiveProvider reports the bound provider and falls back to fal.ai when the router is
    /// unbound.
    /// </summary>
    public AIProvider ActiveProvider => _boundProvider ?? AIProvider.Fal;

    /// <summary>
    /// Only fal.ai and KIE.ai can be configured, and only with a non-blank key after trimming.
    /// </summary>
    public bool IsConfigured(AIProvider provider) =>
        provider is AIProvider.Fal or AIProvider.Kie && !string.IsNullOrWhiteSpace(Key(provider));

    /// <summary>
    /// Tells accounts apart without keeping the key: a digest of it, empty without a key.
    /// </summary>
    public string AccountFingerprint(AIProvider provider) => Key(provider) is { Length: > 0 } key
        ? provider == AIProvider.Kie ? KiePricingCache.AccountIdentity(key) : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(provider + ":" + key)))
        : "";

    /// <summary>
    /// The session keeps the provider it was captured for, so a later provider switch in the
    /// window cannot redirect a running job.
    /// </summary>
    public IProviderGenerationRouter CaptureSession(AIProvider provider) =>
        new ProviderGenerationRouter(_http, _secrets, _fal, _queue, _assets, _cache, _pollInterval, provider);

    /// <summary>
    /// Remote URLs already downloaded elsewhere, with their local files; recovery reuses them.
    /// </summary>
    public void SetKnownRecoveryResults(IReadOnlyDictionary<string, string> results)
    {
        // A URL already present is overwritten with the new path.
        foreach (var (url, path) in results) _knownResults[url] = path;
    }

    /// <summary>
    /// Generates images for either provider and returns the stored files with their sizes when
    /// known.
    /// </summary>
    public async Task<ImageGenerationOutcome> GenerateImageAsync(AIProvider provider, ImageGenerationOptions options, IReadOnlyList<string> referencePaths, Func<FalQueueProgress, Task>? onProgress = null, CancellationToken cancellationToken = default)
    {
        // This throws for an unsupported provider or missing key before anything is uploaded.
        RequireConfigured(provider);
        // fal.ai image jobs are handled by a FalImageGenerationService built for this call from
        // the shared dependencies.
        if (provider == AIProvider.Fal)
            return await new FalImageGenerationService(_fal, _queue, _assets, _secrets).GenerateAsync(options, referencePaths, onProgress, cancellationToken).ConfigureAwait(false);
        // KIE.ai needs hosted URLs, so each reference file is uploaded in order and its URL
        // replaces the reference list in the options.
        var urls = new List<string>();
        foreach (var path in referencePaths) urls.Add(await UploadFileAsync(provider, path, cancellationToken).ConfigureAwait(false));
        var request = ProviderRequestFactory.CreateImage(provider, options with { ReferenceDataUris = urls });
        // The image count is clamped to at least one, so 0 or a negative count still keeps one
        // image.
        return await GenerateImageRequestAsync(provider, request, Math.Max(1, options.ImageCount), onProgress, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Video and audio requests are built by ProviderRequestFactory and keep only the primary
    /// outcome.
    /// </summary>
    public Task<MediaGenerationOutcome> GenerateVideoAsync(AIProvider provider, VideoGenerationOptions options, Func<FalQueueProgress, Task>? onProgress = null, CancellationToken cancellationToken = default) =>
        GenerateRequestAsync(provider, ProviderRequestFactory.CreateVideo(provider, options), onProgress, cancellationToken);

    public Task<MediaGenerationOutcome> GenerateAudioAsync(AIProvider provider, AudioGenerationOptions options, Func<FalQueueProgress, Task>? onProgress = null, CancellationToken cancellationToken = default) =>
        GenerateRequestAsync(provider, ProviderRequestFactory.CreateAudio(provider, options), onProgress, cancellationToken);

    /// <summary>
    /// Audio variations keep every returned file, and the first one is marked primary.
    /// </summary>
    public Task<IReadOnlyList<MediaGenerationOutcome>> GenerateAudioVariationsAsync(AIProvider provider, AudioGenerationOptions options, Func<FalQueueProgress, Task>? onProgress = null, CancellationToken cancellationToken = default) =>
        GenerateAudioRequestVariationsAsync(provider, ProviderRequestFactory.CreateAudio(provider, options), null, onProgress, cancellationToken);

    /// <summary>
    /// RunAsync throws when no file came back, so index 0 always exists here.
    /// </summary>
    public async Task<MediaGenerationOutcome> GenerateRequestAsync(AIProvider provider, MediaGenerationRequest request, Func<FalQueueProgress, Task>? onProgress = null, CancellationToken cancellationToken = default) =>
        (await RunAsync(provider, request, null, onProgress, cancellationToken).ConfigureAwait(false))[0];

    /// <summary>
    /// Resuming reuses the submission instead of creating a new job, and no new charge is made for
    /// the same job.
    /// </summary>
    public async Task<MediaGenerationOutcome> RecoverAsync(AIProvider provider, MediaGenerationRequest request, FalQueueSubmission submission, Func<FalQueueProgress, Task>? onProgress = null, CancellationToken cancellationToken = default) =>
        (await RunAsync(provider, request, submission, onProgress, cancellationToken).ConfigureAwait(false))[0];

    public Task<IReadOnlyList<MediaGenerationOutcome>> RecoverAudioVariationsAsync(AIProvider provider, AudioGenerationOptions options, MediaGenerationRequest request, FalQueueSubmission submission, Func<FalQueueProgress, Task>? onProgress = null, CancellationToken cancellationToken = default) =>
        RunAsync(provider, request, submission, onProgress, cancellationToken);

    /// <summary>
    /// Passing a submission resumes that job, and passing null starts a new one.
    /// </summary>
    public Task<IReadOnlyList<MediaGenerationOutcome>> GenerateAudioRequestVariationsAsync(AIProvider provider, MediaGenerationRequest request, FalQueueSubmission? submission = null, Func<FalQueueProgress, Task>? onProgress = null, CancellationToken cancellationToken = default) =>
        RunAsync(provider, request, submission, onProgress, cancellationToken);

    public async Task<ImageGenerationOutcome> GenerateImageRequestAsync(AIProvider provider, MediaGenerationRequest request, int maximumImages, Func<FalQueueProgress, Task>? onProgress = null, CancellationToken cancellationToken = default)
    {
        // New image jobs are limited to maximumImages files, clamped to at least one in
        // MaterializeImagesAsync.
        var (submission, payload) = await ExecuteAsync(provider, request, null, onProgress, cancellationToken).ConfigureAwait(false);
        return await MaterializeImagesAsync(request, submission, payload, maximumImages, cancellationToken).ConfigureAwait(false);
    }

    public async Task<ImageGenerationOutcome> RecoverImageAsync(AIProvider provider, MediaGenerationRequest request, FalQueueSubmission submission, Func<FalQueueProgress, Task>? onProgress = null, CancellationToken cancellationToken = default)
    {
        var (finished, payload) = await ExecuteAsync(provider, request, submission, onProgress, cancellationToken).ConfigureAwait(false);
        // Recovery keeps every returned image, as int.MaxValue removes the limit.
        return await MaterializeImagesAsync(request, finished, payload, int.MaxValue, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Uploads a local file and returns a URL the provider can read.
    /// </summary>
    public async Task<string> UploadFileAsync(AIProvider provider, string path, CancellationToken cancellationToken = default)
    {
        RequireConfigured(provider);
        // fal.ai uses its own two-step storage upload.
        if (provider == AIProvider.Fal) return await _fal.UploadFileAsync(path, cancellationToken).ConfigureAwait(false);
        // KIE.ai takes a multipart form with the file, a fixed upload folder and a generated name.
        using var form = new MultipartFormDataContent();
        await using var file = File.OpenRead(path);
        form.Add(new StreamContent(file), "file", Path.GetFileName(path));
        form.Add(new StringContent("talnovel/uploads"), "uploadPath");
        // A random hex name plus the original extension keeps uploads from colliding: "cat.PNG"
        // becomes a 32-character hex name followed by ".PNG".
        form.Add(new StringContent(Guid.NewGuid().ToString("N") + Path.GetExtension(path)), "fileName");
        // KieSendAsync adds the bearer key and unwraps the data object.
        var data = await KieSendAsync(HttpMethod.Post, KieUpload, form, null, cancellationToken).ConfigureAwait(false);
        // A missing or empty downloadUrl fails the upload rather than returning an empty link.
        return data.TryGetProperty("downloadUrl", out var url) && url.GetString() is { Length: > 0 } link
            ? link
            : throw new ProviderApiException(AIProvider.Kie, "KIE.ai did not return the uploaded file's URL.", 200, data.GetRawText());
    }

    /// <summary>
    /// Returns null instead of throwing when the provider has no key, so a balance display can
    /// simply stay empty.
    /// </summary>
    public async Task<ProviderBillingInfo?> GetBillingAsync(AIProvider provider, CancellationToken cancellationToken = default)
    {
        // From here on the key is present, so errors come only from the provider's reply.
        if (!IsConfigured(provider)) return null;
        if (provider == AIProvider.Fal)
        {
            var billing = await _fal.GetBillingAsync(cancellationToken).ConfigureAwait(false);
            return new ProviderBillingInfo(provider, billing.Balance, billing.Currency, billing.Username);
        }
        // KIE.ai's data field is the bare credit balance as a number.
        var credits = await KieSendAsync(HttpMethod.Get, KieApi + "chat/credit", null, null, cancellationToken).ConfigureAwait(false);
        // The KIE currency marks credits, not money; a non-numeric reply raises an exception.
        return credits.TryGetDouble(out var balance)
            ? new ProviderBillingInfo(provider, balance, "KIE")
            : throw new ProviderApiException(AIProvider.Kie, "KIE.ai did not report a credit balance.", 200, credits.GetRawText());
    }

    /// <summary>
    /// fal.ai quotes the endpoint's unit price; KIE.ai quotes the first official price listed for
    /// the model, in credits.
    /// </summary>
    public async Task<FalPricingInfo?> GetPricingAsync(AIProvider provider, string endpoint, IReadOnlyDictionary<string, object?>? inputs = null, CancellationToken cancellationToken = default)
    {
        // As with billing, an unconfigured provider yields null.
        if (!IsConfigured(provider)) return null;
        // fal.ai may still return null when it lists no price for the endpoint.
        if (provider == AIProvider.Fal) return await _fal.GetPricingAsync(endpoint, cancellationToken).ConfigureAwait(false);
        var records = await GetKiePricingAsync(endpoint, cancellationToken).ConfigureAwait(false);
        // Only the first matching KIE.ai record is used, with credits as the price and "KIE" as
        // the currency; no records gives null.
        return records.FirstOrDefault() is { } record ? new FalPricingInfo(endpoint, record.CreditPrice, record.CreditUnit, "KIE") : null;
    }

    /// <summary>
    /// The account's official KIE.ai prices matching the query, through the local pricing cache.
    /// </summary>
    public Task<IReadOnlyList<KiePricingRecord>> GetKiePricingAsync(string query, CancellationToken cancellationToken = default)
    {
        // The KIE.ai key is required here, and the key's account identity keys the cache so two
        // accounts never share prices.
        var key = RequireConfigured(AIProvider.Kie);
        // The delegate fetches when the cache calls it, using the token the cache passes in.
        return _cache.GetAsync(KiePricingCache.AccountIdentity(key), query, async token =>
        {
            var data = await KieSendAsync(HttpMethod.Get, KieApi + "pricing?keyword=" + Uri.EscapeDataString(query), null, null, token).ConfigureAwait(false);
            // Every record in one fetch carries the same timestamp.
            var now = DateTimeOffset.UtcNow;
            // A reply whose data is not an array gives an empty list, not an error.
            return data.ValueKind == JsonValueKind.Array
                ? data.EnumerateArray().Select(row => new KiePricingRecord(
                    row.GetProperty("modelDescription").GetString() ?? "", row.GetProperty("creditPrice").GetDouble(),
                    row.GetProperty("creditUnit").GetString() ?? "", row.GetProperty("usdPrice").GetDouble(), now)).ToArray()
                : [];
        }, cancellationToken);
    }

    /// <summary>
    /// Creates a persona on KIE.ai from an existing song, or resumes creation from a saved
    /// submission.
    /// </summary>
    public async Task<SunoPersona> CreateSunoPersonaAsync(SunoPersonaRequest request, FalQueueSubmission? submission = null, Func<FalQueueProgress, Task>? onProgress = null, CancellationToken cancellationToken = default)
    {
        var payload = SunoRequestFactory.PersonaPayload(request);
        // The payload's "model" value becomes the endpoint, and the media type "persona" with no
        // extension marks a task that yields no file.
        var task = new MediaGenerationRequest((string)payload["model"], payload.ToDictionary(pair => pair.Key, pair => (object?)pair.Value), "persona", "");
        // Always KIE.ai, whatever the bound provider.
        var (finished, result) = await ExecuteAsync(AIProvider.Kie, task, submission, onProgress, cancellationToken).ConfigureAwait(false);
        var id = result.TryGetProperty("personaId", out var personaId) ? personaId.GetString() : null;
        // A result without a personaId is an error that carries the task id for later lookup.
        if (string.IsNullOrWhiteSpace(id)) throw new ProviderApiException(AIProvider.Kie, "KIE.ai did not return a persona.", 200, result.GetRawText(), finished.RequestId);
        // Name and description are trimmed before they are kept.
        return new SunoPersona(id, request.Name.Trim(), request.Description.Trim(), request.TaskId, request.AudioId, DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Cancels a job on the provider it was submitted to.
    /// </summary>
    public async Task CancelAsync(AIProvider provider, FalQueueSubmission submission, CancellationToken cancellationToken = default)
    {
        // The returned key is used only by the fal.ai path; KieSendAsync fetches its own.
        var key = RequireConfigured(provider);
        if (provider == AIProvider.Kie)
        {
            // KIE.ai cancels by task id, which the submission holds as its request id.
            await KieSendAsync(HttpMethod.Post, KieApi + "jobs/cancelTask", JsonContent.Create(new { taskId = submission.RequestId }), submission.RequestId, cancellationToken).ConfigureAwait(false);
            return;
        }
        // A fal.ai submission without a cancel URL cannot be cancelled and fails before any
        // request.
        if (string.IsNullOrWhiteSpace(submission.CancelUrl)) throw new FalApiException("This fal.ai job has no cancel URL.");
        // fal.ai expects a PUT to the submission's cancel URL with the same Key header as other
        // queue calls.
        using var request = new HttpRequestMessage(HttpMethod.Put, submission.CancelUrl);
        request.Headers.Authorization = new AuthenticationHeaderValue("Key", key);
        using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new FalApiException($"fal.ai could not cancel the job (status {(int)response.StatusCode}).", (int)response.StatusCode,
                await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
    }

    /// <summary>Suno lyrics on KIE.ai: a lyrics task, polled until its drafts are ready.</summary>
    public async Task<IReadOnlyList<SunoLyricsCandidate>> GenerateSunoLyricsAsync(string prompt, Func<FalQueueProgress, Task>? onProgress = null, CancellationToken cancellationToken = default)
    {
        // A blank prompt is rejected before any request.
        if (string.IsNullOrWhiteSpace(prompt)) throw new ArgumentException("Describe the song for the lyrics.");
        // The first progress report carries an empty submission because no task id exists yet.
        await NotifyAsync(onProgress, new FalQueueProgress("submitting", "Submitting lyrics request to KIE.ai…", new("", "", "", null), Endpoint: "lyrics")).ConfigureAwait(false);
        var data = await KieSendAsync(HttpMethod.Post, KieApi + "lyrics", JsonContent.Create(new { prompt = prompt.Trim(), callBackUrl = SunoRequestFactory.CallbackUrl }), null, cancellationToken).ConfigureAwait(false);
        // A reply missing taskId throws here rather than starting a poll with no id.
        var taskId = data.GetProperty("taskId").GetString()!;
        // The record-info URL serves as both status and response URL in the saved submission.
        var status = KieApi + "lyrics/record-info?taskId=" + Uri.EscapeDataString(taskId);
        // Polling is shared with recovery, so a saved lyrics submission resumes the same way.
        return await RecoverSunoLyricsAsync(new FalQueueSubmission(taskId, status, status), onProgress, cancellationToken).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<SunoLyricsCandidate>> RecoverSunoLyricsAsync(FalQueueSubmission submission, Func<FalQueueProgress, Task>? onProgress = null, CancellationToken cancellationToken = default)
    {
        // Polls a lyrics task until it succeeds or fails and returns its drafts.
        await NotifyAsync(onProgress, new FalQueueProgress("queued", "Writing lyrics on KIE.ai…", submission, Endpoint: "lyrics")).ConfigureAwait(false);
        // The loop ends only on success, failure, cancellation or a failed request.
        while (true)
        {
            // The wait comes before each poll, including the first, so no poll goes out straight
            // after the task is created.
            await Task.Delay(_pollInterval, cancellationToken).ConfigureAwait(false);
            var data = await KieSendAsync(HttpMethod.Get, submission.StatusUrl, null, submission.RequestId, cancellationToken).ConfigureAwait(false);
            // A missing status counts as still running.
            var state = data.TryGetProperty("status", out var value) ? value.GetString() ?? "" : "";
            // Success is matched ignoring case, and drafts with empty text are dropped, so the
            // result may be empty.
            if (state.Equals("SUCCESS", StringComparison.OrdinalIgnoreCase))
                return data.GetProperty("response").GetProperty("data").EnumerateArray()
                    .Select(item => new SunoLyricsCandidate(item.GetProperty("title").GetString() ?? "", item.GetProperty("text").GetString() ?? ""))
                    .Where(candidate => candidate.Text.Length > 0).ToArray();
            // Any status containing FAIL or ERROR, in any case, ends the poll; the message uses
            // errorMessage when present and otherwise the status.
            if (state.Contains("FAIL", StringComparison.OrdinalIgnoreCase) || state.Contains("ERROR", StringComparison.OrdinalIgnoreCase))
                throw new ProviderApiException(AIProvider.Kie, "KIE.ai could not write the lyrics: " + (data.TryGetProperty("errorMessage", out var error) ? error.GetString() : state), 200, data.GetRawText(), submission.RequestId);
            // Every other status reports progress and the loop waits again.
            await NotifyAsync(onProgress, new FalQueueProgress("running", "Writing lyrics…", submission, Endpoint: "lyrics")).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Runs or resumes a request and stores every media file it returned, first one primary.
    /// </summary>
    private async Task<IReadOnlyList<MediaGenerationOutcome>> RunAsync(AIProvider provider, MediaGenerationRequest request, FalQueueSubmission? submission, Func<FalQueueProgress, Task>? onProgress, CancellationToken cancellationToken)
    {
        // The finished submission may differ from the one passed in when a new job was created.
        var (finished, payload) = await ExecuteAsync(provider, request, submission, onProgress, cancellationToken).ConfigureAwait(false);
        // KIE.ai lists its files in resultUrls; fal.ai results are searched for the first media
        // URL, using the media type, the media type plus "_url", and "url" as keys.
        var urls = provider == AIProvider.Kie
            ? ResultUrls(payload)
            : FalResultParser.GetFirstMediaUrl(payload, request.MediaType, request.MediaType + "_url", "url") is { } url ? [url] : [];
        // No file at all is an error carrying the raw payload and the task id.
        if (urls.Count == 0) throw new ProviderApiException(provider, $"{Name(provider)} did not return a {request.MediaType} file.", 200, payload.GetRawText(), finished.RequestId);
        // Song ids from sunoData are matched to URLs by position.
        var audioIds = payload.TryGetProperty("sunoData", out var suno) && suno.ValueKind == JsonValueKind.Array
            ? suno.EnumerateArray().Select(item => item.TryGetProperty("id", out var id) ? id.GetString() : null).ToArray()
            : [];
        var outcomes = new List<MediaGenerationOutcome>();
        // Files are downloaded one after another, and the first becomes primary: with three URLs
        // and two ids, the third outcome gets no song id.
        for (var index = 0; index < urls.Count; index++)
        {
            var local = await StoreAsync(urls[index], request.Extension, request.MediaType, cancellationToken).ConfigureAwait(false);
            outcomes.Add(new MediaGenerationOutcome(request.Endpoint, finished, urls[index], local,
                SunoAudioId: index < audioIds.Length ? audioIds[index] : null, IsPrimary: index == 0));
        }
        // Outcomes follow the order the provider listed the URLs.
        return outcomes;
    }

    /// <summary>
    /// Submits (or resumes) the job on its provider and waits for its result payload.
    /// </summary>
    private async Task<(FalQueueSubmission Submission, JsonElement Payload)> ExecuteAsync(AIProvider provider, MediaGenerationRequest request, FalQueueSubmission? submission, Func<FalQueueProgress, Task>? onProgress, CancellationToken cancellationToken)
    {
        // Every path starts by checking provider and key.
        RequireConfigured(provider);
        if (provider == AIProvider.Fal)
        {
            // fal.ai either submits a new queue job or resumes the saved one, and the runner
            // handles polling.
            var result = submission is null
                ? await _queue.RunAsync(request.Endpoint, request.Payload, onProgress, cancellationToken).ConfigureAwait(false)
                : await _queue.ResumeAsync(submission, onProgress, cancellationToken).ConfigureAwait(false);
            return (result.Submission, result.Payload);
        }
        // A KIE.ai job without a submission is created here; with one, the code goes straight to
        // polling.
        if (submission is null)
        {
            // Progress is reported before the task exists, with an empty submission.
            await NotifyAsync(onProgress, new FalQueueProgress("submitting", "Submitting request to KIE.ai…", new("", "", "", null), Endpoint: request.Endpoint)).ConfigureAwait(false);
            // The request payload is sent as createTask's JSON body.
            var created = await KieSendAsync(HttpMethod.Post, KieApi + "jobs/createTask", JsonContent.Create(request.Payload, options: JsonOptions), null, cancellationToken).ConfigureAwait(false);
            // A reply without a non-empty taskId fails instead of polling with no id.
            var taskId = created.TryGetProperty("taskId", out var id) && id.GetString() is { Length: > 0 } value
                ? value
                : throw new ProviderApiException(AIProvider.Kie, "KIE.ai did not return a task id.", 200, created.GetRawText());
            // The record URL is both the status and response URL, since the result arrives within
            // the task record.
            var record = KieApi + "jobs/recordInfo?taskId=" + Uri.EscapeDataString(taskId);
            submission = new FalQueueSubmission(taskId, record, record);
            // The queued report carries the real submission, so the caller can save it for
            // recovery before any poll.
            await NotifyAsync(onProgress, new FalQueueProgress("queued", "Queued on KIE.ai", submission, Endpoint: request.Endpoint)).ConfigureAwait(false);
        }
        // The loop ends on success, fail, cancellation during the delay, or an error from
        // KieSendAsync.
        while (true)
        {
            // Each cycle waits before polling, so even a resumed job waits one interval first.
            await Task.Delay(_pollInterval, cancellationToken).ConfigureAwait(false);
            var task = await KieSendAsync(HttpMethod.Get, submission.StatusUrl, null, submission.RequestId, cancellationToken).ConfigureAwait(false);
            // A missing state falls to the default branch and is treated as waiting.
            var state = task.TryGetProperty("state", out var stateValue) ? stateValue.GetString() ?? "" : "";
            switch (state)
            {
                case "success":
                    await NotifyAsync(onProgress, new FalQueueProgress("downloading", "Downloading result…", submission, Endpoint: request.Endpoint)).ConfigureAwait(false);
                    // resultJson is a JSON string inside the record and is parsed again to get the
                    // payload.
                    var json = task.TryGetProperty("resultJson", out var resultJson) ? resultJson.GetString() : null;
                    // An empty resultJson becomes "{}", which RunAsync and MaterializeImagesAsync
                    // then reject for lacking URLs; the clone outlives the disposed document.
                    using (var document = JsonDocument.Parse(string.IsNullOrWhiteSpace(json) ? "{}" : json))
                        return (submission, document.RootElement.Clone());
                case "fail":
                    // An empty or missing failMsg gives a generic reason.
                    var reason = task.TryGetProperty("failMsg", out var failMsg) && failMsg.GetString() is { Length: > 0 } message ? message : "the task failed";
                    throw new ProviderApiException(AIProvider.Kie, "KIE.ai generation failed: " + reason, 200, task.GetRawText(), submission.RequestId);
                // Only "generating" is reported as running; every other unknown state reads as
                // waiting.
                case "generating":
                    await NotifyAsync(onProgress, new FalQueueProgress("running", "Generating…", submission, Endpoint: request.Endpoint)).ConfigureAwait(false);
                    break;
                default:
                    await NotifyAsync(onProgress, new FalQueueProgress("queued", "Waiting in queue…", submission, Endpoint: request.Endpoint)).ConfigureAwait(false);
                    break;
            }
        }
    }

    /// <summary>
    /// Turns a result payload into stored images, trimmed to maximumImages.
    /// </summary>
    private async Task<ImageGenerationOutcome> MaterializeImagesAsync(MediaGenerationRequest request, FalQueueSubmission submission, JsonElement payload, int maximumImages, CancellationToken cancellationToken)
    {
        // fal.ai-shaped images are preferred because they carry width and height.
        var images = FalResultParser.GetImages(payload);
        // Without them, KIE.ai's resultUrls are used and the sizes stay null.
        var urls = images.Count > 0 ? images.Select(image => image.Url).ToList() : ResultUrls(payload);
        // The error names ActiveProvider, which for an unbound router is fal.ai.
        if (urls.Count == 0) throw new ProviderApiException(ActiveProvider, "The provider did not return image URLs.", 200, payload.GetRawText(), submission.RequestId);
        var stored = new List<MaterializedImage>();
        // At least one image is kept: a maximum of 0 keeps the first, and a maximum of 2 from four
        // URLs keeps the first two.
        foreach (var url in urls.Take(Math.Max(1, maximumImages)))
        {
            var found = images.FirstOrDefault(image => image.Url == url);
            // A request without an extension stores images as ".png".
            stored.Add(new MaterializedImage(url, await StoreAsync(url, request.Extension is { Length: > 0 } extension ? extension : ".png", "image", cancellationToken).ConfigureAwait(false), found?.Width, found?.Height));
        }
        return new ImageGenerationOutcome(request.Endpoint, submission, stored);
    }

    /// <summary>
    /// Returns a local path for a result URL, downloading only when needed.
    /// </summary>
    private async Task<string> StoreAsync(string url, string extension, string prefix, CancellationToken cancellationToken)
    {
        // A known result is reused only while its file still exists; otherwise it is downloaded
        // again.
        if (_knownResults.TryGetValue(url, out var known) && File.Exists(known)) return known;
        // Downloads go through the fal.ai client without a key for either provider, and the stream
        // is disposed once stored.
        await using var source = await _fal.DownloadAsync(url, cancellationToken).ConfigureAwait(false);
        return await _assets.StoreAsync(source, extension, prefix, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// A missing or non-array resultUrls gives an empty list, and null or empty entries are
    /// dropped.
    /// </summary>
    private static List<string> ResultUrls(JsonElement payload) =>
        payload.ValueKind == JsonValueKind.Object && payload.TryGetProperty("resultUrls", out var urls) && urls.ValueKind == JsonValueKind.Array
            ? urls.EnumerateArray().Select(url => url.GetString()).OfType<string>().Where(url => url.Length > 0).ToList()
            : [];

    /// <summary>
    /// KIE.ai answers {code, msg, data}; any code other than 200 is an error carrying its message.
    /// </summary>
    private async Task<JsonElement> KieSendAsync(HttpMethod method, string url, HttpContent? content, string? taskId, CancellationToken cancellationToken)
    {
        // Disposing the request also disposes its content.
        using var request = new HttpRequestMessage(method, url) { Content = content };
        // The KIE.ai key is required on every call, whatever provider the caller asked about.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", RequireConfigured(AIProvider.Kie));
        using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // The body is read and parsed even on an HTTP error, because KIE.ai puts its code and
        // message in the JSON.
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        JsonElement root;
        // The root is cloned so it survives disposal of the document.
        try
        {
            using var document = JsonDocument.Parse(body);
            root = document.RootElement.Clone();
        }
        catch (JsonException)
        {
            // An unparsable body fails with the HTTP status, whether or not the request succeeded.
            throw new ProviderApiException(AIProvider.Kie, $"KIE.ai returned an unreadable reply (status {(int)response.StatusCode}).", (int)response.StatusCode, body, taskId);
        }
        // The code field can be a number or a numeric string; without it the HTTP status stands in
        // as the code.
        var code = root.TryGetProperty("code", out var codeValue) && int.TryParse(codeValue.ToString(), out var parsed) ? parsed : (int)response.StatusCode;
        // Both checks apply: HTTP 200 with {"code":500} fails with code 500.
        if (!response.IsSuccessStatusCode || code != 200)
        {
            // The error message comes from msg when present and otherwise from the HTTP reason
            // phrase.
            var message = root.TryGetProperty("msg", out var msg) ? msg.ToString() : response.ReasonPhrase;
            throw new ProviderApiException(AIProvider.Kie, $"KIE.ai request failed ({code}): {message}", code, body, taskId);
        }
        // Callers get the data field, or the whole reply when there is none.
        return root.TryGetProperty("data", out var data) ? data : root;
    }

    /// <summary>
    /// Keys are trimmed, and a null key stays null.
    /// </summary>
    private string? Key(AIProvider provider) => _secrets.GetApiKey(provider)?.Trim();

    /// <summary>
    /// Checks the provider and returns its trimmed key, or throws.
    /// </summary>
    private string RequireConfigured(AIProvider provider)
    {
        // Any provider other than fal.ai or KIE.ai fails with ArgumentException before its key is
        // looked up.
        if (provider is not (AIProvider.Fal or AIProvider.Kie)) throw new ArgumentException($"{provider} is not available in this build.");
        // A missing key raises a provider error telling the user to add it.
        return Key(provider) is { Length: > 0 } key ? key : throw new ProviderApiException(provider, $"Add your {Name(provider)} API key in Settings first.");
    }

    /// <summary>
    /// Every provider other than KIE.ai is named fal.ai in messages.
    /// </summary>
    private static string Name(AIProvider provider) => provider == AIProvider.Kie ? "KIE.ai" : "fal.ai";

    /// <summary>
    /// A null callback is skipped by returning a completed task.
    /// </summary>
    private static Task NotifyAsync(Func<FalQueueProgress, Task>? callback, FalQueueProgress progress) => callback?.Invoke(progress) ?? Task.CompletedTask;
}
