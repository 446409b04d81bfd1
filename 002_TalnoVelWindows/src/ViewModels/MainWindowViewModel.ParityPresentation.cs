/*
 * Supplies the main window's derived display state for video references, frames, billing,
 * expenses, themes, camera presets, hotkeys and licensing, in English or Russian through
 * Localized. Most of these getters have no backing field and raise no change notice themselves, so
 * InitializeParityPresentation attaches one PropertyChanged handler that maps each source property
 * to the computed properties that depend on it. The same partial opens support mail drafts and
 * lazily builds a preview audio workspace. That workspace's ArtifactReady event feeds
 * PublishPreviewAudioArtifact, which updates an existing gallery record or inserts a new one and
 * queues a save.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Controls.ApplicationLifetimes;
using TalnoVel.Windows.Models;
using TalnoVel.Windows.Services;
using TalnoVel.Windows.Themes;
using TalnoVel.Windows.Views;

namespace TalnoVel.Windows.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Wires change notices and the two support commands; each call adds another set of handlers,
    /// so repeated calls would raise every dependent property more than once.
    /// </summary>
    private void InitializeParityPresentation()
    {
        // HasNoExpenseRows is computed from the collection's count, so it is re-raised on every
        // add, remove or reset of the rows.
        ExpenseEndpointRows.CollectionChanged += (_, _) => RaisePropertyChanged(nameof(HasNoExpenseRows));
        // AppVersionText is read when the command runs, not when it is created; the remaining
        // template headings are left blank for the user to fill in.
        OpenBugReportCommand = new RelayCommand(() => OpenSupportDraftAsync("TalnoVel bug report", "App version: " + AppVersionText + "\nWindows version:\nSteps to reproduce:\nExpected result:\nActual result:\nScreenshot/video:\n"));
        OpenFeedbackCommand = new RelayCommand(() => OpenSupportDraftAsync("TalnoVel feedback", "App version: " + AppVersionText + "\n\nFeedback:\n"));
        // Each branch lists the inputs a group of computed getters reads; adding an input to one
        // of those getters without adding it here leaves bound views stale.
        PropertyChanged += (_, args) =>
        {
            // Frame labels, file names and the summary all depend on the two frame items, the
            // interface style and the language.
            if (args.PropertyName is nameof(ShowsVideoFramesPanel) or nameof(IsModernInterface) or nameof(AppLanguage) or nameof(VideoStartFrameItem) or nameof(VideoEndFrameItem))
            {
                foreach (var property in new[] { nameof(ShowsVideoFramesDisclosure), nameof(IsVideoFramesContentVisible), nameof(CanSwapVideoFrames), nameof(VideoFramesDisclosureTitle), nameof(VideoFramesSwapHelp), nameof(VideoStartFrameFileName), nameof(VideoEndFrameFileName), nameof(VideoFramesSummary) })
                    RaisePropertyChanged(property);
            }
            // Reference titles and source-video texts depend on the selected model and provider,
            // the task and the source video.
            if (args.PropertyName is nameof(ShowsSeedanceEditPanel) or nameof(AppLanguage) or nameof(SelectedModel) or nameof(SelectedProvider) or nameof(SeedanceTask) or nameof(SourceVideoItem))
            {
                foreach (var property in new[] { nameof(ModernReferencesTitle), nameof(ModernGenerateAudioText), nameof(SourceVideoDragIdentity), nameof(ModernSourceVideoTitle), nameof(ModernImageReferencesTitle), nameof(ModernVideoReferencesTitle), nameof(ModernAudioReferencesTitle), nameof(MultiReferenceSourceRequirement), nameof(ShowsModernVideoEditWarning), nameof(ModernVideoEditWarningText), nameof(MultiReferenceSourceAction), nameof(ShowsMultiReferenceSourceToken), nameof(ModernAudioReferencesAcceptedText) })
                    RaisePropertyChanged(property);
            }
            if (args.PropertyName == nameof(Theme)) { RaisePropertyChanged(nameof(SelectedThemeDescription)); RaisePropertyChanged(nameof(ClassicThemeSwatches)); }
            if (args.PropertyName == nameof(AvailableReleaseNotes)) RaisePropertyChanged(nameof(HasAvailableReleaseNotes));
            // Billing texts switch between showing an amount, an error or the key requirement, and
            // the key text names the current provider.
            if (args.PropertyName is nameof(BalanceText) or nameof(BillingError) or nameof(SelectedProvider) or nameof(AppLanguage)) { RaisePropertyChanged(nameof(HasBillingAmount)); RaisePropertyChanged(nameof(ShowsBillingKeyRequirement)); RaisePropertyChanged(nameof(SettingsRequiresKeyText)); }
            if (args.PropertyName is nameof(BalanceText) or nameof(SelectedProvider) or nameof(ExpenseCurrencyText) or nameof(AppLanguage)) { RaisePropertyChanged(nameof(ExpenseThirdMetricTitle)); RaisePropertyChanged(nameof(ExpenseThirdMetricValue)); RaisePropertyChanged(nameof(ExpenseUsageTitle)); RaisePropertyChanged(nameof(ExpenseUsageDescription)); }
            // This list has to match the flags read by CanDisplayGalleryVideoSurface; a missing
            // flag would leave the gallery video showing under that overlay.
            if (args.PropertyName is nameof(IsFullscreenOpen) or nameof(IsTrimEditorOpen) or nameof(IsSavePromptOpen) or nameof(IsMaskEditorOpen) or nameof(IsSettingsOpen) or nameof(IsExpensesOpen) or nameof(IsPromptLibraryOpen) or nameof(IsCameraBuilderOpen) or nameof(IsPromptReviewOpen) or nameof(IsGalleryDetailsOpen) or nameof(IsLicenseGateVisible) or nameof(IsLyricsGeneratorOpen) or nameof(IsWelcomeOpen)) RaisePropertyChanged(nameof(CanDisplayGalleryVideoSurface));
            // Kept in step with the flags read by SettingsDoneIsDefault.
            if (args.PropertyName is nameof(IsSettingsOpen) or nameof(IsExpensesOpen) or nameof(IsTrimEditorOpen) or nameof(IsSavePromptOpen) or nameof(IsPromptLibraryOpen) or nameof(IsCameraBuilderOpen) or nameof(IsPromptReviewOpen) or nameof(IsLyricsGeneratorOpen) or nameof(IsGalleryDetailsOpen)) RaisePropertyChanged(nameof(SettingsDoneIsDefault));
            if (args.PropertyName is nameof(AppLanguage) or nameof(SelectedInterfaceDesign)) { RaisePropertyChanged(nameof(ClassicInterfaceDesignDescription)); RaisePropertyChanged(nameof(ClassicLanguageDescription)); }
            if (args.PropertyName is nameof(AppLanguage) or nameof(IsRussianLanguage)) RaisePropertyChanged(nameof(NativeAppearanceDesignWidth));
            if (args.PropertyName is nameof(SelectedModel) or nameof(Mode)) { RaisePropertyChanged(nameof(ShowsImageAspect)); RaisePropertyChanged(nameof(ShowsImageResolution)); RaisePropertyChanged(nameof(ShowsImageQualityForCurrentModel)); }
            if (args.PropertyName == nameof(SelectedProvider)) { RaisePropertyChanged(nameof(AllowsFalOnlyGalleryActions)); RaisePropertyChanged(nameof(IsKieProvider)); }
            if (args.PropertyName == nameof(DefaultEditingApplication)) RaisePropertyChanged(nameof(SelectedEditingApplicationLabel));
            // Any license input or activation change re-raises the whole license presentation
            // group at once.
            if (args.PropertyName is nameof(LicenseStatusText) or nameof(LicenseKeyInput) or nameof(IsLicenseActive) or nameof(AppLanguage)) RaiseLicensePresentation();
            if (args.PropertyName is nameof(Prompt) or nameof(IsImprovingPrompt)) { RaisePropertyChanged(nameof(HasPromptText)); RaisePropertyChanged(nameof(HasRawPromptText)); RaisePropertyChanged(nameof(CanEditPromptActions)); }
            if (args.PropertyName is nameof(CameraBuilderSummary) or nameof(RawPromptEnabled) or nameof(AppLanguage)) { RaisePropertyChanged(nameof(HasCameraBuilderSelection)); RaisePropertyChanged(nameof(ShowsSavedCameraRawStatus)); RaisePropertyChanged(nameof(ModernCameraBuilderSummary)); RaisePropertyChanged(nameof(ClassicCameraBuilderPrimarySummary)); RaisePropertyChanged(nameof(ClassicCameraBuilderSecondarySummary)); }
            if (args.PropertyName is nameof(BifrostImageToImageHotkeyText) or nameof(BifrostImageToVideoHotkeyText) or nameof(BifrostVideoToVideoHotkeyText) or nameof(AppLanguage)) { RaisePropertyChanged(nameof(BifrostImageToImageHotkeyFullText)); RaisePropertyChanged(nameof(BifrostImageToVideoHotkeyFullText)); RaisePropertyChanged(nameof(BifrostVideoToVideoHotkeyFullText)); }
        };
    }

    /// <summary>
    /// In the keyframesSeconds catalog mode the image list acts as intermediate frames; with three
    /// images the English title reads "Middle frames · 3", otherwise "Image refs · 3".
    /// </summary>
    public string ModernImageReferencesTitle => CatalogVideo?.Mode == "keyframesSeconds"
        ? Localized($"Middle frames · {VideoReferenceImages.Count}", $"Промежуточные кадры · {VideoReferenceImages.Count}")
        : Localized($"Image refs · {VideoReferenceImages.Count}", $"Фото-референсы · {VideoReferenceImages.Count}");

    public string ModernVideoReferencesTitle =>
        Localized($"Video refs · {VideoReferenceVideos.Count}", $"Видео-референсы · {VideoReferenceVideos.Count}");

    /// <summary>
    /// When the catalog model takes target_audio_url, the audio slot holds a single target track,
    /// so no count is shown.
    /// </summary>
    public string ModernAudioReferencesTitle => CatalogVideo?.Has("target_audio_url") == true
        ? Localized("Target audio", "Целевое аудио")
        : Localized($"Audio refs · {VideoReferenceAudios.Count}", $"Аудио-референсы · {VideoReferenceAudios.Count}");

    /// <summary>
    /// The source video is required when the catalog marks it as a source input, when the edit
    /// panel is shown, or for Grok video-to-video on Fal in any task other than "reference"; in
    /// every other case it is optional.
    /// </summary>
    public string MultiReferenceSourceRequirement =>
        CatalogVideo?.Source == true || ShowsVideoEditPanel || (SelectedVideoModelId == VideoModelId.GrokImagineVideoToVideo && CurrentProvider == AIProvider.Fal && SeedanceTask != "reference")
            ? Localized("Required", "Обязательно")
            : Localized("Optional", "Необязательно");

    public string MultiReferenceSourceAction => HasSourceVideo ? Localized("Replace", "Заменить") : Localized("Add", "Добавить");

    public bool ShowsMultiReferenceSourceToken => ShowsSeedanceEditPanel && IsSourceVideoIndexed;

    /// <summary>
    /// The warning appears only on Fal for these two edit models, which take a video and a prompt.
    /// </summary>
    public bool ShowsModernVideoEditWarning =>
        CurrentProvider == AIProvider.Fal &&
        SelectedVideoModelId is VideoModelId.FluxProKontextMultiVideo or VideoModelId.WanEditVideo;

    /// <summary>
    /// Wan Edit points users to another model for mixed references; the FLUX text instead states
    /// that reference images are not supported.
    /// </summary>
    public string ModernVideoEditWarningText => SelectedVideoModelId == VideoModelId.WanEditVideo
        ? Localized("Edit Video accepts a video and a prompt. To combine image and video references, select Flash · References above.", "Edit Video принимает видео и промпт. Для сочетания фото- и видео-референсов выберите сверху Flash · References.")
        : Localized("FLUX Edit Video accepts a video and a prompt. This model does not support separate reference images.", "FLUX Edit Video принимает видео и промпт. Эта модель не поддерживает отдельные изображения-референсы.");

    public string VideoReferenceFormatsHint => Localized("MP4 / MOV. Clips use their selected trim range; reference limits depend on the model.", "MP4 / MOV. Используется выбранный диапазон клипа; ограничения зависят от модели.");

    /// <summary>
    /// Describes the accepted audio references for the selected video model.
    /// </summary>
    public string ModernAudioReferencesAcceptedText
    {
        get
        {
            // The Kling avatar model has fixed voice limits, so the validator is not consulted for
            // it.
            if (SelectedVideoModelId == VideoModelId.KlingDigitalHumanAvatar) return Localized("Up to 3 MP3 voice references · 3–12 seconds each · 50 MB per file", "До 3 голосовых MP3 · по 3–12 секунд · до 50 МБ на файл");
            var model = SelectedVideoModelId;
            // The limits lookup gets an options object built from the current aspect ratio,
            // resolution and native-audio setting with an empty prompt; if no video model is
            // selected the lookup is skipped.
            var limits = model is null ? null : SeedanceReferenceValidator.GetLimits(CurrentProvider, new VideoGenerationOptions(model.Value, "", 5, AspectRatio, Resolution, NativeAudio));
            // Without known limits only the generic formats are shown.
            if (limits is null) return "MP3 / WAV";
            // Extensions are upper-cased for display, so a list of mp3 and wav becomes "MP3, WAV".
            var formats = string.Join(", ", limits.Extensions.Select(x => x.ToUpperInvariant()));
            // On Kie the note about WAV preparation is appended after the localized main text.
            var normalizedNote = CurrentProvider == AIProvider.Kie ? Localized(" · imported audio is prepared as WAV", " · импортированное аудио подготавливается в WAV") : "";
            // The 0.## format drops trailing zeros, so a limit of 15 shows "15" and 15.5 shows
            // "15.5".
            return Localized($"Up to {limits.MaximumAudioCount} audio files · {formats} · 15 MB per file · {limits.MaximumDuration:0.##} s combined", $"До {limits.MaximumAudioCount} аудио · {formats} · до 15 МБ на файл · суммарно до {limits.MaximumDuration:0.##} с") + normalizedNote;
        }
    }

    public string VideoFramesSwapHelp => Localized("Swap start and end frames", "Поменять первый и последний кадр местами");
    public string VideoStartFrameFileName => FrameFileName(VideoStartFrameItem);
    public string VideoEndFrameFileName => FrameFileName(VideoEndFrameItem);
    /// <summary>
    /// The cascade checks the empty case first, then start only, then end only; the empty case
    /// shows a short text in the modern interface and the longer help text in the classic one.
    /// </summary>
    public string VideoFramesSummary =>
        !HasVideoStartFrame && !HasVideoEndFrame ? (IsModernInterface ? Localized("No frames selected.", "Кадры не выбраны.") : VideoFramesHelpText) :
        !HasVideoEndFrame ? Localized("Start frame is set.", "Первый кадр задан.") :
        !HasVideoStartFrame ? Localized("End frame is set.", "Последний кадр задан.") :
        Localized("Start and end frames are set.", "Первый и последний кадр заданы.");

    /// <summary>
    /// A missing item or one without an input file name shows the localized "Empty" placeholder.
    /// </summary>
    private string FrameFileName(GalleryItemViewModel? item) => item?.InputFileName ?? Localized("Empty", "Пусто");
    /// <summary>
    /// The key requirement shows only when there is neither an amount nor an error to show.
    /// </summary>
    public bool ShowsBillingKeyRequirement => !HasBillingAmount && !HasBillingError;
    /// <summary>
    /// The provider's display name comes from the catalog entry for the current provider and is
    /// placed inside both language variants.
    /// </summary>
    public string SettingsRequiresKeyText => Localized("Requires " + ProviderModelCatalog.Get(CurrentProvider).DisplayName + " API Key.", "Нужен " + ProviderModelCatalog.Get(CurrentProvider).DisplayName + " API Key.");
    /// <summary>
    /// The closure reads the report's currency each time it formats, falling back to USD when no
    /// report is loaded.
    /// </summary>
    public Func<double, string> ExpenseChartAmountFormatter => amount => FormatExpenseMoney(amount, _expenseReport?.Currency ?? "USD");
    public bool HasNoExpenseRows => ExpenseEndpointRows.Count == 0;
    public string ExpenseUsageTitle => Localized("Total expenses", "Общие расходы");
    public string ExpenseUsageDescription => Localized("All providers combined in USD.", "Все провайдеры вместе в USD.");
    public string ExpenseThirdMetricTitle => Localized("Currency", "Валюта");
    /// <summary>
    /// The expense summary always reports USD, matching the usage description that combines all
    /// providers.
    /// </summary>
    public string ExpenseThirdMetricValue => "USD";
    /// <summary>
    /// The gallery video surface is allowed only while every one of the thirteen overlays and
    /// dialogs is closed.
    /// </summary>
    public bool CanDisplayGalleryVideoSurface => !IsFullscreenOpen && !IsTrimEditorOpen && !IsSettingsOpen && !IsPromptLibraryOpen && !IsExpensesOpen && !IsCameraBuilderOpen && !IsPromptReviewOpen && !IsGalleryDetailsOpen && !IsLyricsGeneratorOpen && !IsSavePromptOpen && !IsWelcomeOpen && !IsLicenseGateVisible && !IsMaskEditorOpen;
    /// <summary>
    /// The Done button in settings is default only while settings is open and none of the eight
    /// dialogs that can sit above it is open.
    /// </summary>
    public bool SettingsDoneIsDefault => IsSettingsOpen && !IsExpensesOpen && !IsTrimEditorOpen && !IsPromptLibraryOpen && !IsSavePromptOpen && !IsCameraBuilderOpen && !IsPromptReviewOpen && !IsLyricsGeneratorOpen && !IsGalleryDetailsOpen;

    public bool HasAvailableReleaseNotes => !string.IsNullOrWhiteSpace(AvailableReleaseNotes);
    /// <summary>
    /// Any theme name not listed, including the default theme, falls to the neutral graphite
    /// description.
    /// </summary>
    public string SelectedThemeDescription => Theme switch { "Deep Blue" => "dark blue production-console look", "Cold Silver Blue" => "cool gray-blue with metallic depth", "Silver Graphite" => "soft silver-gray, still dark-readable", "Bifrost" => "night fjord with a subtle brand spectrum", "Charcoal Lime" => "charcoal surfaces with lime accent", "Espresso Graphite" => "warm espresso graphite with copper accent", _ => "neutral graphite, restrained blue accent" };
    /// <summary>
    /// The appearance design column is wider in Russian, 220 instead of 128, to fit the longer
    /// labels.
    /// </summary>
    public double NativeAppearanceDesignWidth => IsRussianLanguage ? 220 : 128;
    /// <summary>
    /// Each theme gets a swatch filled with its own accent; the current theme's swatch is outlined
    /// in its accent at thickness 2, and the others in the current theme's border color at
    /// thickness 1. A new array is built on every read.
    /// </summary>
    public IReadOnlyList<ThemeAccentSwatch> ClassicThemeSwatches => ThemeManager.ThemeNames.Select(name => new ThemeAccentSwatch(new SolidColorBrush(ThemeManager.AccentColor(name)), new SolidColorBrush(name == Theme ? ThemeManager.AccentColor(Theme) : ThemeManager.BorderColor(Theme)), name == Theme ? 2 : 1)).ToArray();
    public string ClassicLanguageDescription => Localized("The main interface switches language. Technical model names stay as API names.", "Основной интерфейс переключается на русский. Технические имена моделей остаются как в API.");
    public string ClassicInterfaceDesignDescription => IsModernInterface
        ? Localized("Compact panels, prompt actions in one row and a fixed Generate button. Applied immediately.", "Компактные панели, действия в одной строке промпта и закреплённая кнопка генерации. Применяется сразу.")
        : Localized("The familiar TalnoVel layout. You can switch designs at any time.", "Привычное расположение элементов TalnoVel. Дизайн можно переключить в любой момент.");
    public ICommand OpenBugReportCommand { get; private set; }
    public ICommand OpenFeedbackCommand { get; private set; }
    public bool CanEditPromptActions => HasPromptText && !IsImprovingPrompt;

    /// <summary>
    /// Any of the four presets set to something other than "Default" counts as a camera selection.
    /// </summary>
    public bool HasCameraBuilderSelection => new[] { CameraPreset, LensPreset, FocalLengthPreset, DepthOfFieldPreset }
        .Any(value => value != "Default");

    public bool ShowsSavedCameraRawStatus => RawPromptEnabled && HasCameraBuilderSelection;

    public string ModernCameraBuilderSummary
    {
        get
        {
            if (!HasCameraBuilderSelection) return Localized("Not in use · Default", "Не используется · По умолчанию");
            // All four labels are joined in the order camera, lens, focal length, depth of field.
            return string.Join(" · ", CameraSummaryLabel("Camera", CameraPreset), CameraSummaryLabel("Lens", LensPreset), CameraSummaryLabel("FocalLength", FocalLengthPreset), CameraSummaryLabel("DepthOfField", DepthOfFieldPreset));
        }
    }

    /// <summary>
    /// The classic layout splits the summary into two lines; this one holds camera and focal
    /// length.
    /// </summary>
    public string ClassicCameraBuilderPrimarySummary => HasCameraBuilderSelection ? string.Join(" · ", CameraSummaryLabel("Camera", CameraPreset), CameraSummaryLabel("FocalLength", FocalLengthPreset)) : Localized("Not in use", "Не используется");
    /// <summary>
    /// The second classic line holds depth of field and lens, or says that all settings are
    /// default.
    /// </summary>
    public string ClassicCameraBuilderSecondarySummary => HasCameraBuilderSelection ? string.Join(" · ", CameraSummaryLabel("DepthOfField", DepthOfFieldPreset), CameraSummaryLabel("Lens", LensPreset)) : Localized("All settings are default", "Все настройки по умолчанию");
    private string CameraSummaryLabel(string section, string value)
    {
        var label = CameraBuilderPresentation.Label(section, value, IsRussianLanguage);
        // An automatic depth of field also shows the depth it resolves to from the camera and
        // focal length presets, for example "Auto · " followed by the resolved label.
        return section == "DepthOfField" && CameraPresetCatalog.Find(section, value)?.Id == "auto"
            ? $"{label} · {CameraBuilderPresentation.Label(section, CameraBuilderPresentation.ResolveDepth(value, CameraPreset, FocalLengthPreset), IsRussianLanguage)}"
            : label;
    }

    public string BifrostImageToImageHotkeyFullText => FullHotkeyText(_bifrostImageToImageHotkey);
    public string BifrostImageToVideoHotkeyFullText => FullHotkeyText(_bifrostImageToVideoHotkey);
    public string BifrostVideoToVideoHotkeyFullText => FullHotkeyText(_bifrostVideoToVideoHotkey);
    /// <summary>
    /// Modifiers are always listed as Control, Alt, Shift, Windows, then the key; Control and Shift
    /// with key "b" give "Control + Shift + B".
    /// </summary>
    private static string FullHotkeyText(BifrostHotkeyBinding binding)
    {
        var parts = new List<string>();
        if (binding.Control) parts.Add("Control");
        if (binding.Alt) parts.Add("Alt");
        if (binding.Shift) parts.Add("Shift");
        if (binding.Windows) parts.Add("Windows");
        parts.Add(binding.Key.ToUpperInvariant());
        return string.Join(" + ", parts);
    }

    /// <summary>
    /// The license getters read the stored activation, so it is stored before their notices are
    /// raised.
    /// </summary>
    public void OnLicenseActivationChanged(LicenseActivation? activation)
    {
        _licenseActivation = activation;
        RaiseLicensePresentation();
    }

    private void RaiseLicensePresentation()
    {
        foreach (var property in new[] { nameof(HasLicenseActivation), nameof(LicensePlanExpiryText), nameof(LicenseMaskedKeyText), nameof(LicenseGateIsWorking), nameof(CanActivateLicense), nameof(ShowsLicenseRetry), nameof(LicenseActivateLabel) })
            RaisePropertyChanged(property);
    }

    /// <summary>
    /// Subject and body are percent-escaped, so the body's line breaks become %0A in the mailto
    /// URI.
    /// </summary>
    private Task OpenSupportDraftAsync(string subject, string body) =>
        OpenUriAsync("mailto:support@helpdesk.example?subject=" + Uri.EscapeDataString(subject) + "&body=" + Uri.EscapeDataString(body));

    public bool PreviewAudioEnabled => PreviewRuntime.IsEnabled;

    public event Action<PreviewAudioWorkspaceViewModel>? PreviewAudioRequested;

    /// <summary>
    /// The getter returns a new command on every read, but all of them share one lazily created
    /// workspace.
    /// </summary>
    public ICommand OpenPreviewAudioCommand => new RelayCommand(() =>
    {
        // When the preview runtime is disabled, the command does nothing and raises no event.
        if (!PreviewRuntime.IsEnabled) return;
        if (_previewAudio is null)
        {
            // The first delegate supplies a provider router only when generation is allowed and
            // throws otherwise; the second hashes the provider's stored key after trimming it,
            // using an empty string when no key is stored; the third supplies the active preview
            // project.
            _previewAudio = new PreviewAudioWorkspaceViewModel(
                provider => CanGenerate
                    ? RequireProviderRouter(provider)
                    : throw new InvalidOperationException("Activate TalnoVel before submitting provider requests."),
                provider => PreviewAudioContract.Hash(_secretStore.Read(SecretKeys.ForProvider(provider))?.Trim() ?? ""),
                () => _previewLibrary.ActiveProjectId);
            // The subscription is added only where the workspace is created, so each artifact is
            // published once.
            _previewAudio.ArtifactReady += PublishPreviewAudioArtifact;
        }
        PreviewAudioRequested?.Invoke(_previewAudio);
    });

    /// <summary>
    /// Adds or updates the gallery entry for a finished preview audio file.
    /// </summary>
    private void PublishPreviewAudioArtifact(PreviewAudioArtifact artifact)
    {
        var outcome = artifact.Outcome;
        // A match needs the same provider and either the same local path, or the same request id
        // together with the same remote URL.
        var existing = GalleryItems.FirstOrDefault(x =>
            x.Record.Provider == artifact.Provider.ToString() &&
            (x.Record.LocalPath == outcome.LocalPath || (x.Record.RequestId == outcome.Submission.RequestId && x.Record.RemoteUrl == outcome.RemoteUrl)));
        if (existing is not null)
        {
            existing.Record.LocalPath = outcome.LocalPath;
            existing.Record.AssetUri = outcome.LocalPath;
            // Costs are overwritten only when the outcome reports an actual cost; otherwise the
            // stored costs stay as they were.
            if (outcome.ActualCostUSD is { } totalCost)
            {
                existing.Record.TaskTotalCost = totalCost;
                // Only a file flagged to carry the charge gets the task total as its estimate; its
                // sibling files get zero, so expense totals count the task once.
                existing.Record.EstimatedCost = artifact.ChargeThisFile ? totalCost : 0;
            }
            // The existing entry is refreshed from its updated record and saved, and no new item
            // is added.
            existing.RefreshFromRecord(false);
            QueueSave();
            return;
        }

        // A new entry is stored as a completed MP3 audio record; stems are marked through
        // SunoOperation and the label is kept as its duration text.
        var record = new GenerationRecord
        {
            MediaType = "audio",
            Model = AudioModelCatalog.Get(artifact.Model).DisplayName,
            Provider = artifact.Provider.ToString(),
            Prompt = artifact.Prompt,
            CompiledPrompt = artifact.Prompt,
            AudioStyleInstructions = artifact.Style,
            AudioVoice = artifact.Voice,
            LocalPath = outcome.LocalPath,
            RemoteUrl = outcome.RemoteUrl,
            AssetUri = outcome.LocalPath,
            State = "completed",
            OutputFormat = "MP3",
            Endpoint = outcome.Endpoint,
            RequestId = outcome.Submission.RequestId,
            StatusUrl = outcome.Submission.StatusUrl,
            ResponseUrl = outcome.Submission.ResponseUrl,
            SunoAudioId = outcome.SunoAudioId,
            SunoOperation = artifact.IsStem ? "stems" : null,
            EstimatedCost = artifact.ChargeThisFile ? outcome.ActualCostUSD : 0,
            TaskTotalCost = outcome.ActualCostUSD,
            Currency = "USD",
            DurationText = artifact.Label
        };
        // The record is assigned to the artifact's project and the library is persisted before the
        // item enters the gallery.
        _previewLibrary.AssignGeneration(record.Id, artifact.ProjectId);
        PersistPreviewLibrary();
        // Inserting at index 0 puts the newest generation first before the filter is reapplied.
        GalleryItems.Insert(0, CreateGalleryItemViewModel(record));
        RefreshGalleryFilter();
        // Expense properties are re-raised because the new record can add cost.
        RaiseExpenseProperties();
        QueueSave();
        // The balance refresh is started without awaiting, and its task is discarded.
        _ = RefreshBalanceAsync(true);
    }

    /// <summary>
    /// In preview mode the value comes from the source-position flag, so a stored "playhead" reads
    /// back as "project"; otherwise the bridge's own mode is returned.
    /// </summary>
    public string PremiereReturnMode
    {
        get => PreviewRuntime.IsEnabled ? (PreviewReturnToSourcePosition ? "source" : "project") : _previewBridge.ReturnMode;
        set
        {
            // Only "source" and "playhead" are kept; any other value, including null, is stored as
            // "project".
            _previewBridge.ReturnMode = value is "source" or "playhead" ? value : "project";
            // In preview mode the source-position flag is set as well, since the getter reads that
            // flag instead of the mode.
            if (PreviewRuntime.IsEnabled) _previewBridge.ReturnToSourcePosition = value == "source";
            RaisePropertyChanged(nameof(PremiereReturnMode));
            SavePreviewBridge();
        }
    }
}
