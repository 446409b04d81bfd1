/*
 * Snapshots the view model's current settings into generation records, queues them as pending
 * gallery items, and submits image jobs through a provider router. ExecuteProviderImagesAsync
 * validates the inputs and captures a router session. It then builds the image options, turns a
 * prototype record from CaptureGenerationRecord into one or more job copies, and awaits each job
 * in turn through ExecuteProviderJobAsync. StoreRequest and StoreAudioStageRequest write the
 * serialized request onto a record. CaptureVideoOptions turns the video panel state into a
 * VideoGenerationOptions value.
 */
using System.ComponentModel;
using System.Text.Json;
using Avalonia;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using TalnoVel.Windows.Models;
using TalnoVel.Windows.Services;

namespace TalnoVel.Windows.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Builds a record from the view model's current state, starting in the "submitting" state.
    /// Settings that do not apply to the media type fall back to neutral values: for "audio",
    /// ImageCount is 1, VideoDurationSeconds is null and every video flag is false.
    /// </summary>
    private GenerationRecord CaptureGenerationRecord(
        AIProvider provider,
        string mediaType,
        string model,
        string originalPrompt,
        string compiledPrompt)
    {
        var record = new GenerationRecord
        {
            Provider = provider.ToString(), MediaType = mediaType, Model = model,
            Prompt = originalPrompt, CompiledPrompt = compiledPrompt, State = "submitting",
            DurationText = Localized("Preparing inputs…", "Подготовка данных…"),
            AspectRatio = AspectRatio, Resolution = Resolution,
            OutputFormat = mediaType == "image" ? OutputFormat : mediaType == "audio" ? "MP3" : "MP4",
            ImageCount = mediaType == "image" ? ImageCount : 1,
            VideoDurationSeconds = mediaType == "video" ? VideoDuration : null,
            NativeAudio = mediaType == "video" && NativeAudio,
            VideoNoSpeak = mediaType == "video" && VideoNoSpeak,
            VideoReferencesMode = mediaType == "video" && VeoReferencesMode,
            IdentityRealismLockEnabled = IdentityRealismLockEnabled,
            VideoCameraMovement = VideoCamera, VideoCameraSpeed = VideoSpeed,
            CameraPreset = CameraPreset, LensPreset = LensPreset,
            FocalLengthPreset = FocalLengthPreset, DepthOfFieldPreset = DepthOfFieldPreset,
            ImageQuality = ImageQuality, EstimatedCost = _currentEstimate?.Total,
            Currency = _currentEstimate?.Currency ?? "USD",
            StoryboardShots = mediaType == "video" && SelectedKlingShotMode == "Manual"
                ? StoryboardShots.Select(x => new KlingShotInput(x.Prompt, x.Duration)).ToList() : [],
            AssetUri = PreviewAssetForMode(mediaType == "image" ? "Image" : mediaType == "video" ? "Video" : "Audio")
        };
        return record;
    }
    /// <summary>
    /// The estimated duration is set before the gallery view model is created, so the item is built
    /// with it. Inserting at index 0 puts the newest job first, and the filter is refreshed before
    /// the item is selected.
    /// </summary>
    private GalleryItemViewModel AddPendingGeneration(GenerationRecord record)
    {
        TagPreviewGeneration(record);
        record.EstimatedDurationSeconds = EstimateGenerationDurationSeconds(record);
        var item = CreateGalleryItemViewModel(record);
        GalleryItems.Insert(0, item);
        RefreshGalleryFilter(); SelectGalleryItem(item); RaiseActiveJobsProperties(); return item;
    }

    /// <summary>
    /// Keeps the endpoint, the JSON payload serialized with the shared options, and the media type
    /// and extension on the record, so the request can be rebuilt from the record alone.
    /// </summary>
    private static void StoreRequest(GenerationRecord record, MediaGenerationRequest request)
    {
        record.Endpoint = request.Endpoint;
        record.RequestPayloadJson = JsonSerializer.Serialize(request.Payload, GenerationJsonOptions);
        record.RecoveryMediaType = request.MediaType;
        record.RecoveryExtension = request.Extension;
    }
    /// <summary>
    /// Deep copies the record by a JSON round trip, so the copy keeps only what
    /// GenerationJsonOptions serializes. The copy gets a fresh Id in "N" format, which is 32 hex
    /// digits without hyphens, so it never shares an identity with the source.
    /// </summary>
    private static GenerationRecord CopyGenerationRecord(GenerationRecord record)
    {
        var json = JsonSerializer.Serialize(record, GenerationJsonOptions);
        var copy = JsonSerializer.Deserialize<GenerationRecord>(json, GenerationJsonOptions)!;
        copy.Id = Guid.NewGuid().ToString("N");
        return copy;
    }

    private static string? ExistingPath(GalleryItemViewModel? item)
    {
        // Yields null when the item is null, has no LocalPath, or its file no longer exists on
        // disk.
        var path = item?.Record.LocalPath;
        return path is not null && File.Exists(path) ? path : null;
    }
    /// <summary>
    /// Keeps the order of the items and drops any whose file is missing.
    /// </summary>
    private static string[] ExistingPaths(IEnumerable<GalleryItemViewModel> items) =>
        items.Select(ExistingPath).Where(x => x is not null).Cast<string>().ToArray();
    /// <summary>
    /// Gathers every local input of a video request: Kling 4 assets, frames, source and reference
    /// media, and each element's image, or its video when it has no image. Blank entries are
    /// removed, and duplicates differing only by case are collapsed to their first occurrence.
    /// </summary>
    private static IEnumerable<string> LocalVideoInputPaths(VideoGenerationOptions options) =>
        (options.Kling4?.Assets(options.Model).Select(asset => asset.Path) ??
            Array.Empty<string>()).Concat([
                options.StartImageDataUri, options.EndImageDataUri, options.SourceVideoUrl,
                options.SourceAudioUrl, ..(options.ReferenceImageDataUris ?? []),
                ..(options.ReferenceVideoUrls ?? []), ..(options.ReferenceAudioUrls ?? [])])
            .Concat((options.Elements ?? []).Select(element => element.ImageDataUri ?? element.VideoUrl))
            .Where(path => !string.IsNullOrWhiteSpace(path)).Distinct(StringComparer.OrdinalIgnoreCase).Cast<string>();

    private async Task ExecuteProviderImagesAsync()
    {
        // Provider is read once into a local, so a provider switch during the awaits below does
        // not change this run. The invocation tracker is disposed when the method exits.
        using var invocation = TrackProviderInvocation(); var provider = CurrentProvider;
        if (!CanSubmitGeneration)
        {
            ActivityText = GenerationValidationMessage ?? Localized("Check generation inputs.", "Проверьте данные для генерации.");
            return;
        }
        IProviderGenerationRouter sendingRouter;
        // The router session is captured before any await, and every job below is sent through it.
        // A failure to obtain it is shown as the activity text and ends the run.
        try { sendingRouter = RequireProviderRouter(provider).CaptureSession(provider); }
        catch (Exception exception) { ActivityText = exception.Message; return; }
        var definition = ImageModelCatalog.FindByDisplayName(SelectedModel);
        var originalPrompt = Prompt;
        if (definition is null || !ProviderModelCatalog.Supports(provider, definition.Id)) { ActivityText = "Image model is unavailable through this provider."; return; }
        // Topaz enhance and plain upscale may run without a prompt; every other model needs one.
        if (definition.Id is not (ImageModelId.TopazImageEnhance or ImageModelId.ImageUpscale) && string.IsNullOrWhiteSpace(originalPrompt)) { ActivityText = Localized("Write a prompt before generating.", "Напишите промпт перед генерацией."); return; }
        // Topaz gets an empty prompt, upscale gets the raw prompt, and all other models get the
        // compiled prompt.
        var compiled = definition.Id == ImageModelId.TopazImageEnhance ? "" : definition.Id == ImageModelId.ImageUpscale ? originalPrompt : CompiledPrompt(originalPrompt);
        var paths = ExistingPaths(ReferenceImages);
        if (paths.Length > ImageReferenceLimit) { ActivityText = $"{definition.DisplayName}: maximum {ImageReferenceLimit} reference images."; return; }
        // Topaz is forced to one image, and a mask path is passed only for Flux inpaint. Reference
        // URIs are left empty here and supplied per request from paths.
        var options = new ImageGenerationOptions(definition.Id, compiled, definition.Id == ImageModelId.TopazImageEnhance ? 1 : ImageCount, AspectRatio, Resolution, OutputFormat, ImageQuality, [], definition.Id == ImageModelId.FluxInpaint ? InpaintMaskPath : null);
        if (definition.Id == ImageModelId.TopazImageEnhance)
        {
            var source = paths.FirstOrDefault();
            if (source is not null)
            {
                // The limit is 10 × 1024 × 1024 = 10,485,760 bytes.
                if (new FileInfo(source).Length > 10L * 1024 * 1024) { ActivityText = "Topaz source image accepts up to 10 MB."; return; }
                var (width, height) = await WindowsInputMetadataReader.ImageSizeAsync(source);
                options = options with { SourceWidth = width, SourceHeight = height };
                // The request built here is thrown away. The call only lets the factory reject the
                // source size and settings, with its ArgumentException message, before any record
                // is queued.
                try { _ = ProviderRequestFactory.CreateImage(provider, options with { ReferenceDataUris = paths }); } catch (ArgumentException exception) { ActivityText = exception.Message; return; }
            }
        }
        var prototype = CaptureGenerationRecord(provider, "image", definition.DisplayName, originalPrompt, compiled);
        // The endpoint is chosen by whether any reference images exist, so pricing follows the
        // same endpoint as the request.
        var imageEndpoint = ProviderModelCatalog.ImageEndpoint(provider, definition.Id, paths.Length > 0);
        var pricingOptions = options with { ReferenceDataUris = paths };
        // A live price for the endpoint is preferred, and the local estimator is the fallback.
        var estimate = CaptureLiveEstimate(imageEndpoint, ImagePriceConfiguration(provider, pricingOptions)) ?? ProviderCostEstimator.EstimateImage(provider, pricingOptions);
        prototype.EstimatedCost = estimate?.Total; prototype.Currency = estimate?.Currency ?? "USD";
        prototype.ReferencePaths = paths.ToList();
        prototype.MaskPath = options.MaskDataUri;
        prototype.GenerationOptionsJson = JsonSerializer.Serialize(options, GenerationJsonOptions);
        // OpenAI always splits the work into one job per image. Fal splits too, except for
        // GptImage without references. For example, Fal GptImage with no references and ImageCount
        // 4 gives one job of 4, while Fal with 2 references and ImageCount 3 gives three jobs of
        // 1.
        var separateJobs = provider == AIProvider.OpenAI || (provider == AIProvider.Fal && (definition.Id != ImageModelId.GptImage || paths.Length > 0));
        // Math.Max keeps at least one job even when ImageCount is 0.
        var jobCount = separateJobs ? Math.Max(1, options.ImageCount) : 1;
        // Every job gets its own deep copy with a fresh Id, its image count and its share of the
        // price, so the items can be cancelled, updated and recovered independently of each other
        // and of the prototype.
        var items = Enumerable.Range(0, jobCount).Select(_ => CreatePendingImageJob(prototype, separateJobs, options, jobCount)).ToArray();
        // Jobs are awaited one after another, not in parallel.
        for (var index = 0; index < items.Length; index++)
        {
            // Once shutdown has begun, the jobs that remain are not started.
            if (_providerExecutionShuttingDown) break;
            var item = items[index];
            // Split jobs each ask for one image; a single unsplit job keeps the full count.
            var childOptions = options with { ImageCount = separateJobs ? 1 : options.ImageCount };
            if (item.Record.State == "cancelled") continue; // cancellation predates provider creation.
            await ExecuteProviderJobAsync(item, ct => SubmitImageJobAsync(definition, sendingRouter, provider, paths, childOptions, item, ct), sendingRouter);
        }
    }

    private VideoGenerationOptions CaptureVideoOptions(VideoModelDefinition definition, string compiledPrompt, string? originalPrompt = null)
    {
        var model = definition.Id;
        // Catalog video and Kling 4 models build their own options and return early, so none of
        // the rules below apply to them.
        if (CatalogVideo is { } catalogVideo) return CaptureCatalogVideo(definition, catalogVideo, originalPrompt ?? Prompt);
        if (Kling4Contract.IsKling4(model)) return CaptureKling4Options(definition, originalPrompt ?? Prompt);
        // For text lip sync, the trimmed lip sync text replaces the compiled prompt.
        if (model == VideoModelId.KlingLipSyncText) compiledPrompt = LipSyncText.Trim();
        var seedance = VideoGenerationRequestFactory.IsSeedance(model) || model == VideoModelId.Veo31Edit;
        // A Kling edit with a source video follows KeepSourceAudio. Seedance, Veo 3.1 edit and
        // Grok on Replicate always get native audio; other models follow the toggle only when they
        // support it.
        var nativeAudio = IsKlingEditWithSourceVideo ? KeepSourceAudio : seedance || (CurrentProvider == AIProvider.Replicate && model == VideoModelId.GrokTextToVideo) || (VideoSupportsNativeAudio && NativeAudio);
        // The no-speech prefix is added only when audio is generated, the option is shown and
        // enabled, and the model is not Seedance.
        var promptWithNoSpeak = nativeAudio && VideoNoSpeak && ShowsNoSpeech && !seedance ? $"NO SPEECH, NO SPEAK, NO SPEAKING, NO DIALOGUE, NO TALKING.\n\n{compiledPrompt}" : compiledPrompt;
        var shots = ShowsKlingMultiShotPanel && SelectedKlingShotMode == "Manual"
            ? KlingStoryboardRequestCompiler.Compile(CurrentProvider, StoryboardShots.Select(shot => new KlingShotInput(shot.Prompt, shot.Duration)).ToArray(), promptWithNoSpeak, ExistingPath(VideoEndFrameItem))
            : Array.Empty<KlingShotInput>();
        // Veo reference mode fixes the duration at 8 seconds. Manual shots add up their durations,
        // so shots of 3 and 5 give 8; otherwise the chosen duration is used.
        var duration = VeoReferencesMode && VideoVariantCatalog.SupportsReferences(CurrentProvider, model) ? 8 : shots.Count > 0 ? shots.Sum(x => x.Duration) : VideoDuration;
        var multiReferenceMedia = VideoEstimateInputContext.UsesMultiReferenceMedia(model);
        var referenceAudios = multiReferenceMedia ? ExistingPaths(VideoReferenceAudios) : [];
        var referenceImages = multiReferenceMedia || ShowsGeminiReferencePanel || ShowsKlingElementsPanel || ShowsKlingEditReferences ? ExistingPaths(VideoReferenceImages) : [];
        // Vidu never takes a source video, even when the model requires one.
        var sourceVideo = !ViduQ4Contract.IsVidu(model) && (definition.RequiresSourceVideo || multiReferenceMedia || ProviderModelCatalog.GetVideoSpec(CurrentProvider, model)?.InputKind == ProviderVideoInputKind.Audio) ? ExistingPath(SourceVideoItem) : null;
        var referenceVideos = !ViduQ4Contract.IsVidu(model) && (multiReferenceMedia || (model == VideoModelId.KlingO1VideoReference && CurrentProvider is AIProvider.Replicate or AIProvider.Fal)) ? ExistingPaths(VideoReferenceVideos) : [];
        var seedanceMedia = model is VideoModelId.Seedance20Reference or VideoModelId.Seedance20Fast;
        var hasSeedanceMedia = seedanceMedia && (referenceImages.Length > 0 || sourceVideo is not null || referenceVideos.Length > 0 || referenceAudios.Length > 0);
        // When this is true, both the start and end frame arguments below are null.
        var imageImport = !(ShowsVideoFramesPanel || ShowsGeminiSourceImagePanel || ShowsAvatarAudioPanel || ShowsKlingMotionPanel) || VideoGenerationRequestFactory.IsSeedanceEdit(model) || hasSeedanceMedia;
        var elements = ShowsKlingElementsPanel ? VideoElements.ToArray() : IsKlingEdit(model) ? VideoElements.Where(x => x.IsImage).ToArray() : [];
        var video = new VideoGenerationOptions(model, promptWithNoSpeak, duration, AspectRatio, Resolution, nativeAudio,
            imageImport ? null : ExistingPath(VideoStartFrameItem), imageImport || ShowsAvatarAudioPanel || ShowsKlingMotionPanel || ViduQ4Contract.IsVidu(model) ? null : ExistingPath(VideoEndFrameItem), sourceVideo, referenceImages,
            elements.Select(x => x.IsImage ? new VideoElementInput(ExistingPath(x), null) : new VideoElementInput(null, ExistingPath(x))).ToArray(),
            ShowsAvatarAudioPanel || ShowsLipSyncAudioSlot ? ExistingPath(SourceAudioItem) : null, referenceVideos, referenceAudios, ShowsKlingMultiShotPanel && SelectedKlingShotMode != "Single shot",
            MotionCharacterOrientation, MotionKeepOriginalSound, shots,
            new VideoRequestOptions(VideoVariantCatalog.SupportsSeedanceTasks(CurrentProvider, model) && SeedanceTiming.UsesEdit(SeedanceTask, sourceVideo is not null, originalPrompt ?? Prompt) ? "editing" : !VideoVariantCatalog.SupportsSeedanceTasks(CurrentProvider, model) ? "reference" : SeedanceTask,
                !ViduQ4Contract.IsVidu(model) && !Wan3Contract.IsWan3(model) && (AutomaticVideoDuration || (VideoVariantCatalog.SupportsSeedanceTasks(CurrentProvider, model) && SeedanceTiming.UsesEdit(SeedanceTask, sourceVideo is not null, originalPrompt ?? Prompt))),
                ViduQ4Contract.IsVidu(model) && CurrentProvider == AIProvider.Fal ? null : int.TryParse(VideoSeed.Trim(), out var seed) ? seed : null, VideoPromptExpansion, VideoBitrateMode,
                ViduQ4Contract.IsVidu(model) ? "" : VideoNegativePrompt, VideoAutoFix, Sync3DurationMode, null,
                WanDocumentURL.Trim(), WanWebURL.Trim(), WanThinking, WanPromptExpansion,
                ShowsPreviewSeedanceDraft && PreviewSeedanceDraftEnabled),
            LipSyncVoiceId, LipSyncVoiceLanguage, LipSyncVoiceSpeed, KeepSourceAudio);
        // For Seedance editing without automatic duration, the chosen duration is copied into
        // ManualEditDuration.
        if (video.RequestOptions?.SeedanceTask == "editing" && !AutomaticVideoDuration)
            video = video with { RequestOptions = video.RequestOptions with { ManualEditDuration = video.Duration } };
        // Selections are captured from the finished options, and the pitch is 0 unless the pitch
        // control is shown and enabled.
        return video with { InputSelections = CaptureVideoSelections(video), ReferenceAudioPitchCents = ShowsReferenceAudioPitch && ReferenceAudioPitchEnabled ? ReferenceAudioPitchCents : 0 };
    }

    private static void StoreAudioStageRequest(GenerationRecord record, AIProvider provider, AudioGenerationOptions options)
    {
        // Qwen cloning without a speaker embedding first stores the clone-voice stage request
        // instead of speech. Refinement uses the 0.6b endpoint and cloning uses 1.7b.
        if (options is { Mode: AudioGenerationMode.Speech, Model: AudioModelId.QwenVoiceRefinement or AudioModelId.QwenVoiceCloning, SpeakerEmbeddingUrl: null })
        {
            StoreRequest(record, new MediaGenerationRequest(
                options.Model == AudioModelId.QwenVoiceRefinement ? "fal-ai/qwen-3-tts/clone-voice/0.6b" : "fal-ai/qwen-3-tts/clone-voice/1.7b",
                new Dictionary<string, object> { ["audio_url"] = options.VoiceSampleUrl! }, "audio", ".mp3"));
            return;
        }
        // The ElevenLabs flow without a cloned voice id first stores a clone-voice request built
        // from the single voice sample.
        if (options is { Mode: AudioGenerationMode.Speech, Model: AudioModelId.ElevenLabsTtsFlow, ClonedVoiceId: null })
        {
            StoreRequest(record, new MediaGenerationRequest("fal-ai/elevenlabs/clone-voice",
                new Dictionary<string, object> { ["audio_urls"] = new[] { options.VoiceSampleUrl! }, ["remove_background_noise"] = options.RemoveBackgroundNoise! },
                "audio", ".mp3"));
            return;
        }
        // Once the voice stage is resolved, the final request comes from the provider factory.
        StoreRequest(record, ProviderRequestFactory.CreateAudio(provider, options));
    }
}
