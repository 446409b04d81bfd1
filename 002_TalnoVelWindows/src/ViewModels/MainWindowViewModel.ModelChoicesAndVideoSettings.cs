/*
 * Keeps the main window's image, audio and video option lists in step with the selected model and
 * provider, and holds the video execution settings. The image and video refresh methods refill
 * each choice collection through ReplaceChoices, then move any selection that is no longer offered
 * onto an allowed default, raise change notifications and schedule a parameter-selection refresh.
 * Most video setting properties follow one pattern: when SetProperty reports a real change, they
 * queue a settings save and recompute the cost estimate. RestoreProviderExecutionSettings and
 * CaptureProviderExecutionSettings move these values between AppSettings and the view model, and
 * the pricing helpers add a Kie account identity to price configuration strings.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using TalnoVel.Windows.Models;
using TalnoVel.Windows.Services;

namespace TalnoVel.Windows.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Only corrects selections the new model no longer allows; valid ones are kept. Aspect ratio
    /// is settled before resolutions are fetched, because the resolution list depends on the
    /// current AspectRatio.
    /// </summary>
    private void ApplyImageModelChoices(ImageModelDefinition definition)
    {
        // GptImage26 offers batch sizes 2 to 30, NanoBanana and GptImage26High allow a single
        // image, and every other model allows 1 to 4.
        ReplaceChoices(ImageCountOptions, definition.Id == ImageModelId.GptImage26 ? [2, 4, 8, 16, 30] : definition.Id is ImageModelId.NanoBanana or ImageModelId.GptImage26High ? [1] : [1, 2, 3, 4]);
        // Example: ImageCount 3 under GptImage26 is not in [2,4,8,16,30], so it becomes 8; under
        // NanoBanana it becomes 1.
        if (!ImageCountOptions.Contains(ImageCount)) ImageCount = definition.Id == ImageModelId.GptImage26 ? 8 : 1;
        RaisePropertyChanged(nameof(ImageQualitySettingLabel));
        RaisePropertyChanged(nameof(ImageCountSettingLabel));
        var qualities = ImageOptionCatalog.Qualities(CurrentProvider, definition.Id);
        ReplaceChoices(ImageQualityOptions, qualities);
        // && binds tighter than ||, so the fallback is "medium" for Seedream50, for
        // GptImage26High, or for a premium GPT Image 2.6 model on Kie, and "auto" otherwise.
        if (!qualities.Contains(ImageQuality)) ImageQuality = definition.Id is ImageModelId.Seedream50 or ImageModelId.GptImage26High || CurrentProvider == AIProvider.Kie && GptImage26.IsGptImage26Premium(definition.Id) ? "medium" : "auto";
        var aspects = ImageOptionCatalog.Aspects(CurrentProvider, definition.Id);
        ReplaceChoices(AspectRatioOptions, aspects);
        // Prefers 16:9 when offered, then the first entry, and "auto" only when the catalog
        // returns no aspects.
        if (!aspects.Contains(AspectRatio)) AspectRatio = aspects.Contains("16:9") ? "16:9" : aspects.FirstOrDefault() ?? "auto";
        var resolutions = ImageOptionCatalog.Resolutions(CurrentProvider, definition.Id, AspectRatio);
        ReplaceChoices(ResolutionOptions, resolutions);
        // An empty list leaves Resolution untouched. Example: a non-GPT model offering
        // ["1K","2K","4K"] with Resolution "8K" falls back to "2K".
        if (resolutions.Count > 0 && !resolutions.Contains(Resolution)) Resolution = IsGptImage(definition.Id) && resolutions.Contains(definition.DefaultResolution) ? definition.DefaultResolution : resolutions.Contains("2K") ? "2K" : resolutions.First();
        var outputFormats = ImageOptionCatalog.OutputFormats(CurrentProvider, definition.Id);
        ReplaceChoices(OutputFormatOptions, outputFormats);
        // First() needs the catalog to return at least one output format for every provider and
        // model pair.
        if (!outputFormats.Contains(OutputFormat)) OutputFormat = outputFormats.First();
        // These are raised again after every collection is replaced, so bound controls re-read
        // values that did not change.
        RaisePropertyChanged(nameof(ImageQuality));
        RaisePropertyChanged(nameof(AspectRatio));
        RaisePropertyChanged(nameof(Resolution));
        RaisePropertyChanged(nameof(OutputFormat));
        ScheduleParameterSelectionRefresh();
    }
    /// <summary>
    /// Unlike ApplyImageModelChoices, this overwrites valid selections with per-model defaults when
    /// the model changes. previous may be null on the first selection.
    /// </summary>
    private void NormalizeImageModelTransition(ImageModelDefinition previous, ImageModelDefinition current)
    {
        // The GPT default resolution is applied only when entering the GPT family, so switching
        // between two GPT models keeps the user's resolution.
        if (IsGptImage(current.Id) && (previous is null || !IsGptImage(previous.Id)) && ResolutionOptions.Contains(current.DefaultResolution))
            Resolution = current.DefaultResolution;
        if (current.Id == ImageModelId.GptImage26)
            ImageCount = 8;
        else if (current.Id == ImageModelId.GptImage26High)
        {
            ImageCount = 1;
            ImageQuality = "medium";
        }
        else if (current.Id == ImageModelId.NanoBanana)
        {
            Resolution = "2x";
            ImageCount = 1;
        }
        else if (current.Id == ImageModelId.Seedream50)
        {
            Resolution = "2K";
            ImageQuality = "medium";
        }
        else if (!IsGptImage(current.Id) || !ImageQualityOptions.Contains(ImageQuality))
            ImageQuality = (CurrentProvider == AIProvider.Kie && GptImage26.IsGptImage26Premium(current.Id)) ? "medium" : "auto";
    }

    /// <summary>
    /// Groups Gpt2, GptImage1 and any model with Fal GPT quality tiers as one family for the
    /// resolution and quality rules above.
    /// </summary>
    private static bool IsGptImage(ImageModelId model) => model == ImageModelId.Gpt2 || GptImage26.HasFalGptQualityTiers(model) || model == ImageModelId.GptImage1;

    /// <summary>
    /// Only the sliders that the given TTS model uses are normalized; the others keep their stored
    /// values.
    /// </summary>
    private void NormalizeAudioTtsParameters(AudioModelDefinition model)
    {
        if (model.Id == AudioModelId.ElevenV3)
        {
            // With a Russian UI, ElevenV3's "Auto" language is pinned to Russian; any explicit
            // language choice is kept.
            if (IsRussianLanguage && AudioLanguage == "Auto")
                AudioLanguage = "Russian";
            // ElevenV3 takes speeds from 0.5 to 2, and pitch is clamped to ±12 without rounding.
            AudioSpeed = NormalizedAudioSlider(AudioSpeed, 0.5, 2, 1);
            AudioPitch = Math.Clamp(AudioPitch, -12, 12);
        }
        else if (model.Id == AudioModelId.KieElevenMultilingual)
        {
            // The Kie multilingual model takes a narrower speed range, 0.7 to 1.2, plus a
            // stability value from 0 to 1 that defaults to 0.5.
            AudioSpeed = NormalizedAudioSlider(AudioSpeed, 0.7, 1.2, 1);
            AudioStability = NormalizedAudioSlider(AudioStability, 0, 1, 0.5);
        }
        else if (model.Id is AudioModelId.ElevenFlash or AudioModelId.ElevenV2 or AudioModelId.Chatterbox)
            AudioTemperature = NormalizedAudioSlider(AudioTemperature, 0, 2, 1);
    }

    /// <summary>
    /// Non-finite input is replaced by the fallback before clamping, and the result is rounded to
    /// one decimal. Example: 2.37 in [0.5, 2] gives 2, 0.74 in [0.7, 1.2] gives 0.7, and NaN gives
    /// the fallback.
    /// </summary>
    private static double NormalizedAudioSlider(double value, double minimum, double maximum, double fallback)
        => Math.Round(Math.Clamp(double.IsFinite(value) ? value : fallback, minimum, maximum), 1);

    private string PriceAccountIdentity(AIProvider provider)
        => provider == AIProvider.Kie ? KiePricingCache.AccountIdentity(_secretStore.Read(SecretKeys.ForProvider(provider))) : "";
    private string ImagePriceConfiguration(AIProvider provider, ImageGenerationOptions options)
        => GenerationPricingConfiguration.ForImage(provider, options, PriceAccountIdentity(provider));
    private string VideoPriceConfiguration(AIProvider provider, VideoGenerationOptions options)
        => GenerationPricingConfiguration.ForVideo(provider, options, PriceAccountIdentity(provider));
    private string AudioPriceConfiguration(AIProvider provider, AudioGenerationOptions options) => GenerationPricingConfiguration.ForAudio(provider, options, PriceAccountIdentity(provider));

    public VideoModelId? CurrentVideoModel => SelectedVideoModelId;
    public bool VideoUsesReferences => VeoReferencesMode || ShowsSeedanceEditPanel || ShowsGeminiReferencePanel;
    public string SelectedVideoVariant
    {
        // First tries a variant that matches the model, the Veo reference mode and the Seedance
        // task (a variant without a task matches any task). It then falls back to any variant of
        // the model, and finally to "".
        get => _videoVariants.FirstOrDefault(x => x.Model == SelectedVideoModelId && x.UsesReferences == VeoReferencesMode && (x.SeedanceTask is null || x.SeedanceTask == SeedanceTask))?.Label ?? _videoVariants.FirstOrDefault(x => x.Model == SelectedVideoModelId)?.Label ?? "";
        set
        {
            // Labels not found in _videoVariants are ignored.
            if (_videoVariants.FirstOrDefault(x => x.Label == value) is not { } variant) return;
            // Backing fields are written directly, so the VeoReferencesMode and SeedanceTask
            // setters do not run their own save and estimate. Notifications are raised once below,
            // after the model defaults are applied.
            _veoReferencesMode = variant.UsesReferences;
            if (variant.SeedanceTask is { } task) _seedanceTask = task;
            // The model is chosen by catalog display name, which drives SelectedModel's own model
            // switching.
            SelectedModel = VideoModelCatalog.Get(variant.Model).DisplayName;
            ApplyModelDefaults();
            RaiseVideoInputProperties(); ProjectBridgeFrames(); RaisePropertyChanged(nameof(VeoReferencesMode)); RaisePropertyChanged(nameof(SeedanceTask)); RaisePropertyChanged(); QueueSave(); RefreshCostEstimateAsync();
        }
    }
    /// <summary>
    /// Toggling reference mode re-applies model defaults, because durations and inputs differ
    /// between the two modes.
    /// </summary>
    public bool VeoReferencesMode { get => _veoReferencesMode; set { if (SetProperty(ref _veoReferencesMode, value)) { ApplyModelDefaults(); RaiseVideoInputProperties(); RaisePropertyChanged(nameof(SelectedVideoVariant)); QueueSave(); RefreshCostEstimateAsync(); } } }
    public ObservableCollection<string> SeedanceTaskOptions { get; }
    public ObservableCollection<string> VideoPromptExpansionOptions { get; }
    public ObservableCollection<string> VideoBitrateOptions { get; }
    public string SeedanceTask { get => _seedanceTask; set { if (SetProperty(ref _seedanceTask, value)) { RaiseVideoInputProperties(); RaisePropertyChanged(nameof(SelectedVideoVariant)); QueueSave(); RefreshCostEstimateAsync(); } } }
    /// <summary>
    /// SetProperty returns true only when the value actually changed, so setting the same value
    /// triggers no save or cost refresh.
    /// </summary>
    public bool AutomaticVideoDuration { get => _automaticVideoDuration; set { if (SetProperty(ref _automaticVideoDuration, value)) { QueueSave(); RefreshCostEstimateAsync(); } } }
    public string VideoSeed { get => _videoSeed; set { if (SetProperty(ref _videoSeed, value)) { QueueSave(); RefreshCostEstimateAsync(); } } }
    public string VideoPromptExpansion { get => _videoPromptExpansion; set { if (SetProperty(ref _videoPromptExpansion, value)) { QueueSave(); RefreshCostEstimateAsync(); } } }
    public string VideoBitrateMode { get => _videoBitrateMode; set { if (SetProperty(ref _videoBitrateMode, value)) { QueueSave(); RefreshCostEstimateAsync(); } } }
    public string VideoNegativePrompt { get => _videoNegativePrompt; set { if (SetProperty(ref _videoNegativePrompt, value)) { QueueSave(); RefreshCostEstimateAsync(); } } }
    public bool VideoAutoFix { get => _videoAutoFix; set { if (SetProperty(ref _videoAutoFix, value)) { QueueSave(); RefreshCostEstimateAsync(); } } }
    public bool KeepSourceAudio { get => _keepSourceAudio; set { if (SetProperty(ref _keepSourceAudio, value)) { RaisePropertyChanged(nameof(VideoAudioModeLabel)); QueueSave(); RefreshCostEstimateAsync(); } } }
    public string LipSyncVoiceId { get => _lipSyncVoiceId; set { if (SetProperty(ref _lipSyncVoiceId, value)) { QueueSave(); RefreshCostEstimateAsync(); } } }
    public string LipSyncVoiceLanguage { get => _lipSyncVoiceLanguage; set { if (SetProperty(ref _lipSyncVoiceLanguage, value)) { QueueSave(); RefreshCostEstimateAsync(); } } }
    /// <summary>
    /// The clamp happens before comparison. Example: 2.5 stores 2, and if the value is already 2
    /// nothing is saved.
    /// </summary>
    public double LipSyncVoiceSpeed { get => _lipSyncVoiceSpeed; set { if (SetProperty(ref _lipSyncVoiceSpeed, Math.Clamp(value, .8, 2))) { QueueSave(); RefreshCostEstimateAsync(); } } }
    public bool ReferenceAudioPitchEnabled { get => _referenceAudioPitchEnabled; set { if (SetProperty(ref _referenceAudioPitchEnabled, value)) { QueueSave(); RefreshCostEstimateAsync(); } } }
    /// <summary>
    /// ±200 cents is ±2 semitones, at 100 cents per semitone.
    /// </summary>
    public int ReferenceAudioPitchCents { get => _referenceAudioPitchCents; set { if (SetProperty(ref _referenceAudioPitchCents, Math.Clamp(value, -200, 200))) { RaisePropertyChanged(nameof(ReferenceAudioPitchText)); QueueSave(); RefreshCostEstimateAsync(); } } }
    /// <summary>
    /// The format gives "+150 ¢", "-30 ¢" and "0 ¢".
    /// </summary>
    public string ReferenceAudioPitchText => ReferenceAudioPitchCents.ToString("+0;-0;0") + " ¢";
    public string ReferenceAudioPitchHint => Localized("Pitch Audio refs and the sound in Source Video / Video refs. Tempo, duration and originals stay unchanged. 100 cents = 1 semitone.", "Меняет высоту Audio refs и звука в Source Video / Video refs. Темп, длительность и исходники сохраняются. 100 центов = 1 полутон.");
    /// <summary>
    /// When catalog metadata exists, it decides alone: a source video or any video or audio
    /// reference slot shows the pitch control. Otherwise the per-model rules apply, and Vidu models
    /// never show it.
    /// </summary>
    public bool ShowsReferenceAudioPitch => CatalogVideo is { } catalog ? catalog.Source || catalog.MaxVideoRefs > 0 || catalog.MaxAudioRefs > 0 : IsVideoMode && SelectedVideoModelId is { } model && !ViduQ4Contract.IsVidu(model) && (VideoEstimateInputContext.UsesMultiReferenceMedia(model) || ShowsKlingEditReferences || model == VideoModelId.Wan21FalVideoEdit || VideoModelCatalog.Get(model).RequiresSourceVideo);
    public bool ShowsReferencePitchOnlyAdvanced => ShowsReferenceAudioPitch && !ShowsStandardVideoParameters;
    /// <summary>
    /// Advanced options also appear for Seedance, the Pollo models, KieViduQ3Pro and the Kling
    /// motion models, even without pitch support.
    /// </summary>
    public bool ShowsVideoAdvancedOptions => IsVideoMode && (ShowsReferenceAudioPitch || SelectedVideoModelId is { } model && (VideoGenerationRequestFactory.IsSeedance(model) || model is VideoModelId.Pollo11 or VideoModelId.Pollo15 or VideoModelId.KieViduQ3Pro or VideoModelId.Kling26Motion or VideoModelId.Kling30Motion));
    public bool ShowsAvatarAudioPanel => IsVideoMode && SelectedVideoModelId is VideoModelId.KlingAvatarStandard or VideoModelId.KlingAvatarPro or VideoModelId.OmniHuman15 or VideoModelId.OmniHuman2 or VideoModelId.SyncLipSyncV3Image or VideoModelId.Wan22Speech;

    public bool ShowsVideoAudioReferencePanel => ShowsAvatarAudioPanel || ShowsKlingLipSyncPanel || ShowsSeedanceEditPanel;

    public ICommand CancelGenerationCommand { get; private set; } = null!;
    /// <summary>
    /// Generation needs a ready workspace plus an active licence; the offline fixture is no licence.
    /// </summary>
    public bool CanGenerate => IsWorkspaceReady && _isLicenseActive;

    /// <summary>
    /// Writes backing fields directly, so restoring triggers no saves or cost refreshes. Quality,
    /// Pixverse thinking, pitch cents and the Sync3 duration mode are checked against allowed
    /// values; the other fields are taken as stored.
    /// </summary>
    private void RestoreProviderExecutionSettings(AppSettings settings)
    {
        // Any quality outside the known set, null included, becomes "auto".
        _imageQuality = settings.ImageQuality is "auto" or "low" or "medium" or "high" or "xhigh" or "max" ? settings.ImageQuality : "auto"; RaisePropertyChanged(nameof(ImageQuality));
        _kieCreditsInCustomCurrency = settings.KieCreditsInCustomCurrency;
        RaisePropertyChanged(nameof(KieCreditsInCustomCurrency));
        _seedanceTask = settings.SeedanceTask;
        _veoReferencesMode = settings.VeoReferencesMode;
        _automaticVideoDuration = settings.AutomaticVideoDuration;
        _videoSeed = settings.VideoSeed;
        _videoPromptExpansion = settings.VideoPromptExpansion;
        _videoBitrateMode = settings.VideoBitrateMode;
        _videoNegativePrompt = settings.VideoNegativePrompt;
        _pixverseMultiClip = settings.PixverseMultiClip;
        _pixverseThinking = PixverseThinkingOptions.Contains(settings.PixverseThinking) ? settings.PixverseThinking : "auto";
        _videoAutoFix = settings.VideoAutoFix;
        _keepSourceAudio = settings.KeepSourceAudio;
        _referenceAudioPitchEnabled = settings.ReferenceAudioPitchEnabled;
        _referenceAudioPitchCents = Math.Clamp(settings.ReferenceAudioPitchCents, -200, 200);
        _lipSyncVoiceId = settings.LipSyncVoiceId;
        _lipSyncVoiceLanguage = settings.LipSyncVoiceLanguage;
        _lipSyncVoiceSpeed = settings.LipSyncVoiceSpeed;
        _sync3DurationMode = Sync3Contract.IsMode(settings.Sync3DurationMode) ? settings.Sync3DurationMode : "cut_off";
    }
    /// <summary>
    /// Reads the public properties, so the values captured are those after setter clamping.
    /// </summary>
    private void CaptureProviderExecutionSettings(AppSettings settings)
    {
        settings.KieCreditsInCustomCurrency = KieCreditsInCustomCurrency;
        settings.SeedanceTask = SeedanceTask;
        settings.VeoReferencesMode = VeoReferencesMode;
        settings.AutomaticVideoDuration = AutomaticVideoDuration;
        settings.VideoSeed = VideoSeed;
        settings.VideoPromptExpansion = VideoPromptExpansion;
        settings.VideoBitrateMode = VideoBitrateMode;
        settings.VideoNegativePrompt = VideoNegativePrompt;
        settings.PixverseMultiClip = PixverseMultiClip;
        settings.PixverseThinking = PixverseThinking;
        settings.VideoAutoFix = VideoAutoFix;
        settings.KeepSourceAudio = KeepSourceAudio;
        settings.ReferenceAudioPitchEnabled = ReferenceAudioPitchEnabled;
        settings.ReferenceAudioPitchCents = ReferenceAudioPitchCents;
        settings.LipSyncVoiceId = LipSyncVoiceId;
        settings.LipSyncVoiceLanguage = LipSyncVoiceLanguage;
        settings.LipSyncVoiceSpeed = LipSyncVoiceSpeed;
        settings.Sync3DurationMode = Sync3DurationMode;
    }
    /// <summary>
    /// Rebuilds the duration, resolution and aspect lists for the current video model, then moves
    /// invalid selections onto allowed values.
    /// </summary>
    private void RefreshDynamicVideoOptions()
    {
        RaiseViduInputProperties();
        // Vidu input properties are raised even when the method returns early here.
        if (!IsVideoMode || VideoModelCatalog.FindByDisplayName(SelectedModel) is not { } baseModel) return;
        var model = ProviderModelCatalog.WithProviderOptions(CurrentProvider, baseModel);
        // True when any source video or reference media is attached. Fal's Kling 2.6 motion model
        // and the Kling motion aspect list both depend on it.
        var withVideoInputs = SourceVideoItem is not null || VideoReferenceImages.Count > 0 || VideoReferenceVideos.Count > 0 || VideoReferenceAudios.Count > 0;
        // Veo reference mode allows only 8 seconds. On Kie, KieVidu2 at 1080p allows 5 seconds,
        // and Vidu2 or Vidu46 at 1080P (any case) allow 6. These checks use Resolution before it
        // is corrected below.
        var durations = VeoReferencesMode ? new[] { 8 } : CurrentProvider == AIProvider.Kie && model.Id == VideoModelId.KieVidu2 && Resolution == "1080p" ? [5] : CurrentProvider == AIProvider.Kie && model.Id is VideoModelId.Vidu2 or VideoModelId.Vidu46 && Resolution.Equals("1080P", StringComparison.OrdinalIgnoreCase) ? [6] : model.Durations;
        var resolutions = model.Id == VideoModelId.PixverseC1 ? ["1080p"] : CurrentProvider == AIProvider.Fal && model.Id == VideoModelId.Kling26Motion && withVideoInputs ? ["768P", "2K", "4K"] : model.Resolutions;
        // On Kie, Hailuo 2.3 Pro with an end frame drops durations above 10 seconds.
        if (CurrentProvider == AIProvider.Kie && model.Id == VideoModelId.Hailuo23Pro && VideoEndFrameItem is not null) durations = durations.Where(seconds => seconds <= 10).ToArray();
        // Catalog aspects win (an empty list becomes ["auto"]), then the Wan3 and Vidu contracts,
        // then the provider spec, then fixed per-model lists, and finally the standard image
        // aspects.
        var aspects = CatalogVideo is { } catalog ? (catalog.Aspects.Length == 0 ? ["auto"] : catalog.Aspects) : Wan3Contract.IsWan3(model.Id) ? Wan3Contract.AspectRatios : ViduQ4Contract.IsVidu(model.Id) ? ViduQ4Contract.AspectRatios : ProviderModelCatalog.GetVideoSpec(CurrentProvider, model.Id)?.AspectRatios ?? (model.Id is VideoModelId.Pollo11 or VideoModelId.Pollo15 or VideoModelId.Pollo16 or VideoModelId.Hailuo23Pro or VideoModelId.Wan21FalVideoEdit or VideoModelId.PolloPixverseC1 or VideoModelId.KieViduQ3Pro ? (new[] { "16:9", "9:16" }) : VideoGenerationRequestFactory.IsSeedance(model.Id) || model.Id == VideoModelId.Wan26 ? (new[] { "auto", "21:9", "16:9", "4:3", "1:1", "3:4", "9:16" }) : model.Id is VideoModelId.Kling26Motion or VideoModelId.Kling30Motion ? (withVideoInputs ? (new[] { "adaptive", "21:9", "16:9", "4:3", "1:1", "3:4", "9:16" }) : (new[] { "21:9", "16:9", "4:3", "1:1", "3:4", "9:16" })) : model.Id is VideoModelId.GrokVideo or VideoModelId.GrokVideoEdit ? (new[] { "auto", "21:9", "2:1", "16:9", "4:3", "1:1", "3:4", "9:16" }) : ImageOptionCatalog.StandardAspects);
        ReplaceChoices(DurationOptions, durations); ReplaceChoices(ResolutionOptions, resolutions); ReplaceChoices(AspectRatioOptions, aspects);
        // Example: durations [5,10] with VideoDuration 8 resets to 5. Resolution prefers 1080p,
        // otherwise the last entry. Each list must be non-empty.
        if (!durations.Contains(VideoDuration)) VideoDuration = durations.First();
        if (!resolutions.Contains(Resolution)) Resolution = resolutions.Contains("1080p") ? "1080p" : resolutions.Last();
        if (!aspects.Contains(AspectRatio)) AspectRatio = aspects.First();
        RaisePropertyChanged(nameof(VideoDuration)); RaisePropertyChanged(nameof(Resolution)); RaisePropertyChanged(nameof(AspectRatio));
        ScheduleParameterSelectionRefresh();

    }

    /// <summary>
    /// Throws InvalidOperationException when no router exists or the provider lacks configuration;
    /// the second message names the provider by its display name.
    /// </summary>
    private IProviderGenerationRouter RequireProviderRouter(AIProvider provider)
    {
        if (_providerRouter is not { } router) throw new InvalidOperationException("Provider services are not initialized.");
        if (!router.IsConfigured(provider)) throw new InvalidOperationException($"{ProviderModelCatalog.Get(provider).DisplayName}: API key required.");
        return router;
    }
}
