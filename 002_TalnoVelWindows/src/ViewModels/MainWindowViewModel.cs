/*
 * Holds the bindable state of the main window's view model: read-only properties derive panel
 * visibility, editor sizes and localized labels from the current mode, provider and selected
 * model. The creation-mode, version and vocal-gender setters accept only values in their option
 * collections, and the text setters turn null into an empty string. When one of these setters
 * changes a value, it queues a save and asks for a new cost estimate. The remaining fields keep
 * the window's state for the other members of the class, and the static tables map voice
 * identifiers to Russian display names and to genders.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using LicenseManager = TalnoVel.Windows.Services.LicenseManager;
using System.Globalization;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using TalnoVel.Windows.Models;
using TalnoVel.Windows.Services;
using System.Text.Json;
using Avalonia.Input.Platform;
using Avalonia.Media.Imaging;
using Avalonia.Threading;

namespace TalnoVel.Windows.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// True only in audio mode when none of the voice-clone, music or sound-effects sub-modes is
    /// active. It is the audio sub-mode that remains when the other three are off.
    /// </summary>
    public bool IsTextToSpeechMode => IsAudioMode && !IsVoiceCloneMode && !IsMusicMode && !IsSoundEffectsMode;
    /// <summary>
    /// Lists six avatar model ids. The `is ... or ...` pattern binds tighter than `&amp;&amp;`, so
    /// the whole list is tested against the selected id, and outside video mode the result is false
    /// even when one of these ids is still selected.
    /// </summary>
    public bool ShowsKlingAvatarPanel => IsVideoMode && SelectedVideoModelId is VideoModelId.KlingAvatarStandard or VideoModelId.KlingAvatarPro or VideoModelId.KlingAI4Avatar
        or VideoModelId.KlingOmniAvatar or VideoModelId.KlingV26Avatar or VideoModelId.KlingV26ProAvatar;
    /// <summary>
    /// The `is { } modelId` pattern rejects a null selection and unwraps the value, so `IsSeedance`
    /// always receives a real model id.
    /// </summary>
    public bool ShowsSeedanceAdvancedPanel => IsVideoMode && SelectedVideoModelId is { } modelId
        && VideoGenerationRequestFactory.IsSeedance(modelId);
    /// <summary>
    /// Only one of the six avatar models gets the lip-sync text slot, so this slot can be hidden
    /// while the avatar panel is shown.
    /// </summary>
    public bool ShowsLipSyncTextSlot => IsVideoMode && SelectedVideoModelId == VideoModelId.KlingAI4Avatar;
    /// <summary>
    /// Both conditions must hold: the same model selected under any other provider hides the
    /// prompt-expansion option.
    /// </summary>
    public bool ShowsH3PromptExpansion => IsVideoMode && CurrentProvider == AIProvider.Fal
        && SelectedVideoModelId == VideoModelId.KlingV3Max;
    /// <summary>
    /// Limited to the Fal provider and three models. Switching provider hides it even if the model
    /// id stays selected.
    /// </summary>
    public bool ShowsVeoPromptRepair => IsVideoMode && CurrentProvider == AIProvider.Fal && SelectedVideoModelId is
        VideoModelId.Veo31Fast or VideoModelId.Veo31Lite or VideoModelId.WanV27Pro;
    /// <summary>
    /// A catalog spec, when present, decides alone through its "seed" parameter, and the
    /// hand-written fallback is skipped. Without a spec, `IsWan3` shows the seed in any mode.
    /// Otherwise video mode is required, together with either a Kie omni model or one of five
    /// listed Fal models. For example, Fal with `KlingV3Max` and no catalog spec shows the seed.
    /// </summary>
    public bool ShowsVideoSeed => CatalogVideo is { } spec
        ? spec.Has("seed")
        : IsWan3 || (IsVideoMode && ((CurrentProvider == AIProvider.Kie && SelectedVideoModelId is { } kieModelId && Release262Video.IsKieOmni(kieModelId))
            || (CurrentProvider == AIProvider.Fal && SelectedVideoModelId is VideoModelId.WanV27Pro
                or VideoModelId.Veo31Fast or VideoModelId.Veo31Lite or VideoModelId.Veo31FastLastFrame
                or VideoModelId.KlingV3Max)));
    /// <summary>
    /// True for every creation mode except "Description", so both "Own lyrics" and "Instrumental"
    /// count as custom.
    /// </summary>
    public bool IsSunoCustomMode => IsSunoSong && SelectedSunoCreationMode != "Description";
    /// <summary>
    /// Only "Own lyrics" qualifies. This flag also gives the prompt editor its taller fixed heights
    /// in `PromptEditorHeight`.
    /// </summary>
    public bool IsSunoCustomLyricsMode => IsSunoSong && SelectedSunoCreationMode == "Own lyrics";
    /// <summary>
    /// With no catalog spec, `CatalogVideo?.Mode` is null, which is not "upscale", so a missing
    /// spec does not hide the editor. The editor is hidden for upscale, speech-to-speech, image
    /// enhance and persona work, and for an instrumental song.
    /// </summary>
    public bool ShowsPromptEditorPanel => CatalogVideo?.Mode != "upscale" && !IsSpeechToSpeechMode
        && !IsTopazImageEnhance && !IsSunoPersona
        && (!IsSunoSong || SelectedSunoCreationMode != "Instrumental");
    /// <summary>
    /// The range narrows to 0.7 only when the selected display name resolves to
    /// `ElevenMultilingualV2`. An unknown name gives a null id, which does not match, so the
    /// minimum falls back to 0.5.
    /// </summary>
    public double AudioSpeedMinimum => AudioModelCatalog.FindByDisplayName(SelectedAudioStudioModel)?.Id == AudioModelId.ElevenMultilingualV2 ? 0.7 : 0.5;
    /// <summary>
    /// Uses the same lookup as the minimum, so the two bounds switch together: 0.7–1.2 for that
    /// model and 0.5–2 for every other model.
    /// </summary>
    public double AudioSpeedMaximum => AudioModelCatalog.FindByDisplayName(SelectedAudioStudioModel)?.Id == AudioModelId.ElevenMultilingualV2 ? 1.2 : 2;
    /// <summary>
    /// Expanded returns NaN, which Avalonia treats as automatic height, so the editor grows with
    /// its content. Otherwise the lyrics check comes first. In the modern design, audio mode with
    /// own lyrics gets 190, not 76, plain audio gets 76 and other modes get 82. In the classic
    /// design the heights are 220 and 96.
    /// </summary>
    public double PromptEditorHeight => IsPromptEditorExpanded
        ? double.NaN
        : IsModernInterface
            ? IsSunoCustomLyricsMode ? 190 : IsAudioMode ? 76 : 82
            : IsSunoCustomLyricsMode ? 220 : 96;
    /// <summary>
    /// Counts text elements rather than UTF-16 code units, so an emoji stored as a surrogate pair
    /// counts as one character. A `StringInfo` is built for each language string.
    /// </summary>
    public string PromptCharacterCountText => Localized(
        $"{new StringInfo(Prompt).LengthInTextElements} characters",
        $"{new StringInfo(Prompt).LengthInTextElements} символов");
    /// <summary>
    /// The checks run in order: speech-to-speech, then image, then video, then the generic label. A
    /// missing source duration shows as 0, and the "0.##" format drops trailing zeros, so 12.5
    /// prints "12.5" and 3 prints "3". Image enhance always reports one image, whatever
    /// `ImageCount` holds.
    /// </summary>
    public string GenerationCostScopeText => IsSpeechToSpeechMode
        ? Localized($"{_speechSourceDuration ?? 0:0.##} s · source recording", $"{_speechSourceDuration ?? 0:0.##} с · исходная запись")
        : IsImageMode
            ? Localized($"For {(IsTopazImageEnhance ? 1 : ImageCount)} image(s)", $"За {(IsTopazImageEnhance ? 1 : ImageCount)} фото")
            : IsVideoMode
                ? Localized("Per video", "За одно видео")
                : Localized("Per generation", "За одну генерацию");
    /// <summary>
    /// The options are copied from `Release262Audio.CreationModes` when the instance is created,
    /// and `SelectedSunoCreationMode` accepts only values found in this collection.
    /// </summary>
    public ObservableCollection<string> SunoCreationModeOptions { get; } = new(Release262Audio.CreationModes);
    /// <summary>
    /// Has no initializer. The `SunoModelVersion` setter tests membership here, so a version is
    /// accepted only once it appears in this collection.
    /// </summary>
    public ObservableCollection<string> SunoModelVersionOptions { get; }
    /// <summary>
    /// Three fixed choices. The `SunoVocalGender` setter rejects any other string, and the match is
    /// case-sensitive, so "male" is refused.
    /// </summary>
    public ObservableCollection<string> SunoVocalGenderOptions { get; } = ["Any", "Male", "Female"];
    public ObservableCollection<SunoLyricsCandidate> LyricsCandidates { get; } = [];
    /// <summary>
    /// Any mode other than the two named ones, including "Description", gets the default
    /// description text.
    /// </summary>
    public string SunoCreationDescription => SelectedSunoCreationMode switch
    {
        "Own lyrics" => Localized("Paste your lyrics or generate a structured draft, then set the title and musical style.",
            "Вставьте свой текст или создайте структуру, затем укажите название и музыкальный стиль."),
        "Instrumental" => Localized("Set the title and style; Suno creates a track without vocals.",
            "Укажите название и стиль: Suno создаст трек без вокала."),
        _ => Localized("Describe the song in up to 3000 characters; Suno writes the lyrics and arrangement.",
            "Опишите песню до 3000 символов: Suno сам напишет текст и аранжировку.")
    };
    /// <summary>
    /// Every setter in this group writes only when `SetProperty` reports a change, and only then
    /// queues a save and refreshes the cost estimate. Assigning the current value again triggers
    /// neither.
    /// </summary>
    public bool VoiceCloneNoiseReduction { get => _voiceCloneNoiseReduction; set { if (SetProperty(ref _voiceCloneNoiseReduction, value)) { QueueSave(); RefreshCostEstimateAsync(); } } }
    /// <summary>
    /// Null is turned into "" before comparison, so assigning null to an empty field counts as no
    /// change and nothing is saved.
    /// </summary>
    public string VoiceCloneReferenceText { get => _voiceCloneReferenceText; set { if (SetProperty(ref _voiceCloneReferenceText, value ?? "")) { QueueSave(); RefreshCostEstimateAsync(); } } }
    /// <summary>
    /// The membership test runs before `SetProperty`, so an unknown mode leaves the field unchanged
    /// and raises no error. On a real change, the derived audio properties are raised before the
    /// save, so the editor visibility and description follow the new mode.
    /// </summary>
    public string SelectedSunoCreationMode { get => _sunoCreationMode; set { if (SunoCreationModeOptions.Contains(value) && SetProperty(ref _sunoCreationMode, value)) { RaiseAudioFeatureDerivedProperties(); QueueSave(); RefreshCostEstimateAsync(); } } }
    /// <summary>
    /// Uses the same membership rule as the creation mode, here against `SunoModelVersionOptions`.
    /// </summary>
    public string SunoModelVersion { get => _sunoModelVersion; set { if (SunoModelVersionOptions.Contains(value) && SetProperty(ref _sunoModelVersion, value)) { QueueSave(); RefreshCostEstimateAsync(); } } }
    public string SunoVocalGender { get => _sunoVocalGender; set { if (SunoVocalGenderOptions.Contains(value) && SetProperty(ref _sunoVocalGender, value)) { QueueSave(); RefreshCostEstimateAsync(); } } }
    public string SunoTitle { get => _sunoTitle; set { if (SetProperty(ref _sunoTitle, value ?? "")) { QueueSave(); RefreshCostEstimateAsync(); } } }
    public string SunoStyle { get => _sunoStyle; set { if (SetProperty(ref _sunoStyle, value ?? "")) { QueueSave(); RefreshCostEstimateAsync(); } } }
    public string SunoNegativeTags { get => _sunoNegativeTags; set { if (SetProperty(ref _sunoNegativeTags, value ?? "")) { QueueSave(); RefreshCostEstimateAsync(); } } }
    /// <summary>
    /// The value passes through `UnitInterval` before comparison, so both change detection and the
    /// stored value use the normalized number, not the raw input.
    /// </summary>
    public double SunoStyleWeight { get => _sunoStyleWeight; set { if (SetProperty(ref _sunoStyleWeight, UnitInterval(value))) { QueueSave(); RefreshCostEstimateAsync(); } } }
    public double SunoWeirdnessConstraint { get => _sunoWeirdnessConstraint; set { if (SetProperty(ref _sunoWeirdnessConstraint, UnitInterval(value))) { QueueSave(); RefreshCostEstimateAsync(); } } }
    /// <summary>
    /// Backing fields for the properties above. `_sunoAudioWeight` has no property among the ones
    /// shown.
    /// </summary>
    bool _voiceCloneNoiseReduction;
    string _voiceCloneReferenceText;
    string _sunoCreationMode;
    string _sunoModelVersion;
    string _sunoVocalGender;
    string _sunoTitle;
    string _sunoStyle;
    string _sunoNegativeTags;
    double _sunoStyleWeight;
    double _sunoWeirdnessConstraint;
    double _sunoAudioWeight;
    bool _isLyricsGeneratorOpen;
    bool _isGeneratingLyrics;
    string _lyricsGenerationPrompt;
    string _lyricsGenerationStatus;
    string _lyricsGenerationError;
    private LyricsJobState? _pendingLyricsJob;
    private CancellationTokenSource? _lyricsCancellation;

    /// <summary>
    /// Uses the default ordinal comparer, so keys that differ only in letter case are separate
    /// entries. The field is not readonly, so the whole dictionary can be replaced.
    /// </summary>
    Dictionary<string, string> _audioVoiceSelections = [];
    /// <summary>
    /// The reference is readonly, so anything bound to this collection keeps seeing the same
    /// instance while its items change.
    /// </summary>
    readonly ObservableCollection<string> _videoDurationSelectorOptions = [];
    bool _refreshingVideoDurationSelector = false;
    bool _durationSelectionNotificationPending;
    bool _wasKlingEditWithSource;
    /// <summary>
    /// Each view model instance creates its own billing cache, which no other instance shares.
    /// </summary>
    readonly ProviderBillingCache _billingCache = new();
    long _balanceRefreshRevision;
    CancellationTokenSource? _postGenerationBalanceRefresh;
    bool _providerExecutionShuttingDown;


    string _billingUsername = "";
    string _billingError = "";
    bool _isRefreshingBilling;
    readonly List<BridgeFrame> _bridgeFrames = [];

    /// <summary>
    /// The ordinal comparer makes mode names case-sensitive: "image" is supported, "Image" is not.
    /// </summary>
    static readonly HashSet<string> SupportedModes = new(StringComparer.Ordinal) { "image", "video", "audio" };
    /// <summary>
    /// Reads the "TalnoVel.AppearanceRelease" assembly metadata with an exact, case-sensitive key
    /// match. If the attribute is absent, the built-in default is used. It is read once per process
    /// because the field is static.
    /// </summary>
    static readonly string CurrentAppearanceRelease = typeof(MainWindowViewModel).Assembly
        .GetCustomAttributes(inherit: false)
        .OfType<AssemblyMetadataAttribute>()
        .FirstOrDefault(attribute => string.Equals(
            attribute.Key,
            "TalnoVel.AppearanceRelease",
            StringComparison.Ordinal))
        ?.Value ?? "2026.08";
    /// <summary>
    /// These service fields are readonly and have no initializer, so they can be assigned only
    /// during construction.
    /// </summary>
    readonly IAppStateStore _stateStore;
    readonly IMediaLibrary _mediaLibrary;
    readonly IImageGenerationService _imageGenerationService;
    readonly IMediaGenerationService _mediaGenerationService;
    readonly IFalApiClient _falClient;
    readonly IFalPricingService _pricingService;
    /// <summary>
    /// The alias at the top selects the services `LicenseManager`, because `System.ComponentModel`,
    /// which is also imported, declares a type with the same name.
    /// </summary>
    readonly LicenseManager _licenseManager;
    readonly ISecretStore _secretStore;
    readonly IDesktopIntegration _desktopIntegration;
    readonly VlcPlaybackController _playback;
    readonly VlcPlaybackController _soundPlayback;
    readonly IMediaTrimService _mediaTrimService;
    readonly IGlobalHotkeyService _globalHotkeyService;
    readonly IBifrostBridgeClient _bifrostBridgeClient;
    readonly IBridgeInbox _bridgeInbox;
    readonly Action<string> _applyTheme;
    readonly Action<string> _applyLanguage;
    readonly IGenerationStorageProvider _generationStorageProvider;
    readonly string _managedMediaPath;
    readonly RelayCommand _generateCommand;
    /// <summary>
    /// Avalonia's `DispatcherTimer` raises `Tick` on the UI dispatcher, so handlers of these timers
    /// run on the same thread as the bound properties.
    /// </summary>
    readonly DispatcherTimer _generationProgressTimer;
    readonly DispatcherTimer _licenseRefreshTimer;
    bool _refreshingLicense;
    CancellationTokenSource? _saveDebounce;
    CancellationTokenSource? _playbackLoadCancellation;
    CancellationTokenSource? _bridgePollingCancellation;
    string _mode;
    /// <summary>
    /// Starts as an empty string rather than null. The per-mode prompts and lip-sync text below
    /// start the same way.
    /// </summary>
    string _prompt = "";
    string _selectedModel;
    string _selectedImageModel;
    string _selectedVideoModel;
    string _selectedAudioModel;
    string _theme;
    string _language;
    string _galleryFilter;
    string _galleryLayout;
    string _selectedVideoModelGroup;
    string _aspectRatio;
    string _resolution;
    string _outputFormat;
    int _imageCount;
    int _videoDuration;
    bool _nativeAudio;
    string _videoCamera;
    string _videoSpeed;
    string _motionCharacterOrientation;
    bool _motionKeepOriginalSound;
    string _audioVoice;
    string _audioLanguage;
    string _audioStyleInstructions;
    string _audioEmotion;
    double _audioSpeed;
    int _audioPitch;
    double _audioStability;
    double _audioTemperature;
    string? _balanceText;
    double? _lastBalanceValue;
    string? _lastBalanceCurrency;
    GenerationCostEstimate? _currentEstimate;
    string _estimatedCostText;
    string? _unitPriceText;
    string? _currentEndpointText;
    bool _isSettingsOpen;
    bool _isExpensesOpen;
    bool _isAudioStudioOpen;
    bool _isPromptLibraryOpen;
    bool _isTrimEditorOpen;
    bool _isTrimExporting;
    double _trimStartSeconds;
    double _trimEndSeconds;
    double _trimDurationSeconds;
    double _trimProgress;
    string _trimStatusText;
    GalleryItemViewModel? _trimItem;
    string _trimSourcePath;
    string _promptTemplateName;
    string _licenseStatusText;
    string _falApiKeyInput;
    string _licenseKeyInput;
    string _secretOperationText;
    string _hotkeyStatusText;
    string _selectedSettingsPane;
    bool _masterModeEnabled;
    bool _rawPromptEnabled;
    bool _diagnosticsEnabled;
    bool _customCurrencyEnabled;
    string _customCurrencyCode = "";
    string _customCurrencySymbol = "";
    double _customCurrencyRate;
    bool _customCurrencyBalanceInUsd;
    string? _premiereFramesPath;
    string? _sendSoundPath;
    string? _completeSoundPath;
    string? _errorSoundPath;
    string _premiereProcessStatus;
    string _davinciProcessStatus;
    BifrostHotkeyBinding _bifrostImageToImageHotkey;
    BifrostHotkeyBinding _bifrostImageToVideoHotkey;
    BifrostHotkeyBinding _bifrostVideoToVideoHotkey;
    string _defaultEditingApplication;
    GalleryItemViewModel? _sourceVideoItem;
    GalleryItemViewModel? _sourceAudioItem;
    GalleryItemViewModel? _videoStartFrameItem;
    GalleryItemViewModel? _videoEndFrameItem;
    bool _videoMultiShotEnabled;
    string? _inpaintMaskPath;
    bool _isMaskEditorOpen;
    bool _hasStoredFalApiKey;
    bool _hasStoredLicenseKey;
    bool _isSecretOperationPending;

    GalleryItemViewModel? _selectedGalleryItem;
    string _activityText = "";
    bool _isInitialized;
    readonly DispatcherTimer _editorPromptRefresh;
    bool _publishingEditorInput;
    bool _kieCreditsInCustomCurrency;
    string _imagePrompt = "";
    string _videoPrompt = "";
    string _audioPrompt = "";
    string _lipSyncText = "";
    /// <summary>
    /// The three slot dictionaries are built once by the `VideoMediaSlots` factories. Being
    /// readonly, they are never replaced, only changed in place.
    /// </summary>
    readonly Dictionary<string, GalleryItemViewModel> _videoSourceSlots = VideoMediaSlots.CreateSlots();
    readonly Dictionary<string, GalleryItemViewModel> _audioSourceSlots = VideoMediaSlots.CreateAudioSlots();
    readonly Dictionary<string, GalleryItemViewModel> _imageSourceSlots = VideoMediaSlots.CreateImageSlots();
    readonly List<GalleryItemViewModel> _klingImageReferences = [];
    readonly List<GalleryItemViewModel> _multiImageReferences = [];
    string _activeVideoSourceSlot;
    string _activeAudioSourceSlot;
    string _activeImageSourceSlot;
    bool _activeMultiReferences;
    bool _isProjectingWorkflowInputs;
    IFalUsageService _expenseService;
    UsageReport? _expenseReport;
    /// <summary>
    /// The expense period starts as "custom", and no start or end day is set yet.
    /// </summary>
    string _expensePeriod = "custom";
    string _expenseError;
    DateTimeOffset? _expenseSelectedDay;
    DateTimeOffset? _expenseCustomStart;
    DateTimeOffset? _expenseCustomEnd;
    bool _isRefreshingExpenses;
    long _expenseRevision;
    CancellationTokenSource? _expenseCancellation;
    bool _expenseUsesExactFal;
    bool _seedanceFaceGridEnabled;
    /// <summary>
    /// Defaults for the face-grid overlay: opacity 0.1, style "graphite" and an empty error text.
    /// The overlay itself starts disabled.
    /// </summary>
    double _seedanceFaceGridOpacity = 0.1;
    string _seedanceFaceGridStyle = "graphite";
    string _seedanceFaceGridError = "";
    byte[]? _seedanceFaceGridPng;
    bool _pixverseMultiClip;
    string _pixverseThinking;
    string _catalogReasoning;
    string _catalogExtension;
    string _catalogFrameIndices;
    VlcPlaybackController? _fullscreenPlayback;
    GalleryItemViewModel? _fullscreenItem;
    CancellationTokenSource? _fullscreenCancellation;
    bool _isCopyingGalleryInput;
    bool _isGalleryDetailsOpen;
    bool _isFullscreenOpen;
    GalleryItemViewModel? _galleryDetailsItem;
    string _videoAvailabilityConfiguration = "";
    VideoGenerationOptions? _videoAvailabilityOptions;
    bool _generationAvailabilityQueued;
    readonly DispatcherTimer _typingValidation;
    bool _editingPrompt;
    bool _notifyingValidation;
    string _displayedValidation;
    bool _identityRealismLockEnabled;
    string _promptEnhancerSystemPrompt;
    MediaInputTarget _activeMediaInputTarget = MediaInputTarget.Picker;
    Kling4Draft _kling4;
    readonly Dictionary<string, Kling4Asset> _kling4Trim = [];
    readonly Dictionary<string, GalleryItemViewModel> _selectionProjectionOwners = [];
    /// <summary>
    /// Built once per process through reflection over the public properties. Each property whose
    /// name contains an underscore is grouped under the part before its first underscore. For
    /// example, properties named `Slot_A` and `Slot_B` would produce the key "Slot" with both
    /// names. A property with no underscore is left out.
    /// </summary>
    static readonly Dictionary<string, string[]> SelectionProjectionNames = typeof(MainWindowViewModel).GetProperties()
        .Where(property => property.Name.Contains('_')).GroupBy(property => property.Name[..property.Name.IndexOf('_')])
        .ToDictionary(group => group.Key, group => group.Select(property => property.Name).ToArray());
    /// <summary>
    /// Interface and camera defaults. The lens and focal-length presets both start at "40mm", in
    /// line with the default camera preset text.
    /// </summary>
    string _interfaceDesign = "New";
    double _uiScale;
    string _cameraPreset = "Photo Sony FX6 + Sigma Cine EF 40mm";
    string _lensPreset = "40mm";
    string _focalLengthPreset = "40mm";
    string _depthOfFieldPreset = "Natural";
    bool _isCameraBuilderOpen;
    string _cameraDraftCamera;
    string _cameraDraftLens;
    string _cameraDraftFocal;
    string _cameraDraftDepth;
    string _audioStudioDraft;
    string _audioStudioStyleDraft;
    bool _videoNoSpeak;
    string _imageQuality;
    bool _fixturePresentationSubscribed;
    bool _fixturePresentationRefreshPending;
    LicenseActivation? _licenseActivation;
    bool _videoFramesExpanded;
    PreviewAudioWorkspaceViewModel? _previewAudio;
    bool _preparingShortReferences;
    bool _previewSeedanceDraftEnabled;
    string _previewPriceBreakdown = "";
    string _previewPriceComparison = "";
    KieTariff? _currentTariff;
    /// <summary>
    /// Static, so every instance shares one client. Requests through it give up after 10 seconds.
    /// </summary>
    static readonly HttpClient ProductHttpClient = new() { Timeout = TimeSpan.FromSeconds(10) };
    /// <summary>
    /// Also static, but has no explicit timeout, so HttpClient's default of 100 seconds applies.
    /// </summary>
    static readonly HttpClient UpdateHttpClient = new();
    readonly WindowsUpdateClient _releaseClient;
    readonly DiagnosticsClient _diagnosticsClient;
    /// <summary>
    /// Created with the instance and never replaced, so cancelling it affects every operation that
    /// took its token.
    /// </summary>
    readonly CancellationTokenSource _productServicesCancellation = new();
    WindowsRelease? _availableRelease;
    WindowsRelease? _latestRelease;
    string _preparedUpdateInstaller = "";
    string _releaseError = "";
    bool _hasCheckedRelease;
    bool _isCheckingRelease;
    bool _isDownloadingUpdate;
    bool _isInstallingUpdate;
    bool _updateShutdownPending;
    double _updateDownloadProgress;
    Func<WindowsRelease, string, Task>? _installUpdate;
    System.Windows.Input.ICommand? _checkUpdatesCommand;
    System.Windows.Input.ICommand? _downloadUpdateCommand;
    System.Windows.Input.ICommand? _installUpdateCommand;
    string _lastInstallError = "";
    string _preparedUpdateVersion = "";
    PromptEnhancementService? _promptEnhancementService;
    bool _isPromptReviewOpen;
    bool _isImprovingPrompt;
    string _improvedPrompt = "";
    string _originalImprovementPrompt = "";
    string _improvementFingerprint = "";
    string _promptReviewMode = "";
    string _promptReviewCostText = "";
    string _promptReviewContextText = "";
    string _promptReviewWarning = "";
    bool _isPromptEditorExpanded;
    readonly CapturedStateSaveQueue _capturedStateSaves;
    CancellationTokenSource? _promptCostDebounce;
    System.Windows.Input.ICommand? _toggleExpandedPromptCommand;
    System.Windows.Input.ICommand? _closeExpandedPromptCommand;
    bool _parameterSelectionRefreshQueued;

    /// <summary>
    /// A null naming policy keeps property names exactly as declared in C#, and `WriteIndented`
    /// writes the JSON across several lines.
    /// </summary>
    static readonly JsonSerializerOptions GenerationJsonOptions = new()
    {
        PropertyNamingPolicy = null,
        WriteIndented = true
    };

    /// <summary>
    /// Uses the default string comparer, which is ordinal and case-sensitive, the same behaviour
    /// `_generationSessions` asks for explicitly.
    /// </summary>
    readonly Dictionary<string, CancellationTokenSource> _generationCancellation = new();
    readonly Dictionary<string, IProviderGenerationRouter> _generationSessions = new(StringComparer.Ordinal);
    long _estimateRevision;
    string _currentEstimateConfiguration = "";
    string _seedanceTask = "";
    string _videoSeed = "";
    string _videoPromptExpansion;
    string _videoBitrateMode = "";
    string _videoNegativePrompt = "";
    string _lipSyncVoiceId = "";
    string _lipSyncVoiceLanguage = "";
    bool _automaticVideoDuration;
    bool _videoAutoFix;
    bool _keepSourceAudio;
    bool _veoReferencesMode;
    IReadOnlyList<VideoVariantDefinition> _videoVariants = [];
    double _lipSyncVoiceSpeed = 1;
    bool _referenceAudioPitchEnabled;
    int _referenceAudioPitchCents;
    bool _isProviderRecoveryStarting;
    AIProvider _provider = AIProvider.Fal;
    string _providerApiKeyInput = "";
    string _audioGenerationMode = "";
    IProviderGenerationRouter _providerRouter;
    double _effectSeconds = 5;
    bool _effectLoop;

    /// <summary>
    /// `RunContinuationsAsynchronously` keeps code awaiting this task from running inline on the
    /// thread that completes it.
    /// </summary>
    readonly TaskCompletionSource _recentInitialization =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Case-insensitive keys: two keys that differ only in letter case map to a single entry, and
    /// this also holds for `_favoriteReferenceItems`.
    /// </summary>
    readonly Dictionary<string, GalleryItemViewModel> _recentDiscoveredItems = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, GalleryItemViewModel> _favoriteReferenceItems = new(StringComparer.OrdinalIgnoreCase);
    string _referenceMigrationWarning = "";
    SpeechGenerationOptions _speech262 = new();
    string _heygenReferencePath = "";
    bool _hasSeenWelcome = true;
    bool _isWelcomeOpen;
    bool _isLicenseActive;
    bool _isOfflineFixture;
    bool _forceLicenseFixtureVisibility;
    bool _isSavePromptOpen;
    bool _showFinalCompiledPrompt = true;
    bool _isAddingPrompt;
    string _savedPromptDraftName = "";
    string _savedPromptDraftText = "";
    string _promptLibrarySearch = "";
    /// <summary>
    /// The recording service is created with the view model and cannot be replaced, since the field
    /// is readonly.
    /// </summary>
    readonly WindowsVoiceRecordingService _speechRecorder = new();
    GalleryItemViewModel? _speechSourceItem;
    GalleryItemViewModel? _speechCleanedItem;
    string _speechCleanedIdentity = "";
    double? _speechSourceDuration;
    bool _speechCleanupEnabled;
    bool _isSpeechCleaning;
    double _speechCleanupStrength = 0.65;
    double _speechMeter;
    string _speechStatus = "";
    /// <summary>
    /// Shows zero hours, minutes and seconds in this format before any recording has started.
    /// </summary>
    string _speechRecordingTime = "00:00:00";
    string _speechDeviceId = "";
    RecordingInputDevice? _selectedSpeechDevice;
    string _lastRecordedSpeechPath = "";
    bool _isRecordingTransition;
    int _recordingImports;
    readonly Dictionary<string, SpeechCleanupJobState> _speechCleanupJobs = [];
    bool _isStoryboardOpen;
    string _klingShotMode = "";
    StoryboardShotViewModel? _selectedStoryboardShot;
    bool _storyboardShotPromptActive;
    bool _refreshingStoryboardPresentation;
    readonly Dictionary<StoryboardShotViewModel, StoryboardShotCardViewModel> _storyboardCards = [];
    /// <summary>
    /// `Enumerable.Range(3, 12)` yields the twelve values 3 through 14.
    /// </summary>
    static readonly int[] StoryboardFalDurations = Enumerable.Range(3, 12).ToArray();
    /// <summary>
    /// Only two fixed durations, 5 and 10, in contrast to the continuous range above.
    /// </summary>
    static readonly int[] StoryboardKieDurations = [5, 10];
    /// <summary>
    /// `Enumerable.Range(15, 31)` yields the 31 values 15 through 45.
    /// </summary>
    static readonly int[] StoryboardOutputDurations = Enumerable.Range(15, 31).ToArray();

    string _sunoOperation = "";
    string _sunoPersonaModel = "";
    string _sunoSoundKey = "";
    string _sunoSoundTempo = "";
    string _sunoSimpleLyrics = "";
    /// <summary>
    /// Defaults of 20 for duration and 60 for variety.
    /// </summary>
    int _sunoDuration = 20;
    int _sunoVariety = 60;
    bool _sunoSoundLoop;
    bool _sunoGrabLyrics;
    bool _isCreatingSunoPersona;
    bool _sunoPersonaSubmissionUncertain;
    string _sunoPersonaName = "";
    string _sunoPersonaDescription = "";
    SunoPersona? _selectedSunoPersona;
    SunoSourceChoice? _sunoPersonaSource;
    SunoPersonaRequest? _pendingSunoPersonaRequest;
    FalQueueSubmission? _pendingSunoPersonaSubmission;
    bool _isAccentuatingSunoLyrics;
    bool _isSunoLyricsStressReviewOpen;
    string _sunoLyricsStressPreview = "";
    string _sunoLyricsStressOriginal = "";
    string _sunoLyricsStressFingerprint = "";
    string _sunoLyricsStressProvider = "";
    string _sunoLyricsStressCost = "";
    string _sunoLyricsStressUnresolved = "";
    /// <summary>
    /// The duration mode starts as "cut_off".
    /// </summary>
    string _sync3DurationMode = "cut_off";
    /// <summary>
    /// Not readonly, so the whole favorites map can be swapped. It uses the default case-sensitive
    /// comparer.
    /// </summary>
    Dictionary<string, string[]> _favoriteAudioVoices = [];
    bool _refreshingFavoriteVoices;
    /// <summary>
    /// Keys keep the provider's exact spelling, including spaces, parentheses and full-width
    /// brackets. The case-insensitive comparer lets lookups ignore letter case only.
    /// </summary>
    static readonly Dictionary<string, string> MiniMaxVoiceRussianNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ["English_expressive_narrator"] = "Английский выразительный диктор",
        ["English_radiant_girl"] = "Английская лучезарная девушка",
        ["English_Explorer"] = "Исследователь",
        ["English_Steadiman"] = "Уверенный мужчина",
        ["English_MaturePartner"] = "Зрелый собеседник",
        ["Cantonese_PlayfulMan"] = "Кантонский задорный мужчина",
        ["Cantonese_ProfessionalHost（M)"] = "Кантонский профессиональный ведущий",
        ["Cantonese_GentleLady"] = "Кантонская заботливая девушка",
        ["Cantonese_ProfessionalHost（F)"] = "Кантонская профессиональная ведущая",
        ["Arrogant_Miss"] = "Высокомерная леди",
        ["Robot_Armor"] = "Механический броневик",
        ["Deep_Voice_Man"] = "Мужчина с низким голосом",
        ["Imposing_Manner"] = "Властная манера",
        ["Chinese (Mandarin)_Lyrical_Voice"] = "Лирический мандаринский голос",
        ["Chinese (Mandarin)_Southern_Young_Man"] = "Молодой южный мандаринец",
        ["Chinese (Mandarin)_Wise_Women"] = "Мудрая женщина",
        ["Chinese (Mandarin)_Gentleman"] = "Обаятельный джентльмен",
        ["Santa_Claus"] = "Санта Клаус",
        ["Korean_SweetGirl"] = "Корейская сладкая девушка",
        ["Korean_CheerfulBoyfriend"] = "Корейский веселый бойфренд",
        ["Korean_OlderBoy"] = "Корейский взрослый мальчишка",
        ["Korean_PlayboyCharmer"] = "Корейский плейбой",
        ["Spanish_SereneWoman"] = "Спокойная испанка",
        ["Spanish_StressedGentleman"] = "Испанский напряженный джентльмен",
        ["Spanish_MaturePartner"] = "Испанский зрелый партнер",
        ["Spanish_CaptivatingStoryteller"] = "Испанский завораживающий рассказчик",
        ["Spanish_Narrator"] = "Испанский закадровый диктор",
        ["Japanese_Whisper_Belle"] = "Японская прекрасная шёпот",
        ["Japanese_GracefulMaiden"] = "Японская грациозная девушка",
        ["Japanese_IntellectualSenior"] = "Японский интеллигентный старшеклассник",
        ["Japanese_DecisivePrincess"] = "Японская решительная принцесса",
        ["Japanese_LoyalKnight"] = "Японский верный рыцарь",
        ["Japanese_DominantMan"] = "Японский властный мужчина",
        ["Japanese_SeriousCommander"] = "Японский серьёзный командир",
        ["Japanese_ColdQueen"] = "Японская холодная королева",
        ["Japanese_DependableWoman"] = "Японская надёжная женщина",
        ["Japanese_GentleButler"] = "Японский кроткий дворецкий",
        ["Japanese_KindLady"] = "Японская приветливая леди",
        ["Japanese_CalmLady"] = "Японская спокойная леди",
        ["Japanese_OptimisticYouth"] = "Японский жизнерадостный юноша",
        ["Japanese_GenerousIzakayaOwner"] = "Японский щедрый хозяин заведения",
        ["Japanese_Whisper_Belle"] = "Японская невеста шёпота",
        ["Portuguese_SentimentalLady"] = "Португальская сентиментальная леди",
        ["Portuguese_CharmingLady"] = "Португальская очаровательная леди",
        ["Portuguese_FascinatingBoy"] = "Португальский восхитительный паренёк",
        ["Portuguese_Soulful_Man"] = "Португальский душевный мужчина",
        ["Portuguese_LovelyLady"] = "Португальская очаровательная леди",
        ["Portuguese_RomanticDarling"] = "Португальский романтичный дарлинг",
        ["Portuguese_InspiringLady"] = "Португальская вдохновляющая леди",
        ["Portuguese_CharmingPrince"] = "Португальский очаровательный принц",
        ["Portuguese_ConfidentWoman"] = "Португальская уверенная женщина",
        ["Portuguese_CaptivatingStoryteller"] = "Португальский завораживающий рассказчик",
        ["Portuguese_ObliviousTeen"] = "Португальский ни о чем не подозревающий подросток",
        ["Portuguese_Upbeat_Woman"] = "Португальская оптимистичная женщина",
        ["Portuguese_SereneWoman"] = "Португальская безмятежная женщина",
        ["French_KindLady"] = "Французская приветливая леди",
        ["French_Male_Speech_New"] = "Французский мужской голос",
        ["French_FemaleAnchor"] = "Французская женщина-ведущая",
        ["French_CasualMan"] = "Французский непринужденный мужчина",
        ["French_MovieLeadFemale"] = "Французская звезда фильма (женщина)",
        ["French_FemaleAnchorBold"] = "Французская дерзкая ведущая",
        ["French_Male_Speech_New_2"] = "Второй французский мужской голос",
        ["French_CasualMan_2"] = "Второй французский непринужденный мужчина",
        ["French_MovieLead"] = "Французская звезда фильма",
        ["Indonesian_SweetGirl"] = "Индонезийская сладкая девушка",
        ["Indonesian_CheerfulBoyfriend"] = "Индонезийский веселый бойфренд",
        ["Indonesian_OlderBoy"] = "Индонезийский взрослый мальчишка",
        ["Indonesian_PlayboyCharmer"] = "Индонезийский плейбой",
        ["Indonesian_SweetGirl_2"] = "Индонезийская сладкая девушка",
        ["Indonesian_CheerfulBoyfriend_2"] = "Индонезийский веселый бойфренд",
        ["Indonesian_OlderBoy_2"] = "Индонезийский взрослый мальчишка",
        ["Indonesian_PlayboyCharmer_2"] = "Индонезийский плейбой",
        ["Indonesian_CaptivatingStoryteller"] = "Индонезийский завораживающий рассказчик",
        ["Korean_SassyGirl"] = "Корейская дерзкая девушка",
        ["Korean_ChildhoodFriendGirl（childhood_friend_girl)"] = "Корейская подруга детства",
        ["Korean_ComfortingLady"] = "Корейская утешительная леди",
        ["Korean_ChildhoodFriendGirl（childhood_friend_girl_2)"] = "Корейская подруга детства 2",
        ["Korean_magnetic_voiced_male"] = "Корейский мужчина с магнетическим голосом",
        ["Vietnamese_KindlyMan"] = "Вьетнамский добрый мужчина",
        ["English_Lucky_Robot"] = "Английский удачливый робот",
        ["English_Insightful_Speaker"] = "Английский вдумчивый докладчик",
        ["English_Trustworthy_Man"] = "Английский заслуживающий доверия мужчина",
        ["English_Graceful_Lady"] = "Английская грациозная леди",
        ["English_Aussie_Bloke"] = "Австралийский малый",
        ["English_Diligent_Man"] = "Английский трудолюбивый мужчина",
        ["English_reservedyoungman"] = "Английский сдержанный молодой человек",
        ["Finnish_male_1"] = "Финский вежливый мужчина",
        ["Finnish_male_3"] = "Финский усталый мужчина",
        ["Finnish_male_4"] = "Финский спокойный мужчина",
        ["Finnish_secretary_female_1"] = "Финский мудрец",
        ["Finnish_secretary_male_1"] = "Финский переговорщик",
        ["catalan_male_1"] = "Каталанский разъяренный мужчина",
        ["catalan_female_1"] = "Каталанская спокойная женщина",
        ["catalan_female_2"] = "Другая каталанская спокойная женщина",
        ["catalan_male_2"] = "Каталанский пылкий мужчина",
        ["hindi_male_1"] = "Хинди авторитетный мужчина",
        ["hindi_female_1"] = "Хинди репортёрша",
        ["hindi_female_3"] = "Хинди спокойная женщина",
        ["hindi_male_2"] = "Хинди деловой мужчина",
        ["hindi_female_2"] = "Хинди информативный диктор",
        ["Greek_male_1a_v1"] = "Греческий искренний мужчина",
        ["Greek_male_2a_v1"] = "Греческий информативный мужчина",
        ["Arabic_calm_man"] = "Арабский спокойный мужчина",
        ["Arabic_roaring_man"] = "Арабский ревевший мужчина",
        ["Arabic_brunette_girl"] = "Арабская шатенка",
        ["Arabic_joyful_woman"] = "Арабский радостная женщина",
        ["Polish_male_1_v1"] = "Польский спокойный мужчина",
        ["Polish_male_2_v1"] = "Польский страстный мужчина",
        ["Polish_female_1_v1"] = "Польская деловая женщина",
        ["Polish_female_3_v1"] = "Польская спокойная женщина",
        ["czech_male_1_v1"] = "Чешский мужчина-актер озвучивания",
        ["czech_female_2_v1"] = "Чешская повествовательница",
        ["czech_male_4_v1"] = "Чешский утомлённый мужчина",
        ["czech_female_5_v7"] = "Чешская спокойная женщина",
        ["czech_male_9_v6"] = "Чешский целенаправленный мужчина"
    };
    /// <summary>
    /// Keys are all lowercase, and parentheses and spaces are folded into underscores. For example,
    /// "Chinese (Mandarin)_Lyrical_Voice" from the table above appears here as
    /// "chinese_mandarin_lyrical_voice". The default comparer is case-sensitive, so a lookup must
    /// already be in this form. The first twenty keys are short names that are not in the Russian
    /// table, and every value is either "male" or "female".
    /// </summary>
    static readonly Dictionary<string, string> AudioVoiceGenders = new()
    {
        ["aria"] = "female", ["roger"] = "male", ["sarah"] = "female", ["laura"] = "female", ["charlie"] = "male", ["george"] = "male", ["callum"] = "male", ["river"] = "male", ["liam"] = "male", ["charlotte"] = "female", ["alice"] = "female", ["matilda"] = "female", ["will"] = "male", ["jessica"] = "female", ["eric"] = "male", ["chris"] = "male", ["brian"] = "male", ["daniel"] = "male", ["lily"] = "female", ["bill"] = "male",
        ["english_expressive_narrator"] = "male", ["english_radiant_girl"] = "female", ["english_explorer"] = "male", ["english_steadiman"] = "male", ["english_maturepartner"] = "male",
        ["arrogant_miss"] = "female", ["robot_armor"] = "male", ["deep_voice_man"] = "male", ["imposing_manner"] = "male",
        ["chinese_mandarin_lyrical_voice"] = "female", ["chinese_mandarin_southern_young_man"] = "male", ["chinese_mandarin_wise_women"] = "female", ["chinese_mandarin_gentleman"] = "male", ["santa_claus"] = "male",
        ["korean_sweetgirl"] = "female", ["korean_cheerfulboyfriend"] = "male", ["korean_olderboy"] = "male", ["korean_playboycharmer"] = "male",
        ["spanish_serenewoman"] = "female", ["spanish_stressedgentleman"] = "male", ["spanish_maturepartner"] = "male", ["spanish_captivatingstoryteller"] = "male", ["spanish_narrator"] = "male",
        ["japanese_whisper_belle"] = "female", ["japanese_gracefulmaiden"] = "female", ["japanese_intellectualsenior"] = "male", ["japanese_decisiveprincess"] = "female", ["japanese_loyalknight"] = "male", ["japanese_dominantman"] = "male", ["japanese_seriouscommander"] = "male", ["japanese_coldqueen"] = "female", ["japanese_dependablewoman"] = "female", ["japanese_gentlebutler"] = "male", ["japanese_kindlady"] = "female", ["japanese_calmlady"] = "female", ["japanese_optimisticyouth"] = "male", ["japanese_generousizakayaowner"] = "male",
        ["portuguese_sentimentallady"] = "female", ["portuguese_charminglady"] = "female", ["portuguese_fascinatingboy"] = "male", ["portuguese_soulful_man"] = "male", ["portuguese_lovelylady"] = "female", ["portuguese_romanticdarling"] = "male", ["portuguese_inspiringlady"] = "female", ["portuguese_charmingprince"] = "male", ["portuguese_confidentwoman"] = "female", ["portuguese_captivatingstoryteller"] = "male", ["portuguese_obliviousteen"] = "male", ["portuguese_upbeat_woman"] = "female", ["portuguese_serenewoman"] = "female",
        ["french_kindlady"] = "female", ["french_male_speech_new"] = "male", ["french_femaleanchor"] = "female", ["french_casualman"] = "male", ["french_movieleadfemale"] = "female", ["french_femaleanchorbold"] = "female", ["french_male_speech_new_2"] = "male", ["french_casualman_2"] = "male", ["french_movielead"] = "male",
        ["indonesian_sweetgirl"] = "female", ["indonesian_cheerfulboyfriend"] = "male", ["indonesian_olderboy"] = "male", ["indonesian_playboycharmer"] = "male", ["indonesian_sweetgirl_2"] = "female", ["indonesian_cheerfulboyfriend_2"] = "male", ["indonesian_olderboy_2"] = "male", ["indonesian_playboycharmer_2"] = "male", ["indonesian_captivatingstoryteller"] = "male",
        ["korean_sassygirl"] = "female", ["korean_childhoodfriendgirl_childhood_friend_girl"] = "female", ["korean_comfortinglady"] = "female", ["korean_childhoodfriendgirl_childhood_friend_girl_2"] = "female", ["korean_magnetic_voiced_male"] = "male",
        ["vietnamese_kindlyman"] = "male", ["english_lucky_robot"] = "male", ["english_insightful_speaker"] = "male", ["english_trustworthy_man"] = "male", ["english_graceful_lady"] = "female", ["english_aussie_bloke"] = "male", ["english_diligent_man"] = "male", ["english_reservedyoungman"] = "male",
        ["finnish_male_1"] = "male", ["finnish_male_3"] = "male", ["finnish_male_4"] = "male", ["finnish_secretary_female_1"] = "female", ["finnish_secretary_male_1"] = "male",
        ["catalan_male_1"] = "male", ["catalan_female_1"] = "female", ["catalan_female_2"] = "female", ["catalan_male_2"] = "male",
        ["hindi_male_1"] = "male", ["hindi_female_1"] = "female", ["hindi_female_3"] = "female", ["hindi_male_2"] = "male", ["hindi_female_2"] = "female",
        ["greek_male_1a_v1"] = "male", ["greek_male_2a_v1"] = "male",
        ["arabic_calm_man"] = "male", ["arabic_roaring_man"] = "male", ["arabic_brunette_girl"] = "female", ["arabic_joyful_woman"] = "female",
        ["polish_male_1_v1"] = "male", ["polish_male_2_v1"] = "male", ["polish_female_1_v1"] = "female", ["polish_female_3_v1"] = "female",
        ["czech_male_1_v1"] = "male", ["czech_female_2_v1"] = "female", ["czech_male_4_v1"] = "male", ["czech_female_5_v7"] = "female", ["czech_male_9_v6"] = "male"
    };
    TtsVoicePreviewService? _voicePreviewService;
    VlcPlaybackController? _voicePreviewPlayback;
    CancellationTokenSource? _voicePreviewCancellation;
    bool _isPreviewingTtsVoice;
    string? _ttsVoicePreviewStateText;
    string _wanDocumentURL = "https://docs.example/wan";
    string _wanWebURL = "https://ai.studio";
    bool _wanThinking;
    bool _wanPromptExpansion;
    WindowStateSession? _windowSession;
    /// <summary>
    /// Not readonly: a fresh registry is created with the instance, and the field can later be
    /// given a different one.
    /// </summary>
    WorkspaceTaskRegistry _workspaceTasks = new();
    bool _isApplyingWorkspaceState;
    bool _workspaceRefreshQueued;
    bool _workspaceShutdown;
    bool _workspaceWindowClosing;
    bool _isWorkspaceInitializing;
    int _providerInvocations;
    /// <summary>
    /// Readonly and created with the instance, so the same source stays in place for the whole
    /// lifetime of this view model.
    /// </summary>
    readonly CancellationTokenSource _workspaceInitialization = new();

}
