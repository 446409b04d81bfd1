// Fragments of another program's view model, moved here from MainWindowViewModel.ProviderJobs.cs and
// MainWindowViewModel.VideoInputResolution.cs: they use that program's types (ProviderCatalog, FalMediaClient,
// KieAIClient, transitions, storyboard planner, composed previews), no job of this program reaches
// them, and they can't compile without writing that program. Kept out of the build (see README).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using LibVLCSharp.Shared;
using TalnoVel.Windows.Models;
using TalnoVel.Windows.Services;
using SkiaSharp;

namespace TalnoVel.Windows.ViewModels;

public sealed partial class MainWindowViewModel
{
    /// <summary>
    /// Refreshes the cost shown for the current settings. After a short pause it numbers the
    /// attempt and builds a key from the settings. It then either shows no live estimate, reuses a
    /// captured one, or asks Fal or ElevenLabs for a fresh one. Every result goes to
    /// PresentProviderEstimateAsync together with that attempt's revision and key.
    /// </summary>
    private async Task RefreshProviderCostEstimateAsync(CancellationToken cancellationToken)
    {
        // This pause sits outside the try block, so a cancellation during it throws out of the
        // method instead of being swallowed by the catch below.
        await Task.Delay(240, cancellationToken);
        // Interlocked.Increment gives each call its own, strictly increasing revision, even when
        // calls overlap; later calls get larger numbers.
        var revision = Interlocked.Increment(ref _estimateRevision);
        var selectedProvider = SelectedProvider;
        // When a secondary provider is selected, estimates are for it; otherwise they are for
        // BalanceProviderForSelection.
        var generationProvider = IsSecondaryProviderSelected
            ? selectedProvider
            : BalanceProviderForSelection;
        // The bundled catalog is parsed again on every call; it is used both for the model lookup
        // and for the media kind in the key below.
        var catalog = ProviderCatalog.Load(TalnoVel.Windows.Services.ProviderCatalog.BundledJson);
        var model = catalog.FindModel(generationProvider, SelectedGenerationModelId);
        // The key joins settings with '|' so any change gives a different string; for example,
        // VideoDuration 5 versus 10 yields two keys. Without a media pipeline the long form holds
        // every video and audio setting; with one it is only the provider, the image variant
        // (falling back to the catalog model id) and the image output.
        var configuration = !IsMediaPipelineSelected
            ? $"{selectedProvider}|{VideoModelVariantId}|{CatalogMediaType(catalog.FindMediaKind(SelectedMediaPipelineKey).Type)}|{SelectedEffectiveModelId ?? "none"}|{VideoDuration}|{VeoResolution}|{KlingMode}|{NativeAudio}|{VideoGenerateVideo}|{GrokVideoResolution}|{MinimaxResolution}|{ViduAudioEnabled}|{PixverseQuality}|{TencentResolution}|{WanResolution}|{HunyuanResolution}|{Ltx2Fps}|{Ltx2Resolution}|{Wan25VideoResolution}|{Wan25AudioEnabled}|{IncludeAudio}|{DevinResolution}|{DevinDurationSeconds}|{DevinAudioMerge}|{VideoPromptExpansion}|{_generationAllowDowngrade}|{_generationEnableWebSearch}|{_generationEnableNsfwChecker}|{AudioDurationSeconds}|{AudioDurationUnit}|{AudioQualityMode}|{AudioModelVariantId}|{WorkspacePipeline}|{BaseModelGroup}|{KlingLipSyncMode}'"
            : $"{selectedProvider}|{ImageModelVariantId ?? model?.ModelId}|{ImageModel?.Output}";
        // These providers, and every media pipeline except an audio one in live pricing mode, get
        // no live estimate. A null estimate is shown for the current endpoint and the method ends.
        // So the fetching code below runs only for other generation providers.
        if (generationProvider is AIProvider.Fal or AIProvider.GrokImagine or AIProvider.Higgsfield or AIProvider.SunoApi or AIProvider.ElevenLabs || IsMediaPipelineSelected && !(IsAudioMediaPipelineSelected && IsLiveAudioPricingMode(SelectedAudioMode)))
        {
            await PresentProviderEstimateAsync(revision, configuration, CurrentEndpointText, null);
            return;
        }
        // For an audio pipeline the endpoint is the Fal audio endpoint asked for cost estimation.
        // It falls back to the current endpoint when that lookup gives null.
        var endpoint = IsMediaPipelineSelected && IsAudioMediaPipelineSelected
            ? AudioEndpoint(AudioPipelineMode.Fal, AudioMode, isForCostEstimate: true) ?? CurrentEndpointText
            : CurrentEndpointText;

        // A non-null captured estimate is shown and ends the call. On null, a null estimate is
        // shown first, which replaces whatever was displayed, and the live fetch below follows.
        switch (CaptureLiveEstimate(endpoint, configuration))
        {
            case { } reusableEstimate:
                await PresentProviderEstimateAsync(revision, configuration, endpoint, reusableEstimate);
                return;
            case null:
                await PresentProviderEstimateAsync(revision, configuration, endpoint, null);
                break;
        }

        try
        {
            // The estimating provider comes from AudioMode alone: ElevenLabs only in ElevenLabs
            // mode, Fal in every other case. Its key is read from ApiKey.
            var provider = AudioMode == AudioPipelineMode.ElevenLabs ? AIProvider.ElevenLabs : AIProvider.Fal;
            var key = ApiKey(provider);
            if (IsMediaPipelineSelected && IsAudioMediaPipelineSelected)
            {
                // The request is built with an empty prompt only to obtain the audio options; the
                // returned value is not used.
                BuildRequest(new ImagePromptInput(string.Empty, null, null, null), false, out var audioOptions);
                // A missing validation throws here; the general catch turns that into an
                // unavailable estimate.
                var validation = CurrentAudioPipelineRequestValidation ??
                    throw new InvalidOperationException("Audio mode is unavailable");
                var request = validation.Normalized;
                // The output format is mapped for the chosen provider, and the normalized
                // request's text inputs replace those the options carried.
                var outputFormat = AudioOutputFormatForProvider(provider, audioOptions.OutputFormat);
                audioOptions = audioOptions with
                {
                    OutputFormat = outputFormat,
                    TextInputs = request.Inputs
                };
                var pricingContext = validation.PricingContext;
                var resolved = validation.Resolution.Model;
                // The stored tariff is cleared before either audio estimate is requested.
                _currentTariff = null;
                if (provider == AIProvider.Fal)
                {
                    using var costClient = new FalMediaClient(key);
                    var resolvedPricingContext = pricingContext ?? throw new InvalidOperationException("Fal audio pricing context is unavailable");
                    // A missing pricing context has already thrown above; the estimate is then
                    // asked for with the normalized payload and the resolved catalog entry.
                    var estimate = await costClient.EstimateCostAsync(endpoint, request.Payload, resolved.Catalog,
                        resolvedPricingContext, cancellationToken);
                    // The contract is compared again after the await. If the settings changed
                    // meanwhile, the estimate belongs to the old request and is dropped without
                    // being shown.
                    if (validation.CurrentContract() == request.Contract)
                    {
                        await PresentProviderEstimateAsync(revision, configuration, endpoint, estimate);
                    }
                    return;
                }
                var elevenLabs = RequireElevenLabsClient(key, GeneratedMediaArchive);
                // ElevenLabs estimates go through the audio execution path with the normalized
                // endpoint and payload; only the first outcome is read below.
                var outcomes = await ExecuteElevenLabsAudioAsync(
                    elevenLabs, GenerationType.Audio, audioOptions, NormalizeEndpoint(endpoint), request.Payload,
                    resolved.Catalog, pricingContext, true, cancellationToken);
                // As with Fal, the outcome is shown only when the contract still matches the one
                // the request was built from.
                if (validation.CurrentContract() == request.Contract)
                {
                    var outcome = outcomes[0];
                    // The outcome's USD amount and cost breakdown are wrapped into a
                    // GenerationCostEstimate for display.
                    await PresentProviderEstimateAsync(revision, configuration, endpoint, new GenerationCostEstimate(outcome.EstimatedCostUSD, outcome.CostEstimate));
                }
                return;
            }
            using var client = new FalMediaClient(key);
            // Image and video estimates also build the request with an empty prompt; the
            // resolution comes back through the out parameter.
            var builtImageRequest = BuildApiRequest(new ImagePromptInput(string.Empty, null, null, null), out var resolution);
            // All four parts must be present and the request's model id must equal the resolved
            // one (ordinal comparison). Otherwise the method returns, leaving the null estimate
            // shown above.
            if (!builtImageRequest.IsValid ||
                builtImageRequest.Endpoint is not { } apiEndpoint ||
                builtImageRequest.Payload is not { } payload ||
                builtImageRequest.Resolution is not { } requestResolution ||
                !string.Equals(
                    requestResolution.Model.Catalog.ModelId,
                    resolution.Model.Catalog.ModelId,
                    StringComparison.Ordinal))
            {
                return;
            }
            var estimated = await client.EstimateCostAsync(
                apiEndpoint, payload, requestResolution.Model.Catalog, requestResolution.PricingContext!, cancellationToken);
            // A reference check, not equality: if _apiRequestResolution was replaced while the
            // estimate was awaited, the result is stale and is not shown.
            if (!ReferenceEquals(_apiRequestResolution, requestResolution))
            {
                return;
            }
            await PresentProviderEstimateAsync(revision, configuration, apiEndpoint, estimated);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            // Any other failure, including the InvalidOperationExceptions thrown above, is shown
            // as an unavailable estimate carrying the exception message. A cancellation is ignored
            // and leaves the last shown estimate in place.
            await PresentProviderEstimateAsync(revision, configuration, endpoint,
                ProviderCostEstimator.UnavailableEstimate(endpoint, exception.Message));
        }
    }

    /// <summary>
    /// Turns video options into provider-ready options through the storyboard planner and one plan
    /// per transition. It returns null after putting a message in ActivityText when planning fails,
    /// the plan isn't ready, or the prompt is empty.
    /// </summary>
    private async Task<VideoGenerationOptions?> ReadVideoPlanningContextAsync(
        VideoGenerationOptions options,
        CancellationToken cancellationToken,
        AIProvider? capturedProvider = null)
    {
        // With a Kling 4 endpoint override, the video at that URI is downloaded, composed and
        // stored in both caches before any planning.
        if (options.Kling4?.EndpointOverride is { } previewVideoUri)
        {
            var previewStream = await _http.GetStreamAsync(previewVideoUri, cancellationToken);
            var previewDownload = await MediaDerivativeService.ComposeGeneratedVideoAsync(
                previewStream, options.Kling4, cancellationToken: cancellationToken);
            // For FalMaxContainer the composed-result cache gets a copy with both byte arrays
            // emptied. The readback cache below always gets the full download.
            var composedFrame = capturedProvider == AIProvider.FalMaxContainer
                ? previewDownload with
                {
                    OriginalVideoBytes = [],
                    CompositedVideoBytes = [],
                }
                : previewDownload;
            ProviderComposedVideoResultCache.TryStore(previewVideoUri, composedFrame);
            ProviderOutputReadbackCache.TryStore(
                previewVideoUri, ProviderOutputReadbackKind.GeneratedMedia, previewDownload);
        }
        // Without transitions the options come back unchanged, so storyboard planning runs only
        // when at least one transition exists.
        if (options.Transitions is not { Count: > 0 })
        {
            return options;
        }
        // Builds an identity of everything that shapes a transition: provider, media limits,
        // contracts, each period's media hash and window, the desired options, placement
        // parameters and policy. It serializes this and hashes it; the result keys recorded actual
        // costs.
        string TransitionContextHash(TransitionOptions transition)
        {
            var identity = new Dictionary<string, object?>
            {
                ["provider"] = capturedProvider?.ToString(),
                ["media"] = new
                {
                    kind = "video",
                    intrinsics = new { acceptedKinds = new[] { "video" }, maximumCount = 2 },
                },
                ["declaredContract"] = transition.ContractIdentity,
                ["periods"] = transition.Periods.Select(period => new
                {
                    role = period.Role,
                    itemId = period.ItemId,
                    mediaHash = period.SourceRecord.ContentIdentityHash,
                    outputWindow = period.OutputWindow.ToString(),
                }),
                ["options"] = new
                {
                    requirementVersion = transition.RequirementVersion,
                    desired = new
                    {
                        durationSeconds = transition.DurationSeconds,
                        synthetic = transition.AllowsSynthesizedFrames,
                        smoothness = transition.Smoothness is null ? null : new
                        {
                            enabled = transition.Smoothness.Required,
                            level = transition.Smoothness.Level,
                        },
                        quality = transition.RequestedQuality,
                    },
                    placement = new
                    {
                        resampling = options.Kling4?.Placement?.Parameters?.GetValueOrDefault("resampling").ToString(),
                        edgeFade = options.Kling4?.Placement?.Parameters?.GetValueOrDefault("edgeFade").ToString(),
                        shift = options.Kling4?.Placement?.Parameters?.GetValueOrDefault("shift"),
                    },
                },
                ["artifactContract"] = transition.ArtifactContractVersion,
                ["policy"] = transition.PolicyFingerprint,
            };
            // string.GetHashCode is randomized per process in .NET, so this key only matches
            // within the same run. "x" formats it as lowercase hexadecimal.
            return JsonSerializer.Serialize(identity).GetHashCode().ToString("x");
        }
        try
        {
            var transitionPlans = new List<TransitionGenerationPlan>();
            foreach (var transition in options.Transitions)
            {
                // When inline generation isn't allowed, each transition is planned as "ready" at
                // its requested duration and effective quality, without inspecting its frames.
                if (!TransitionsInlineGenerationAllowed)
                {
                    transitionPlans.Add(new TransitionGenerationPlan(
                        transition.RecordId,
                        new HybridGenerationSpec(transition.DurationSeconds),
                        "ready",
                        null,
                        TransitionsEffectiveQuality(transition)));
                    continue;
                }
                // Incompatible start and end frames give a plan that holds only the failure
                // message, and the loop moves to the next transition.
                var report = TransitionAtoms.InspectPresentedFrames(
                    transition.StartFrame, transition.EndFrame);
                if (!report.Compatible)
                {
                    transitionPlans.Add(new TransitionGenerationPlan(
                        transition.RecordId, null, report.Failure!.Value.Message()));
                    continue;
                }
                // The hash is computed before the reuse check so a reused clip can carry the cost
                // already recorded under it.
                var configurationHash = TransitionContextHash(transition);
                if (transition.ReusableVideoPath is not null)
                {
                    try
                    {
                        // GetFullPath normalizes all three paths so the root checks compare
                        // absolute paths. Its ArgumentException, NotSupportedException and
                        // PathTooLongException are caught below.
                        var reusablePath = Path.GetFullPath(transition.ReusableVideoPath);
                        var managedRoot = Path.GetFullPath(_managedMediaPath);
                        var browsingRoot = Path.GetFullPath(GeneratedMediaArchive.EffectiveRootPath);
                        // A stored clip is reused only if it has a source URI and transition
                        // metadata, exists with at least one byte, isn't an absolute URI, and lies
                        // outside both the managed media root and the archive root. Failing any
                        // test, or throwing, falls through to inline planning.
                        if (!string.IsNullOrWhiteSpace(transition.ReusableVideoSourceUri) &&
                            HasTransitionMetadataForPath(reusablePath) &&
                            File.Exists(reusablePath) && new FileInfo(reusablePath).Length > 0L &&
                            !Uri.IsWellFormedUriString(reusablePath, UriKind.Absolute) &&
                            !IsPathWithinRoot(reusablePath, managedRoot) &&
                            !IsPathWithinRoot(reusablePath, browsingRoot))
                        {
                            transitionPlans.Add(new TransitionGenerationPlan(
                                transition.RecordId,
                                new HybridGenerationSpec(transition.DurationSeconds),
                                "ready",
                                null,
                                TransitionsEffectiveQuality(transition),
                                ReusableVideoPath: reusablePath,
                                ReusableVideoSourceUri: transition.ReusableVideoSourceUri,
                                AlreadyAppliedActualCostUsd: TransitionActualCosts.Cost(configurationHash)));
                            continue;
                        }
                    }
                    catch (Exception exception) when (exception is ArgumentException ||
                        exception is NotSupportedException || exception is PathTooLongException ||
                        exception is UnauthorizedAccessException)
                    {
                    }
                }
                // Inline planning gets four callbacks, in order: image URIs for the transition, a
                // selection snapshot for a boundary, a price quote, and the commit step.
                transitionPlans.Add(await TransitionsPlannerWorkflow.PlanInlineAsync(
                    request =>
                    {
                        // The first significant photo across the start and end frames becomes the
                        // single image URI; with none, planning of this transition throws.
                        var photo = TransitionAtoms.SignificantPhotos(
                            TransitionAtoms.Frame(request.Start), TransitionAtoms.Frame(request.End))
                            .FirstOrDefault() ?? throw new InvalidOperationException(
                            "This transition has no compatible photo embedded inline.");
                            return new[] { TransitionAtoms.ImageUri(photo.Png) };
                        },
                        transition,
                        boundary => CaptureSelectionSnapshotForTransitionPlanner(
                            capturedProvider ?? SelectedProvider, boundary),
                        async (boundary, request) =>
                        {
                            // The pricing client is created lazily by the first price request and
                            // disposed in finally, whether pricing succeeds or throws.
                            PricingClient? costClient = null;
                            try
                            {
                                var currentPrice = await EstimateTransitionsFramesPriceAsync(
                                    boundary, cancellationToken, false,
                                    capturedProvider?.ToString(),
                                    request => (costClient ??= new PricingClient()).GetMaxResolutionRequestPriceAsync(
                                        request, cancellationToken));
                                // An effective price is used as it is. Otherwise a loaded tariff
                                // rate is scaled as rate × duration ÷ billing seconds, with
                                // duration defaulting to 5, and rounded to 6 places away from
                                // zero. For example, 0.7 × 5 ÷ 10 = 0.35. With neither, it throws
                                // with the most specific reason available.
                                var (_, establishedPrice, _) = currentPrice switch
                                {
                                    { EffectivePriceReady: true } => (string.Empty,
                                        currentPrice.EffectivePrice!.Value,
                                        currentPrice.EffectiveContract!.ContractJson),
                                    { ProviderTariffLoaded: true, Rate: not null } => (string.Empty,
                                        Math.Round((double)currentPrice.Rate!.Value *
                                            (boundary.DurationSeconds ?? 5) /
                                            TransitionsBillingSeconds(boundary),
                                            6,
                                            MidpointRounding.AwayFromZero),
                                        currentPrice.ProviderTariffCacheKey),
                                    _ => throw new InvalidOperationException(
                                        currentPrice.EffectivePriceUnavailableReason ??
                                        currentPrice.UnavailableReason ??
                                        "Transition price is unavailable."),
                                };
                                // The price must have been made for the boundary as it is now: a
                                // changed duration or reference count throws rather than quoting
                                // an old price.
                                if (request.Period.DurationSeconds != boundary.DurationSeconds ||
                                    request.ReferenceAssetCount != TransitionRequiredReferenceCount(boundary))
                                {
                                    throw new InvalidOperationException(
                                        "Prepared inline transition price no longer matches boundary state.");
                                }
                                // "is not > 0d" rejects zero, negatives and NaN, since NaN
                                // compares false.
                                if (establishedPrice is not > 0d)
                                {
                                    throw new InvalidOperationException(
                                        "Prepared inline transition price was not established.");
                                }
                                // The established price fills both the quoted and the effective
                                // amount; the boundary's duration must be set here, because .Value
                                // throws on null.
                                return new TransitionInlinePriceQuote(
                                    establishedPrice,
                                    boundary.Quality,
                                    "BoundaryResolvedPolicy",
                                    "KlingMaxResolution",
                                    boundary.DurationSeconds!.Value,
                                    establishedPrice);
                            }
                            finally
                            {
                                costClient?.Dispose();
                            }
                        },
                        async (boundary, _, reusablePath, _, cancellation) =>
                        {
                            // A boundary without a state id can't be committed, so the commit
                            // throws before writing frames.
                            if (string.IsNullOrWhiteSpace(boundary.StateId))
                            {
                                throw new InvalidOperationException(
                                    "Prepared inline transition no longer identifies a boundary.");
                            }
                            await CommitTransitionsInlineFramesAsync(
                                boundary,
                                reusablePath,
                                cancellation);
                            return boundary;
                        }, cancellationToken));
            }
            // The planner takes the Kling 4 storyboard prompt and sections (each medium tagged
            // video, audio or image), the shots, duration, platform, provider and endpoint. It
            // also takes prompts from video gallery items and the transition plans. An unknown
            // platform name makes Enum.Parse throw; the catch below reports it.
            var storyboardPlan = StoryboardPlanner.PlanVideo(new StoryboardInput(
                options.Kling4?.StoryboardPrompt ?? "",
                options.Kling4?.StoryboardSections.Select(static section => new StoryboardSectionInput(
                    section.Text,
                    section.Media.Select(static media => new StoryboardMediaInput(media.DataUri,
                        media.IsVideo ? StoryboardMediaKind.Video : media.IsAudio ? StoryboardMediaKind.Audio : StoryboardMediaKind.Image)).ToArray())).ToArray() ?? [],
                options.StoryboardShots?.Select(static shot => new StoryboardShotInput(shot.Prompt, shot.Duration)).ToArray() ?? [],
                options.Duration,
                options.AutomaticDuration,
                options.Platform is null ? KlingVideoPlatform.KlingPlus : Enum.Parse<KlingVideoPlatform>(options.Platform),
                capturedProvider ?? SelectedProvider,
                AiVideoModel.Video25PreviewsEndpoint,
                AddVideoWorkerSuffixes(GalleryItems.Where(static item => item.Record.MediaType == "video")
                    .SelectMany(static item => new[] { item.Record.PromptUsed, item.Record.EffectivePromptSnapshot }))),
                transitionPlans);
            // Any state other than Ready stops here with the planner's own message.
            if (storyboardPlan.State != StoryboardPlanState.Ready)
            {
                ActivityText = storyboardPlan.UserMessage;
                return null;
            }
            var locked = storyboardPlan.Locked!;
            // Images and source video set in the options win. Otherwise the locked plan's base or
            // end source is used only when its kind matches: image for the frames, video for the
            // source.
            var startImageUri = options.StartImageDataUri ??
                (locked.BaseSource?.Kind == StoryboardBaseSourceKind.Image ? locked.BaseSource.MediaDataUri : null);
            var endImageUri = options.EndImageDataUri ??
                (locked.EndSource?.Kind == StoryboardBaseSourceKind.Image ? locked.EndSource.MediaDataUri : null);
            var sourceVideoUri = options.SourceVideoUrl ??
                (locked.BaseSource?.Kind == StoryboardBaseSourceKind.Video ? locked.BaseSource.MediaDataUri : null);
            // An empty final prompt after planning returns null with a localized request for a
            // prompt.
            if (string.IsNullOrWhiteSpace(locked.Validation.FinalPrompt))
            {
                ActivityText = Localized("Enter a video prompt.", "Введите промпт для видео.");
                return null;
            }
            // The provider prompt comes from the planned final prompt and the transitions; the
            // worker text adds the planned context and the transitions' video suffixes.
            var providerRawPrompt = RuntimePromptExecution.ProviderPrompt(
                locked.Planned.Validation.FinalPrompt,
                options.Transitions);
            var videoWorkerSuffixes = TransitionVideoText.ProviderSuffixes(options.Transitions, true);
            // MultiPrompt holds the locked shots only when the plan sends a multi-shot payload,
            // otherwise an empty list. The Kling 4 draft receives the same start and end images as
            // the options.
            return options with
            {
                Prompt = RuntimePromptExecution.WorkerPromptText(
                    providerRawPrompt,
                    locked.Planned.Validation.Context,
                    videoWorkerSuffixes,
                    AcceptsPromptPrefix),
                MultiShotEnabled = locked.MultiShotPayload,
                MultiPrompt = locked.MultiShotPayload ? locked.Shots : [],
                StartImageDataUri = startImageUri,
                EndImageDataUri = endImageUri,
                SourceVideoUrl = sourceVideoUri,
                Kling4 = locked.Kling4 with { StartFrameImageDataUri = startImageUri, EndFrameImageDataUri = endImageUri },
                Platform = locked.Platform.ToString(),
            };
        }
        catch (Exception exception)
        {
            // Any exception during planning ends as a message in ActivityText and a null result,
            // so callers must treat null as "do not send".
            ActivityText = exception.Message;
            return null;
        }
    }

    /// <summary>
    /// Reads the provider balance at most once per BillingRefreshInterval unless forced, and skips
    /// while a read is already running.
    /// </summary>
    private async Task RefreshBillingInformationAsync(bool force, CancellationToken cancellationToken)
    {
        if (_isRefreshingBilling)
        {
            return;
        }

        // Without force, a read sooner than the interval after the last successful one is skipped.
        // For example, a call 10 seconds after one is skipped when the interval is longer.
        if (!force && _lastBillingRefreshAt is { } lastRefresh &&
            DateTimeOffset.UtcNow - lastRefresh < BillingRefreshInterval)
        {
            return;
        }

        _isRefreshingBilling = true;
        try
        {
            var provider = CurrentProvider;
            // Fal shows as "fal.ai" and every other provider as "Kie.ai", both here and in the
            // client choice below.
            var balancePrefix = provider == AIProvider.Fal ? "fal.ai" : "Kie.ai";
            BillingBalanceDisplay = $"{balancePrefix}: Reading";

            ProviderBillingInfo information;
            if (provider == AIProvider.Fal)
            {
                var fal = ProviderGenerationServiceFactory.CreateFalMediaClient(
                    SessionCredentialStore,
                    _customApiBaseUrl);
                information = await fal.FetchBillingInformationAsync(cancellationToken);
            }
            else
            {
                var client = new KieAIClient(
                    SessionCredentialStore,
                    _customApiBaseUrl,
                    httpClient: _httpClient);
                information = await client.FetchBillingInformationAsync(cancellationToken);
            }
            // The time is stored only after a successful read, so a failed or cancelled read
            // doesn't delay the next attempt.
            _lastBillingRefreshAt = DateTimeOffset.UtcNow;
            BillingBalanceDisplay = BillingInformationFormatter.FormattedBalance(information, "Balance: Unavailable");
        }
        catch (OperationCanceledException)
        {
            // A cancelled read leaves "Updating" showing rather than an error.
            BillingBalanceDisplay = "Balance: Updating";
        }
        catch (Exception error)
        {
            BillingBalanceDisplay = error.Message;
        }
        finally
        {
            // Cleared in finally so a failure or cancellation never blocks later refreshes.
            _isRefreshingBilling = false;
        }
    }

    // The video and speech job bodies of MainWindowViewModel.Generation.cs, written against that
    // program's provider session (CreateVideoAsync, CreateSpeechAsync, published result lists).
    private async Task OtherProgramGenerationJobs()
    {
        // Each job hands ExecuteProviderJobAsync a function that does the provider work and
        // returns a closure. The closure writes the result into the gallery item and record and
        // publishes it.
        await ExecuteProviderJobAsync(item, async ct =>
        {
            var submittedAt = DateTimeOffset.UtcNow;
            var input = await ResolveVideoInputsAsync(options, ct);
            // A job counts as a continuation when flagged or when its resolved inputs carry a
            // source video.
            var isContinuation = options.IsContinuation || input.SourceVideoUrl is not null;
            var mediaResult = await InvokeBoundProviderAsync(
                (IProviderGenerationRouter generated, CancellationToken generatedToken) => generated.CreateVideoAsync(options, input, generatedToken), ct);
            var isOmni = VideoGenerationRequestFactory.IsOmni(options.Model);
            // Continuations use the raw prompt trimmed, or the options' prompt when it is blank;
            // omni models use the raw prompt; all others use the compiled prompt.
            var currentEffectivePrompt = isContinuation
                ? continuationText(options, prompt)
                : isOmni
                    ? prompt
                    : CompiledPrompt(prompt);
            var actualRedactedReasoning = TalnoVel.Windows.Services.AIPromptEnhancer.ActualGenerationPrompt(currentEffectivePrompt, effectivePrompt);
            var faceGridReference = await PersistVideoFaceGridSnapshotAsync(faceGridSnapshot, model.Id, prompt, actualRedactedReasoning, mediaResult, ct);
            return () =>
            {
                item.OutputFilePath = mediaResult.LocalPath;
                item.OutputHeight = mediaResult.Height;
                var currentPrompt = prompt;
                record.OutputFilePath = mediaResult.LocalPath;
                record.OutputWidth = mediaResult.Width;
                record.OutputHeight = mediaResult.Height;
                // The duration is rounded half away from zero, and a missing duration becomes 0.
                // For example, 4.5 gives 5 and 4.4 gives 4.
                record.OutputDurationSeconds = (int?)Math.Round(mediaResult.DurationSeconds ?? 0, MidpointRounding.AwayFromZero);
                record.PromptJourneyJson = TalnoVel.Windows.Services.GenerationPromptJourneySerializer.CreateSerialized(currentPrompt, currentEffectivePrompt, actualRedactedReasoning);
                // The face grid snapshot is appended to the references with duplicates removed.
                if (faceGridReference is not null) record.ReferencePaths = record.ReferencePaths.Concat(new[] { faceGridReference }).Distinct().ToList();
                // Only the mode "generated" counts as a generated output; any other mode is
                // recorded as a local fallback.
                record.OutputOrigin = mediaResult.Mode == "generated" ? GenerationOutputOrigin.Generated : GenerationOutputOrigin.LocalFallback;
                record.OutputWarning = mediaResult.Message;
                record.CompletedAt = DateTimeOffset.UtcNow;
                // Cost, currency, elapsed time, metrics, job state and queue time are written only
                // when the result reports usage. Without usage these fields keep their earlier
                // values.
                if ((provider == AIProvider.Fal || mediaResult.Usage is not null) && mediaResult.Usage is not null)
                {
                    record.EstimatedCost = ProviderCostEstimator.EstimateVideo(provider, options, mediaResult.Usage.Value, null).Total;
                    record.Currency = "USD";
                    record.ElapsedSeconds = mediaResult.Usage is null
                        ? mediaResult.ProviderElapsedSeconds ?? record.CompletedAt.Value.Subtract(submittedAt).TotalSeconds
                        : record.CompletedAt.Value.Subtract(submittedAt).TotalSeconds;
                    record.ProviderMetricsJson = JsonSerializer.Serialize(mediaResult.VideoUsage ?? mediaResult.Usage, GenerationJsonOptions);
                    record.JobState = "completed";
                    record.QueuedAt = submittedAt;
                }
                // Omni jobs record their remix lineage; matched references are stored as JSON, or
                // null when there are none.
                if (isOmni)
                {
                    record.RemixOfGenerationId = options.SourceGenerationId;
                    record.RemixRootGenerationId = options.RootGenerationId;
                    record.RemixVersion = options.RemixVersion;
                    var matched = KlingOmniVersioning.MatchedReferences(options);
                    record.MatchedReferencesJson = matched.Count == 0 ? null : JsonSerializer.Serialize(matched, GenerationJsonOptions);
                }
                // The selected position is set to the number of results before this result is
                // published.
                item.SelectedPosition = item.Results.Count;
                item.TimestampMultiplier = 1;
                PublishResult(item, mediaResult.PreviewUrl, fallback: false, record: record);
            };
        }, providerRouter);
        // Used for continuations: a blank raw prompt falls back to the captured options' prompt.
        string? continuationText(VideoGenerationOptions captured, string rawPrompt)
        {
            return string.IsNullOrWhiteSpace(rawPrompt) ? captured.Prompt : rawPrompt.Trim();
        }
        // The speech job follows the same pattern as the video job, without prompt or reference
        // bookkeeping.
        await ExecuteProviderJobAsync(item, async ct =>
        {
            var submittedAt = DateTimeOffset.UtcNow;
            var mediaResult = await InvokeBoundProviderAsync(
                (IProviderGenerationRouter generated, CancellationToken generatedToken) => generated.CreateSpeechAsync(options, generatedToken), ct);
            return () =>
            {
                item.OutputFilePath = mediaResult.LocalPath;
                // The audio track cache is prepared for the new file before the record is updated.
                EnsureAudioTrackCache(item, mediaResult.LocalPath);
                record.OutputFilePath = mediaResult.LocalPath;
                record.OutputDurationSeconds = (int?)Math.Round(mediaResult.DurationSeconds ?? 0, MidpointRounding.AwayFromZero);
                record.OutputOrigin = mediaResult.OutputOrigin;
                record.OutputWarning = mediaResult.Message;
                record.CompletedAt = DateTimeOffset.UtcNow;
                if ((provider == AIProvider.Fal || mediaResult.Usage is not null) && mediaResult.Usage is not null)
                {
                    record.EstimatedCost = ProviderCostEstimator.EstimateAudio(provider, options, mediaResult.Usage).Total;
                    record.Currency = "USD";
                    record.ElapsedSeconds = mediaResult.Usage is null
                        ? mediaResult.ProviderElapsedSeconds ?? record.CompletedAt.Value.Subtract(submittedAt).TotalSeconds
                        : record.CompletedAt.Value.Subtract(submittedAt).TotalSeconds;
                    record.ProviderMetricsJson = JsonSerializer.Serialize(mediaResult.Usage, GenerationJsonOptions);
                    record.JobState = "completed";
                    record.QueuedAt = submittedAt;
                    // These three fields are copied only when the result supplies them, so earlier
                    // values on the record stay otherwise.
                    if (mediaResult.JobPolicy is not null) record.JobPolicy = mediaResult.JobPolicy;
                    if (mediaResult.BillingUnit is not null) record.BillingUnit = mediaResult.BillingUnit;
                    if (mediaResult.ContentVerificationState is not null) record.ContentVerificationState = mediaResult.ContentVerificationState;
                }
                item.SelectedPosition = item.Results.Count;
                item.TimestampMultiplier = 1;
                // The record is passed positionally here, as the fourth argument, where the video
                // job names it.
                PublishResult(item, mediaResult.PreviewUrl, fallback: false, record);
            };
        }, providerRouter);
    }
}
