/*
 * Holds the editor's input state for image, video and audio generation: the bound prompt, model,
 * media-slot and option properties, plus the localized labels and help texts that change with the
 * selected model and provider. Most setters follow one pattern: ignore blank or unchanged values,
 * store the value, raise the properties that depend on it, queue a save, and re-estimate the
 * price. The prompt has two entry points. EditorPrompt takes keystrokes and publishes them to
 * Prompt after a refresh timer fires or when the prompt turns blank or non-blank. Prompt applies
 * the value at once. Model selection records the choice for the current mode, applies that model's
 * defaults and then refreshes the dependent inputs.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using LibVLCSharp.Shared;
using TalnoVel.Windows.Models;
using TalnoVel.Windows.Services;
using SkiaSharp;

namespace TalnoVel.Windows.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Kie with Kling O3 Edit gets its own title before the switch runs; models without an entry
    /// fall back to the selected model's display name.
    /// </summary>
    public string VideoInputPanelTitle =>
        CurrentProvider == AIProvider.Kie && SelectedVideoModelId == VideoModelId.KlingO3Edit
            ? "Kling 3.0 Omni Edit"
            : SelectedVideoModelId switch
            {
                VideoModelId.KlingO3Edit => "Kling O3 Edit",
                VideoModelId.KlingO1Edit => "Kling O1 Edit",
                VideoModelId.GeminiOmniFlash => "Gemini Omni Flash Edit",
                VideoModelId.GrokImagineEdit => "Grok Imagine Edit",
                VideoModelId.WanVideoEdit => "Wan 2.7 Edit",
                _ => SelectedModel
            };
    public string VideoInputPanelSubtitle => Localized("Video to Video", "Видео в видео");
    public string VideoFramesHelpText => Localized(
        "Leave both empty for text-to-video, or add one/two frames for image-to-video and first/last-frame workflows.",
        "Оставьте оба поля пустыми для генерации видео по тексту или добавьте один/два кадра для генерации видео из фото.");
    public string KlingElementsHelpText => Localized(
        "Use @Element1, @Element2 in the prompt. Elements can be images or videos.",
        "Используйте @Element1, @Element2 в промпте. Элементы могут быть фото или видео.");
    /// <summary>
    /// Sync 3 has its own text; other lip-sync models choose between the audio-file and speech-text
    /// wording based on whether the audio slot is shown.
    /// </summary>
    public string LipSyncHelpText => SelectedVideoModelId == VideoModelId.SyncLipSyncV3
        ? Localized(
            "Sync 3 matches the lips in your video to the audio. The selected mode determines output duration.",
            "Sync 3 синхронизирует губы в видео с аудио. Выбранный режим определяет длительность результата.")
        : Localized(
        ShowsLipSyncAudioSlot
            ? "Use a 2–10 second source video and a 2–60 second audio file."
            : "Use a 2–60 second source video and enter the speech text above.",
        ShowsLipSyncAudioSlot
            ? "Нужно исходное видео 2–10 секунд и аудиофайл 2–60 секунд."
            : "Нужно исходное видео 2–60 секунд и текст речи выше.");
    public string VideoEditHelpText => Localized(
        "Edit an existing source video. Use Trim to send only the needed segment.",
        "Редактирует исходное видео. Используйте Trim, чтобы отправить только нужный фрагмент.");
    public string SeedanceEditHelpText
    {
        get
        {
            // Arms are tried in order, so the three KlingMotionControl arms rank
            // Atlas-with-source-video first, then the editing task, then the general text.
            // Seedance20 and Seedance30 are matched before the generic Seedance arm, which also
            // excludes SeedanceLegacy. The `<=` test compares the enum's underlying values, so
            // which providers it matches depends on the order AIProvider declares them.
            return SelectedVideoModelId switch
            {
                VideoModelId.Seedance20 => Localized(
                    "Add up to 12 references in total. Videos and audio: 2–15 seconds each, at most 15 seconds per media type. References take priority over start/end frames. Leave references empty to use text or frames.",
                    "Добавьте до 12 референсов суммарно. Видео и аудио: по 2–15 секунд, суммарно до 15 секунд каждого типа. Референсы имеют приоритет над начальным и конечным кадрами. Оставьте их пустыми для генерации по тексту или кадрам."),
                VideoModelId.Seedance30 => Localized(
                    "References are optional. Add up to 9 images, 3 videos, and 3 audio references, or leave them empty for text-to-video. Refer to them as Image 1, Video 1, and Audio 1 in the prompt.",
                    "Референсы необязательны. Добавьте до 9 фото, 3 видео и 3 аудио-референсов либо оставьте их пустыми для генерации по тексту. Обращайтесь к ним в промпте как Image 1, Video 1 и Audio 1."),
                VideoModelId.KlingO3Reference => Localized(
                    "Add reference media and address it in the prompt with @Image1 or @Video1.",
                    "Добавьте референсы и обращайтесь к ним в промпте через @Image1 или @Video1."),
                VideoModelId.KlingMotionControl when CurrentProvider == AIProvider.Atlas && HasSourceVideo => Localized(
                    $"Add a source video plus up to 30 image and 10 audio references. Use {MultiReferencePromptToken("Image", 1)} and {MultiReferencePromptToken("Audio", 1)} in the prompt; additional video references are not supported by this endpoint.",
                    $"Добавьте исходное видео, до 30 фото- и 10 аудио-референсов. Используйте {MultiReferencePromptToken("Image", 1)} и {MultiReferencePromptToken("Audio", 1)} в промпте; дополнительные видео-референсы этот endpoint не поддерживает."),
                VideoModelId.KlingMotionControl when CurrentProvider <= AIProvider.Kie && SeedanceTask == "editing" => Localized(
                    "Edit uses the selected source segment. Auto is a technical API parameter; the chosen duration is prepared before upload.",
                    "Edit обрабатывает выбранный фрагмент исходника. Длина подготавливается до отправки; Auto — технический параметр API."),
                VideoModelId.KlingMotionControl => Localized(
                    $"Add up to 30 images, 10 videos, and 10 audio references. Use {MultiReferencePromptToken("Image", 1)}, {MultiReferencePromptToken("Video", 1)}, and {MultiReferencePromptToken("Audio", 1)} in the prompt; Source Video is used for edit or extension.",
                    $"Добавьте до 30 фото, 10 видео и 10 аудио-референсов. Используйте {MultiReferencePromptToken("Image", 1)}, {MultiReferencePromptToken("Video", 1)} и {MultiReferencePromptToken("Audio", 1)} в промпте; исходное видео используется для редактирования или продолжения."),
                VideoModelId.KlingVoiceControl => Localized(
                    "References are optional. Add audio and refer to it as " + MultiReferencePromptToken("Audio", 1) + ". To use references, leave Start / End Frame empty; add images in Image Refs instead.",
                    "Референсы необязательны. Добавьте аудио и обратитесь к нему как " + MultiReferencePromptToken("Audio", 1) + ". Для референсов оставьте первый и последний кадры пустыми; фото добавьте в «Фото-референсы»."),
                VideoModelId m when VideoGenerationRequestFactory.IsSeedance(m) && m != VideoModelId.SeedanceLegacy => Localized(
                    "References are optional in Text / Images mode. Audio needs an image or video reference. Use @Audio1 in the prompt. Reference media cannot be combined with Start / End Frame.",
                    "В режиме «Текст / фото» референсы необязательны. Для аудио добавьте фото- или видео-референс. Используйте @Audio1 в промпте. Референсы нельзя сочетать с первым и последним кадрами."),
                _ => Localized(
                    "Source Video is optional. Use @Image1 to animate a character/image, or add @Video1 when editing from video.",
                    "Исходное видео необязательно. Используйте @Image1, чтобы анимировать персонажа/фото, или добавьте @Video1 для редактирования видео.")
            };
        }
    }

    /// <summary>
    /// The source video is one of several slots; this property mirrors the active one.
    /// </summary>
    public GalleryItemViewModel? SourceVideoItem
    {
        get => _sourceVideoItem;
        private set
        {
            // The slot is written before the equality check, so it is updated even when the value
            // is unchanged. The write is skipped while workflow inputs are being projected into
            // these properties, so projecting does not overwrite the stored slots.
            if (!_isProjectingWorkflowInputs)
                _videoSourceSlots[_activeVideoSourceSlot] = value;
            if (SetProperty(ref _sourceVideoItem, value))
            {
                RaisePropertyChanged(nameof(HasSourceVideo));
                RaisePropertyChanged(nameof(ShowsDepthMap));
                RaisePropertyChanged(nameof(IsSourceVideoEmpty));
                // Dependent flags, duration choices and the price are refreshed only when the item
                // actually changed.
                RaiseDurationSelectorProperties();
                RefreshCostEstimateAsync();
            }
        }
    }

    public GalleryItemViewModel? SourceAudioItem
    {
        get => _sourceAudioItem;
        private set
        {
            // Same slot write-back as the source video, for the active audio slot.
            if (!_isProjectingWorkflowInputs)
                _audioSourceSlots[_activeAudioSourceSlot] = value;
            if (SetProperty(ref _sourceAudioItem, value))
            {
                RaisePropertyChanged(nameof(HasSourceAudio));
                RaisePropertyChanged(nameof(IsSourceAudioEmpty));
                RefreshCostEstimateAsync();
            }
        }
    }

    public GalleryItemViewModel? VideoStartFrameItem
    {
        get => _videoStartFrameItem;
        private set
        {
            // The start frame is stored in the image slot array; the end frame below has no slot
            // write-back.
            if (!_isProjectingWorkflowInputs)
                _imageSourceSlots[_activeImageSourceSlot] = value;
            if (SetProperty(ref _videoStartFrameItem, value))
            {
                RaisePropertyChanged(nameof(HasVideoStartFrame));
                RaisePropertyChanged(nameof(IsVideoStartFrameEmpty));
                QueueSave();
                RefreshCostEstimateAsync();
            }
        }
    }

    public GalleryItemViewModel? VideoEndFrameItem
    {
        get => _videoEndFrameItem;
        private set
        {
            if (SetProperty(ref _videoEndFrameItem, value))
            {
                RaisePropertyChanged(nameof(HasVideoEndFrame));
                RaisePropertyChanged(nameof(IsVideoEndFrameEmpty));
                // With Kie and Kling O3 Pro, the available video options depend on whether an end
                // frame is set, so they are rebuilt here.
                if (CurrentProvider == AIProvider.Kie && SelectedVideoModelId == VideoModelId.KlingO3Pro)
                    RefreshDynamicVideoOptions();
                QueueSave();
                RefreshCostEstimateAsync();
            }
        }
    }

    public bool VideoMultiShotEnabled
    {
        get => _videoMultiShotEnabled;
        set
        {
            if (!SetProperty(ref _videoMultiShotEnabled, value)) return;
            // The box chooses the shot mode that the request, duration and price follow: off is a
            // single shot; on lets Kling plan the scenes (Auto) where the provider offers it.
            if (!value) SelectedKlingShotMode = "Single shot";
            else if (SelectedKlingShotMode == "Single shot") SelectedKlingShotMode = StoryboardModeChoices.Any(choice => choice.Value == "Auto") ? "Auto" : "Manual";
            QueueSave();
        }
    }

    public string PromptLabel => IsAudioMode
        ? Localized("Text", "Текст")
        : Localized("Prompt", "Промпт");

    public string VideoAudioOptionLabel => UsesSourceVideo
        ? Localized("Keep audio", "Сохранить аудио")
        : Localized("Native audio", "Нативное аудио");

    public string EditorPrompt
    {
        get => _prompt;
        set
        {
            // Keystroke entry point. Input is cleaned first, and a null value becomes an empty
            // string.
            var input = Services.PromptReferenceRepair.Clean(value ?? "");
            if (_prompt == input) return;
            // Publishing happens immediately only when the prompt switches between blank and
            // non-blank. Any other edit restarts the refresh timer, so fast typing publishes once
            // after the timer fires.
            var publishNow = string.IsNullOrWhiteSpace(_prompt) != string.IsNullOrWhiteSpace(input);
            // _prompt is stored here without raising Prompt; Prompt listeners hear of it only when
            // PublishEditorInput runs.
            _prompt = input; RememberModePrompt(); QueueSave();
            // When cleaning altered the text, raising the change makes the editor show the cleaned
            // version.
            if (input != value) RaisePropertyChanged(nameof(EditorPrompt));
            _editorPromptRefresh.Stop();
            // Calling Stop before Start resets the timer's interval on each keystroke.
            if (!publishNow) _editorPromptRefresh.Start();
            else
            {
                PublishEditorInput();
                // A request that needs a prompt can be priced once there is one.
                if (!PriceDependsOnPrompt) _ = RefreshCostEstimateAsync();
            }
        }
    }

    /// <summary>
    /// Runs from EditorPrompt or when the refresh timer fires. It announces the stored prompt and
    /// queues any prompt-based price.
    /// </summary>
    private void PublishEditorInput()
    {
        // Stopping the timer keeps a pending tick from publishing the same text again.
        _editorPromptRefresh.Stop();
        // The flag is set only while the Prompt change is raised, so handlers can tell that the
        // change came from the editor. The finally block clears it even if a handler throws.
        _publishingEditorInput = true;
        try { RaisePropertyChanged(nameof(Prompt)); }
        finally { _publishingEditorInput = false; }
        if (IsAudioMode) RaisePropertyChanged(nameof(AudioStudioCharacterCountText));
        if (PriceDependsOnPrompt) QueuePromptCostEstimate();
    }

    /// <summary>
    /// Direct entry point. It applies the value and raises Prompt at once, with no timer.
    /// </summary>
    public string Prompt
    {
        get => _prompt;
        set
        {
            value = Services.PromptReferenceRepair.Clean(value ?? "");
            if (_prompt == value) return;
            // Direct assignment takes over from any edit still waiting on the timer.
            _editorPromptRefresh.Stop();
            // True only when text replaces text. Going from empty to "a" or from "a" to empty
            // leaves it false, and the finally block always clears it.
            _editingPrompt = _prompt.Length > 0 && value.Length > 0;
            var wasBlank = string.IsNullOrWhiteSpace(_prompt);
            try
            {
                SetProperty(ref _prompt, value);
                RememberModePrompt();
                if (IsAudioMode) RaisePropertyChanged(nameof(AudioStudioCharacterCountText));
                // Re-estimating on every prompt change is done only for models whose price depends
                // on the prompt; the others are priced again when a prompt appears or goes.
                if (PriceDependsOnPrompt)
                    QueuePromptCostEstimate();
                else if (wasBlank != string.IsNullOrWhiteSpace(value))
                    _ = RefreshCostEstimateAsync();
                QueueSave();
            }
            finally { _editingPrompt = false; }
        }
    }

    public string SelectedModel
    {
        get => _selectedModel;
        set
        {
            // The previous image model is captured before _selectedModel changes, because the
            // transition normalization further down needs both the old and the new model.
            var previousImage = IsImageMode ? ImageModelCatalog.FindByDisplayName(_selectedModel) : null;
            // Blank names are ignored. Nothing below runs unless the name actually changes.
            if (!string.IsNullOrWhiteSpace(value) && SetProperty(ref _selectedModel, value))
            {
                // Each mode remembers its own model, so switching modes can restore it.
                switch (Mode)
                {
                    case "Image": _selectedImageModel = value; break;
                    case "Video":
                        _selectedVideoModel = value;
                        if (SelectedVideoModelId is { } videoModel && ViduQ4Contract.IsVidu(videoModel))
                        {
                            // Picking a Vidu model turns native audio on for Q4 Transition or
                            // under Kie, and off otherwise. VideoNoSpeak follows the same value.
                            NativeAudio = videoModel == VideoModelId.ViduQ4Transition || CurrentProvider == AIProvider.Kie;
                            VideoNoSpeak = NativeAudio;
                        }
                        SynchronizeVideoModelGroup();
                        break;
                    case "Audio": _selectedAudioModel = value; RaiseAudioModelProperties(); break;
                }
                // Defaults are applied before the workflow inputs are projected and before the
                // image transition is normalized, so both work against the new model's defaults.
                ApplyModelDefaults();
                RefreshWorkflowInputProjection();
                if (IsImageMode && ImageModelCatalog.FindByDisplayName(value) is { } image)
                    NormalizeImageModelTransition(previousImage, image);
                RaisePropertyChanged(nameof(UsesSourceVideo));
                RaisePropertyChanged(nameof(VideoAudioOptionLabel));
                RaisePropertyChanged(nameof(IsFluxInpaint));
                RaisePropertyChanged(nameof(CanEditInpaintMask));
                RaiseVideoInputProperties();
                QueueSave();
                RefreshCostEstimateAsync();
            }
        }
    }

    public string SelectedVideoModelGroup
    {
        get => _selectedVideoModelGroup;
        set
        {
            // Blank or unchanged group names are ignored. An unknown group or a group with no
            // supported variant returns after the group name has already been stored.
            if (string.IsNullOrWhiteSpace(value) || !SetProperty(ref _selectedVideoModelGroup, value)) return;
            var group = VideoModelCatalog.FindGroupByDisplayName(value);
            if (group is null) return;
            RefreshVideoVariantOptions(group.Id);
            var current = VideoModelCatalog.FindByDisplayName(_selectedVideoModel);
            // Only variants the current provider supports are considered.
            var availableVariants = VideoModelCatalog.ForGroup(group.Id)
                .Where(x => ProviderModelCatalog.Supports(CurrentProvider, x.Id))
                .ToArray();
            // The current model is kept if it is a supported variant of this group. Otherwise the
            // group's default is used if supported, else the first supported variant. For example,
            // a model from another group is never in this list, so the group default wins.
            var variant = current is not null && availableVariants.Any(x => x.Id == current.Id)
                ? current
                : (availableVariants.FirstOrDefault(x => x.Id == group.DefaultModel) ?? availableVariants.FirstOrDefault());
            if (variant is null) return;
            SelectedModel = variant.DisplayName;
            QueueSave();
        }
    }

    public string SelectedAudioStudioModel
    {
        get => _selectedAudioModel;
        set
        {
            // Unlike the other setters, this one compares names ordinally and returns early on a
            // match.
            if (string.IsNullOrWhiteSpace(value) || string.Equals(_selectedAudioModel, value, StringComparison.Ordinal)) return;
            _selectedAudioModel = value;
            // In Audio mode the shared selection is written to the field directly, without going
            // through the SelectedModel setter, so that setter's default and projection steps do
            // not run and SelectedModel is raised by hand.
            if (Mode == "Audio") { _selectedModel = value; RaisePropertyChanged(nameof(SelectedModel)); }
            ApplyAudioModelDefaults(value);
            RaiseAudioModelProperties(); QueueSave();
            // The price depends on the audio model only when Audio mode is active.
            if (Mode == "Audio") RefreshCostEstimateAsync();
        }
    }

    /// <summary>
    /// This is null when the display name is not in the catalog, and then every capability check
    /// below is false.
    /// </summary>
    private AudioModelId? SelectedAudioModelId => AudioModelCatalog.FindByDisplayName(_selectedAudioModel)?.Id;
    public bool AudioSupportsStyleInstructions => SelectedAudioModelId is AudioModelId.Gemini31FlashTts or AudioModelId.Gemini38FlashTts or AudioModelId.Gemini38FlashLiteTts;
    /// <summary>
    /// Temperature is available on Gemini 3.1 with any provider. Gemini 3.8 gets it only on Kie.
    /// </summary>
    public bool AudioSupportsTemperature => SelectedAudioModelId == AudioModelId.Gemini31FlashTts || (CurrentProvider == AIProvider.Kie && SelectedAudioModelId is AudioModelId.Gemini38FlashTts or AudioModelId.Gemini38FlashLiteTts);
    public bool AudioSupportsEmotion => SelectedAudioModelId == AudioModelId.MinimaxSpeech28Hd;
    /// <summary>
    /// Speed is offered for MiniMax Speech 2.8 HD and ElevenLabs v3 on every provider except Kie.
    /// </summary>
    public bool AudioSupportsSpeed => CurrentProvider != AIProvider.Kie && SelectedAudioModelId is AudioModelId.MinimaxSpeech28Hd or AudioModelId.ElevenLabsV3;
    public bool AudioSupportsPitch => SelectedAudioModelId == AudioModelId.MinimaxSpeech28Hd;
    public bool AudioSupportsStability => SelectedAudioModelId is AudioModelId.ElevenV4 or AudioModelId.ElevenV4Turbo or AudioModelId.ElevenLabsV3;
    public bool HasVoiceTags => VoiceTags.Count > 0;
    public bool HasNoVoiceTags => VoiceTags.Count == 0;

    public string AudioStudioCharacterCountText
    {
        get
        {
            var input = IsAudioStudioOpen ? AudioStudioDraft : Prompt;
            // Counts text elements rather than UTF-16 chars, so an emoji stored as a surrogate
            // pair counts as 1. The studio draft is counted while the studio is open.
            var count = new StringInfo(input).LengthInTextElements;
            return Localized($"{count} characters", $"{count} символов");
        }
    }

    public string AspectRatio
    {
        get => _aspectRatio;
        // In image mode, a new ratio makes the selected image model re-check its dependent
        // choices.
        set { if (string.IsNullOrWhiteSpace(value)) return; if (SetProperty(ref _aspectRatio, value)) { if (IsImageMode && ImageModelCatalog.FindByDisplayName(SelectedModel) is { } image) ApplyImageModelChoices(image); QueueSave(); RefreshCostEstimateAsync(); } }
    }
    public string Resolution
    {
        get => _resolution;
        // Some video options depend on resolution, so they are rebuilt before saving and pricing.
        set { if (string.IsNullOrWhiteSpace(value)) return; if (SetProperty(ref _resolution, value)) { RefreshDynamicVideoOptions(); QueueSave(); RefreshCostEstimateAsync(); } }
    }
    public string OutputFormat
    {
        get => _outputFormat;
        set { if (string.IsNullOrWhiteSpace(value)) return; if (SetProperty(ref _outputFormat, value)) { QueueSave(); RefreshCostEstimateAsync(); } }
    }
    public int ImageCount
    {
        get => _imageCount;
        // Grok Image Agent allows 2–100 and NanoBanana2 allows 1–4. For any other model the
        // minimum is the value clamped to 1–4, so the result equals that clamp. Traced: Grok with
        // 1 gives 2, and with 150 gives 100; NanoBanana2 with 0 gives 1; another model with 7
        // gives a minimum of 4, which clamps to 4.
        set { var modelMinimum = ImageModelCatalog.FindByDisplayName(SelectedModel)?.Id == ImageModelId.GrokImageAgent ? 2 : ImageModelCatalog.FindByDisplayName(SelectedModel)?.Id == ImageModelId.NanoBanana2 ? 1 : Math.Clamp(value, 1, 4); var count = Math.Clamp(value, modelMinimum, ImageModelCatalog.FindByDisplayName(SelectedModel)?.Id == ImageModelId.GrokImageAgent ? 100 : 4); if (SetProperty(ref _imageCount, count)) { QueueSave(); RefreshCostEstimateAsync(); } }
    }
    /// <summary>
    /// Zero and negative durations are ignored.
    /// </summary>
    public int VideoDuration { get => _videoDuration; set { if (value > 0 && SetProperty(ref _videoDuration, value)) { QueueSave(); RefreshCostEstimateAsync(); } } }
    public string VideoCamera
    {
        get => _videoCamera;
        set
        {
            if (string.IsNullOrWhiteSpace(value)) return;
            if (SetProperty(ref _videoCamera, value))
            {
                // Speed is enabled only when the camera is not "Default", so the flag is refreshed
                // here.
                RaisePropertyChanged(nameof(IsVideoSpeedEnabled));
                QueueSave();
            }
        }
    }
    public string VideoSpeed { get => _videoSpeed; set { if (!string.IsNullOrWhiteSpace(value) && SetProperty(ref _videoSpeed, value)) QueueSave(); } }
    public string MotionCharacterOrientation
    {
        get => _motionCharacterOrientation;
        // Values outside the option list, compared case-sensitively, are stored as "Video".
        set { if (string.IsNullOrWhiteSpace(value)) return; var normalized = MotionCharacterOrientationOptions.Contains(value, StringComparer.Ordinal) ? value : "Video"; if (SetProperty(ref _motionCharacterOrientation, normalized)) { QueueSave(); RefreshCostEstimateAsync(); } }
    }
    public bool MotionKeepOriginalSound
    {
        get => _motionKeepOriginalSound;
        set { if (SetProperty(ref _motionKeepOriginalSound, value)) { QueueSave(); RefreshCostEstimateAsync(); } }
    }
    public bool IsVideoSpeedEnabled => !string.Equals(VideoCamera, "Default", StringComparison.Ordinal);
    public bool VideoSupportsNativeAudio => VideoModelCatalog.FindByDisplayName(SelectedModel) is { } video && ProviderModelCatalog.WithProviderOptions(CurrentProvider, video).SupportsNativeAudio;
    public bool NativeAudio
    {
        // While audio is locked, the getter reports true whatever was stored, and the setter
        // rejects false.
        get => IsVideoAudioLocked || _nativeAudio;
        set
        {
            if (IsVideoAudioLocked && !value) return;
            if (SetProperty(ref _nativeAudio, value))
            {
                // VideoNoSpeak follows native audio. The check avoids setting it again when it
                // already matches.
                if (VideoNoSpeak != value)
                    VideoNoSpeak = value;

                RaisePropertyChanged(nameof(VideoAudioModeLabel));
                QueueSave();
                RefreshCostEstimateAsync();
            }
        }
    }
    public string AudioVoice { get => _audioVoice; set { if (!string.IsNullOrWhiteSpace(value) && SetProperty(ref _audioVoice, value)) { QueueSave(); if (Mode == "Audio") RefreshCostEstimateAsync(); } } }
    public string AudioLanguage { get => _audioLanguage; set { if (!string.IsNullOrWhiteSpace(value) && SetProperty(ref _audioLanguage, value)) { QueueSave(); if (Mode == "Audio") RefreshCostEstimateAsync(); } } }
    public string AudioStyleInstructions { get => _audioStyleInstructions; set { if (SetProperty(ref _audioStyleInstructions, value)) { QueueSave(); if (Mode == "Audio") RefreshCostEstimateAsync(); } } }
    public string AudioEmotion { get => _audioEmotion; set { if (!string.IsNullOrWhiteSpace(value) && SetProperty(ref _audioEmotion, value)) { QueueSave(); if (Mode == "Audio") RefreshCostEstimateAsync(); } } }
    /// <summary>
    /// Out-of-range values are clamped (speed 0.5–2.0, pitch −12 to 12, temperature 0–2) rather
    /// than rejected. As with the other audio settings, a change is re-priced only in Audio mode.
    /// </summary>
    public double AudioSpeed { get => _audioSpeed; set { if (SetProperty(ref _audioSpeed, Math.Clamp(value, 0.5, 2.0))) { QueueSave(); if (Mode == "Audio") RefreshCostEstimateAsync(); } } }
    public int AudioPitch { get => _audioPitch; set { if (SetProperty(ref _audioPitch, Math.Clamp(value, -12, 12))) { QueueSave(); if (Mode == "Audio") RefreshCostEstimateAsync(); } } }
    /// <summary>
    /// Under Kie, stability is snapped to the nearest value KieRequestEncoder allows instead of
    /// being clamped to 0–1.
    /// </summary>
    public double AudioStability { get => _audioStability; set { if (SetProperty(ref _audioStability, CurrentProvider == AIProvider.Kie ? KieRequestEncoder.NearestStability(value) : Math.Clamp(value, 0.0, 1.0))) { QueueSave(); if (Mode == "Audio") RefreshCostEstimateAsync(); } } }
    public double AudioTemperature { get => _audioTemperature; set { if (SetProperty(ref _audioTemperature, Math.Clamp(value, 0.0, 2.0))) { QueueSave(); if (Mode == "Audio") RefreshCostEstimateAsync(); } } }

    public GalleryItemViewModel? SelectedGalleryItem
    {
        get => _selectedGalleryItem;
        private set => SetProperty(ref _selectedGalleryItem, value);
    }
    /// <summary>
    /// Returns the first reference image, or null when there are none.
    /// </summary>
    public GalleryItemViewModel? ReferenceImage => ReferenceImages.FirstOrDefault();
    public string GalleryFilter
    {
        get => _galleryFilter;
        // Refiltering happens before the filter flags are raised, so bound views see the filtered
        // items and the matching flag together.
        private set { if (!SetProperty(ref _galleryFilter, value)) return; RefreshGalleryFilter(); RaiseGalleryFilterProperties(); QueueSave(); }
    }

    /// <summary>
    /// The filter is compared as a plain case-sensitive string, so only these exact lowercase
    /// values light a flag.
    /// </summary>
    public bool IsAllGalleryFilter => GalleryFilter == "all";
    public bool IsImageGalleryFilter => GalleryFilter == "image";
    public bool IsVideoGalleryFilter => GalleryFilter == "video";
    public bool IsAudioGalleryFilter => GalleryFilter == "audio";
    public bool IsFavoriteGalleryFilter => GalleryFilter == "favorite";

    public string GalleryLayout
    {
        get => _galleryLayout;
        private set
        {
            // Unchanged layouts return early, so the two layout flags are raised and saved only on
            // a real change.
            if (!SetProperty(ref _galleryLayout, value)) return;
            RaisePropertyChanged(nameof(IsFeaturedGalleryLayout));
            RaisePropertyChanged(nameof(IsGridGalleryLayout));
            QueueSave();
        }
    }
}
