/*
 * Builds the main window's view model in one pass. It stores the injected services, gives each
 * backing field a starting value, fills the option lists the views bind to, and wires each command
 * to a handler. Most scalar state is written to private backing fields instead of through
 * properties, so property setter logic does not run while the object is still incomplete. Timers
 * and cancellation sources are only created here. The Initialize calls and the global hotkey
 * subscription come last, after everything else has been assigned.
 */
using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using TalnoVel.Windows.Models;
using TalnoVel.Windows.Services;
using TalnoVel.Windows.Views;
using System.Buffers;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace TalnoVel.Windows.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Every dependency arrives through this constructor. Two separate VlcPlaybackController
    /// instances are taken and kept as _playback and _soundPlayback, so the two playback roles
    /// never share one controller. The theme and language delegates are stored for later calls, not
    /// invoked here.
    /// </summary>
    public MainWindowViewModel(
        IAppStateStore stateStore, IMediaLibrary mediaLibrary,
        IImageGenerationService imageGenerationService, IMediaGenerationService mediaGenerationService,
        IFalApiClient falClient, IFalPricingService pricingService,
        LicenseManager licenseManager, ISecretStore secretStore,
        IDesktopIntegration desktopIntegration, VlcPlaybackController playback,
        VlcPlaybackController soundPlayback, IMediaTrimService mediaTrimService, IGlobalHotkeyService globalHotkeyService,
        IBifrostBridgeClient bifrostBridgeClient, IBridgeInbox bridgeInbox,
        Action<string> applyTheme, Action<string> applyLanguage,
        IGenerationStorageProvider generationStorageProvider, string managedMediaPath)
    {
        _stateStore = stateStore;
        // The same store is also wrapped in a CapturedStateSaveQueue. Both references lead to one
        // store, so saves through the queue and direct calls on _stateStore reach the same
        // persistence.
        _capturedStateSaves = new CapturedStateSaveQueue(stateStore);
        _mediaLibrary = mediaLibrary;
        _imageGenerationService = imageGenerationService;
        _mediaGenerationService = mediaGenerationService;
        _falClient = falClient;
        _pricingService = pricingService;
        _licenseManager = licenseManager;
        _secretStore = secretStore;
        _desktopIntegration = desktopIntegration;
        _playback = playback;
        _soundPlayback = soundPlayback;
        _mediaTrimService = mediaTrimService;
        _globalHotkeyService = globalHotkeyService;
        _bifrostBridgeClient = bifrostBridgeClient;
        _bridgeInbox = bridgeInbox;
        _applyTheme = applyTheme;
        _applyLanguage = applyLanguage;
        _generationStorageProvider = generationStorageProvider;
        _managedMediaPath = managedMediaPath;
        // This is assigned to the backing field, not to the Mode property that SelectImageCommand
        // and its siblings set. The starting mode "Image" is therefore in place without running
        // the Mode setter.
        _mode = "Image";
        // Both timers are created and given handlers here, but this constructor's own lines never
        // call Start on either, so they do not tick yet.
        _generationProgressTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _licenseRefreshTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        // Each minute-tick launches RefreshLicenseStatusAsync and discards the task. The handler
        // returns at once, so a refresh that runs longer than a minute can overlap the next tick.
        _licenseRefreshTimer.Tick += (_, _) => _ = RefreshLicenseStatusAsync();
        // Once a second the progress clock is recomputed synchronously, on the dispatcher thread
        // that owns the timer.
        _generationProgressTimer.Tick += (_, _) =>
            RefreshGenerationProgressClock();
        _prompt = "";
        // The generic model selection and the image model selection start with the same name, so
        // they agree with the "Image" mode set above.
        _selectedModel = "Nano Banana Pro";
        _selectedImageModel = "Nano Banana Pro";
        _selectedVideoModel = "Kling O3";
        _selectedAudioModel = "Gemini 3.1 Flash TTS";
        _theme = "Bifrost";
        _language = "en";
        _galleryFilter = "all";
        _galleryLayout = "detail";
        _selectedVideoModelGroup = "Kling Video";
        // Each bound collection gets a new empty instance here. The Initialize calls at the end
        // run after these lines; moving them above this block would hand them null collections.
        GalleryItems = [];
        FilteredGalleryItems = [];
        ReferenceImages = [];
        VideoReferenceImages = [];
        VideoElements = [];
        VideoReferenceVideos = [];
        VideoReferenceAudios = [];
        ModelOptions = [];
        // These options are the catalog's display names, in catalog order, with no sorting or
        // filtering here.
        VideoModelGroupOptions = new ObservableCollection<string>(VideoModelCatalog.Groups.Select(group => group.DisplayName));
        VideoVariantOptions = [];
        AudioModelOptions = new ObservableCollection<string>(AudioModelCatalog.All.Select(model => model.DisplayName));
        _aspectRatio = "16:9";
        _resolution = "2K";
        _outputFormat = "PNG";
        _imageCount = 1;
        _videoDuration = 5;
        _videoCamera = "Default";
        _videoSpeed = "Medium";
        _motionCharacterOrientation = "Video";
        _motionKeepOriginalSound = true;
        _audioVoice = "Kore";
        _audioLanguage = "Russian";
        _audioStyleInstructions = "";
        _audioEmotion = "neutral";
        _audioSpeed = 1;
        _audioStability = 0.5;
        _audioTemperature = 1;
        // Each default chosen above ("16:9", "2K", "PNG" and image count 1) appears in its
        // matching list, so the first bound selection is a listed value.
        AspectRatioOptions = ["16:9", "1:1", "9:16", "4:3", "3:4", "3:2", "2:3", "21:9"];
        ResolutionOptions = ["2K", "4K", "1920x1080", "2048x1152", "1024x1024", "1080x1920"];
        OutputFormatOptions = ["PNG", "JPEG"];
        ImageCountOptions = [1, 2, 3, 4];
        DurationOptions = [];
        VideoCameraOptions = new ObservableCollection<string>(GenerationPromptCompiler.CameraMovementOptions);
        VideoSpeedOptions = ["Slow", "Medium", "Fast"];
        MotionCharacterOrientationOptions = ["Video", "Image"];
        VoiceOptions = [];
        AudioEmotionOptions = [];
        LanguageOptions = ["Russian", "English", "Spanish", "French", "German", "Italian", "Portuguese", "Japanese", "Chinese", "Korean", "Auto"];
        ThemeOptions = new ObservableCollection<string>(TalnoVel.Windows.Themes.ThemeManager.ThemeNames);
        AppLanguageOptions = ["English", "Русский"];
        EditingApplicationOptions = ["Premiere", "DaVinci"];
        VoiceTags = [];
        PromptTemplates = [];
        // This 120 ms timer and the _typingValidation timer below get no Tick handler in this
        // constructor.
        _editorPromptRefresh = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(120) };
        // The balance, cost and unit-price texts start as a dash, and the last balance currency
        // starts as "USD".
        _balanceText = "—";
        _lastBalanceCurrency = "USD";
        _estimatedCostText = "—";
        _unitPriceText = "—";
        _currentEndpointText = "fal.ai";
        _videoDurationSelectorOptions = [];
        _billingCache = new ProviderBillingCache();
        _billingUsername = "";
        _billingError = "";
        _bridgeFrames = [];
        _imagePrompt = "";
        _videoPrompt = "";
        _audioPrompt = "";
        _lipSyncText = "";
        // Each of the three slot dictionaries maps a slot name to the item placed in it. Each
        // pairs with an active slot set below ("edit", "lip-sync", "frames"). They use the default
        // case-sensitive comparer, so "Edit" and "edit" would be separate keys.
        _videoSourceSlots = new Dictionary<string, GalleryItemViewModel>();
        _audioSourceSlots = new Dictionary<string, GalleryItemViewModel>();
        _imageSourceSlots = new Dictionary<string, GalleryItemViewModel>();
        _klingImageReferences = [];
        _multiImageReferences = [];
        _activeVideoSourceSlot = "edit";
        _activeAudioSourceSlot = "lip-sync";
        _activeImageSourceSlot = "frames";
        _expensePeriod = "7 days";
        _expenseError = "";
        // The custom expense range defaults to the seven days ending now; at 10:00, the start is
        // 10:00 seven days earlier. DateTimeOffset.Now is read separately for each field, so the
        // three values can differ by a few ticks.
        _expenseSelectedDay = DateTimeOffset.Now;
        _expenseCustomStart = DateTimeOffset.Now.AddDays(-7);
        _expenseCustomEnd = DateTimeOffset.Now;
        // The default period "7 days" is one of these four options.
        ExpensePeriodOptions = ["Day", "7 days", "30 days", "Custom"];
        ExpenseDayRows = [];
        ExpenseCategoryRows = [];
        ExpenseEndpointRows = [];
        // The face-grid overlay starts at 35% opacity with the "diamond" style, and its PNG buffer
        // starts as an empty array.
        _seedanceFaceGridOpacity = 0.35;
        _seedanceFaceGridStyle = "diamond";
        _seedanceFaceGridError = "";
        _seedanceFaceGridPng = [];
        PixverseThinkingOptions = ["auto", "enabled", "disabled"];
        _pixverseThinking = "auto";
        CatalogReasoningOptions = ["low", "high"];
        CatalogExtensionOptions = ["extended", "continuation"];
        CatalogExpansionOptions = ["disabled", "balanced", "quality"];
        _catalogReasoning = "high";
        _catalogExtension = "extended";
        _catalogFrameIndices = "";
        _typingValidation = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(120) };
        // The enhancer's system prompt is seeded from the "Video" policy, even though the starting
        // mode is "Image".
        _promptEnhancerSystemPrompt = PromptEnhancementService.Policy("Video");
        _kling4 = new Kling4Draft();
        _kling4Trim = new Dictionary<string, Kling4Asset>();
        _selectionProjectionOwners = new Dictionary<string, GalleryItemViewModel>();
        _interfaceDesign = "New";
        _uiScale = 1;
        _cameraPreset = "Default";
        _lensPreset = "Default";
        _focalLengthPreset = "Default";
        _depthOfFieldPreset = "Default";
        _cameraDraftCamera = "Default";
        _cameraDraftLens = "Default";
        _cameraDraftFocal = "Default";
        _cameraDraftDepth = "Default";
        _audioStudioDraft = "";
        _audioStudioStyleDraft = "";
        _imageQuality = "high";
        InterfaceDesignOptions = ["Classic", "New"];
        // Scale choices are percent strings, while _uiScale itself holds the number 1.
        UiScaleOptions = ["75%", "80%", "85%", "90%", "100%", "110%", "125%", "150%"];
        ImageQualityOptions = ["low", "medium", "high", "auto"];
        CameraOptions = new ObservableCollection<string>(CameraPresetCatalog.Options("Camera"));
        LensOptions = new ObservableCollection<string>(CameraPresetCatalog.Options("Lens"));
        FocalLengthOptions = new ObservableCollection<string>(CameraPresetCatalog.Options("FocalLength"));
        DepthOfFieldOptions = new ObservableCollection<string>(CameraPresetCatalog.Options("DepthOfField"));
        _previewBridge = new PreviewBridgeState();
        _previewLibrary = new PreviewLibraryDocument();
        _previewName = "";
        _previewNotes = "";
        _previewStatus = "";
        PreviewProjectOptions = [];
        PreviewProjects = [];
        PreviewPresets = [];
        PreviewEntities = [];
        PreviewEntityImages = [];
        _previewPriceBreakdown = "";
        _previewPriceComparison = "";
        // The update client receives the PEM public key and the allowed download hosts from
        // UpdateFeedConfiguration, together with UpdateHttpClient. The diagnostics client on the
        // next line takes ProductHttpClient instead.
        _releaseClient = new WindowsUpdateClient(UpdateHttpClient, UpdateFeedConfiguration.PublicKeyPem, UpdateFeedConfiguration.AllowedDownloadHosts);
        _diagnosticsClient = new DiagnosticsClient(ProductHttpClient);
        // One source is created per view model instance. A CancellationTokenSource cannot be reset
        // after it is cancelled, so work tied to it would need a new source to run again.
        _productServicesCancellation = new CancellationTokenSource();
        _improvedPrompt = "";
        _originalImprovementPrompt = "";
        _improvementFingerprint = "";
        _promptReviewMode = "";
        _promptReviewCostText = "";
        _promptReviewContextText = "";
        _promptReviewWarning = "";
        LipSyncVoiceOptions = ["genshin_klee2", "commercial_lady_en_f-v1", "reader_en_m-v1", "oversea_male1", "uk_man2", "cartoon-girl-01", "cartoon-boy-07"];
        LipSyncLanguageOptions = ["en", "zh"];
        // The default lip-sync speed of 1 set below is in this list. The default voice id and
        // language are the first entries of their lists.
        LipSyncSpeedOptions = [0.8, 1, 1.2, 1.5, 2];
        // Per-generation cancellation sources and router sessions are keyed by string with the
        // default case-sensitive comparer. This differs from the recent and favorite dictionaries
        // further down, which ignore case.
        _generationCancellation = new Dictionary<string, CancellationTokenSource>();
        _generationSessions = new Dictionary<string, IProviderGenerationRouter>();
        _seedanceTask = "reference";
        _videoSeed = "";
        _videoPromptExpansion = "balanced";
        _videoBitrateMode = "standard";
        _videoNegativePrompt = "";
        _lipSyncVoiceId = "genshin_klee2";
        _lipSyncVoiceLanguage = "en";
        _videoAutoFix = true;
        _keepSourceAudio = true;
        _videoVariants = [];
        _lipSyncVoiceSpeed = 1;
        SeedanceTaskOptions = ["reference", "editing", "extension"];
        VideoPromptExpansionOptions = ["balanced", "quality"];
        VideoBitrateOptions = ["standard", "high"];
        _providerApiKeyInput = "";
        _audioGenerationMode = "Text to Speech";
        ProviderOptions = new ObservableCollection<string>(ProviderModelCatalog.ActiveProviders.Select(x => x.DisplayName));
        AudioGenerationModeOptions = ["Text to Speech", "Voice Clone"];
        // The trim duration starts at one second, with empty status text.
        _trimDurationSeconds = 1;
        _trimStatusText = "";
        _promptTemplateName = "";
        // The license text reads "Checking…" until a refresh replaces it.
        _licenseStatusText = "Checking…";
        _falApiKeyInput = "";
        _licenseKeyInput = "";
        _secretOperationText = "";
        _hotkeyStatusText = "";
        _selectedSettingsPane = "account";
        _diagnosticsEnabled = true;
        _customCurrencyCode = "RUB";
        _customCurrencySymbol = "₽";
        // A rate of 90 is set together with the code RUB and the symbol ₽ as the starting custom
        // currency.
        _customCurrencyRate = 90;
        _sendSoundPath = "Default sound";
        _completeSoundPath = "Default sound";
        _errorSoundPath = "Default sound";
        _premiereProcessStatus = "Not running";
        _davinciProcessStatus = "Not running";
        _effectSeconds = 5;
        // Each of the three hotkey bindings starts from CreateDefault for its own action, so no
        // two share a binding instance.
        _bifrostImageToImageHotkey = BifrostHotkeyBinding.CreateDefault(BifrostHotkeyAction.ImageToImage);
        _bifrostImageToVideoHotkey = BifrostHotkeyBinding.CreateDefault(BifrostHotkeyAction.ImageToVideo);
        _bifrostVideoToVideoHotkey = BifrostHotkeyBinding.CreateDefault(BifrostHotkeyAction.VideoToVideo);
        _defaultEditingApplication = "premiere";
        // This activity text is what shows before any saved state has been applied.
        _activityText = "Loading saved TalnoVel state...";
        ProviderKeyRows = [];
        SunoImageReferences = [];
        SunoVideoReferences = [];
        SunoAudioReferences = [];
        // RunContinuationsAsynchronously makes code awaiting this task resume asynchronously
        // instead of inline on the thread that completes it. Completing the task therefore cannot
        // run awaiting code inside the completer's call stack.
        _recentInitialization = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // With OrdinalIgnoreCase, keys that differ only in case, such as "A.png" and "a.png", map
        // to one entry. Adding the second replaces or collides with the first.
        _recentDiscoveredItems = new Dictionary<string, GalleryItemViewModel>(StringComparer.OrdinalIgnoreCase);
        _favoriteReferenceItems = new Dictionary<string, GalleryItemViewModel>(StringComparer.OrdinalIgnoreCase);
        // The "N" format gives 32 hex digits with no hyphens. A fresh value per instance keeps
        // this view model's drag scope distinct from any other instance.
        ReferenceDragScope = Guid.NewGuid().ToString("N");
        ReferenceImageTokenRows = [];
        ReferenceVideoTokenRows = [];
        ReferenceAudioTokenRows = [];
        ElementTokenRows = [];
        _speech262 = new SpeechGenerationOptions(true, 1, "auto", false, 1);
        _heygenReferencePath = "";
        _savedPromptDraftName = "";
        _savedPromptDraftText = "";
        _promptLibrarySearch = "";
        FilteredPromptTemplates = [];
        PromptTemplateRows = [];
        // The recorder is constructed here rather than injected like the services above, so this
        // view model creates and holds its own instance.
        _speechRecorder = new WindowsVoiceRecordingService();
        _speechCleanupEnabled = true;
        // Speech cleanup starts enabled, at strength 0.874.
        _speechCleanupStrength = 0.874;
        _speechStatus = "";
        _speechRecordingTime = "0:00";
        _speechDeviceId = "default";
        _speechCleanupJobs = new Dictionary<string, SpeechCleanupJobState>();
        SpeechRecordingDevices = [];
        _klingShotMode = "Single shot";
        StoryboardShots = [];
        KlingShotModeOptions = ["Single shot", "Auto", "Manual"];
        _storyboardCards = [];
        StoryboardShotCards = [];
        StoryboardModeChoices = [];
        StoryboardShotDurationChoices = [];
        StoryboardOutputDurationChoices = [];
        StoryboardReferences = [];
        StoryboardPromptTokens = [];
        _voiceCloneNoiseReduction = true;
        _voiceCloneReferenceText = "";
        _sunoCreationMode = "Description";
        _sunoModelVersion = "V6";
        _sunoVocalGender = "auto";
        _sunoTitle = "";
        _sunoStyle = "";
        _sunoNegativeTags = "";
        _sunoStyleWeight = 0.65;
        _sunoWeirdnessConstraint = 0.65;
        _sunoAudioWeight = 0.65;
        _lyricsGenerationPrompt = "";
        _lyricsGenerationStatus = "";
        _lyricsGenerationError = "";
        _sunoOperation = "song";
        _sunoPersonaModel = "style_persona";
        _sunoSoundKey = "Auto";
        _sunoSoundTempo = "";
        _sunoSimpleLyrics = "";
        // Duration 20 and variety 1 are the starting values for sound generation. The weights
        // above all start at 0.65.
        _sunoDuration = 20;
        _sunoVariety = 1;
        _sunoPersonaName = "";
        _sunoPersonaDescription = "";
        SunoCreationModeOptions = ["Description", "Own lyrics", "Instrumental"];
        SunoModelVersionOptions = ["V6", "V6_MINI", "V6_WILD"];
        SunoVocalGenderOptions = ["auto", "m", "f"];
        SunoOperationOptions = ["song", "sounds", "persona"];
        SunoPersonas = [];
        // The persona choices start with a single entry that has an empty id and the label "None",
        // so a no-persona choice exists before any other persona is added.
        SunoPersonaOptions = [new SunoPersona("", "None")];
        SunoPersonaSources = [];
        // "Auto" is added first, then each catalog key in catalog order. The list's first entry
        // therefore matches the "Auto" default set for the sound key above.
        var soundKeys = new ObservableCollection<string>();
        soundKeys.Add("Auto");
        foreach (var key in SunoRequestFactory.SoundKeys) soundKeys.Add(key);
        SunoSoundKeyOptions = soundKeys;
        SunoPersonaModelOptions = ["style_persona", "voice_persona"];
        LyricsCandidates = [];
        _sunoLyricsStressPreview = "";
        _sunoLyricsStressOriginal = "";
        _sunoLyricsStressFingerprint = "";
        _sunoLyricsStressProvider = "";
        _sunoLyricsStressCost = "";
        _sunoLyricsStressUnresolved = "";
        _sync3DurationMode = "cut_off";
        // Favorite voices and per-model voice selections use ordinal, case-sensitive keys.
        _favoriteAudioVoices = new Dictionary<string, string[]>(StringComparer.Ordinal);
        FavoriteVoiceOptions = [];
        _ttsVoicePreviewStateText = "";
        _wanDocumentURL = "";
        _wanWebURL = "";
        _wanPromptExpansion = true;
        _workspaceInitialization = new CancellationTokenSource();
        _audioVoiceSelections = new Dictionary<string, string>(StringComparer.Ordinal);
        SelectImageCommand = new RelayCommand(() => Mode = "Image");
        SelectVideoCommand = new RelayCommand(() => Mode = "Video");
        SelectAudioCommand = new RelayCommand(() => Mode = "Audio");
        // Whether the command is enabled is decided by CanSubmitGeneration. The concrete
        // RelayCommand is kept in _generateCommand, and GenerateCommand exposes that same
        // instance.
        _generateCommand = new RelayCommand(() => _ = StartGenerationAsync(), () => CanSubmitGeneration);
        GenerateCommand = _generateCommand;
        SelectGalleryItemCommand = new RelayCommand<GalleryItemViewModel>(SelectGalleryItem);
        ClearReferenceCommand = new RelayCommand(ClearReferenceImages);
        RemoveReferenceCommand = new RelayCommand<GalleryItemViewModel>(RemoveReference);
        // Task-returning handlers are wrapped as a discard, so the command returns immediately and
        // never observes the task's result or exception.
        RemoveGalleryItemCommand = new RelayCommand<GalleryItemViewModel>(item => _ = RemoveGalleryItemAsync(item));
        ToggleFavoriteCommand = new RelayCommand<GalleryItemViewModel>(ToggleFavorite);
        CopyPromptCommand = new RelayCommand<GalleryItemViewModel>(item => _ = CopyPromptAsync(item));
        RecreateGenerationCommand = new RelayCommand<GalleryItemViewModel>(RecreateGeneration);
        AddToReferencesCommand = new RelayCommand<GalleryItemViewModel>(AddToReferences);
        OpenGalleryFileCommand = new RelayCommand<GalleryItemViewModel>(item => _ = OpenGalleryFileAsync(item));
        RevealGalleryFileCommand = new RelayCommand<GalleryItemViewModel>(item => _ = RevealGalleryFileAsync(item));
        TogglePlaybackCommand = new RelayCommand(TogglePlayback);
        OpenTrimEditorCommand = new RelayCommand<GalleryItemViewModel>(item => _ = OpenTrimEditorAsync(item));
        CloseTrimEditorCommand = new RelayCommand(CloseTrimEditor);
        ApplyTrimCommand = new RelayCommand(() => _ = ApplyTrimAsync());
        ResetTrimCommand = new RelayCommand(() => _ = ResetTrimAsync());
        ToggleTrimPlaybackCommand = new RelayCommand(ToggleTrimPlayback);
        // Filter keys are the lowercase strings "all", "image", "video", "audio" and "favorite";
        // "all" matches the default set for _galleryFilter. The layout keys are "detail" and
        // "grid".
        ShowAllCommand = new RelayCommand(() => GalleryFilter = "all");
        ShowImagesCommand = new RelayCommand(() => GalleryFilter = "image");
        ShowVideosCommand = new RelayCommand(() => GalleryFilter = "video");
        ShowAudioCommand = new RelayCommand(() => GalleryFilter = "audio");
        ShowFavoritesCommand = new RelayCommand(() => GalleryFilter = "favorite");
        ShowFeaturedGalleryCommand = new RelayCommand(() => GalleryLayout = "detail");
        ShowGridGalleryCommand = new RelayCommand(() => GalleryLayout = "grid");
        SelectPremiereEditingApplicationCommand = new RelayCommand(() => DefaultEditingApplication = "Premiere");
        SelectDaVinciEditingApplicationCommand = new RelayCommand(() => DefaultEditingApplication = "DaVinci");
        RefreshBalanceCommand = new RelayCommand(() => _ = RefreshBalanceAsync(forceRefresh: true));
        RecoverGenerationsCommand = new RelayCommand(() => _ = RecoverSavedGenerationsAsync());
        OpenGenerationStorageCommand = new RelayCommand(() => _ = OpenGenerationStorageAsync());
        ResetGenerationStorageCommand = new RelayCommand(() => _ = ResetGenerationStorageAsync());
        SaveFalApiKeyCommand = new RelayCommand(() => _ = SaveFalApiKeyAsync());
        RemoveFalApiKeyCommand = new RelayCommand(RemoveFalApiKey);
        ActivateLicenseCommand = new RelayCommand(() => _ = ActivateLicenseAsync());
        RemoveLicenseCommand = new RelayCommand(() => _ = RemoveLicenseAsync());
        OpenSettingsCommand = new RelayCommand(OpenSettings);
        CloseSettingsCommand = new RelayCommand(() => IsSettingsOpen = false);
        SelectSettingsPaneCommand = new RelayCommand<string>(SelectSettingsPane);
        OpenExpensesCommand = new RelayCommand(() => IsExpensesOpen = true);
        CloseExpensesCommand = new RelayCommand(() => IsExpensesOpen = false);
        OpenFalKeysCommand = new RelayCommand(() => OpenUriAsync("https://fal.ai/dashboard/keys"));
        // The billing address is looked up when the command runs, from the CurrentProvider at that
        // moment, not fixed at construction.
        OpenFalBillingCommand = new RelayCommand(() =>
            OpenUriAsync(ProviderModelCatalog.Get(CurrentProvider).BillingUrl));
        OpenHelpCommand = new RelayCommand(() => OpenUriAsync("https://app.example"));
        OpenPrivacyCommand = new RelayCommand(() => OpenUriAsync("https://app.example/privacy-policy"));
        OpenTermsCommand = new RelayCommand(() => OpenUriAsync("https://app.example/terms-of-use"));
        OpenPremiereFramesCommand = new RelayCommand(() => _ = OpenPremiereFramesAsync());
        ResetPremiereFramesCommand = new RelayCommand(() => _ = ResetPremiereFramesAsync());
        ClearPremiereFramesCommand = new RelayCommand(() => _ = ClearPremiereFramesAsync());
        RefreshIntegrationsCommand = new RelayCommand(RefreshIntegrationStatus);
        ClearHistoryCommand = new RelayCommand(() => _ = ClearHistoryAsync());
        TestSendSoundCommand = new RelayCommand(() => _ = PlayNotificationSoundAsync("send"));
        TestCompleteSoundCommand = new RelayCommand(() => _ = PlayNotificationSoundAsync("complete"));
        TestErrorSoundCommand = new RelayCommand(() => _ = PlayNotificationSoundAsync("error"));
        ResetSendSoundCommand = new RelayCommand(() => ResetNotificationSound("send"));
        ResetCompleteSoundCommand = new RelayCommand(() => ResetNotificationSound("complete"));
        ResetErrorSoundCommand = new RelayCommand(() => ResetNotificationSound("error"));
        OpenAudioStudioCommand = new RelayCommand(OpenAudioStudio);
        CloseAudioStudioCommand = new RelayCommand(CancelAudioStudio);
        OpenPromptLibraryCommand = new RelayCommand(() => IsPromptLibraryOpen = true);
        ClosePromptLibraryCommand = new RelayCommand(() => IsPromptLibraryOpen = false);
        SavePromptTemplateCommand = new RelayCommand(SavePromptTemplate);
        InsertPromptTemplateCommand = new RelayCommand<PromptTemplate>(InsertPromptTemplate);
        ClonePromptTemplateCommand = new RelayCommand<PromptTemplate>(ClonePromptTemplate);
        DeletePromptTemplateCommand = new RelayCommand<PromptTemplate>(DeletePromptTemplate);
        ResetBifrostHotkeyCommand = new RelayCommand<string>(ResetBifrostHotkey);
        ClearSourceVideoCommand = new RelayCommand(ClearSourceVideo);
        ClearSourceAudioCommand = new RelayCommand(ClearSourceAudio);
        ClearVideoStartFrameCommand = new RelayCommand(() => VideoStartFrameItem = null);
        ClearVideoEndFrameCommand = new RelayCommand(() => VideoEndFrameItem = null);
        RemoveVideoReferenceCommand = new RelayCommand<GalleryItemViewModel>(RemoveVideoReference);
        RemoveVideoElementCommand = new RelayCommand<GalleryItemViewModel>(RemoveVideoElement);
        RemoveVideoReferenceVideoCommand = new RelayCommand<GalleryItemViewModel>(RemoveVideoReferenceVideo);
        RemoveVideoReferenceAudioCommand = new RelayCommand<GalleryItemViewModel>(RemoveVideoReferenceAudio);
        SetAsSourceVideoCommand = new RelayCommand<GalleryItemViewModel>(SetAsSourceVideo);
        SendToEditorCommand = new RelayCommand<GalleryItemViewModel>(item => _ = SendToEditorAsync(item));
        // These Initialize steps run in this order, after every field and command above has been
        // assigned.
        InitializeEditorState();
        InitializeParityCommands();
        InitializeGalleryProviderExecution();
        InitializeProviderChoiceNormalization();
        InitializeGenerationAvailability();
        InitializePreviewLibrary();
        // Subscribing last means the handler is attached only once the object is fully set up. The
        // subscription also keeps this view model referenced by the hotkey service for as long as
        // the handler stays attached.
        _globalHotkeyService.HotkeyPressed += OnGlobalHotkeyPressed;
    }
}
