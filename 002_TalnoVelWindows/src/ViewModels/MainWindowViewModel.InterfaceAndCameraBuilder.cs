/*
 * Keeps the main view model's interface, camera-builder, audio-studio and startup-presentation
 * state, and derives many visibility and label flags from the current mode, model and provider.
 * The camera builder has two sets of four preset fields. The applied set is persisted. The draft
 * set is edited in the dialog, copied from the applied set on open and cancel, and copied back on
 * apply. Every preset setter normalises its input through CameraPresetCatalog.Find, so stored
 * values are catalogue labels or "Default". InitializeParityCommands must run before any command
 * property is used, because ApplyStartupPresentation and the dialogs execute those commands.
 */
using System.Globalization;
using System.Text.Json;
using System.Windows.Input;
using TalnoVel.Windows.Models;
using TalnoVel.Windows.Services;
using Avalonia.Threading;
using TalnoVel.Windows.Resources;
namespace TalnoVel.Windows.ViewModels;

public sealed partial class MainWindowViewModel
{
    public string SelectedInterfaceDesign
    {
        get => _interfaceDesign;
        set
        {
            // "New" and "Новый" map to "New", and anything else, including null, becomes
            // "Classic". The dependent flags and the save are triggered only when the stored value
            // actually changes.
            if (!SetProperty(ref _interfaceDesign, value is "New" or "Новый" ? "New" : "Classic")) return;
            RaisePropertyChanged(nameof(IsModernInterface));
            RaisePropertyChanged(nameof(IsClassicInterface));
            QueueSave();
        }
    }
    public bool IsModernInterface => _interfaceDesign == "New";
    public bool IsClassicInterface => !IsModernInterface;
    public bool IsRussianLanguage => _language == "ru";

    public double UiScale
    {
        get => _uiScale;
        set
        {
            // NaN and infinities reset the scale to 1. Finite values are clamped to the range
            // 0.75–1.5, so 2.0 is stored as 1.5 and 0.5 as 0.75.
            if (!SetProperty(ref _uiScale, double.IsFinite(value) ? Math.Clamp(value, 0.75, 1.5) : 1d)) return;
            RaisePropertyChanged(nameof(SelectedUiScale));
            QueueSave();
        }
    }
    public string SelectedUiScale
    {
        // The scale is shown as a whole percentage, so a UiScale of 1.25 displays as "125%".
        get => $"{Math.Round(UiScale * 100d):0}%";
        set
        {
            // Only one trailing '%' set is trimmed before an invariant-culture parse, so "90%"
            // becomes 0.9. Null or unparseable text is ignored. The UiScale setter then clamps, so
            // "200%" ends up as 1.5 and reads back as "150%".
            if (double.TryParse(value?.TrimEnd('%'), NumberStyles.Float, CultureInfo.InvariantCulture, out var percent))
                UiScale = percent / 100d;
        }
    }

    public string CameraPreset
    {
        get => _cameraPreset;
        // The section string picks the catalogue section used by SetCameraValue to look up the
        // value.
        set => SetCameraValue(ref _cameraPreset, value, "Camera", nameof(CameraPreset));
    }
    public string LensPreset
    {
        get => _lensPreset;
        set => SetCameraValue(ref _lensPreset, value, "Lens", nameof(LensPreset));
    }
    public string FocalLengthPreset
    {
        get => _focalLengthPreset;
        set => SetCameraValue(ref _focalLengthPreset, value, "FocalLength", nameof(FocalLengthPreset));
    }
    public string DepthOfFieldPreset
    {
        get => _depthOfFieldPreset;
        set => SetCameraValue(ref _depthOfFieldPreset, value, "DepthOfField", nameof(DepthOfFieldPreset));
    }
    public string CameraBuilderDraftCamera
    {
        get => _cameraDraftCamera;
        // Draft setters use the same catalogue sections as the applied presets, but they do not
        // save.
        set => SetCameraDraftValue(ref _cameraDraftCamera, value, "Camera", nameof(CameraBuilderDraftCamera));
    }
    public string CameraBuilderDraftLens
    {
        get => _cameraDraftLens;
        set => SetCameraDraftValue(ref _cameraDraftLens, value, "Lens", nameof(CameraBuilderDraftLens));
    }
    public string CameraBuilderDraftFocal
    {
        get => _cameraDraftFocal;
        set => SetCameraDraftValue(ref _cameraDraftFocal, value, "FocalLength", nameof(CameraBuilderDraftFocal));
    }
    public string CameraBuilderDraftDepth
    {
        get => _cameraDraftDepth;
        set => SetCameraDraftValue(ref _cameraDraftDepth, value, "DepthOfField", nameof(CameraBuilderDraftDepth));
    }
    /// <summary>
    /// This is recomputed on each read and is true when any of the four draft fields is not
    /// "Default". SetCameraDraftValue raises its change notification.
    /// </summary>
    public bool HasCameraBuilderDraftSelection =>
        new[] { CameraBuilderDraftCamera, CameraBuilderDraftLens, CameraBuilderDraftFocal, CameraBuilderDraftDepth }
            .Any(value => value != "Default");
    public string CameraBuilderSummary
    {
        get
        {
            // When all four presets are "Default", a localised "not in use" text is shown.
            // Otherwise only the non-default labels are joined. For example, with only lens and
            // depth set, the result is "<lens> · <depth>".
            string[] presets = [CameraPreset, LensPreset, FocalLengthPreset, DepthOfFieldPreset];
            return presets.All(x => x == "Default")
                ? Localized("Not in use · Default", "Не используется · По умолчанию")
                : string.Join(" · ", presets.Where(x => x != "Default"));
        }
    }
    public bool IsCameraBuilderOpen
    {
        get => _isCameraBuilderOpen;
        // The setter is private. In this file it is changed only by the open, apply and cancel
        // camera-builder commands.
        private set => SetProperty(ref _isCameraBuilderOpen, value);
    }
    public string AudioStudioDraft
    {
        get => _audioStudioDraft;
        set
        {
            // The character-count text depends on the draft, so it is re-notified only when the
            // draft really changes.
            if (SetProperty(ref _audioStudioDraft, value))
                RaisePropertyChanged(nameof(AudioStudioCharacterCountText));
        }
    }
    public string AudioStudioStyleDraft
    {
        get => _audioStudioStyleDraft;
        set => SetProperty(ref _audioStudioStyleDraft, value);
    }

    /// <summary>
    /// This property is null until InitializeParityCommands assigns it.
    /// </summary>
    public ICommand OpenCameraBuilderCommand { get; private set; } = null!;
    public ICommand ResetCameraBuilderCommand { get; private set; } = null!;
    public ICommand ResetCameraBuilderDraftCommand { get; private set; } = null!;
    public ICommand ApplyCameraBuilderCommand { get; private set; } = null!;
    public ICommand CancelCameraBuilderCommand { get; private set; } = null!;
    public ICommand ApplyAudioStudioCommand { get; private set; } = null!;
    public ICommand CancelAudioStudioCommand { get; private set; } = null!;
    public ICommand CopyCurrentPromptCommand { get; private set; } = null!;
    public ICommand ClearPromptCommand { get; private set; } = null!;
    public ICommand SwapVideoFramesCommand { get; private set; } = null!;
    public ICommand CycleCameraPresetCommand { get; private set; } = null!;

    private void InitializeParityCommands()
    {
        OpenCameraBuilderCommand = new RelayCommand(() =>
        {
            // Copying the applied presets into the draft before showing the dialog means edits
            // from an earlier cancelled session do not reappear.
            RestoreCameraBuilderDraft();
            IsCameraBuilderOpen = true;
        });
        ResetCameraBuilderCommand = new RelayCommand(() =>
            CameraPreset = LensPreset = FocalLengthPreset = DepthOfFieldPreset = "Default");
        ResetCameraBuilderDraftCommand = new RelayCommand(() =>
            CameraBuilderDraftCamera = CameraBuilderDraftLens = CameraBuilderDraftFocal = CameraBuilderDraftDepth = "Default");
        ApplyCameraBuilderCommand = new RelayCommand(() =>
        {
            // Each applied setter looks the draft label up in the catalogue again. The final
            // QueueSave runs even if none of the four values changed.
            CameraPreset = CameraBuilderDraftCamera;
            LensPreset = CameraBuilderDraftLens;
            FocalLengthPreset = CameraBuilderDraftFocal;
            DepthOfFieldPreset = CameraBuilderDraftDepth;
            IsCameraBuilderOpen = false;
            QueueSave();
        });
        CancelCameraBuilderCommand = new RelayCommand(() =>
        {
            // The draft is reset after closing so that the next open starts from the applied
            // presets.
            IsCameraBuilderOpen = false;
            RestoreCameraBuilderDraft();
        });
        ApplyAudioStudioCommand = new RelayCommand(() =>
        {
            // The committed audio prompt is always updated. The visible Prompt is replaced only in
            // audio mode, so another mode's prompt is left alone.
            _audioPrompt = AudioStudioDraft;
            if (IsAudioMode) Prompt = _audioPrompt;
            AudioStyleInstructions = AudioStudioStyleDraft;
            IsAudioStudioOpen = false;
            QueueSave();
        });
        CancelAudioStudioCommand = new RelayCommand(CancelAudioStudio);
        // The copy task is discarded, so the command returns before the clipboard write finishes,
        // and any failure is not observed here.
        CopyCurrentPromptCommand = new RelayCommand(() => _ = _desktopIntegration.CopyTextAsync(Prompt));
        ClearPromptCommand = new RelayCommand(() => Prompt = "");
        SwapVideoFramesCommand = new RelayCommand(() =>
        {
            (VideoStartFrameItem, VideoEndFrameItem) = (VideoEndFrameItem, VideoStartFrameItem);
        });
        CycleCameraPresetCommand = new RelayCommand<string>(CyclePreset);
        InitializePromptActions();
        InitializeProviderCommands();
        InitializeStoryboardCommands();
        InitializeGalleryParityCommands();
        InitializeAudioFeatures();
        InitializeShellParity();
        InitializeGenerationPromptFeatures();
        InitializeFaceGrid();
        InitializeReferenceTokens();
    }

    private void OpenAudioStudio()
    {
        // The text draft is reloaded from the committed prompt only when the studio is not already
        // open, so reopening it keeps unsaved text. The style draft is reloaded every time.
        if (!IsAudioStudioOpen) AudioStudioDraft = _audioPrompt;
        AudioStudioStyleDraft = AudioStyleInstructions;
        IsAudioStudioOpen = true;
        RaisePropertyChanged(nameof(AudioStudioCharacterCountText));
    }

    private void CancelAudioStudio()
    {
        IsAudioStudioOpen = false;
        // Cancel throws away both drafts by reloading them from the committed prompt and style
        // instructions.
        AudioStudioDraft = _audioPrompt;
        AudioStudioStyleDraft = AudioStyleInstructions;
    }

    private void SetCameraValue(ref string field, string value, string section, string name)
    {
        var preset = CameraPresetCatalog.Find(section, value);
        // A value the catalogue does not recognise is stored as "Default". A recognised value is
        // stored as the preset's Label, which may differ from the input. The summary refresh and
        // the save happen only on a real change.
        if (!SetProperty(ref field, preset?.Label ?? "Default", name)) return;
        RaisePropertyChanged(nameof(CameraBuilderSummary));
        QueueSave();
    }

    private void SetCameraDraftValue(ref string field, string value, string section, string name)
    {
        var preset = CameraPresetCatalog.Find(section, value);
        // Draft changes only notify the draft-selection flag. Nothing is saved until Apply copies
        // the draft into the applied presets.
        if (SetProperty(ref field, preset?.Label ?? "Default", name))
            RaisePropertyChanged(nameof(HasCameraBuilderDraftSelection));
    }

    private void RestoreCameraBuilderDraft()
    {
        // The draft setters normalise through the same catalogue sections, so applied labels copy
        // across unchanged.
        CameraBuilderDraftCamera = CameraPreset;
        CameraBuilderDraftLens = LensPreset;
        CameraBuilderDraftFocal = FocalLengthPreset;
        CameraBuilderDraftDepth = DepthOfFieldPreset;
    }

    private string CompiledPrompt(string prompt) => CompileGenerationPrompt(prompt);

    private void RestoreParitySettings(AppSettings s)
    {
        // The interface design is restored first, through its setter, so the saved value is
        // normalised to "New" or "Classic".
        SelectedInterfaceDesign = s.InterfaceDesign;
        // An unparseable provider name, or one the catalogue reports as unavailable, falls back to
        // Fal. The field is written directly, so the notifications below are raised by hand.
        _provider = Enum.TryParse<AIProvider>(s.Provider, out var provider)
            && ProviderModelCatalog.IsAvailable(provider) ? provider : AIProvider.Fal;
        // Only audio modes for which the restored provider has at least one audio model are
        // offered. This is why the provider must be settled before this step.
        var availableModes = Enum.GetValues<AudioGenerationMode>()
            .Where(mode => ProviderModelCatalog.GetAudio(_provider, mode).Count > 0)
            .Select(AudioModeName).ToArray();
        // The saved mode is kept only if it is among the available modes. Otherwise the first
        // available mode is used, and "Text to Speech" is used when none are available.
        _audioGenerationMode = availableModes.Contains(s.AudioGenerationMode)
            ? s.AudioGenerationMode : availableModes.FirstOrDefault() ?? "Text to Speech";
        RefreshProviderGroups();
        RaisePropertyChanged(nameof(SelectedProvider));
        RaisePropertyChanged(nameof(SelectedAudioGenerationMode));
        RaiseProviderSecretProperties();
        UiScale = s.UiScale;
        ImageQuality = s.ImageQuality;
        VideoNoSpeak = s.VideoNoSpeak;
        CameraPreset = s.CameraPreset;
        LensPreset = s.LensPreset;
        FocalLengthPreset = s.FocalLengthPreset;
        DepthOfFieldPreset = s.DepthOfFieldPreset;
        // An unknown Kling shot mode falls back to "Single shot". This field is also assigned
        // directly, without a setter.
        _klingShotMode = KlingShotModeOptions.Contains(s.KlingShotMode)
            ? s.KlingShotMode : "Single shot";
        // At most the first six saved storyboard shots are re-added.
        foreach (var shot in s.StoryboardShots.Take(6)) AddShot(shot.Prompt, shot.Duration);
        RestoreAudioFeatures(s);
        RestoreProviderExecutionSettings(s);
        RestoreFaceGridSettings(s);
        IdentityRealismLockEnabled = s.IdentityRealismLockEnabled;
        // A blank or missing enhancer system prompt is replaced by the "Video" policy text.
        PromptEnhancerSystemPrompt = string.IsNullOrWhiteSpace(s.PromptEnhancerSystemPrompt)
            ? PromptEnhancementService.Policy("Video") : s.PromptEnhancerSystemPrompt;
    }

    public void ApplyStartupPresentation(string[] arguments)
    {
        // The design and scale switches are matched by a case-insensitive prefix. The value is
        // everything after the first '=', so "--ui-scale=1.25" sets a scale of 1.25, which is then
        // clamped.
        var design = arguments.FirstOrDefault(x => x.StartsWith("--interface-design=", StringComparison.OrdinalIgnoreCase));
        if (design is not null) SelectedInterfaceDesign = design[(design.IndexOf('=') + 1)..];
        var scale = arguments.FirstOrDefault(x => x.StartsWith("--ui-scale=", StringComparison.OrdinalIgnoreCase));
        if (scale is not null && double.TryParse(scale[(scale.IndexOf('=') + 1)..], NumberStyles.Float, CultureInfo.InvariantCulture, out var value)) UiScale = value;
        // Bare switches are matched exactly and are case-sensitive. Unlike the prefixed options,
        // "--Open-Camera-Builder" is not recognised.
        if (arguments.Contains("--open-camera-builder")) OpenCameraBuilderCommand.Execute(null);
        if (arguments.Contains("--open-settings") || arguments.Contains("--open-storage-settings"))
        {
            OpenSettingsCommand.Execute(null);
            // The settings-pane prefix is matched case-sensitively. "--open-storage-settings"
            // selects "generation" after any explicit pane, so it takes precedence.
            var pane = arguments.FirstOrDefault(x => x.StartsWith("--settings-pane="));
            if (pane is not null) SelectSettingsPaneCommand.Execute(pane[(pane.IndexOf('=') + 1)..]);
            if (arguments.Contains("--open-storage-settings")) SelectSettingsPaneCommand.Execute("generation");
        }
        if (arguments.Contains("--open-audio-studio")) OpenAudioStudioCommand.Execute(null);
        if (arguments.Contains("--open-prompts")) OpenPromptLibraryCommand.Execute(null);
        if (arguments.Contains("--open-storyboard")) OpenStoryboardCommand.Execute(null);
        if (arguments.Contains("--open-expenses")) OpenExpensesCommand.Execute(null);
        if (arguments.Contains("--open-gallery-details")) OpenGalleryDetailsCommand.Execute(SelectedGalleryItem);
        if (arguments.Contains("--open-fullscreen")) OpenFullscreenCommand.Execute(SelectedGalleryItem);
        if (arguments.Contains("--open-lyrics")) OpenLyricsGeneratorCommand.Execute(null);
        if (arguments.Contains("--open-welcome")) OpenWelcomeCommand.Execute(null);
        if (arguments.Contains("--open-save-prompt"))
        {
            // A placeholder prompt is inserted only for the offline fixture and only when the
            // prompt is blank. This lets the save dialog's CanExecute pass.
            if (string.IsNullOrWhiteSpace(Prompt) && arguments.Contains("--offline-ui-fixture"))
                Prompt = "Synthetic prompt for verifying the save dialog. No provider request was made.";
            if (OpenSavePromptCommand.CanExecute(null)) OpenSavePromptCommand.Execute(null);
        }
        if (arguments.Contains("--offline-ui-fixture") && arguments.Contains("--open-license"))
            ConfigureLicenseFixtureVisibility(true);
        if (arguments.Contains("--open-prompt-review") && arguments.Contains("--offline-ui-fixture"))
        {
            // The review dialog is filled with fixed text and the current prompt context so it can
            // be shown without any provider call.
            _originalImprovementPrompt = Prompt; _promptReviewMode = Mode;
            _improvementFingerprint = PromptContext();
            ImprovedPrompt = "A synthetic prompt for verifying the review dialog. No provider request was made.";
            PromptReviewContextText = "GPT-6 Luna · Text only";
            PromptReviewCostText = "Est. US$0.0004";
            IsPromptReviewOpen = true;
        }
    }

    public void WriteFixturePresentationReport()
    {
        // This does nothing unless the process was started with "--offline-ui-fixture". The
        // PropertyChanged handler is attached once, guarded by the subscribed flag, even if no
        // data directory is set.
        if (!Environment.GetCommandLineArgs().Contains("--offline-ui-fixture")) return;
        if (!_fixturePresentationSubscribed)
        {
            _fixturePresentationSubscribed = true;
            PropertyChanged += (_, args) =>
            {
                // Only the listed properties trigger a rewrite. While a refresh is pending,
                // further changes are ignored, so a burst of changes produces a single background
                // write.
                if (args.PropertyName is not (nameof(SelectedVideoModelGroup) or nameof(SelectedVideoVariant) or
                    nameof(SeedanceTask) or nameof(VeoReferencesMode) or nameof(SelectedModel) or
                    nameof(IsVideoFramesExpanded) or nameof(ShowsVideoFramesPanel)) || _fixturePresentationRefreshPending) return;
                _fixturePresentationRefreshPending = true;
                // The pending flag is cleared before rewriting so that changes made during the
                // write can schedule a new one. IO and access errors are swallowed only in this
                // deferred path, not in a direct call.
                Dispatcher.UIThread.Post(() =>
                {
                    _fixturePresentationRefreshPending = false;
                    try { WriteFixturePresentationReport(); }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
                }, DispatcherPriority.Background);
            };
        }
        var directory = Environment.GetEnvironmentVariable("TALNOVEL_DATA_DIRECTORY");
        // Without a non-blank TALNOVEL_DATA_DIRECTORY, no report is written.
        if (string.IsNullOrWhiteSpace(directory)) return;
        Directory.CreateDirectory(directory);
        var value = new { design = SelectedInterfaceDesign, scale = UiScale,
            mode = Mode, model = SelectedModel, provider = CurrentProvider.ToString(),
            audioMode = SelectedAudioGenerationMode,
            videoGroup = SelectedVideoModelGroup, variant = SelectedVideoVariant,
            multiMode = VeoReferencesMode, seedanceTask = SeedanceTask,
            faceGridEnabled = SeedanceFaceGridEnabled, faceGridOpacity = SeedanceFaceGridOpacity,
            faceGridStyle = SeedanceFaceGridStyle,
            framesVisible = ShowsVideoFramesPanel,
            framesDisclosure = ShowsVideoFramesDisclosure,
            framesExpanded = IsVideoFramesExpanded,
            framesContentVisible = IsVideoFramesContentVisible,
            settingsPane = SelectedSettingsPane,
            resolution = Resolution, theme = Theme, language = _language, dialogs = new { settings = IsSettingsOpen,
                settingsGeneration = IsSettingsOpen && IsGenerationSettingsPane,
                audio = IsAudioStudioOpen,
                prompts = IsPromptLibraryOpen, trim = IsTrimEditorOpen, mask = IsMaskEditorOpen,
                camera = IsCameraBuilderOpen, planner = IsPromptReviewOpen, timeline = IsStoryboardOpen,
                usage = IsExpensesOpen, details = IsGalleryDetailsOpen, fullscreen = IsFullscreenOpen,
                lyrics = IsLyricsGeneratorOpen, welcome = IsWelcomeOpen, license = IsLicenseGateVisible,
                save = IsSavePromptOpen } };
        // Each call overwrites the same qa-presentation.json snapshot of the current mode, model,
        // panel and dialog state.
        File.WriteAllText(Path.Combine(directory, "qa-presentation.json"), JsonSerializer.Serialize(value));
    }

    public string SettingsFooterVersionText => "TalnoVel beta " + AppVersionText;
    public bool IsKieProvider => CurrentProvider == AIProvider.Kie;
    /// <summary>
    /// These two values back a boolean setting selector, with the off value listed first.
    /// </summary>
    public bool[] EnabledSettingOptions => [false, true];

    /// <summary>
    /// Quality is shown only in image mode for a catalogued model that is not the GPT Image 2.6
    /// premium variant. On Kie, it is further limited to models with Fal GPT quality tiers and the
    /// four listed model ids.
    /// </summary>
    public bool ShowsImageQualityForCurrentModel =>
        IsImageMode
        && TalnoVel.Windows.Services.ImageModelCatalog.FindByDisplayName(SelectedModel) is { } imageModel
        && !TalnoVel.Windows.Services.GptImage26.IsGptImage26Premium(imageModel.Id)
        && (CurrentProvider != AIProvider.Kie
            || TalnoVel.Windows.Services.GptImage26.HasFalGptQualityTiers(imageModel.Id)
            || imageModel.Id is TalnoVel.Windows.Models.ImageModelId.GptImage2 or TalnoVel.Windows.Models.ImageModelId.KieGptImage2Edit
                or TalnoVel.Windows.Models.ImageModelId.KieGptImage2Text or TalnoVel.Windows.Models.ImageModelId.KieNanoBananaPro);

    /// <summary>
    /// Topaz Image Enhance is the catalogues' upscaler; which provider offers it is the provider
    /// catalogue's to say (today KIE.ai).
    /// </summary>
    public bool IsTopazImageEnhance =>
        IsImageMode
        && TalnoVel.Windows.Services.ImageModelCatalog.FindByDisplayName(SelectedModel)?.Id == TalnoVel.Windows.Models.ImageModelId.TopazImageEnhance;
    /// <summary>
    /// Output settings are hidden for the upscaler, because it has no generation output options.
    /// </summary>
    public bool ShowsImageOutputSettings => IsImageMode && !IsTopazImageEnhance;

    /// <summary>
    /// The same quality setting is relabelled per model: "Background" for the Kie GPT Image 2 text
    /// model and "Reasoning" for Kie Nano Banana Pro.
    /// </summary>
    public string ImageQualitySettingLabel =>
        TalnoVel.Windows.Services.ImageModelCatalog.FindByDisplayName(SelectedModel)?.Id switch
        {
            TalnoVel.Windows.Models.ImageModelId.KieGptImage2Text => Localized("Background", "Фон"),
            TalnoVel.Windows.Models.ImageModelId.KieNanoBananaPro => Localized("Reasoning", "Рассуждение"),
            _ => Localized("Quality", "Качество")
        };

    /// <summary>
    /// For the Qwen layered model, the count setting means a maximum layer count instead of an
    /// image count.
    /// </summary>
    public string ImageCountSettingLabel =>
        TalnoVel.Windows.Services.ImageModelCatalog.FindByDisplayName(SelectedModel)?.Id == TalnoVel.Windows.Models.ImageModelId.KieQwenLayered
            ? AppStrings.Text("Max layers", "Макс. слоёв")
            : AppStrings.Text("Images", "Изображений");

    public string ImageResolutionLabel =>
        IsTopazImageEnhance ? Localized("Upscale", "Масштаб") : Localized("Resolution", "Разрешение");
    public bool ShowsImageResolution => IsImageMode && ResolutionOptions.Count > 0;
    /// <summary>
    /// The aspect setting is hidden for the upscaler and the Qwen layered model, and for Kie
    /// Seedream 4 Edit when a reference image is present. On Fal, it is also hidden for models with
    /// GPT quality tiers.
    /// </summary>
    public bool ShowsImageAspect => IsImageMode && !IsTopazImageEnhance
        && TalnoVel.Windows.Services.ImageModelCatalog.FindByDisplayName(SelectedModel)?.Id
            is not TalnoVel.Windows.Models.ImageModelId.KieQwenLayered
        && !(CurrentProvider == AIProvider.Kie && TalnoVel.Windows.Services.ImageModelCatalog.FindByDisplayName(SelectedModel)?.Id == TalnoVel.Windows.Models.ImageModelId.KieSeedream4Edit && HasReferenceImage)
        && (CurrentProvider != AIProvider.Fal || TalnoVel.Windows.Services.ImageModelCatalog.FindByDisplayName(SelectedModel) is not { } imageModel
            || !TalnoVel.Windows.Services.GptImage26.HasFalGptQualityTiers(imageModel.Id));
    public bool AllowsFalOnlyGalleryActions => CurrentProvider == AIProvider.Fal;
    public string SelectedEditingApplicationLabel => DefaultEditingApplication == "DaVinci" ? "DaVinci Resolve" : "Premiere";
    public bool HasLicenseActivation => _licenseActivation is not null;
    /// <summary>
    /// This produces text such as "PRO · expires &lt;date&gt;", with a localised "never" when
    /// ExpiresAt is null. It is empty when there is no activation.
    /// </summary>
    public string LicensePlanExpiryText => _licenseActivation is { } license
        ? $"{license.Plan.ToUpperInvariant()} · {Localized("expires", "заканчивается")} {license.ExpiresAt ?? Localized("never", "никогда")}" : "";
    public string LicenseMaskedKeyText => _licenseActivation?.MaskedKey ?? "";
    /// <summary>
    /// Busy state is inferred from the English or Russian prefix of the status text, so status
    /// messages must keep these prefixes for the busy flag to work.
    /// </summary>
    public bool LicenseGateIsWorking =>
        LicenseStatusText.StartsWith("Checking", StringComparison.OrdinalIgnoreCase) ||
        LicenseStatusText.StartsWith("Activating", StringComparison.OrdinalIgnoreCase) ||
        LicenseStatusText.StartsWith("Провер", StringComparison.OrdinalIgnoreCase) ||
        LicenseStatusText.StartsWith("Активац", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Activation needs a non-blank key and no check or activation already in progress.
    /// </summary>
    public bool CanActivateLicense => !LicenseGateIsWorking && !string.IsNullOrWhiteSpace(LicenseKeyInput);
    public bool ShowsLicenseRetry => !LicenseGateIsWorking && !_isLicenseActive;
    public string LicenseActivateLabel => LicenseGateIsWorking ? "Please wait" : "Activate";
    public bool HasPromptText => !string.IsNullOrWhiteSpace(Prompt);
    /// <summary>
    /// Unlike HasPromptText, this counts whitespace-only prompts as text.
    /// </summary>
    public bool HasRawPromptText => Prompt.Length > 0;
    /// <summary>
    /// The collapsible frames header appears only in the modern design, when there is no catalogue
    /// video and both the frames and Seedance edit panels are shown.
    /// </summary>
    public bool ShowsVideoFramesDisclosure =>
        CatalogVideo is null && IsModernInterface && ShowsVideoFramesPanel && ShowsSeedanceEditPanel;
    public bool IsVideoFramesExpanded
    {
        get => _videoFramesExpanded;
        set
        {
            if (SetProperty(ref _videoFramesExpanded, value))
                RaisePropertyChanged(nameof(IsVideoFramesContentVisible));
        }
    }
    /// <summary>
    /// Frame content is visible whenever the frames panel is shown, except when the disclosure is
    /// present and collapsed.
    /// </summary>
    public bool IsVideoFramesContentVisible => ShowsVideoFramesPanel
        && (!ShowsVideoFramesDisclosure || IsVideoFramesExpanded);
    /// <summary>
    /// Swapping is allowed when at least one frame is set, so a single frame can be moved to the
    /// other slot.
    /// </summary>
    public bool CanSwapVideoFrames => HasVideoStartFrame || HasVideoEndFrame;
    public string VideoFramesDisclosureTitle => Localized("Start / End frames", "Первый / последний кадр");
    public string ModernReferencesTitle => IsTopazImageEnhance
        ? Localized("Source image", "Исходное изображение")
        : Localized("References", "Референсы");
    /// <summary>
    /// The source video can be dragged only under multi-reference routing. Otherwise the drag
    /// identity is null.
    /// </summary>
    public string? SourceVideoDragIdentity =>
        UsesMultiReferenceInputRouting ? SourceVideoItem?.Id : null;
    public string ModernGenerateAudioText => Localized("Generate Audio", "Создать аудио");
    public string ModernSourceVideoTitle => Localized("Source video", "Исходное видео");
}
