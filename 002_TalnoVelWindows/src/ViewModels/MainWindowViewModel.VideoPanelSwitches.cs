/*
 * Works out which video settings the panel shows, which ones the user can edit, and how many
 * reference media items can still be added. It bases this on the provider, the selected video
 * model, the catalog entry and the attached source or reference media. Static predicates sort
 * model ids into avatar, motion, edit and tool groups. The instance properties combine these
 * groups with `CatalogVideo` when it exists and fall back to per-model rules when it is null. The
 * limit properties feed the `CanAdd...` checks. `ScheduleParameterSelectionRefresh` merges
 * repeated refresh requests into one posted UI-thread pass, and `ReplaceChoices` updates an
 * observable list in place.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TalnoVel.Windows.Models;
using TalnoVel.Windows.Services;

namespace TalnoVel.Windows.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// A null model matches none of these patterns, so this predicate and the similar ones below
    /// return false for it.
    /// </summary>
    private static bool IsAvatar(VideoModelId? model) => model is VideoModelId.FalAvatar2Standard or VideoModelId.FalAvatar2Pro or VideoModelId.KlingAvatar2 or VideoModelId.MuseAvatarHD or VideoModelId.WanSpeech2Video or VideoModelId.KlingLipSyncVideo;

    private static bool IsMotion(VideoModelId? model) => model is VideoModelId.KlingMotionV3Video or VideoModelId.MuseMotionFlash or VideoModelId.MuseMotionPro;

    private static bool IsVideoEdit(VideoModelId? model) => IsKlingEdit(model) || model is VideoModelId.KieO3RefVideo or VideoModelId.Seedance2Fast or VideoModelId.VeoVideoExtend or VideoModelId.GkguVeo3Video
        or VideoModelId.VidaaniVideoEdit or VideoModelId.LtxPodium or VideoModelId.LtxCut or VideoModelId.VongolaVideoEdit or VideoModelId.AgiAiVideo2Video or VideoModelId.Seedance2Avatar;

    /// <summary>
    /// Covers every edit, avatar and motion model plus the four ids listed, so any model these
    /// groups add is also treated as a tool.
    /// </summary>
    private static bool IsVideoTool(VideoModelId? model) =>
        IsVideoEdit(model) || IsAvatar(model) || IsMotion(model)
        || model is VideoModelId.FalRembg or VideoModelId.FalVideoUpscaler or VideoModelId.MinimaxVideoUpscaler or VideoModelId.VideoTranslate;

    /// <summary>
    /// Only Kling V3 Standard or Pro with a source video or any reference media counts.
    /// `ShowsVideoAspect` uses this to keep aspect visible for Gkgu Kling V3 Pro that has a start
    /// frame and references.
    /// </summary>
    private bool HasH3References => SelectedVideoModelId is VideoModelId.KlingV3Standard or VideoModelId.KlingV3Pro
        && (SourceVideoItem != null || VideoReferenceImages.Count > 0 || VideoReferenceVideos.Count > 0 || VideoReferenceAudios.Count > 0);

    /// <summary>
    /// Full tool parameters appear only for the Gkgu Veo3 tool or a Kie tool that has a catalog
    /// video spec. Every other provider gets false here.
    /// </summary>
    public bool ShowsFullVideoToolParameters => IsVideoMode && IsVideoTool(SelectedVideoModelId)
        && ((CurrentProvider == AIProvider.Gkgu && SelectedVideoModelId == VideoModelId.GkguVeo3Video)
            || (CurrentProvider == AIProvider.Kie && SelectedVideoModelId is { } selectedKieTool
                && ProviderModelCatalog.GetVideoSpec(CurrentProvider, selectedKieTool) is not null));

    /// <summary>
    /// Requires automatic duration to be on, then leaves the Seedance-specific rule to
    /// `VideoEstimateInputContext.SeedanceUsesSource`.
    /// </summary>
    public bool SeedanceUsesSourceDuration => AutomaticVideoDuration && IsVideoMode
        && SelectedVideoModelId is { } model && VideoEstimateInputContext.SeedanceUsesSource(CurrentProvider, model, SourceVideoItem != null, SeedanceTask);

    /// <summary>
    /// `KieO3RefVideo` always takes its length from the inputs. `KieKling3Omni` does so only once
    /// reference videos are attached.
    /// </summary>
    private bool KieOmniAutoDuration => CurrentProvider == AIProvider.Kie
        && (SelectedVideoModelId == VideoModelId.KieO3RefVideo
            || (SelectedVideoModelId == VideoModelId.KieKling3Omni && HasVideoReferenceVideos));

    /// <summary>
    /// A catalog entry that needs a source but is not timed is enough on its own. The Seedance case
    /// is skipped while Seedance 2.5 settings apply.
    /// </summary>
    public bool VideoUsesSourceDuration => IsVideoMode
        && (CatalogVideo is { Source: true, Timed: false }
            || KieOmniAutoDuration
            || IsKlingEditWithSourceVideo
            || (SeedanceUsesSourceDuration && !UsesSeedance25Settings)
            || SelectedVideoModelId == VideoModelId.MinimaxVideoUpscaler
        );

    /// <summary>
    /// `is A or B` binds before `&amp;&amp;`, so one of the two Seedance models must be selected
    /// first. For example, Seedance1Pro with only an end frame gives true, while Gkgu Seedance2Pro
    /// in "reference" task with no source gives false.
    /// </summary>
    public bool SeedanceAutomaticAspect => IsVideoMode && SelectedVideoModelId is VideoModelId.Seedance1Pro or VideoModelId.Seedance2Pro
        && ((SelectedVideoModelId == VideoModelId.Seedance1Pro && (VideoStartFrameItem != null || VideoEndFrameItem != null))
            || (CurrentProvider == AIProvider.Kie && SourceVideoItem != null)
            || (CurrentProvider == AIProvider.Gkgu && SelectedVideoModelId == VideoModelId.Seedance2Pro && SeedanceTask != "reference"));

    /// <summary>
    /// Aspect becomes read-only in the same three cases where the options shrink to just "auto".
    /// </summary>
    public bool IsVideoAspectEditable => !IsKling4Keyframes && !IsKling4Edit && !SeedanceAutomaticAspect;
    public System.Collections.Generic.IEnumerable<string> VideoAspectOptions => IsKling4Keyframes || IsKling4Edit || SeedanceAutomaticAspect ? new[] { "auto" } : AspectRatioOptions;
    public string VideoAspectSelection
    {
        // Reports "auto" while locked but leaves `AspectRatio` untouched, so the earlier choice
        // comes back once the lock clears.
        get => (IsKling4Keyframes || IsKling4Edit || SeedanceAutomaticAspect) ? "auto" : AspectRatio;
        set
        {
            // Writes are dropped while locked, so a binding pushing "auto" back cannot overwrite
            // the stored ratio.
            if (!IsKling4Keyframes && !IsKling4Edit && !SeedanceAutomaticAspect)
                AspectRatio = value;
        }
    }

    /// <summary>
    /// With a catalog entry, the control shows only if that entry lists aspects. Without one,
    /// `SeedanceAutomaticAspect` shows it (fixed at "auto") before the later clauses are checked.
    /// Kie also needs its contract to accept one of the three aspect key names.
    /// </summary>
    public bool ShowsVideoAspect => CatalogVideo is { } catalogVideo ? catalogVideo.Aspects.Length > 0 : SeedanceAutomaticAspect || (IsVideoMode && (ShowsStandardVideoParameters || ShowsFullVideoToolParameters)
        && SelectedVideoModelId != VideoModelId.MuseAvatarStudio
        && (CurrentProvider != AIProvider.Kie || KieSupportsVideoField("aspect_ratio", "ratio", "aspectRatio")) && (CurrentProvider != AIProvider.Gkgu
            || (!(SelectedVideoModelId == VideoModelId.Seedance2Pro && SeedanceTask != "reference")
                && !(SelectedVideoModelId == VideoModelId.Seedance1Pro && (VideoStartFrameItem != null || VideoEndFrameItem != null))
                && !(SelectedVideoModelId == VideoModelId.KlingV3Pro && !HasH3References && VideoStartFrameItem != null))));
    public bool ShowsManualVideoDuration => ShowsKlingMultiShotPanel && SelectedKlingShotMode == "Manual";
    /// <summary>
    /// A reference video counts as a source just like `SourceVideoItem`.
    /// </summary>
    public bool IsKlingEditWithSourceVideo => IsVideoMode && IsKlingEdit(SelectedVideoModelId)
        && (SourceVideoItem != null || VideoReferenceVideos.Count > 0);
    public bool ShowsClassicKlingEditAudio => IsClassicInterface && IsKlingEditWithSourceVideo && !ShowsFullVideoToolParameters;
    public bool ShowsNoSpeech => !IsKlingEditWithSourceVideo;
    public bool VideoAudioEnabled
    {
        // One toggle maps to `KeepSourceAudio` in Kling edit with a source and to `NativeAudio`
        // otherwise.
        get => IsKlingEditWithSourceVideo ? KeepSourceAudio : NativeAudio;
        set
        {
            if (IsKlingEditWithSourceVideo)
            {
                // Both flags are written so native audio matches the toggle after the source video
                // is removed.
                KeepSourceAudio = value;
                NativeAudio = value;
            }
            else
            {
                NativeAudio = value;
            }
            // Raised by hand because this property has no field of its own to notify from.
            RaisePropertyChanged(nameof(VideoAudioEnabled));
        }
    }
    public bool ShowsNativeAudioSettings
    {
        get
        {
            // Kling edit with a source always shows audio settings. Otherwise Seedance and
            // `FalMinimaxDirector` are excluded even when native audio is supported.
            if (IsKlingEditWithSourceVideo)
                return true;
            return IsVideoMode && VideoSupportsNativeAudio && (ShowsStandardVideoParameters || ShowsFullVideoToolParameters)
                && SelectedVideoModelId is { } model && !VideoGenerationRequestFactory.IsSeedance(model) && model != VideoModelId.FalMinimaxDirector;
        }
    }
    /// <summary>
    /// `SendsVideoToolResolution` returns true for a null model, so the Kie contract check is what
    /// limits Kie.
    /// </summary>
    public bool ShowsVideoResolution => IsVideoMode && (ShowsStandardVideoParameters
        || ShowsFullVideoToolParameters
        || SendsVideoToolResolution(SelectedVideoModelId)
        || SelectedVideoModelId == VideoModelId.FalHappyHorseKeyframe) && (CurrentProvider != AIProvider.Kie
        || KieSupportsVideoField("resolution", "mode", "quality", "upscale_factor"));
    /// <summary>
    /// The catalog's `Timed` flag wins whenever an entry exists. Without one, Kie `GeminiEdit`
    /// shows duration only once reference images are attached.
    /// </summary>
    public bool ShowsVideoDuration => CatalogVideo?.Timed
        ?? (IsKlingEditWithSourceVideo || (IsVideoMode && (ShowsStandardVideoParameters || ShowsFullVideoToolParameters)
        && (SelectedVideoModelId == VideoModelId.MinimaxVideoUpscaler
            || CurrentProvider != AIProvider.Kie || KieSupportsVideoField("duration"))
        && (CurrentProvider != AIProvider.Kie
            || SelectedVideoModelId != VideoModelId.GeminiEdit
            || VideoReferenceImages.Count > 0)));
    public string VideoResolutionLabel => CurrentProvider == AIProvider.Kie && SelectedVideoModelId == VideoModelId.MinimaxVideoUpscaler
        ? Localized("Upscale factor", "Масштаб") : Localized("Resolution", "Разрешение");
    /// <summary>
    /// Returns true when the model's Kie contract row lists any of the keys in
    /// `supportedInputKeys`. For example, ("resolution", "mode") matches a row listing "mode". A
    /// null model or a missing row gives false.
    /// </summary>
    private bool KieSupportsVideoField(params string[] keys)
    {
        if (SelectedVideoModelId is not { } model)
            return false;
        var row = KieModelContract.Get(model);
        return row is not null && keys.Any(key => row.StringListField("supportedInputKeys").Contains(key));
    }
    /// <summary>
    /// HappyHorse keyframe resolution is forced visible above but stays read-only.
    /// </summary>
    public bool IsVideoResolutionEditable => SelectedVideoModelId != VideoModelId.FalHappyHorseKeyframe;
    /// <summary>
    /// Hidden in Kling edit with a source, because `VideoAudioEnabled` already controls
    /// `KeepSourceAudio` there.
    /// </summary>
    public bool ShowsKeepSourceAudio => IsVideoMode && !IsKlingEditWithSourceVideo && CurrentProvider switch
    {
        AIProvider.Gkgu => IsKlingEdit(SelectedVideoModelId) || SelectedVideoModelId == VideoModelId.VeoVideoExtend,
        AIProvider.Kie => SelectedVideoModelId == VideoModelId.VeoVideoExtend,
        AIProvider.Gemini => SelectedVideoModelId == VideoModelId.GeminiEdit,
        AIProvider.VertexAi => SelectedVideoModelId is VideoModelId.GeminiEdit or VideoModelId.VeoVideoExtend,
        _ => false
    };
    public bool ShowsVideoEditGenerateAudio => IsVideoMode && SelectedVideoModelId == VideoModelId.LtxCut;
    /// <summary>
    /// The three Veo ids are grouped by the pattern first, then reference mode must be off.
    /// </summary>
    public bool ShowsVeoNegativePrompt => IsVideoMode && CurrentProvider == AIProvider.Gkgu
        && SelectedVideoModelId is VideoModelId.Veo2Video or VideoModelId.Veo3Video or VideoModelId.GkguVeoVideo && !VeoReferencesMode;
    public string[] LipSyncVoiceOptions { get; } =
    [
        "Rachel", "Drew", "Clyde", "Mark", "Aria", "Domi", "Dave", "Roger", "Fin", "Paul",
        "Adam", "George", "Callum", "Harry", "Josh", "Arnold", "Matilda", "James", "Joseph"
    ];
    public string[] LipSyncLanguageOptions { get; } = ["English (Australia)", "English (UK)", "English (US)"];
    public double[] LipSyncSpeedOptions { get; } = [0.7, 1, 1.2];
    private bool UsesCombinedKlingReferenceCount => IsKlingEdit(SelectedVideoModelId) || ShowsKlingElementsPanel;
    /// <summary>
    /// Image elements count on Kie or in Kling edit; elsewhere every element counts. For example, 2
    /// images plus one image and one video element give 3 on Kie and 4 for a non-Kie elements
    /// panel.
    /// </summary>
    private int VideoReferenceCount => VideoReferenceImages.Count + (UsesCombinedKlingReferenceCount
        ? CurrentProvider == AIProvider.Kie || IsKlingEdit(SelectedVideoModelId) ? VideoElements.Count(element => element.IsImage) : VideoElements.Count
        : 0);
    /// <summary>
    /// Checked in order: catalog value, Wan3 5, `FalVolatilMotion` 0, Kie contract (0 without a
    /// row), Kling V3 Pro 12, Seedance 10, otherwise 3.
    /// </summary>
    private int MultiReferenceVideoLimit => CatalogVideo?.MaxVideoRefs
        ?? (IsWan3 ? 5 : SelectedVideoModelId == VideoModelId.FalVolatilMotion ? 0 : CurrentProvider == AIProvider.Kie && SelectedVideoModelId is { } videoModel ? KieModelContract.Get(videoModel)?.MaxVideoReferences ?? 0 : SelectedVideoModelId == VideoModelId.KlingV3Pro ? 12 : SelectedVideoModelId is VideoModelId.Seedance1Pro or VideoModelId.Seedance2Pro ? 10 : 3);
    /// <summary>
    /// Where no rule applies, this falls back to the video limit, e.g. 10 for Seedance2Pro outside
    /// Kie.
    /// </summary>
    private int MultiReferenceAudioLimit => CatalogVideo?.MaxAudioRefs
        ?? (IsWan3 ? 5 : SelectedVideoModelId == VideoModelId.FalVolatilMotion ? 3 : CurrentProvider == AIProvider.Kie && SelectedVideoModelId is { } videoModel ? KieModelContract.Get(videoModel)?.MaxAudioReferences ?? 0 : MultiReferenceVideoLimit);
    /// <summary>
    /// Catalog family "h3Turbo" is fixed at 12. Other catalog entries add their three maxima, e.g.
    /// 9 + 3 + 3 = 15.
    /// </summary>
    private int MultiReferenceTotalLimit => CatalogVideo is { } catalogVideo
        ? catalogVideo.Family == "h3Turbo" ? 12 : catalogVideo.MaxImages + catalogVideo.MaxVideoRefs + catalogVideo.MaxAudioRefs
        : IsWan3 ? 20 : SelectedVideoModelId == VideoModelId.FalVolatilMotion ? ViduQ4Contract.ImageLimit(CurrentProvider) + 3 : SelectedVideoModelId is VideoModelId.Seedance1Pro or VideoModelId.Seedance2Pro ? 50 : CurrentProvider == AIProvider.Kie ? 15 : 12;
    /// <summary>
    /// The source video takes a reference slot only when there is no catalog entry. For
    /// Seedance2Pro this applies only on Gkgu, Kie or Fal.
    /// </summary>
    private bool IsSourceVideoIndexed => CatalogVideo is null
        && (SelectedVideoModelId != VideoModelId.Seedance2Pro || CurrentProvider is AIProvider.Gkgu or AIProvider.Kie or AIProvider.Fal);
    /// <summary>
    /// `FalVolatilMotion` allows no reference videos, so only images and audio are counted for it.
    /// </summary>
    private int MultiReferenceCount => SelectedVideoModelId == VideoModelId.FalVolatilMotion
        ? VideoReferenceImages.Count + VideoReferenceAudios.Count
        : VideoReferenceImages.Count + VideoReferenceVideos.Count + VideoReferenceAudios.Count + (SourceVideoItem is not null && IsSourceVideoIndexed ? 1 : 0);
    public bool CanAddVideoReferenceImage => IsVideoMode && (ShowsSeedanceEditPanel || ShowsGeminiReferencePanel || ShowsKlingEditReferences || ShowsKlingElementsPanel)
        && VideoReferenceCount < VideoReferenceLimit && (!ShowsSeedanceEditPanel || MultiReferenceCount < MultiReferenceTotalLimit);
    /// <summary>
    /// On Kie the only cases allowed are the elements panel outside Kling edit with video-only
    /// elements. With a source, no element or image may exist yet. Without one, there must be fewer
    /// than 3 elements and at most 4 images, e.g. 2 elements and 4 images pass but 5 images fail.
    /// </summary>
    public bool CanAddVideoElement =>
        CurrentProvider != AIProvider.Kie
            ? IsVideoMode && UsesCombinedKlingReferenceCount && VideoReferenceCount < VideoReferenceLimit
            : ShowsKlingElementsPanel && !IsKlingEdit(SelectedVideoModelId)
              && VideoElements.All(element => element.IsVideo)
              && (SourceVideoItem is not null
                  ? VideoElements.Count < 1 && VideoReferenceImages.Count == 0
                  : VideoElements.Count < 3 && VideoReferenceImages.Count <= 4);
    public bool CanAddVideoImageElement =>
        CanAddVideoElement && CurrentProvider != AIProvider.Kie;
    /// <summary>
    /// For `KieKling3Omni`, Gkgu allows 3 reference videos and Kie allows 1. Otherwise an indexed
    /// source uses a slot, e.g. Gkgu Seedance1Pro with 9 videos plus a source reaches 10 and blocks
    /// more.
    /// </summary>
    public bool CanAddVideoReferenceVideo => IsVideoMode && (SelectedVideoModelId != VideoModelId.KieKling3Omni
        ? ShowsSeedanceEditPanel
            && (SelectedVideoModelId != VideoModelId.Seedance2Pro || CurrentProvider != AIProvider.VertexAi || SourceVideoItem is null)
            && VideoReferenceVideos.Count + (SourceVideoItem is not null && IsSourceVideoIndexed ? 1 : 0) < MultiReferenceVideoLimit && MultiReferenceCount < MultiReferenceTotalLimit
        : (CurrentProvider == AIProvider.Gkgu && VideoReferenceVideos.Count < 3 || CurrentProvider == AIProvider.Kie && VideoReferenceVideos.Count < 1));
    public bool CanAddVideoReferenceAudio => ShowsSeedanceEditPanel
        && VideoReferenceAudios.Count < MultiReferenceAudioLimit && MultiReferenceCount < MultiReferenceTotalLimit;
    /// <summary>
    /// Lists the models that take no resolution value; any other id, or null, returns true.
    /// </summary>
    private static bool SendsVideoToolResolution(VideoModelId? model) => model is not (
        VideoModelId.Sora2
        or VideoModelId.GeminiEdit
        or VideoModelId.KlingMotionV3Video
        or VideoModelId.FalRembg
        or VideoModelId.HailuoVideoStandard
        or VideoModelId.WanSpeech2Video
        or VideoModelId.KlingLipSyncVideo
        or VideoModelId.KlingAvatar2
        or VideoModelId.FalAvatar2Standard
        or VideoModelId.FalAvatar2Pro
        or VideoModelId.FalVideoUpscaler
        or VideoModelId.MinimaxVideoUpscaler
        or VideoModelId.VidaaniVideoEdit
        or VideoModelId.VideoTranslate);

    /// <summary>
    /// The flag keeps at most one post queued, so many changes in one pass lead to a single round
    /// of notifications at Loaded priority.
    /// </summary>
    private void ScheduleParameterSelectionRefresh()
    {
        if (_parameterSelectionRefreshQueued) return;
        _parameterSelectionRefreshQueued = true;
        Dispatcher.UIThread.Post(() =>
        {
            // Cleared before raising, so a handler that schedules again gets a new post instead of
            // being ignored.
            _parameterSelectionRefreshQueued = false;
            RaisePropertyChanged(nameof(SelectedModel));
            RaisePropertyChanged(nameof(SelectedVideoModelGroup));
            RaisePropertyChanged(nameof(SelectedVideoVariant));
            RaisePropertyChanged(nameof(AspectRatio));
            RaisePropertyChanged(nameof(Resolution));
            RaisePropertyChanged(nameof(ShowsImageResolution));
            RaisePropertyChanged(nameof(ImageQuality));
            RaisePropertyChanged(nameof(OutputFormat));
            RaisePropertyChanged(nameof(SelectedAudioStudioModel));
            RaisePropertyChanged(nameof(SelectedAudioVoiceOption));
            RaisePropertyChanged(nameof(AudioLanguage));
            RaisePropertyChanged(nameof(AudioEmotion));
            RaisePropertyChanged(nameof(SelectedVideoDurationValue));
        }, DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Image quality shows only for GPT image models or `ImagenEdit`, and never on Kie.
    /// </summary>
    public bool ShowsModelImageQuality => IsImageMode && ImageModelCatalog.FindByDisplayName(SelectedModel) is { } info && CurrentProvider != AIProvider.Kie
        && (IsGptImage(info.Id) || info.Id == ImageModelId.ImagenEdit);

    /// <summary>
    /// Each call adds another handler, and each handler starts its own cost refresh when
    /// `ImageQuality` changes.
    /// </summary>
    private void InitializeProviderChoiceNormalization() =>
        PropertyChanged += (_, args) =>
        {
            if (args.PropertyName == nameof(ImageQuality))
                _ = RefreshCostEstimateAsync();
        };

    /// <summary>
    /// Updates the list in place through Remove, Insert and Move instead of clearing it. For
    /// example, [a,b,c] to [c,a,d] removes b, moves c to the front, then inserts d.
    /// </summary>
    private static void ReplaceChoices<T>(ObservableCollection<T> target, System.Collections.Generic.IEnumerable<T> values)
    {
        var replacement = values.ToArray();
        // An identical sequence returns early and raises no collection notifications.
        if (target.SequenceEqual(replacement))
            return;
        for (var index = target.Count - 1; index >= 0; index--)
            if (!replacement.Contains(target[index]))
                target.RemoveAt(index);
        for (var index = 0; index < replacement.Length; index++)
        {
            var current = target.IndexOf(replacement[index]);
            if (current < 0)
                target.Insert(index, replacement[index]);
            else if (current != index)
                target.Move(current, index);
        }
    }
}
