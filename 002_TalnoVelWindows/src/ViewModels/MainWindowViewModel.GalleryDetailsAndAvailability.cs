/*
 * Turns gallery outputs into generation inputs, drives the gallery details, fullscreen and
 * playback commands, and fills video previews and durations in the background. It also works out
 * whether generation can be submitted. Property and collection changes call
 * RaiseGenerationAvailability. That method waits while the prompt is being edited, otherwise posts
 * one background-priority evaluation and raises the result with _notifyingValidation set, so
 * bindings read the cached _displayedValidation. Video checks reuse media metadata stored by
 * StoreVideoAvailabilityContextAsync only while its configuration key still matches. Prompt
 * listeners keep FinalCompiledPrompt and the identity-lock status in step with mode, model, prompt
 * and reference images.
 */
using System.Text.Json;
using System.Windows.Input;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using LibVLCSharp.Shared;
using TalnoVel.Windows.Models;
using TalnoVel.Windows.Services;
using System.Net.Http.Headers;
using WinDiagnostics = System.Diagnostics;

namespace TalnoVel.Windows.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase
{
    private async Task EnhanceGalleryVideoAsync(GalleryItemViewModel output)
    {
        // Awaited before any selection changes, so if copying throws, the mode, provider and model
        // stay as they were.
        var videoInput = await CopyGalleryInputAsync(output);
        // Keeps the current provider when the catalog lists Topaz enhancement for it. Otherwise it
        // uses WaveSpeed when the router reports it configured, else Muapi. A null router makes
        // the comparison false, so the choice falls to Muapi.
        var provider = ProviderModelCatalog.Supports(CurrentProvider, VideoModelId.TopazVideoEnhance)
            ? CurrentProvider
            : _providerRouter?.IsConfigured(AIProvider.WaveSpeed) == true ? AIProvider.WaveSpeed : AIProvider.Muapi;
        Mode = "Video";
        SelectedProvider = ProviderModelCatalog.Get(provider).DisplayName;
        SelectedModel = VideoModelCatalog.Get(VideoModelId.TopazVideoEnhance).DisplayName;
        // Resolution is reset to the enhance model's default instead of carrying over the previous
        // model's value.
        Resolution = VideoModelCatalog.Get(VideoModelId.TopazVideoEnhance).DefaultResolution;
        SourceVideoItem = videoInput;
        Prompt = output.Prompt;
        ActivityText = Localized("Video sent to Enhance Video.", "Видео отправлено в улучшение.");
        // Persisted immediately rather than through QueueSave, so the new inputs are stored before
        // the method completes.
        await SaveNowAsync();
    }

    /// <summary>
    /// The provider is always set to Fal, whatever is currently selected; the caller chooses which
    /// audio-driven video model becomes selected.
    /// </summary>
    private async Task SetGalleryAudioTargetAsync(GalleryItemViewModel output, VideoModelId model)
    {
        var audioInput = await CopyGalleryInputAsync(output);
        Mode = "Video";
        SelectedProvider = ProviderModelCatalog.Get(AIProvider.Fal).DisplayName;
        SelectedModel = VideoModelCatalog.Get(model).DisplayName;
        SourceAudioItem = audioInput;
        ActivityText = Localized("Audio selected.", "Аудио выбрано.");
        await SaveNowAsync();
    }

    private async Task SetGallerySourceVideoAsync(GalleryItemViewModel output)
    {
        // Outputs that cannot serve as a source video are ignored without copying anything.
        if (!output.CanUseAsSourceVideo) return;
        var videoInput = await CopyGalleryInputAsync(output);
        Mode = "Video";
        // A model that already requires a source video is kept. Any other selection switches to
        // Veo 3.1 Fast, including a display name not found in the video catalog (null makes the
        // check not true).
        if (VideoModelCatalog.FindByDisplayName(SelectedModel)?.RequiresSourceVideo != true)
            SelectedModel = VideoModelCatalog.Get(VideoModelId.Veo31Fast).DisplayName;
        SourceVideoItem = videoInput;
        ActivityText = Localized("Source Video selected.", "Исходное видео выбрано.");
        await SaveNowAsync();
        // Not awaited, so the method returns once saving is done without waiting for the new
        // estimate.
        RefreshCostEstimateAsync();
    }

    public bool IsGalleryDetailsOpen { get => _isGalleryDetailsOpen; private set => SetProperty(ref _isGalleryDetailsOpen, value); }
    public bool IsFullscreenOpen { get => _isFullscreenOpen; private set => SetProperty(ref _isFullscreenOpen, value); }
    public TalnoVel.Windows.Models.GalleryItemViewModel? GalleryDetailsItem { get => _galleryDetailsItem; private set => SetProperty(ref _galleryDetailsItem, value); }
    /// <summary>
    /// Not raised automatically when the record changes; OpenGalleryDetailsCommand raises it after
    /// replacing the item. Blank entries are dropped, so a missing cost yields an empty string that
    /// disappears rather than a blank line.
    /// </summary>
    public string GalleryDetailsText
    {
        get
        {
            var item = GalleryDetailsItem;
            if (item is null) return "";
            return string.Join("\n", new[]
            {
                item.Model,
                $"Provider: {item.ProviderName}",
                $"Created: {item.Record.CreatedAt.ToLocalTime():g}",
                $"Endpoint: {item.Record.Endpoint}",
                $"Request ID: {item.Record.RequestId}",
                $"Aspect: {item.Record.AspectRatio}",
                $"Resolution: {item.Record.Resolution}",
                $"Format: {item.Record.OutputFormat}",
                $"Duration: {item.Record.DurationText}",
                item.Record.EstimatedCost is { } cost ? $"Estimated cost: {FormatMoney(cost, item.Record.Currency)}" : "",
                $"State: {item.State}",
                $"Local file: {item.Record.LocalPath}",
                item.FullErrorText
            }.Where(x => !string.IsNullOrWhiteSpace(x)));
        }
    }

    /// <summary>
    /// These stay null until InitializeGalleryParityCommands assigns them, so it must run before
    /// any binding executes a command.
    /// </summary>
    public ICommand CopyAudioStyleCommand { get; private set; } = null!;
    public ICommand OpenGalleryDetailsCommand { get; private set; } = null!;
    public ICommand CloseGalleryDetailsCommand { get; private set; } = null!;
    public ICommand CopyGalleryDetailsCommand { get; private set; } = null!;
    public ICommand CopyGenerationErrorCommand { get; private set; } = null!;
    public ICommand OpenFullscreenCommand { get; private set; } = null!;
    public ICommand CloseFullscreenCommand { get; private set; } = null!;
    public ICommand ToggleGalleryPlaybackCommand { get; private set; } = null!;

    /// <summary>
    /// The tuple positions must match the property order on the left; swapping two commands would
    /// bind the wrong behaviour without a compile error. The details panel opens only for a
    /// non-null item, and fullscreen only for items that are neither failed nor pending, although
    /// selection still happens for those.
    /// </summary>
    private void InitializeGalleryParityCommands() =>
        (CopyAudioStyleCommand, OpenGalleryDetailsCommand, CloseGalleryDetailsCommand, CopyGalleryDetailsCommand,
         CopyGenerationErrorCommand, OpenFullscreenCommand, CloseFullscreenCommand, ToggleGalleryPlaybackCommand) = (
            new RelayCommand<GalleryItemViewModel>(item => { if (item?.HasAudioStyle == true) _desktopIntegration.CopyTextAsync(item.Record.AudioStyleInstructions!); }),
            new RelayCommand<GalleryItemViewModel>(item => { GalleryDetailsItem = item; RaisePropertyChanged(nameof(GalleryDetailsText)); IsGalleryDetailsOpen = item != null; }),
            new RelayCommand(() => IsGalleryDetailsOpen = false),
            new RelayCommand(() => _desktopIntegration.CopyTextAsync(GalleryDetailsText)),
            new RelayCommand<GalleryItemViewModel>(item => { if (item != null) _desktopIntegration.CopyTextAsync(item.FullErrorText); }),
            new RelayCommand<GalleryItemViewModel>(item => { if (item != null) { SelectGalleryItem(item); IsFullscreenOpen = !item.IsFailed && !item.IsPending; } }),
            new RelayCommand(() => IsFullscreenOpen = false),
            new RelayCommand<GalleryItemViewModel>(item => { if (item != null) _ = ToggleGalleryPlaybackAsync(item); }));

    /// <summary>
    /// Toggling the already selected item only flips playback. A different item is selected first,
    /// then loaded, then started.
    /// </summary>
    private async Task ToggleGalleryPlaybackAsync(GalleryItemViewModel item)
    {
        if (ReferenceEquals(SelectedGalleryItem, item)) { TogglePlayback(); return; }
        SelectGalleryItem(item);
        // The cancellation source is read after SelectGalleryItem, and its token guards both the
        // load and the later auto-start.
        var pendingLoad = _playbackLoadCancellation;
        try
        {
            await Playback.LoadAsync(item.Record.LocalPath, item.IsVideo, pendingLoad?.Token ?? CancellationToken.None);
            // Starts playback only if no other item was selected during the load and the load was
            // not cancelled. Without this, a slow load could start the wrong media. With no
            // cancellation source, CancellationToken.None is used and only the selection check
            // applies.
            if (ReferenceEquals(SelectedGalleryItem, item) && pendingLoad?.IsCancellationRequested != true) TogglePlayback();
        }
        catch (OperationCanceledException) { }
    }

    private async Task RefreshMediaPreviewAsync(GalleryItemViewModel item)
    {
        // Runs only on Windows, for video records with a local file, and only when no preview file
        // exists yet; an existing preview path whose file was deleted is regenerated.
        if (!OperatingSystem.IsWindows() || !item.IsVideo || !item.HasLocalFile ||
            (item.Record.PreviewPath is { } existingPreview && File.Exists(existingPreview))) return;
        // The source path is captured so the UI-thread step can detect a record that was pointed
        // at another file while the thumbnail and metadata were being read.
        var source = item.Record.LocalPath;
        try
        {
            var path = await WindowsVideoThumbnailService.CachedPreviewAsync(source, Path.Combine(_managedMediaPath, "Previews"));
            var metadata = await WindowsInputMetadataReader.VideoAsync(source);
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (item.Record.LocalPath != source) return;
                // Duration is written only for generated outputs with a positive reading and is
                // rounded to whole seconds with a minimum of one. For example 0.4 s rounds to 0
                // and becomes 1, and 12.6 s becomes 13; Math.Round uses banker's rounding, so 2.5
                // s becomes 2.
                if (!item.Record.IsInputAsset && metadata?.Metadata.DurationSeconds is double duration and > 0)
                    item.Record.VideoDurationSeconds = Math.Max(1, (int)Math.Round(duration));
                item.Record.PreviewPath = path;
                item.RefreshFromRecord(true);
                QueueSave();
            });
        }
        catch (Exception exception)
            when (exception is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException or System.Runtime.InteropServices.COMException)
        {
            // Only the exception type name is traced; the listed failures leave the record
            // unchanged, and any other exception type propagates.
            WinDiagnostics.Trace.WriteLine($"Video preview could not be read: {exception.GetType().Name}");
        }
    }

    /// <summary>
    /// Submission is allowed exactly when no validation message exists.
    /// </summary>
    public bool CanSubmitGeneration => GenerationValidationMessage is null;

    /// <summary>
    /// During RaiseGenerationAvailability's notification window the cached message is returned, so
    /// both raised properties and the command see the same single evaluation.
    /// </summary>
    public string? GenerationValidationMessage => _notifyingValidation ? _displayedValidation : EvaluateGenerationInputs;

    /// <summary>
    /// Checks run in a fixed order, and the first failing one supplies the message. Reference
    /// preparation, a pending update, the license and the provider key are checked before any
    /// mode-specific check.
    /// </summary>
    private string? EvaluateGenerationInputs
    {
        get
        {
            if (_preparingShortReferences)
                return Localized("Preparing short references…", "Подготовка коротких референсов…");
            if (_updateShutdownPending) return Localized("An update is waiting to install.", "Обновление ожидает установки.");
            if (!CanGenerate) return Localized("Activate a license to generate.", "Активируйте лицензию для генерации.");
            if (!IsProviderConfigured) return Localized("Add a provider API key.", "Добавьте API-ключ провайдера.");
            // Catalog validation reports problems as ArgumentException. Only the first line of the
            // message is shown, without a trailing carriage return or the parameter name .NET adds.
            try
            {
                // Each reference image is passed as the same placeholder string, so this check
                // sees how many references there are but not their files.
                if (IsImageMode && ImageModelCatalog.FindByDisplayName(SelectedModel) is { } image)
                    return GenerationInputAvailability.Image(CurrentProvider, new ImageGenerationOptions(
                        image.Id, Prompt, ImageCount, AspectRatio, Resolution, OutputFormat, ImageQuality,
                        ReferenceImages.Select(_ => "reference").ToArray()));

                if (IsVideoMode && VideoModelCatalog.FindByDisplayName(SelectedModel) is { } video)
                {
                    // A blank seed is accepted. Otherwise the trimmed text must fit an int: "42"
                    // passes, while "1.5" and "99999999999" (overflow) fail.
                    if (ShowsVideoSeed && !string.IsNullOrWhiteSpace(VideoSeed) && !int.TryParse(VideoSeed.Trim(), out var _))
                        return Localized("Seed must be a whole number or empty.", "Seed должен быть целым числом или пустым.");
                    // The storyboard compiler reports its problems (a blank shot, too many shots,
                    // a provider without shots) by throwing; they are this check's answer.
                    VideoGenerationOptions options;
                    try { options = CaptureVideoOptions(video, CompiledPrompt(Prompt), Prompt); }
                    catch (ArgumentException exception) { return exception.Message.Split(" (Parameter")[0]; }
                    // Cached media metadata is merged in only when its configuration key equals
                    // the one for the current options. A stale key validates the options without
                    // that metadata.
                    if (_videoAvailabilityOptions is { } cached &&
                        _videoAvailabilityConfiguration == VideoPriceConfiguration(CurrentProvider, options))
                        options = options with
                        {
                            SourceVideoMetadata = cached.SourceVideoMetadata, SourceAudioMetadata = cached.SourceAudioMetadata,
                            ReferenceVideoMetadata = cached.ReferenceVideoMetadata, ReferenceAudioMetadata = cached.ReferenceAudioMetadata
                        };
                    // The Kling text lip-sync model is checked against the lip-sync text instead
                    // of the main prompt.
                    return GenerationInputAvailability.Video(CurrentProvider, options,
                        video.Id == VideoModelId.KlingLipSyncText ? LipSyncText : Prompt);
                }

                if (IsAudioMode && AudioModelCatalog.FindByDisplayName(SelectedModel) is { } audio)
                {
                    // Suno persona requests use their own validation, and none of the checks below
                    // run for them.
                    if (IsSunoPersona)
                        return SunoPersonaValidation();
                    // Speech-to-speech checks recording, then cleanup, then the presence of a
                    // source, so an active recording is reported first.
                    if (IsSpeechToSpeechMode)
                    {
                        if (IsSpeechRecording)
                            return Localized("Stop recording before replacing the voice.", "Остановите запись перед заменой голоса.");
                        if (IsSpeechCleaning)
                            return Localized("Wait for audio cleanup to finish.", "Дождитесь завершения очистки аудио.");
                        if (!HasSpeechSource)
                            return Localized("Record or import the source performance.", "Запишите или загрузите исходную речь.");
                    }
                    var options = BuildAudioGenerationOptions(audio, Prompt);
                    // Only the voice-over text-to-speech mode requires the voice sample file to
                    // exist on disk; a null sample goes on to the provider check.
                    if (options.Mode == AudioGenerationMode.VoiceOverTextToSpeech &&
                        options.VoiceSampleUrl is { } voice && !File.Exists(voice))
                        return Localized("Add a voice sample.", "Добавьте образец голоса.");
                    return GenerationInputAvailability.Audio(CurrentProvider, options);
                }

                // Reached when the selected display name is not in the current mode's catalog, or
                // when no mode flag matches.
                return Localized("Select a model.", "Выберите модель.");
            }
            catch (ArgumentException exception) { return GenerationInputAvailability.Message(exception); }
        }
    }

    public string GenerationFooterStateText => ActivityText;

    /// <summary>
    /// The footer counts as an error only when the activity text matches the stored error of a
    /// failed gallery record exactly.
    /// </summary>
    public bool GenerationFooterHasError =>
        !string.IsNullOrEmpty(ActivityText) &&
        GalleryItems.Any(item => item.Record.State == "failed" && item.Record.Error == ActivityText);

    private void InitializeGenerationAvailability()
    {
        // The timer stops itself on the first tick, so it fires once per restart and acts as a
        // typing debounce.
        _typingValidation.Tick += (_, _) =>
        {
            _typingValidation.Stop();
            RaiseGenerationAvailability();
        };
        PropertyChanged += (_, args) =>
        {
            // Changes to the handler's own output properties are skipped so that raising them does
            // not start another evaluation.
            if (args.PropertyName is nameof(CanSubmitGeneration) or nameof(GenerationValidationMessage)
                or nameof(GenerationFooterStateText) or nameof(GenerationFooterHasError)) return;
            // Activity text only affects the footer, so it refreshes the footer properties without
            // revalidating.
            if (args.PropertyName == nameof(ActivityText))
            {
                RaisePropertyChanged(nameof(GenerationFooterStateText));
                RaisePropertyChanged(nameof(GenerationFooterHasError));
                return;
            }
            RaiseGenerationAvailability();
        };
        // Adding or removing any reference media changes what the checks see, so each collection
        // triggers a revalidation.
        foreach (var collection in new[] { ReferenceImages, VideoReferenceImages, VideoElements, VideoReferenceVideos, VideoReferenceAudios })
            collection.CollectionChanged += (_, _) => RaiseGenerationAvailability();
    }

    private void RaiseGenerationAvailability()
    {
        // No evaluation is scheduled after the workspace has shut down.
        if (_workspaceShutdown) return;
        // While the prompt is being edited, each change restarts the timer, so validation runs
        // once typing pauses.
        if (_editingPrompt)
        {
            _typingValidation.Stop();
            _typingValidation.Start();
            return;
        }
        // Coalesces bursts of changes into a single posted evaluation. The flag is cleared before
        // evaluating, so changes made during the pass can queue another one.
        if (_generationAvailabilityQueued) return;
        _generationAvailabilityQueued = true;
        Dispatcher.UIThread.Post(() =>
        {
            _generationAvailabilityQueued = false;
            if (_workspaceShutdown) return;
            _displayedValidation = EvaluateGenerationInputs;
            _notifyingValidation = true;
            try
            {
                RaisePropertyChanged(nameof(CanSubmitGeneration));
                RaisePropertyChanged(nameof(GenerationValidationMessage));
                // The generate command's CanExecute is refreshed while the cached value is active,
                // matching the raised properties.
                _generateCommand.RaiseCanExecuteChanged();
            }
            finally { _notifyingValidation = false; }
        }, DispatcherPriority.Background);
    }

    private async Task StoreVideoAvailabilityContextAsync(long revision, string configuration, VideoGenerationOptions options)
    {
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            // Results from an older estimate revision are discarded so that they cannot overwrite
            // newer metadata.
            if (revision != _estimateRevision) return;
            _videoAvailabilityConfiguration = configuration;
            _videoAvailabilityOptions = options;
            RaiseDurationSelectorProperties();
            RaiseGenerationAvailability();
        });
    }

    public bool IdentityRealismLockEnabled
    {
        get => _identityRealismLockEnabled;
        set
        {
            // Prompt properties are refreshed and a save is queued only when the value actually
            // changes.
            if (SetProperty(ref _identityRealismLockEnabled, value))
            {
                RaiseGenerationPromptProperties();
                QueueSave();
            }
        }
    }

    /// <summary>
    /// Applies only with at least one reference image, the lock enabled, and a prompt that does not
    /// ask for an identity change.
    /// </summary>
    public bool IdentityRealismLockApplies =>
        ReferenceImages.Count > 0 &&
        IdentityRealismLockEnabled &&
        !GenerationPromptCompiler.RequestsIdentityChange(Prompt);

    /// <summary>
    /// Three states: ON when the lock applies, Paused when it is enabled but the prompt asks for an
    /// identity change, otherwise OFF (which also covers an enabled lock with no reference images).
    /// </summary>
    public string IdentityRealismLockStatus =>
        !IdentityRealismLockApplies
            ? (IdentityRealismLockEnabled && GenerationPromptCompiler.RequestsIdentityChange(Prompt)
                ? Localized("Paused: prompt asks to change identity", "Пауза: промпт просит изменить личность")
                : Localized("OFF", "ВЫКЛ"))
            : Localized("ON: preserving the same person from reference", "ВКЛ: сохраняем того же человека из референса");

    public string PromptEnhancerSystemPrompt
    {
        get => _promptEnhancerSystemPrompt;
        set
        {
            // Null is stored as an empty string, so the setter never keeps null.
            if (SetProperty(ref _promptEnhancerSystemPrompt, value ?? ""))
                QueueSave();
        }
    }

    /// <summary>
    /// The no-speech instruction goes before the compiled prompt only in video mode, with native
    /// audio and no-speak on and shown, for a selected model that is not Seedance.
    /// </summary>
    public string FinalCompiledPrompt
    {
        get
        {
            var compiled = CompiledPrompt(Prompt);
            return IsVideoMode && NativeAudio && VideoNoSpeak && ShowsNoSpeech &&
                SelectedVideoModelId is { } videoModel && !VideoGenerationRequestFactory.IsSeedance(videoModel)
                    ? GenerationPromptCompiler.Join("NO SPEECH, NO SPEAK, NO SPEAKING, NO DIALOGUE, NO TALKING.", compiled)
                    : compiled;
        }
    }

    public System.Windows.Input.ICommand CopyFinalPromptCommand { get; private set; } = null!;
    public System.Windows.Input.ICommand ResetPromptEnhancerGuideCommand { get; private set; } = null!;

    private void InitializeGenerationPromptFeatures()
    {
        CopyFinalPromptCommand = new RelayCommand(
            () => _desktopIntegration.CopyTextAsync(FinalCompiledPrompt));
        ResetPromptEnhancerGuideCommand = new RelayCommand(
            () => PromptEnhancerSystemPrompt = PromptEnhancementService.Policy("Video"));
        ReferenceImages.CollectionChanged += (_, _) =>
        {
            // Removing the last reference image also turns the identity lock off, so it is not
            // left enabled with nothing to preserve.
            if (ReferenceImages.Count == 0) IdentityRealismLockEnabled = false;
            RaiseGenerationPromptProperties();
        };
        PropertyChanged += (_, args) =>
        {
            // The image reference limit depends on the selected model and on background work, so
            // both trigger a refresh.
            if (args.PropertyName is nameof(SelectedModel) or nameof(HasOwnedBackgroundWork))
            {
                RaisePropertyChanged(nameof(ImageReferenceLimit));
                RaisePropertyChanged(nameof(CanAddImageReference));
            }
            switch (args.PropertyName)
            {
                case nameof(Mode):
                case nameof(SelectedModel):
                case nameof(Prompt):
                case nameof(RawPromptEnabled):
                case nameof(VideoCamera):
                case nameof(NativeAudio):
                case nameof(AppLanguage):
                case nameof(VideoSpeed):
                case nameof(CameraBuilderSummary):
                case nameof(VideoNoSpeak):
                    RaiseGenerationPromptProperties();
                    break;
            }
        };
    }

    private void RaiseGenerationPromptProperties()
    {
        RaisePropertyChanged(nameof(FinalCompiledPrompt));
        RaisePropertyChanged(nameof(IdentityRealismLockApplies));
        RaisePropertyChanged(nameof(IdentityRealismLockStatus));
    }

    /// <summary>
    /// Image mode passes references, the identity lock and camera presets to the compiler.
    /// Non-video modes and catalog video models only trim the prompt, and the Kling lip-sync panel
    /// produces an empty prompt.
    /// </summary>
    private string CompileGenerationPrompt(string prompt)
    {
        if (IsImageMode)
            return GenerationPromptCompiler.CompileImage(
                prompt,
                ReferenceImages.Count > 0,
                IdentityRealismLockEnabled,
                CameraPreset,
                LensPreset,
                FocalLengthPreset,
                DepthOfFieldPreset,
                RawPromptEnabled);

        if (!IsVideoMode) return prompt.Trim();
        if (CatalogVideo is not null) return prompt.Trim();
        if (ShowsKlingLipSyncPanel)
            return "";

        // A camera movement phrase is appended only when no motion, edit, source-video, enhance or
        // avatar-audio input drives the video.
        var shouldCompileCamera =
            !ShowsKlingMotionPanel &&
            !ShowsSeedanceEditPanel &&
            !UsesSourceVideo &&
            !ShowsVideoEnhancePanel &&
            !ShowsAvatarAudioPanel;
        return GenerationPromptCompiler.Join(
            prompt,
            shouldCompileCamera ? GenerationPromptCompiler.CameraMovement(VideoCamera, VideoSpeed) : "");
    }

    private string PreparedImagesDirectory =>
        Path.Combine(ReferencesDirectory, "Derived", "Images");

    /// <summary>
    /// Imports the file, then prepares a reference preview from the stored copy. A failed import
    /// returns its own result with no preview.
    /// </summary>
    private async Task<(MediaImportResult Import, PreparedImageInput? Preview)>
        ImportPreparedImageFileAsync(string sourcePath, CancellationToken cancellationToken)
    {
        var result = await _mediaLibrary.ImportImageFileAsync(sourcePath, cancellationToken);
        if (!result.IsSuccess || result.StoredPath is null) return (result, null);
        try
        {
            var preview = await WindowsImageInputPreparer.PrepareReferenceAsync(
                result.StoredPath, PreparedImagesDirectory, cancellationToken);
            return (result, preview);
        }
        catch (OperationCanceledException)
        {
            // Cancellation deletes the stored file with CancellationToken.None so the cleanup
            // itself cannot be cancelled, then rethrows.
            await _mediaLibrary.DeleteManagedFileAsync(result.StoredPath, CancellationToken.None);
            throw;
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or ArgumentException or
                InvalidOperationException or System.Runtime.InteropServices.COMException)
        {
            await _mediaLibrary.DeleteManagedFileAsync(result.StoredPath, CancellationToken.None);
            // A listed preparation failure deletes the stored copy and reports it as a failed
            // import, even though the copy succeeded.
            return (MediaImportResult.Failure(exception.Message), null);
        }
    }

    private static void CaptureImportedImageSource(
        TalnoVel.Windows.Models.GalleryItemViewModel item,
        string sourcePath,
        PreparedImageInput? preview)
    {
        item.Record.ImportedSourcePath = Path.GetFullPath(sourcePath);
        // The content hash stays null when there is no prepared preview.
        item.Record.ImportedContentSha256 = preview?.SourceSha256;
    }

    public MediaInputTarget ActiveMediaInputTarget
    {
        get => _activeMediaInputTarget;
        private set
        {
            // When the target changes, all eight paste-target flags are raised, since each one
            // compares against this single value.
            if (!SetProperty(ref _activeMediaInputTarget, value)) return;
            foreach (var property in new[]
            {
                nameof(IsImagePasteTarget), nameof(IsSourceVideoPasteTarget), nameof(IsKlingImagePasteTarget),
                nameof(IsMultiImagePasteTarget), nameof(IsMultiVideoPasteTarget), nameof(IsMultiAudioPasteTarget),
                nameof(IsStartFramePasteTarget), nameof(IsEndFramePasteTarget)
            })
                RaisePropertyChanged(property);
        }
    }
    public bool IsImagePasteTarget => ActiveMediaInputTarget == MediaInputTarget.ImageReferences;
    public bool IsSourceVideoPasteTarget => ActiveMediaInputTarget == MediaInputTarget.SourceVideo;
    public bool IsKlingImagePasteTarget => ActiveMediaInputTarget == MediaInputTarget.KlingImage;
    public bool IsMultiImagePasteTarget => ActiveMediaInputTarget == MediaInputTarget.VideoImageReferences;
    public bool IsMultiVideoPasteTarget => ActiveMediaInputTarget == MediaInputTarget.VideoVideoReferences;
    public bool IsMultiAudioPasteTarget => ActiveMediaInputTarget == MediaInputTarget.VideoAudioReferences;
    public bool IsStartFramePasteTarget => ActiveMediaInputTarget == MediaInputTarget.VideoStartFrame;
    public bool IsEndFramePasteTarget => ActiveMediaInputTarget == MediaInputTarget.VideoEndFrame;
    /// <summary>
    /// Multi-reference routing is used when the Seedance edit panel is shown, except for the
    /// Seedance 2.0 video enhancer model.
    /// </summary>
    private bool UsesMultiReferenceInputRouting => ShowsSeedanceEditPanel &&
        SelectedVideoModelId != VideoModelId.Seedance20VideoEnhancer;

    public void ActivateMediaInputTarget(MediaInputTarget target)
    {
        // Requests for a target that is not currently available are ignored, so the previous
        // target stays active.
        if (IsMediaInputAvailable(target)) ActiveMediaInputTarget = target;
    }
}
