/*
 * Holds the main window view model's bindable state: the observable lists the view shows, the
 * option lists for its pickers, the command properties, the current mode, and a large set of
 * computed flags that choose which image, video and audio panels are visible. Changing Mode saves
 * the prompt of the outgoing mode. It then reloads the model options, restores the prompt kept for
 * the incoming mode, raises the mode-dependent notifications and queues a save. The computed flags
 * store nothing of their own. Each read works them out again from SelectedModel through the model
 * catalogs, CurrentProvider, CatalogVideo, the Wan3 settings and the reference collections.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using TalnoVel.Windows.Models;
using TalnoVel.Windows.Services;

namespace TalnoVel.Windows.ViewModels;

using System.IO;
using System.Linq;

public sealed partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// These get-only collections can only be assigned at construction, so the view keeps binding
    /// to the same instances and only their contents change afterwards.
    /// </summary>
    public ObservableCollection<GalleryItemViewModel> GalleryItems { get; }
    public ObservableCollection<GalleryItemViewModel> FilteredGalleryItems { get; }
    public ObservableCollection<GalleryItemViewModel> ReferenceImages { get; }
    public ObservableCollection<GalleryItemViewModel> VideoReferenceImages { get; }
    public ObservableCollection<GalleryItemViewModel> VideoElements { get; }
    public ObservableCollection<GalleryItemViewModel> VideoReferenceVideos { get; }
    public ObservableCollection<GalleryItemViewModel> VideoReferenceAudios { get; }
    /// <summary>
    /// Option lists for the pickers; they are get-only like the item collections, so the choices
    /// are changed by editing their contents.
    /// </summary>
    public ObservableCollection<string> ModelOptions { get; }
    public ObservableCollection<string> VideoModelGroupOptions { get; }
    public ObservableCollection<string> VideoVariantOptions { get; }
    public ObservableCollection<string> AudioModelOptions { get; }
    public ObservableCollection<string> AspectRatioOptions { get; }
    public ObservableCollection<string> ResolutionOptions { get; }
    public ObservableCollection<string> OutputFormatOptions { get; }
    public ObservableCollection<int> ImageCountOptions { get; }
    public ObservableCollection<int> DurationOptions { get; }
    public ObservableCollection<string> VideoCameraOptions { get; }
    public ObservableCollection<string> VideoSpeedOptions { get; }
    public ObservableCollection<string> MotionCharacterOrientationOptions { get; }
    public ObservableCollection<string> VoiceOptions { get; }
    public ObservableCollection<string> AudioEmotionOptions { get; }
    public ObservableCollection<string> LanguageOptions { get; }
    public ObservableCollection<string> ThemeOptions { get; }
    public ObservableCollection<string> AppLanguageOptions { get; }
    public ObservableCollection<string> EditingApplicationOptions { get; }
    /// <summary>
    /// Voice tags and prompt templates are bound as typed objects rather than plain strings, unlike
    /// the option lists above.
    /// </summary>
    public ObservableCollection<VoiceTagOption> VoiceTags { get; }
    public ObservableCollection<PromptTemplate> PromptTemplates { get; }
    /// <summary>
    /// Exposes the same controller instance held in _playback, so playback state is shared between
    /// this view model and whatever binds to it.
    /// </summary>
    public VlcPlaybackController Playback => _playback;
    /// <summary>
    /// Every command is get-only and therefore fixed once construction finishes; bindings never see
    /// a command object replaced.
    /// </summary>
    public ICommand SelectImageCommand { get; }
    public ICommand SelectVideoCommand { get; }
    public ICommand SelectAudioCommand { get; }
    public ICommand GenerateCommand { get; }
    public ICommand SelectGalleryItemCommand { get; }
    public ICommand ClearReferenceCommand { get; }
    public ICommand RemoveReferenceCommand { get; }
    public ICommand RemoveGalleryItemCommand { get; }
    public ICommand ToggleFavoriteCommand { get; }
    public ICommand CopyPromptCommand { get; }
    public ICommand RecreateGenerationCommand { get; }
    public ICommand AddToReferencesCommand { get; }
    public ICommand OpenGalleryFileCommand { get; }
    public ICommand RevealGalleryFileCommand { get; }
    public ICommand TogglePlaybackCommand { get; }
    public ICommand OpenTrimEditorCommand { get; }
    public ICommand CloseTrimEditorCommand { get; }
    public ICommand ApplyTrimCommand { get; }
    public ICommand ResetTrimCommand { get; }
    public ICommand ToggleTrimPlaybackCommand { get; }
    public ICommand ShowAllCommand { get; }
    public ICommand ShowImagesCommand { get; }
    public ICommand ShowVideosCommand { get; }
    public ICommand ShowAudioCommand { get; }
    public ICommand ShowFavoritesCommand { get; }
    public ICommand ShowFeaturedGalleryCommand { get; }
    public ICommand ShowGridGalleryCommand { get; }
    public ICommand SelectPremiereEditingApplicationCommand { get; }
    public ICommand SelectDaVinciEditingApplicationCommand { get; }
    public ICommand RefreshBalanceCommand { get; }
    public ICommand RecoverGenerationsCommand { get; }
    public ICommand OpenGenerationStorageCommand { get; }
    public ICommand ResetGenerationStorageCommand { get; }
    public ICommand SaveFalApiKeyCommand { get; }
    public ICommand RemoveFalApiKeyCommand { get; }
    public ICommand ActivateLicenseCommand { get; }
    public ICommand RemoveLicenseCommand { get; }
    public ICommand OpenSettingsCommand { get; }
    public ICommand CloseSettingsCommand { get; }
    public ICommand SelectSettingsPaneCommand { get; }
    public ICommand OpenExpensesCommand { get; }
    public ICommand CloseExpensesCommand { get; }
    public ICommand OpenFalKeysCommand { get; }
    public ICommand OpenFalBillingCommand { get; }
    public ICommand OpenHelpCommand { get; }
    public ICommand OpenPrivacyCommand { get; }
    public ICommand OpenTermsCommand { get; }
    public ICommand OpenPremiereFramesCommand { get; }
    public ICommand ResetPremiereFramesCommand { get; }
    public ICommand ClearPremiereFramesCommand { get; }
    public ICommand RefreshIntegrationsCommand { get; }
    public ICommand ClearHistoryCommand { get; }
    public ICommand TestSendSoundCommand { get; }
    public ICommand TestCompleteSoundCommand { get; }
    public ICommand TestErrorSoundCommand { get; }
    public ICommand ResetSendSoundCommand { get; }
    public ICommand ResetCompleteSoundCommand { get; }
    public ICommand ResetErrorSoundCommand { get; }
    public ICommand OpenAudioStudioCommand { get; }
    public ICommand CloseAudioStudioCommand { get; }
    public ICommand OpenPromptLibraryCommand { get; }
    public ICommand ClosePromptLibraryCommand { get; }
    public ICommand SavePromptTemplateCommand { get; }
    public ICommand InsertPromptTemplateCommand { get; }
    public ICommand ClonePromptTemplateCommand { get; }
    public ICommand DeletePromptTemplateCommand { get; }
    public ICommand ResetBifrostHotkeyCommand { get; }
    public ICommand ClearSourceVideoCommand { get; }
    public ICommand ClearSourceAudioCommand { get; }
    public ICommand ClearVideoStartFrameCommand { get; }
    public ICommand ClearVideoEndFrameCommand { get; }
    public ICommand RemoveVideoReferenceCommand { get; }
    public ICommand RemoveVideoElementCommand { get; }
    public ICommand RemoveVideoReferenceVideoCommand { get; }
    public ICommand RemoveVideoReferenceAudioCommand { get; }
    public ICommand SetAsSourceVideoCommand { get; }
    public ICommand SendToEditorCommand { get; }
    /// <summary>
    /// Only this class can change the mode; it is compared against the exact strings "Image",
    /// "Video" and "Audio" by the flags below.
    /// </summary>
    public string Mode
    {
        get
        {
            return _mode;
        }

        private set
        {
            // Returning before RememberModePrompt keeps the saved prompt for the current mode from
            // being overwritten when the same mode is set again.
            if (_mode == value)
            {
                return;
            }

            // This has to run before SetProperty changes _mode, so the prompt typed so far is
            // stored under the outgoing mode and not the new one.
            RememberModePrompt();

            if (!SetProperty(ref _mode, value))
            {
                return;
            }

            // The order matters. The model options are reloaded for the new mode first, then the
            // prompt for that mode is restored. Notifications go out after that so bindings read
            // the finished state, and the save is queued last.
            RefreshModeModelOptions();
            Prompt = ModePrompt(value);
            RaiseModeProperties();
            QueueSave();
        }
    }

    /// <summary>
    /// The comparison is ordinal and case-sensitive, so a mode of "image" would make all three of
    /// these flags false.
    /// </summary>
    public bool IsImageMode => Mode == "Image";
    public bool IsVideoMode => Mode == "Video";
    public bool IsAudioMode => Mode == "Audio";
    /// <summary>
    /// When the display name is not in the image catalog, ?. yields null, the comparison is false,
    /// and the inpaint flag stays off.
    /// </summary>
    public bool IsFluxInpaint => IsImageMode && ImageModelCatalog.FindByDisplayName(SelectedModel)?.Id == ImageModelId.FluxInpaint;
    public bool UsesReferenceImages => IsImageMode;
    /// <summary>
    /// Models missing from the video catalog count as not needing a source video, through the ??
    /// false.
    /// </summary>
    public bool UsesSourceVideo => IsVideoMode && (VideoModelCatalog.FindByDisplayName(SelectedModel)?.RequiresSourceVideo ?? false);
    public bool HasSourceVideo => SourceVideoItem != null;
    public bool IsSourceVideoEmpty => SourceVideoItem == null;
    /// <summary>
    /// Mask editing needs both the inpaint model and a reference image, because the mask is drawn
    /// over the first reference image.
    /// </summary>
    public bool CanEditInpaintMask => IsFluxInpaint && HasReferenceImage;
    /// <summary>
    /// The file system is checked on every read, so a mask deleted on disk makes this false and
    /// InpaintMaskPath return null at once.
    /// </summary>
    public bool HasInpaintMask => !string.IsNullOrWhiteSpace(_inpaintMaskPath) && File.Exists(_inpaintMaskPath);
    public string InpaintMaskPath => HasInpaintMask ? _inpaintMaskPath : null;
    /// <summary>
    /// Only the first reference image is used as the inpaint source; with no reference images this
    /// is null.
    /// </summary>
    public string InpaintSourcePath => ReferenceImages.FirstOrDefault()?.Record.LocalPath;
    /// <summary>
    /// Masks are kept in a Masks subfolder of the managed media directory.
    /// </summary>
    public string InpaintMaskDirectoryPath => Path.Combine(_managedMediaPath, "Masks");
    /// <summary>
    /// Null when SelectedModel is not a catalog video model, which makes every equality check
    /// against a VideoModelId below false.
    /// </summary>
    private VideoModelId? SelectedVideoModelId => VideoModelCatalog.FindByDisplayName(SelectedModel)?.Id;
    /// <summary>
    /// A catalog entry decides by itself. Otherwise the frames panel needs video mode, no Kling4
    /// inputs, and Wan3 only when it is in "frames" mode. It also needs either the Veo first/last
    /// image panel or none of the other input panels. Because &amp;&amp; binds tighter than ||,
    /// VeoFirstLast shows frames even though the later exclusions are not checked.
    /// </summary>
    public bool ShowsVideoFramesPanel =>
        CatalogVideo != null
            ? CatalogVideo.Frames
            : (!IsWan3 || Wan3Mode == "frames") && !ShowsKling4Inputs && IsVideoMode && (ShowsGeminiSourceImagePanel || !UsesSourceVideo && !ShowsKlingElementsPanel && !HasH3References && !ShowsKlingLipSyncPanel && !ShowsKlingMotionPanel && !ShowsGeminiReferencePanel && !ShowsAvatarAudioPanel && SelectedVideoModelId != VideoModelId.HailuoRef && SelectedVideoModelId != VideoModelId.Seedance2Fast && !(SelectedVideoModelId is VideoModelId modelId && VideoGenerationRequestFactory.IsSeedanceEdit(modelId)));
    /// <summary>
    /// The edit panel gives way to the enhance panel, so the Ideogram upscaler never shows both.
    /// </summary>
    public bool ShowsVideoEditPanel => IsVideoMode && IsVideoEdit(SelectedVideoModelId) && !ShowsVideoEnhancePanel;
    /// <summary>
    /// &amp;&amp; binds tighter than ||, so each half is checked separately against video mode;
    /// Kling4 and Kling4Pro share the elements panel with KlingElements and the Kling Elements family.
    /// </summary>
    public bool ShowsKlingElementsPanel => IsVideoMode && (SelectedVideoModelId is VideoModelId.KlingElements || VideoModelCatalog.ForGroup(VideoModelGroupId.KlingElements).Any(model => model.Id == SelectedVideoModelId)) ||
                                           IsVideoMode && (SelectedVideoModelId is VideoModelId.Kling4 ||
                                                           SelectedVideoModelId is VideoModelId.Kling4Pro);
    /// <summary>
    /// In "is A or B or C" the or combines patterns, so the video-mode check applies to all three
    /// lip-sync models.
    /// </summary>
    public bool ShowsKlingLipSyncPanel => IsVideoMode && SelectedVideoModelId is VideoModelId.KlingLipSyncAudio or VideoModelId.KlingLipSyncText or VideoModelId.SyncLipSyncV3;
    /// <summary>
    /// Motion transfer is shown for the two Kling motion models and for Wan22AnimateMove; each half
    /// repeats the video-mode check.
    /// </summary>
    public bool ShowsKlingMotionPanel => IsVideoMode && SelectedVideoModelId is VideoModelId.KlingMotionTransfer or VideoModelId.Kling26MotionControl || IsVideoMode && SelectedVideoModelId is VideoModelId.Wan22AnimateMove;
    /// <summary>
    /// A catalog entry's HasReferencePanel wins. Otherwise the panel shows for Wan3 in "references"
    /// mode, for any model the request factory treats as Seedance, or for the listed Seedance 2
    /// variants. This flag also selects the limit of 9 in VideoReferenceLimit.
    /// </summary>
    public bool ShowsSeedanceEditPanel => CatalogVideo != null
                                          ? CatalogVideo.HasReferencePanel
                                          : IsVideoMode && (Wan3Mode == "references" || SelectedVideoModelId is VideoModelId modelId && VideoGenerationRequestFactory.IsSeedance(modelId) || SelectedVideoModelId is VideoModelId.Seedance2 or VideoModelId.Seedance2StandardEdit or VideoModelId.Seedance2StandardEditFast or VideoModelId.Seedance2Fast);
    public bool ShowsGeminiSourceImagePanel => IsVideoMode && SelectedVideoModelId == VideoModelId.VeoFirstLast;
    /// <summary>
    /// References show either for the VeoReference model, or for a model whose provider variant
    /// supports references while VeoReferencesMode is switched on.
    /// </summary>
    public bool ShowsGeminiReferencePanel => IsVideoMode && SelectedVideoModelId == VideoModelId.VeoReference ||
                                             IsVideoMode && SelectedVideoModelId is VideoModelId modelId && VideoVariantCatalog.SupportsReferences(CurrentProvider, modelId) && VeoReferencesMode;
    public bool ShowsVideoEnhancePanel => IsVideoMode && SelectedVideoModelId == VideoModelId.IdeogramVideoUpscale;
    /// <summary>
    /// In video mode exactly one of this and ShowsVideoToolParameters is true: tool models show the
    /// reduced set unless ShowsFullVideoToolParameters asks for the full one. Outside video mode
    /// both are false.
    /// </summary>
    public bool ShowsStandardVideoParameters => IsVideoMode && (!IsVideoTool(SelectedVideoModelId) || ShowsFullVideoToolParameters);
    public bool ShowsVideoToolParameters => IsVideoMode && IsVideoTool(SelectedVideoModelId) && !ShowsFullVideoToolParameters;
    /// <summary>
    /// The resolution picker is hidden when the current model leaves ResolutionOptions empty, even
    /// if resolution is otherwise shown.
    /// </summary>
    public bool ShowsVideoToolResolution => ShowsVideoResolution && ResolutionOptions.Count > 0;
    /// <summary>
    /// The models that take reference videos for editing depend on the provider. For Replicate the
    /// provider spec is looked up, and a missing spec yields null, which does not match
    /// VideoReference and so hides the panel.
    /// </summary>
    public bool ShowsKlingEditReferences => IsVideoMode && (IsKlingEdit(SelectedVideoModelId) ||
        SelectedVideoModelId == VideoModelId.MochiVideoToVideo ||
        CurrentProvider == AIProvider.Kie && SelectedVideoModelId is VideoModelId.WanVideoToVideo or VideoModelId.RunwayAleph or VideoModelId.Lucy ||
        CurrentProvider == AIProvider.Replicate && SelectedVideoModelId is VideoModelId modelId &&
        ProviderModelCatalog.GetVideoSpec(CurrentProvider, modelId)?.InputKind == ProviderVideoInputKind.VideoReference ||
        CurrentProvider == AIProvider.Runway && SelectedVideoModelId is VideoModelId.RunwayVideoToVideoAlpha or VideoModelId.RunwayVideoToVideo or VideoModelId.RunwayAleph);
    /// <summary>
    /// Unlike the panel flags, this slot does not check video mode; it depends only on the selected
    /// model.
    /// </summary>
    public bool ShowsLipSyncAudioSlot => SelectedVideoModelId is VideoModelId.KlingLipSyncAudio or VideoModelId.SyncLipSyncV3;
    /// <summary>
    /// The Fal and Kie branches list the same Kling models, so any other provider hides the
    /// multi-shot panel even for those models.
    /// </summary>
    public bool ShowsKlingMultiShotPanel => IsVideoMode && (CurrentProvider == AIProvider.Fal && SelectedVideoModelId is VideoModelId.Kling3 or VideoModelId.Kling30 or VideoModelId.Kling4 or VideoModelId.Kling4Pro or VideoModelId.Kling4MultiShot ||
                                            CurrentProvider == AIProvider.Kie && SelectedVideoModelId is VideoModelId.Kling3 or VideoModelId.Kling30 or VideoModelId.Kling4 or VideoModelId.Kling4Pro or VideoModelId.Kling4MultiShot);
    public bool ShowsKlingEditMultiShot => false;
    /// <summary>
    /// Each Has/IsEmpty pair is an exact complement, so the view can bind visibility to either one
    /// without a converter.
    /// </summary>
    public bool HasVideoStartFrame => VideoStartFrameItem != null;
    public bool HasVideoEndFrame => VideoEndFrameItem != null;
    public bool IsVideoStartFrameEmpty => VideoStartFrameItem == null;
    public bool IsVideoEndFrameEmpty => VideoEndFrameItem == null;
    public bool HasSourceAudio => SourceAudioItem != null;
    public bool IsSourceAudioEmpty => SourceAudioItem == null;
    /// <summary>
    /// These read the collection counts at the moment they are called, so they only change in the
    /// view when a notification is raised for them.
    /// </summary>
    public bool HasVideoReferences => VideoReferenceImages.Count > 0;
    public bool HasNoVideoReferences => VideoReferenceImages.Count == 0;
    public bool HasVideoElements => VideoElements.Count > 0;
    public bool HasNoVideoElements => VideoElements.Count == 0;
    public bool HasVideoReferenceVideos => VideoReferenceVideos.Count > 0;
    public bool HasVideoReferenceAudios => VideoReferenceAudios.Count > 0;
    public bool HasNoVideoReferenceVideos => VideoReferenceVideos.Count == 0;
    public bool HasNoVideoReferenceAudios => VideoReferenceAudios.Count == 0;
    /// <summary>
    /// Shown as "count/limit", for example 3 attached references with a limit of 7 gives "3/7".
    /// </summary>
    public string VideoReferenceCountText => $"{VideoReferenceCount}/{VideoReferenceLimit}";
    public string VideoElementCountText => $"{VideoReferenceCount}/{VideoReferenceLimit}";
    /// <summary>
    /// Localized receives the English and the Russian text. Any model not listed, including no
    /// model at all (null matches the discard), gets the generic source-video editing description.
    /// </summary>
    public string VideoToolDescription => SelectedVideoModelId switch
    {
        VideoModelId.KlingLipSyncAudio => Localized("Generates realistic lip movement from a source video and an audio file.", "Создаёт реалистичное движение губ в исходном видео по добавленному аудиофайлу."),
        VideoModelId.KlingLipSyncText => Localized("Generates speech and lip movement from a source video and text.", "Создаёт речь и движение губ в исходном видео по тексту."),
        VideoModelId.KlingMotionTransfer => Localized("Transfers motion from the reference video to the selected character image.", "Переносит движение из видео на выбранное фото персонажа."),
        VideoModelId.IdeogramVideoUpscale => Localized("Enhances and upscales the source video with Topaz Video AI.", "Улучшает и апскейлит исходное видео с Topaz Video AI."),
        _ => Localized("Edits the source video using the selected model and references.", "Редактирует исходное видео выбранной моделью с учётом референсов.")
    };
    /// <summary>
    /// Catalog entries win outright; otherwise Wan3 is fixed at 10, then Kie contract limits, then
    /// per-model defaults. With Kie and a KieModelContract entry, VeoReference or WanVideoToVideo
    /// drop to 5 once a source video or any reference video is attached; Kling30, Kling4 and
    /// Kling4Pro drop to 4 when a source video, a reference video or a video element is present,
    /// and otherwise use the contract's MaxImageReferences.
    /// </summary>
    public int VideoReferenceLimit => CatalogVideo != null ? CatalogVideo.MaxImages : (IsWan3 ? 10 : CurrentProvider == AIProvider.Kie && SelectedVideoModelId is VideoModelId modelId && KieModelContract.Get(modelId) is { } kieModel
        ? modelId is VideoModelId.VeoReference or VideoModelId.WanVideoToVideo && (SourceVideoItem != null || VideoReferenceVideos.Count > 0)
            ? 5
            : modelId is not (VideoModelId.Kling30 or VideoModelId.Kling4 or VideoModelId.Kling4Pro) || SourceVideoItem == null && VideoReferenceVideos.Count <= 0 &&
              !VideoElements.Any(element => element.IsVideo)
                ? kieModel.MaxImageReferences
                : 4
    : SelectedVideoModelId switch
    {
        VideoModelId.RunwayVideoToVideoAlpha or VideoModelId.Grok2EditDirect or VideoModelId.Grok2EditRuleBased => 4,
        VideoModelId.KlingElements or VideoModelId.Kling4 or VideoModelId.Kling4Pro when VideoElements.Any(element => element.IsVideo) => 4,
        VideoModelId.WanVideoToVideo => 5,
        VideoModelId.RunwayAleph or VideoModelId.Lucy or VideoModelId.MochiVideoToVideo => 1,
        VideoModelId.VeoReference => 7,
        VideoModelId.ViduFirstLast or VideoModelId.Vidu55FirstLast or VideoModelId.Vidu60FirstLast => 3,
        VideoModelId.KlingElements5Pro or VideoModelId.KlingElements5Std => 30,
        VideoModelId.Seedance2StandardEditFast or VideoModelId.Seedance2Fast => 12,
        _ when ShowsSeedanceEditPanel => 9,
        _ => 7
    });
}
