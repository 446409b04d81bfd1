/*
 * Turns the view model's live state into a saveable snapshot, keeps the three Bifrost hotkey
 * bindings registered and written out, and sends media and hotkey requests to the Bifrost bridge.
 * It also rebuilds the model choices and their dependent options whenever the mode, model or
 * provider changes. Bridge calls catch only IO and access errors and turn them into localized
 * status or activity text. Model selection is remembered separately for image, video and audio,
 * and `_selectedModel` mirrors whichever of the three is active. Option changes finish by raising
 * many property notifications and starting a cost estimate refresh that is not awaited.
 */
using Avalonia.Input;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using LibVLCSharp.Shared;
using TalnoVel.Windows.Models;
using TalnoVel.Windows.Services;
using System.Collections.ObjectModel;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TalnoVel.Windows.ViewModels;

public sealed partial class MainWindowViewModel
{
    /// <summary>
    /// Builds an AppStateSnapshot in two steps. The object initializer fills most settings, the
    /// gallery records and new PromptTemplate copies of the templates. The helpers below then
    /// receive that filled settings object and add their own fields. Chosen media is stored by Id
    /// rather than as objects. The Kling 4 draft is stored as a JSON string.
    /// `BifrostThemeMigration041` is always written as true.
    /// </summary>
    private AppStateSnapshot CreateSnapshot()
    {
        AppStateSnapshot snapshot = new()
        {
            Settings = new AppSettings
            {
                Mode = Mode,
                Prompt = Prompt,
                ImagePrompt = _imagePrompt,
                VideoPrompt = _videoPrompt,
                AudioPrompt = _audioPrompt,
                LipSyncText = LipSyncText,
                WorkflowInputs = CaptureWorkflowInputs(),
                SelectedModel = SelectedModel,
                SelectedImageModel = _selectedImageModel,
                SelectedVideoModel = _selectedVideoModel,
                SelectedAudioModel = _selectedAudioModel,
                SelectedGalleryItemId = SelectedGalleryItem?.Id,
                ReferenceImageIds = ReferenceImages.Select(item => item.Id).ToList(),
                GalleryFilter = GalleryFilter,
                GalleryLayout = GalleryLayout,
                AspectRatio = AspectRatio,
                Resolution = Resolution,
                OutputFormat = OutputFormat,
                ImageCount = ImageCount,
                VideoDuration = VideoDuration,
                NativeAudio = NativeAudio,
                VideoNoSpeak = VideoNoSpeak,
                ImageQuality = ImageQuality,
                VideoCamera = VideoCamera,
                VideoSpeed = VideoSpeed,
                MotionCharacterOrientation = MotionCharacterOrientation,
                MotionKeepOriginalSound = MotionKeepOriginalSound,
                VideoMultiShotEnabled = VideoMultiShotEnabled,
                KlingShotMode = SelectedKlingShotMode,
                StoryboardShots = StoryboardShots.Select(x => new KlingShotInput(x.Prompt, x.Duration)).ToList(),
                AudioVoice = AudioVoice,
                AudioLanguage = AudioLanguage,
                AudioStyleInstructions = AudioStyleInstructions,
                AudioEmotion = AudioEmotion,
                AudioSpeed = AudioSpeed,
                AudioPitch = AudioPitch,
                AudioStability = AudioStability,
                AudioTemperature = AudioTemperature,
                Theme = _theme,
                BifrostThemeMigration041 = true,
                DefaultAppearanceRelease = CurrentAppearanceRelease,
                InterfaceDesign = SelectedInterfaceDesign,
                Provider = CurrentProvider.ToString(),
                AudioGenerationMode = SelectedAudioGenerationMode,
                UiScale = UiScale,
                CameraPreset = CameraPreset,
                LensPreset = LensPreset,
                FocalLengthPreset = FocalLengthPreset,
                DepthOfFieldPreset = DepthOfFieldPreset,
                Language = _language,
                GenerationStoragePath = _generationStorageProvider.CustomDirectory,
                PremiereFramesPath = _premiereFramesPath,
                DefaultEditingApplication = _defaultEditingApplication,
                MasterModeEnabled = MasterModeEnabled,
                RawPromptEnabled = RawPromptEnabled,
                DiagnosticsEnabled = DiagnosticsEnabled,
                CustomCurrencyEnabled = CustomCurrencyEnabled,
                CustomCurrencyCode = CustomCurrencyCode,
                CustomCurrencySymbol = CustomCurrencySymbol,
                CustomCurrencyRate = CustomCurrencyRate,
                CustomCurrencyBalanceInUsd = CustomCurrencyBalanceInUsd,
                SendSoundPath = _sendSoundPath,
                CompleteSoundPath = _completeSoundPath,
                ErrorSoundPath = _errorSoundPath,
                Kling4DraftJson = JsonSerializer.Serialize(_kling4),
                SourceVideoId = SourceVideoItem?.Id,
                SourceAudioId = SourceAudioItem?.Id,
                VideoStartFrameId = VideoStartFrameItem?.Id,
                VideoEndFrameId = VideoEndFrameItem?.Id,
                VideoReferenceImageIds = VideoReferenceImages.Select(item => item.Id).ToList(),
                VideoElementIds = VideoElements.Select(item => item.Id).ToList(),
                VideoReferenceVideoIds = VideoReferenceVideos.Select(item => item.Id).ToList(),
                VideoReferenceAudioIds = VideoReferenceAudios.Select(item => item.Id).ToList(),
                InpaintMaskPath = InpaintMaskPath,
                BifrostImageToImageHotkey = _bifrostImageToImageHotkey.Copy(),
                BifrostImageToVideoHotkey = _bifrostImageToVideoHotkey.Copy(),
                BifrostVideoToVideoHotkey = _bifrostVideoToVideoHotkey.Copy()
            },
            Gallery = GalleryItems.Select(item => item.Record.Snapshot()).ToList(),
            PromptTemplates = PromptTemplates.Select(item => new PromptTemplate
            {
                Id = item.Id,
                Name = item.Name,
                Text = item.Text,
                CreatedAt = item.CreatedAt
            }).ToList()
        };
        // These three helpers run after the initializer, so they see a settings object that is
        // already filled and can add the feature-specific fields.
        ApplyAudioFeatureSettings(snapshot.Settings);
        CaptureProviderExecutionSettings(snapshot.Settings);
        CaptureFaceGridSettings(snapshot.Settings);
        // These three values are assigned after the helper calls, so the helpers never see them in
        // the settings object.
        snapshot.Settings.HasSeenWelcome = HasSeenWelcome;
        snapshot.Settings.IdentityRealismLockEnabled = IdentityRealismLockEnabled;
        snapshot.Settings.PromptEnhancerSystemPrompt = PromptEnhancerSystemPrompt;
        return snapshot;
    }

    /// <summary>
    /// Builds a new dictionary on every call that maps each of the three actions to its current
    /// binding field. A binding just replaced by SetHotkey is therefore picked up by the next
    /// registration or bridge write.
    /// </summary>
    private IReadOnlyDictionary<BifrostHotkeyAction, BifrostHotkeyBinding> CurrentHotkeyBindings() => new Dictionary<BifrostHotkeyAction, BifrostHotkeyBinding>
    {
        [BifrostHotkeyAction.ImageToImage] = _bifrostImageToImageHotkey,
        [BifrostHotkeyAction.ImageToVideo] = _bifrostImageToVideoHotkey,
        [BifrostHotkeyAction.VideoToVideo] = _bifrostVideoToVideoHotkey
    };

    /// <summary>
    /// Registration depends on the session. When a window session exists, the view model only
    /// raises WorkspaceHotkeysChanged and leaves registration to whoever handles that event.
    /// Otherwise it registers the bindings with the global hotkey service itself.
    /// </summary>
    private void ApplyBifrostHotkeys()
    {
        if (_windowSession is not null)
        {
            WorkspaceHotkeysChanged?.Invoke();
            return;
        }

        HotkeyRegistrationReport report = _globalHotkeyService.ApplyBindings(CurrentHotkeyBindings());
        // An empty error list gives an empty status. Errors are joined by single spaces, so the
        // errors "A" and "B" show as "A B".
        HotkeyStatusText = report.Errors.Count == 0 ? "" : string.Join(' ', report.Errors);
    }

    /// <summary>
    /// Writes the current bindings and the Premiere frames directory through the bridge client.
    /// Only IO and access errors are caught, and they are reported in HotkeyStatusText. Any other
    /// exception reaches the awaiting caller.
    /// </summary>
    private async Task WriteBifrostConfigurationAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            await _bifrostBridgeClient.WriteConfigurationAsync(CurrentHotkeyBindings(), cancellationToken, PremiereFramesDirectory);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            HotkeyStatusText = Localized(
                "Could not save Bifrost hotkeys: " + exception.Message,
                "Не удалось сохранить горячие клавиши Bifrost: " + exception.Message);
        }
    }

    /// <summary>
    /// Called when a global hotkey fires. The request is posted to the Avalonia UI thread because
    /// sending it later sets ActivityText.
    /// </summary>
    private void OnGlobalHotkeyPressed(BifrostHotkeyAction action)
    {
        // The task is discarded, so the post returns at once and any failure is shown only through
        // the handling inside SendBifrostHotkeyRequestAsync.
        Dispatcher.UIThread.Post(() => _ = SendBifrostHotkeyRequestAsync(action));
    }

    /// <summary>
    /// Sends the action with the fixed target string "premiere", whatever
    /// `_defaultEditingApplication` holds. On success or on an IO or access failure, it writes a
    /// localized line to ActivityText.
    /// </summary>
    private async Task SendBifrostHotkeyRequestAsync(BifrostHotkeyAction action)
    {
        try
        {
            await _bifrostBridgeClient.SendHotkeyRequestAsync(action, "premiere");
            ActivityText = Localized(
                HotkeyActionTitle(action) + " request sent to Bifrost Bridge.",
                "Команда " + HotkeyActionTitle(action) + " отправлена в Bifrost Bridge.");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            ActivityText = Localized("Bifrost hotkey failed: " + exception.Message, "Ошибка горячей клавиши Bifrost: " + exception.Message);
        }
    }

    /// <summary>
    /// Sends a gallery item to the editing application. If the local path is blank or the file is
    /// gone, it sets a message and stops. Next it tries SendPreviewToEditorAsync, and a true result
    /// ends the method. Only on false does it send an import request with the item's media type.
    /// </summary>
    private async Task SendToEditorAsync(GalleryItemViewModel item)
    {
        string localPath = item.Record.LocalPath;
        if (string.IsNullOrWhiteSpace(localPath) || !File.Exists(localPath))
        {
            ActivityText = Localized("The generated file is unavailable.", "Файл генерации недоступен.");
            return;
        }

        try
        {
            if (await SendPreviewToEditorAsync(item))
            {
                return;
            }

            await _bifrostBridgeClient.SendImportRequestAsync(localPath, item.Record.MediaType, _defaultEditingApplication);
            // Only the exact value "davinci" is shown as "DaVinci". Any other value, including
            // null, is reported as "Premiere".
            string applicationName = _defaultEditingApplication == "davinci" ? "DaVinci" : "Premiere";
            ActivityText = Localized("Sent to " + applicationName + " through Bifrost Bridge.", "Отправлено в " + applicationName + " через Bifrost Bridge.");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            ActivityText = Localized(
                "Could not send to Bifrost Bridge: " + exception.Message,
                "Не удалось отправить через Bifrost Bridge: " + exception.Message);
        }
    }

    /// <summary>
    /// Restores one action's default binding. The name is parsed without regard to case, so
    /// "imagetovideo" resolves to ImageToVideo, and a name that matches no action changes nothing.
    /// The binding is set first so that registration, the bridge write and the queued save all read
    /// the new value.
    /// </summary>
    private void ResetBifrostHotkey(string actionName)
    {
        if (!Enum.TryParse(actionName, ignoreCase: true, out BifrostHotkeyAction action))
        {
            return;
        }

        SetHotkey(action, BifrostHotkeyBinding.CreateDefault(action));
        ApplyBifrostHotkeys();
        // Fire-and-forget, so the reset returns before the configuration file is written.
        _ = WriteBifrostConfigurationAsync();
        QueueSave();
    }

    /// <summary>
    /// Stores a binding in the field for its action. An action outside the three cases changes no
    /// field, but the hotkey text notifications are still raised.
    /// </summary>
    private void SetHotkey(BifrostHotkeyAction action, BifrostHotkeyBinding binding)
    {
        switch (action)
        {
            case BifrostHotkeyAction.ImageToImage: _bifrostImageToImageHotkey = binding; break;
            case BifrostHotkeyAction.ImageToVideo: _bifrostImageToVideoHotkey = binding; break;
            case BifrostHotkeyAction.VideoToVideo: _bifrostVideoToVideoHotkey = binding; break;
        }

        RaiseHotkeyProperties();
    }

    /// <summary>
    /// Raises the three hotkey display texts together with HotkeyStatusText, because a binding
    /// change can change both.
    /// </summary>
    private void RaiseHotkeyProperties()
    {
        RaisePropertyChanged(nameof(BifrostImageToImageHotkeyText));
        RaisePropertyChanged(nameof(BifrostImageToVideoHotkeyText));
        RaisePropertyChanged(nameof(BifrostVideoToVideoHotkeyText));
        RaisePropertyChanged(nameof(HotkeyStatusText));
    }

    /// <summary>
    /// Compares the key without regard to case and all four modifier flags exactly. For example,
    /// "f9" with Control equals "F9" with Control, but not "F9" with Control and Shift.
    /// </summary>
    private static bool HotkeysEqual(BifrostHotkeyBinding left, BifrostHotkeyBinding right) =>
        string.Equals(left.Key, right.Key, StringComparison.OrdinalIgnoreCase)
        && left.Control == right.Control
        && left.Alt == right.Alt
        && left.Shift == right.Shift
        && left.Windows == right.Windows;

    /// <summary>
    /// Any action other than the first two, including an undefined enum value, gets the title
    /// "Video to Video".
    /// </summary>
    private static string HotkeyActionTitle(BifrostHotkeyAction action) => action switch
    {
        BifrostHotkeyAction.ImageToImage => "Image to Image",
        BifrostHotkeyAction.ImageToVideo => "Image to Video",
        _ => "Video to Video"
    };

    /// <summary>
    /// Notifies the mode-level properties, then runs the full video input refresh as well, since a
    /// mode switch can change which video panels show.
    /// </summary>
    private void RaiseModeProperties()
    {
        RaisePropertyChanged(nameof(ShowsImageQuality));
        RaisePropertyChanged(nameof(ShowsModelImageQuality));
        RaisePropertyChanged(nameof(IsImageMode));
        RaisePropertyChanged(nameof(IsVideoMode));
        RaisePropertyChanged(nameof(IsAudioMode));
        RaisePropertyChanged(nameof(IsFluxInpaint));
        RaisePropertyChanged(nameof(CanEditInpaintMask));
        RaisePropertyChanged(nameof(UsesReferenceImages));
        RaisePropertyChanged(nameof(UsesSourceVideo));
        RaisePropertyChanged(nameof(PromptLabel));
        RaisePropertyChanged(nameof(VideoAudioOptionLabel));
        RaisePropertyChanged(nameof(VideoSupportsNativeAudio));
        RaisePropertyChanged(nameof(GenerateButtonText));
        RaiseVideoInputProperties();
    }

    /// <summary>
    /// RefreshDynamicVideoOptions runs first so that the option lists are current before their
    /// dependent properties are re-read. The list then notifies every property that depends on the
    /// video model, variant and inputs.
    /// </summary>
    private void RaiseVideoInputProperties()
    {
        RefreshDynamicVideoOptions();
        RaisePropertyChanged(nameof(CurrentVideoModel));
        RaisePropertyChanged(nameof(VideoUsesReferences));
        RaisePropertyChanged(nameof(SelectedVideoVariant));
        RaisePropertyChanged(nameof(ShowsFullVideoToolParameters));
        RaisePropertyChanged(nameof(VideoUsesSourceDuration));
        RaisePropertyChanged(nameof(SeedanceAutomaticAspect));
        RaisePropertyChanged(nameof(IsVideoAspectEditable));
        RaisePropertyChanged(nameof(VideoAspectSelection));
        RaisePropertyChanged(nameof(VideoAspectOptions));
        RaisePropertyChanged(nameof(ShowsVideoAspect));
        RaisePropertyChanged(nameof(ShowsManualVideoDuration));
        RaisePropertyChanged(nameof(ShowsNativeAudioSettings));
        RaisePropertyChanged(nameof(ShowsVideoResolution));
        RaisePropertyChanged(nameof(ShowsVideoDuration));
        RaisePropertyChanged(nameof(VideoResolutionLabel));
        RaisePropertyChanged(nameof(IsVideoResolutionEditable));
        RaisePropertyChanged(nameof(ShowsKeepSourceAudio));
        RaisePropertyChanged(nameof(ShowsReferenceAudioPitch));
        RaisePropertyChanged(nameof(ShowsReferencePitchOnlyAdvanced));
        RaisePropertyChanged(nameof(ShowsDepthMap));
        RaisePropertyChanged(nameof(ShowsVideoEditGenerateAudio));
        RaisePropertyChanged(nameof(ShowsVeoNegativePrompt));
        RaisePropertyChanged(nameof(CanAddVideoReferenceImage));
        RaisePropertyChanged(nameof(CanAddVideoElement));
        RaisePropertyChanged(nameof(CanAddVideoImageElement));
        RaisePropertyChanged(nameof(CanAddVideoReferenceVideo));
        RaisePropertyChanged(nameof(CanAddVideoReferenceAudio));
        RaisePropertyChanged(nameof(ShowsVideoFramesPanel));
        RaisePropertyChanged(nameof(ShowsKling4Inputs));
        RaisePropertyChanged(nameof(ShowsVideoCameraControls));
        RaisePropertyChanged(nameof(IsKling4References));
        RaisePropertyChanged(nameof(IsKling4Keyframes));
        RaisePropertyChanged(nameof(ShowsVideoEditPanel));
        RaisePropertyChanged(nameof(ShowsKlingElementsPanel));
        RaisePropertyChanged(nameof(ShowsKlingLipSyncPanel));
        RaisePropertyChanged(nameof(ShowsSync3DurationMode));
        RaisePropertyChanged(nameof(Sync3DurationModeLabel));
        RaisePropertyChanged(nameof(Sync3DurationModeOptions));
        RaisePropertyChanged(nameof(SelectedSync3DurationMode));
        RaisePropertyChanged(nameof(ShowsKlingMotionPanel));
        RaisePropertyChanged(nameof(ShowsSeedanceEditPanel));
        RaisePropertyChanged(nameof(ShowsGeminiSourceImagePanel));
        RaisePropertyChanged(nameof(ShowsGeminiReferencePanel));
        RaisePropertyChanged(nameof(ShowsVideoEnhancePanel));
        RaisePropertyChanged(nameof(ShowsStandardVideoParameters));
        RaisePropertyChanged(nameof(ShowsAvatarAudioPanel));
        RaisePropertyChanged(nameof(ShowsVideoAudioReferencePanel));
        RaisePropertyChanged(nameof(ShowsVideoAdvancedOptions));
        RaisePropertyChanged(nameof(ShowsVideoToolParameters));
        RaisePropertyChanged(nameof(ShowsVideoToolResolution));
        RaisePropertyChanged(nameof(VideoToolDescription));
        RaisePropertyChanged(nameof(ShowsKlingEditReferences));
        RaisePropertyChanged(nameof(ShowsLipSyncAudioSlot));
        RaisePropertyChanged(nameof(ShowsKlingMultiShotPanel));
        RaisePropertyChanged(nameof(ShowsKlingEditMultiShot));
        RaisePropertyChanged(nameof(HasVideoStartFrame));
        RaisePropertyChanged(nameof(HasVideoEndFrame));
        RaisePropertyChanged(nameof(IsVideoStartFrameEmpty));
        RaisePropertyChanged(nameof(IsVideoEndFrameEmpty));
        RaisePropertyChanged(nameof(HasSourceAudio));
        RaisePropertyChanged(nameof(IsSourceAudioEmpty));
        RaisePropertyChanged(nameof(HasVideoReferences));
        RaisePropertyChanged(nameof(HasNoVideoReferences));
        RaisePropertyChanged(nameof(HasVideoElements));
        RaisePropertyChanged(nameof(HasNoVideoElements));
        RaisePropertyChanged(nameof(HasVideoReferenceVideos));
        RaisePropertyChanged(nameof(HasVideoReferenceAudios));
        RaisePropertyChanged(nameof(HasNoVideoReferenceVideos));
        RaisePropertyChanged(nameof(HasNoVideoReferenceAudios));
        RaisePropertyChanged(nameof(VideoReferenceCountText));
        RaisePropertyChanged(nameof(VideoElementCountText));
        RaisePropertyChanged(nameof(VideoReferenceLimit));
        RaisePropertyChanged(nameof(VideoInputPanelTitle));
        RaisePropertyChanged(nameof(VideoInputPanelSubtitle));
        RaisePropertyChanged(nameof(VideoFramesHelpText));
        RaisePropertyChanged(nameof(KlingElementsHelpText));
        RaisePropertyChanged(nameof(LipSyncHelpText));
        RaisePropertyChanged(nameof(VideoEditHelpText));
        RaisePropertyChanged(nameof(SeedanceEditHelpText));
        RaisePropertyChanged(nameof(MotionCharacterOrientation));
        RaisePropertyChanged(nameof(MotionKeepOriginalSound));
        // Runs without being awaited, so the estimate may arrive after this method has returned.
        _ = RefreshCostEstimateAsync();
    }

    /// <summary>
    /// Fits the option values to the selected model for the current mode. Only the exact mode
    /// strings "Video" and "Audio" get their own branches, and any other mode is handled as image.
    /// </summary>
    private void ApplyModelDefaults()
    {
        if (Mode == "Video")
        {
            // An unknown video display name returns here, leaving the current durations,
            // resolutions and flags unchanged.
            VideoModelDefinition? model = VideoModelCatalog.FindByDisplayName(SelectedModel);
            if (model is null)
            {
                return;
            }

            // The model is adjusted for the current provider, so the duration, resolution and
            // support checks below all use the provider's own options.
            var effectiveModel = ProviderModelCatalog.WithProviderOptions(CurrentProvider, model);
            if (!VideoVariantCatalog.SupportsReferences(CurrentProvider, effectiveModel.Id))
            {
                _veoReferencesMode = false;
            }

            if (!VideoVariantCatalog.SupportsSeedanceTasks(CurrentProvider, effectiveModel.Id))
            {
                // Falls back to the "reference" task when this model and provider do not support
                // Seedance tasks.
                _seedanceTask = "reference";
            }

            ReplaceChoices(DurationOptions, effectiveModel.Durations);
            if (!effectiveModel.Durations.Contains(VideoDuration))
            {
                // Keeps the duration only if the model lists it, otherwise takes the first listed
                // duration. For example, with durations [5, 10] a duration of 8 becomes 5. An
                // empty list yields DefaultDuration.
                VideoDuration = effectiveModel.Durations.FirstOrDefault(effectiveModel.DefaultDuration);
            }

            ReplaceChoices(ResolutionOptions, effectiveModel.Resolutions);
            if (!effectiveModel.Resolutions.Contains(Resolution))
            {
                // Prefers "1080p" when it is offered, otherwise the last listed resolution. For
                // example, "4k" against ["480p", "720p"] becomes "720p". An empty list yields
                // DefaultResolution.
                Resolution = effectiveModel.Resolutions.Contains("1080p") ? "1080p" : effectiveModel.Resolutions.LastOrDefault(effectiveModel.DefaultResolution);
            }

            if (!effectiveModel.SupportsNativeAudio)
            {
                // Both audio flags are cleared because the model cannot produce native audio.
                NativeAudio = false;
                VideoNoSpeak = false;
            }

            RefreshDynamicVideoOptions();
            RaisePropertyChanged(nameof(VideoSupportsNativeAudio));
            RaisePropertyChanged(nameof(SelectedVideoVariant));
        }
        else if (Mode == "Audio")
        {
            ApplyAudioModelDefaults(SelectedModel);
            RaiseAudioModelProperties();
        }
        else
        {
            // An image model that is not found leaves the image choices as they were.
            var imageModel = ImageModelCatalog.FindByDisplayName(SelectedModel);
            if (imageModel is not null)
            {
                ApplyImageModelChoices(imageModel);
            }
        }
    }

    /// <summary>
    /// Rebuilds ModelOptions for the current mode and restores that mode's remembered selection.
    /// The backing field is set directly and SelectedModel is raised by hand. The method then
    /// applies the model defaults, refreshes the workflow inputs and the parameter selection, and
    /// starts a cost estimate.
    /// </summary>
    private void RefreshModeModelOptions()
    {
        RefreshProviderGroups();
        var models = AvailableModeModels();
        ReplaceChoices(ModelOptions, models);
        string selected = Mode == "Video"
            ? _selectedVideoModel
            : Mode == "Audio"
                ? _selectedAudioModel
                : _selectedImageModel;
        if (Mode == "Image")
        {
            // Only the exact mode "Image" is normalized, even though any non-video, non-audio mode
            // read the image selection above.
            selected = ImageModelCatalog.NormalizeStoredSelection(selected);
        }
        if (Mode == "Video" && VideoModelCatalog.FindByDisplayName(selected)?.Id == VideoModelId.ByteDanceOmniHuman15)
        {
            // A stored OmniHuman 1.5 selection is replaced with the OmniHuman model's display name
            // before it is checked against the options.
            selected = VideoModelCatalog.Get(VideoModelId.ByteDanceOmniHuman).DisplayName;
        }
        // Keeps the stored selection when it is offered. Otherwise it takes the first option, and
        // when no options exist it keeps the stored value, so `_selectedModel` is never set to
        // null here.
        _selectedModel = ModelOptions.Contains(selected)
            ? selected
            : ModelOptions.FirstOrDefault() ?? selected;
        if (Mode == "Video")
        {
            _selectedVideoModel = _selectedModel;
        }
        if (Mode == "Audio")
        {
            _selectedAudioModel = _selectedModel;
        }
        if (Mode == "Image")
        {
            _selectedImageModel = _selectedModel;
        }
        if (Mode == "Video")
        {
            SynchronizeVideoModelGroup();
        }

        RaisePropertyChanged(nameof(SelectedModel));
        ApplyModelDefaults();
        RefreshWorkflowInputProjection();
        ScheduleParameterSelectionRefresh();
        _ = RefreshCostEstimateAsync();
    }

    /// <summary>
    /// Picks the video model group to show. The current group is kept if it contains the selected
    /// model. Otherwise the model's own group is used, and an unknown selection falls back to
    /// OmniHuman. The variant options are then reloaded for the chosen group.
    /// </summary>
    private void SynchronizeVideoModelGroup()
    {
        var model = VideoModelCatalog.FindByDisplayName(_selectedVideoModel) ?? VideoModelCatalog.Get(VideoModelId.ByteDanceOmniHuman);
        var current = VideoModelCatalog.FindGroupByDisplayName(_selectedVideoModelGroup);
        var group = current is not null && VideoModelCatalog.ForGroup(current.Id).Any(x => x.Id == model.Id)
            ? current
            : VideoModelCatalog.GetGroup(model.Group);
        _selectedVideoModelGroup = group.DisplayName;
        RefreshVideoVariantOptions(group.Id);
        RaisePropertyChanged(nameof(SelectedVideoModelGroup));
    }

    /// <summary>
    /// Variants depend on both the provider and the group, so they must be reloaded when either
    /// changes. Only their labels go into VideoVariantOptions, and `_videoVariants` keeps the full
    /// entries.
    /// </summary>
    private void RefreshVideoVariantOptions(VideoModelGroupId group)
    {
        _videoVariants = VideoVariantCatalog.ForGroup(CurrentProvider, group);
        ReplaceChoices(VideoVariantOptions, _videoVariants.Select(variant => variant.Label));
        RaisePropertyChanged(nameof(SelectedVideoVariant));
    }

    /// <summary>
    /// With the Kie provider, the Kie voice catalog is used for every model. Other providers use
    /// the fixed lists below, and a model that matches none of them gets an empty list.
    /// </summary>
    private IReadOnlyList<string> VoiceOptionsFor(AudioModelId model) => CurrentProvider == AIProvider.Kie
        ? KieAudioVoiceCatalog.Voices(model)
        : (IReadOnlyList<string>)(model switch
        {
            AudioModelId.Gemini38FlashTts or AudioModelId.Gemini38FlashLiteTts or AudioModelId.Gemini31FlashTts => AudioTtsCatalog.FalGeminiVoices,
            AudioModelId.MinimaxSpeech28Hd => new[] { "Wise_Woman", "Friendly_Person", "Inspirational_girl", "Deep_Voice_Man", "Calm_Woman", "Casual_Guy", "Lively_Girl", "Patient_Man", "Young_Knight", "Determined_Man", "Lovely_Girl", "Decent_Boy", "Imposing_Manner", "Elegant_Man", "Abbess", "Sweet_Girl_2", "Exuberant_Girl" },
            AudioModelId.ElevenV4 or AudioModelId.ElevenV4Turbo or AudioModelId.ElevenLabsV3 => new[] { "Rachel", "Aria", "Roger", "Sarah", "Laura", "Charlie", "George", "Callum", "River", "Liam", "Charlotte", "Alice", "Matilda", "Will", "Jessica", "Eric", "Chris", "Brian", "Daniel", "Lily", "Bill" },
            _ when Release262Audio.HeygenModels.Contains(model) => Release262Audio.HeygenVoices,
            _ => Array.Empty<string>()
        });

    /// <summary>
    /// Refills a collection from stored Ids. Repeated Ids are skipped by ordinal comparison. Each
    /// Id takes the first gallery item with that Id that has a local file and passes the predicate,
    /// and unmatched Ids are dropped. For example, ["a", "b", "a"] with "b" missing its file
    /// restores only "a".
    /// </summary>
    private void RestoreMediaCollection(
        ObservableCollection<GalleryItemViewModel> target,
        IEnumerable<string> ids,
        Func<GalleryItemViewModel, bool> predicate)
    {
        // Cleared first, so an Id list with no matches leaves the collection empty rather than
        // keeping old entries.
        target.Clear();
        foreach (var id in ids.Distinct(StringComparer.Ordinal))
        {
            if (GalleryItems.FirstOrDefault(item => item.Id == id && item.HasLocalFile && predicate(item)) is { } value)
            {
                target.Add(value);
            }
        }
    }
}
