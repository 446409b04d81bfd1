/*
 * Routes dropped, pasted or picked media to the input slot it belongs in for the current mode and
 * model, checks that the slot can take it, and imports it. ResolveFilePasteTarget picks a slot
 * when the caller passes Automatic. IsMediaInputAvailable says whether a slot is shown at all, and
 * CanAcceptMediaInput adds file-kind and capacity checks on top. ImportMediaFilesAsync and
 * ImportMediaImageStreamAsync run those checks before storing each file through the media library
 * and filling the slot. MoveVideoInput swaps videos between the source slot and the reference list
 * and rewrites their prompt tokens, while the Kling 4 members expose model-family flags and hold
 * the current draft.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TalnoVel.Windows.Models;
using TalnoVel.Windows.Services;

namespace TalnoVel.Windows.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Rules are tried in order and the first match wins, so any importable image takes the image
    /// paste target before a video or audio rule is tried. For example, in video mode with
    /// multi-reference routing, an importable video stays on reference videos only while that slot
    /// is active and available; otherwise the source video is preferred. A path that no rule claims
    /// returns Automatic.
    /// </summary>
    public MediaInputTarget ResolveFilePasteTarget(string path)
    {
        // Suno simple song mode claims images as image references before the general image routing
        // can see them.
        if (IsSunoSimpleSong && CanImportImage(path)) return MediaInputTarget.SunoImageReferences;
        if (CanImportImage(path)) return ResolveImagePasteTarget();
        // In Suno simple song mode, video and audio files go to the matching Suno reference list,
        // and other files stay Automatic.
        if (IsSunoSimpleSong) return CanImportImage(path) ? MediaInputTarget.SunoImageReferences : CanImportVideo(path) ? MediaInputTarget.SunoVideoReferences : CanImportAudio(path) ? MediaInputTarget.SunoAudioReferences : MediaInputTarget.Automatic;
        // Audio mode accepts only audio files, and only as the source audio.
        if (IsAudioMode) return CanImportAudio(path) ? MediaInputTarget.SourceAudio : MediaInputTarget.Automatic;
        // Every rule below needs video mode, so other modes end here with Automatic.
        if (!IsVideoMode) return MediaInputTarget.Automatic;
        // Audio goes to reference audios before any video rule, but only while that slot is shown.
        if (UsesMultiReferenceInputRouting && CanImportAudio(path) && IsMediaInputAvailable(MediaInputTarget.VideoReferenceAudios)) return MediaInputTarget.VideoReferenceAudios;
        if (UsesMultiReferenceInputRouting && CanImportVideo(path))
        {
            // Keeps a video on the reference list when the user is already working in that slot,
            // rather than pulling it into the source slot.
            if (ActiveMediaInputTarget == MediaInputTarget.VideoReferenceVideos && IsMediaInputAvailable(MediaInputTarget.VideoReferenceVideos)) return MediaInputTarget.VideoReferenceVideos;
            if (IsMediaInputAvailable(MediaInputTarget.SourceVideo)) return MediaInputTarget.SourceVideo;
            if (IsMediaInputAvailable(MediaInputTarget.VideoReferenceVideos)) return MediaInputTarget.VideoReferenceVideos;
        }
        // Kling O3 Edit takes its video as the source video: both providers' requests send that one
        // and no reference videos.
        if (CanImportVideo(path) && SelectedVideoModelId == VideoModelId.KlingO3Edit) return MediaInputTarget.SourceVideo;
        // These panel checks run in a fixed order, so a model that shows several panels gets the
        // first one listed.
        if (CanImportVideo(path) && ShowsKlingElementsPanel) return MediaInputTarget.VideoElements;
        if (CanImportVideo(path) && (ShowsVideoEditPanel || ShowsVideoEnhancePanel)) return MediaInputTarget.SourceVideo;
        if (CanImportVideo(path) && ShowsKlingLipSyncPanel) return MediaInputTarget.VideoLipSourceVideo;
        if (CanImportVideo(path) && ShowsKlingMotionPanel) return MediaInputTarget.VideoMotionVideo;
        // Lip-sync audio needs both the lip-sync panel and its audio slot to be shown.
        if (CanImportAudio(path) && ShowsLipSyncAudioSlot && ShowsKlingLipSyncPanel) return MediaInputTarget.VideoLipAudio;
        if (CanImportAudio(path) && ShowsAvatarAudioPanel) return MediaInputTarget.VideoAvatarAudio;
        return MediaInputTarget.Automatic;
    }

    /// <summary>
    /// Judges only whether a slot is shown for the current mode and model, never the file kind. End
    /// frame also requires an available start frame, so it can never be filled without one. Source
    /// video is refused when a catalog entry exists whose Source is false. Any target without an
    /// arm, including Automatic, is unavailable.
    /// </summary>
    private bool IsMediaInputAvailable(MediaInputTarget target)
        => target switch
        {
            MediaInputTarget.VideoEndFrame => ShowsVideoEndFrame && IsMediaInputAvailable(MediaInputTarget.VideoStartFrame),
            MediaInputTarget.SourceVideo => CatalogVideo is not { Source: false } && IsVideoMode && (UsesSourceVideo || UsesMultiReferenceInputRouting || ShowsVideoEditPanel || ShowsVideoEnhancePanel),
            MediaInputTarget.SunoImageReferences => CanAddSunoImage,
            MediaInputTarget.SunoVideoReferences => CanAddSunoVideo,
            MediaInputTarget.SunoAudioReferences => CanAddSunoAudio,
            MediaInputTarget.Image => IsImageMode,
            MediaInputTarget.VideoStartFrame => IsVideoMode && (ShowsVideoFramesPanel || SelectedVideoModelId is { } id && (id is VideoModelId.Pixverse46FastIntentTransition or VideoModelId.KlingSoundEffectsV3Kit0Point1 || VideoGenerationRequestFactory.IsSeedance(id) && !VideoGenerationRequestFactory.IsSeedanceEdit(id))),
            MediaInputTarget.VideoElements => ShowsKlingElementsPanel,
            MediaInputTarget.VideoLipSourceVideo => ShowsKlingLipSyncPanel,
            MediaInputTarget.VideoLipAudio => ShowsKlingLipSyncPanel && ShowsLipSyncAudioSlot,
            MediaInputTarget.VideoMotionReference or MediaInputTarget.VideoMotionVideo => ShowsKlingMotionPanel,
            MediaInputTarget.VideoEditReferences => ShowsKlingEditReferences || ShowsGeminiReferencePanel,
            MediaInputTarget.VideoReferenceImages => UsesMultiReferenceInputRouting && ShowsMultiReferenceImage || ShowsGeminiReferencePanel,
            MediaInputTarget.VideoReferenceVideos => UsesMultiReferenceInputRouting && ShowsMultiReferenceVideoInputs || SelectedVideoModelId == VideoModelId.KlingO3Edit && IsVideoMode,
            MediaInputTarget.VideoReferenceAudios => UsesMultiReferenceInputRouting && ShowsMultiReferenceAudio,
            MediaInputTarget.VideoAvatarImage or MediaInputTarget.VideoAvatarAudio => ShowsAvatarAudioPanel,
            MediaInputTarget.SourceAudio => IsAudioMode,
            MediaInputTarget.S2sSourceAudio => IsSpeechToSpeechMode && CanEditSpeechInputs,
            _ => false
        };

    /// <summary>
    /// Resolves Automatic with the same rules the import uses, so a check and a later import agree.
    /// If the result is still Automatic, the availability check rejects it. The last arm covers the
    /// image slot and the start and end frames, which take images only. Element videos are refused
    /// for Kling16Elements even when video element slots remain.
    /// </summary>
    public bool CanAcceptMediaInput(MediaInputTarget target, string path)
    {
        if (target == MediaInputTarget.Automatic) target = ResolveFilePasteTarget(path);
        if (!IsMediaInputAvailable(target)) return false;
        return target switch
        {
            MediaInputTarget.SunoImageReferences => CanImportImage(path) && CanAddSunoImage,
            MediaInputTarget.SunoVideoReferences => CanImportVideo(path) && CanAddSunoVideo,
            MediaInputTarget.SunoAudioReferences => CanImportAudio(path) && CanAddSunoAudio,
            MediaInputTarget.VideoElements => CanImportImage(path) && CanAddVideoImageElement || CanImportVideo(path) && SelectedVideoModelId != VideoModelId.Kling16Elements && CanAddVideoElement,
            MediaInputTarget.VideoEditReferences or MediaInputTarget.VideoReferenceImages => CanImportImage(path) && CanAddVideoReferenceImage,
            MediaInputTarget.VideoReferenceVideos => CanImportVideo(path) && CanAddVideoReferenceVideo,
            MediaInputTarget.VideoReferenceAudios => CanImportAudio(path) && CanAddVideoReferenceAudio,
            MediaInputTarget.VideoLipSourceVideo or MediaInputTarget.VideoMotionVideo or MediaInputTarget.SourceVideo => CanImportVideo(path),
            MediaInputTarget.VideoLipAudio or MediaInputTarget.VideoAvatarAudio or MediaInputTarget.SourceAudio or MediaInputTarget.S2sSourceAudio => CanImportAudio(path),
            _ => CanImportImage(path)
        };
    }

    /// <summary>
    /// Paths are deduplicated case-insensitively, so one file listed twice with different casing is
    /// imported once. Each path is resolved on its own, so a mixed drop can fill several slots.
    /// Files that fail the checks are skipped without a message. The user is told only when nothing
    /// was imported, and the count of successes is returned.
    /// </summary>
    public async Task<int> ImportMediaFilesAsync(MediaInputTarget target, IEnumerable<string> paths, CancellationToken cancellationToken = default)
    {
        var imported = 0;
        foreach (var path in paths.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // Cancellation is checked between files, and files already imported stay imported.
            cancellationToken.ThrowIfCancellationRequested();
            // The switch below needs the concrete slot, so Automatic is resolved here as well.
            var destination = target == MediaInputTarget.Automatic ? ResolveFilePasteTarget(path) : target;
            if (!CanAcceptMediaInput(destination, path)) continue;
            // Video elements are split by file kind: the guarded arm takes videos and the next arm
            // takes images. The fallback arm handles the start and end frames, passing whether
            // this file is the end frame.
            var ok = destination switch
            {
                MediaInputTarget.SunoImageReferences or MediaInputTarget.SunoVideoReferences or MediaInputTarget.SunoAudioReferences =>
                    await ImportSunoReferenceAsync(destination, path, cancellationToken),
                MediaInputTarget.Image => await ImportImageFilesAsync([path], cancellationToken) > 0,
                MediaInputTarget.VideoEditReferences or MediaInputTarget.VideoReferenceImages =>
                    await ImportVideoReferenceImagesAsync([path], cancellationToken) > 0,
                MediaInputTarget.VideoElements when CanImportVideo(path) =>
                    await ImportVideoElementVideoAsync(path, cancellationToken),
                MediaInputTarget.VideoElements => await ImportVideoElementImagesAsync([path], cancellationToken) > 0,
                MediaInputTarget.VideoReferenceVideos =>
                    await ImportVideoReferenceVideoAsync(path, cancellationToken),
                MediaInputTarget.VideoReferenceAudios =>
                    await ImportVideoReferenceAudioAsync(path, cancellationToken),
                MediaInputTarget.S2sSourceAudio =>
                    await ImportSpeechSourceFileAsync(path, cancellationToken),
                MediaInputTarget.VideoLipAudio or MediaInputTarget.VideoAvatarAudio or MediaInputTarget.SourceAudio =>
                    await ImportSourceAudioFileAsync(path, cancellationToken),
                MediaInputTarget.VideoLipSourceVideo or MediaInputTarget.VideoMotionVideo or MediaInputTarget.SourceVideo =>
                    await ImportRoutedSourceVideoAsync(destination, path, cancellationToken),
                _ => await ImportVideoFrameFileAsync(path, destination == MediaInputTarget.VideoEndFrame, cancellationToken)
            };
            if (ok)
            {
                imported++;
                // After a mixed import, the slot of the last successful file is left active.
                ActivateMediaInputTarget(destination);
            }
        }
        if (imported == 0)
            ActivityText = Localized("This input cannot accept the supplied media.", "Это поле не принимает выбранные файлы.");
        return imported;
    }

    /// <summary>
    /// Stores the file in the media library first and then checks the slot again, because the mode
    /// or model may change during the await. If the slot has gone, the stored copy is deleted and
    /// false is returned. Lip source, motion video and source video all end up in SourceVideoItem.
    /// </summary>
    private async Task<bool> ImportRoutedSourceVideoAsync(MediaInputTarget target, string path, CancellationToken cancellationToken)
    {
        var result = await _mediaLibrary.ImportVideoFileAsync(path, cancellationToken);
        if (!result.IsSuccess || result.StoredPath is null)
        {
            ActivityText = result.Error ?? "Could not import the source video.";
            return false;
        }
        if (!IsMediaInputAvailable(target))
        {
            await _mediaLibrary.DeleteManagedFileAsync(result.StoredPath, cancellationToken);
            return false;
        }
        var item = AddImportedVideo(result.StoredPath, Path.GetFileName(path), path);
        SourceVideoItem = item;
        ActivityText = Localized("Source Video selected.", "Исходное видео выбрано.");
        // The selection is saved at once, not queued.
        await SaveNowAsync(cancellationToken);
        return true;
    }

    /// <summary>
    /// Automatic uses the image paste rules, because clipboard data is always treated as a PNG
    /// image. The plain image slot uses its own stream import. The other slots are checked with a
    /// .png name, so the path-based checks judge the stream as an image.
    /// </summary>
    public async Task<bool> ImportMediaImageStreamAsync(MediaInputTarget target, Stream stream, string displayName, CancellationToken cancellationToken = default)
    {
        if (target == MediaInputTarget.Automatic) target = ResolveImagePasteTarget();
        if (target == MediaInputTarget.Image) return await ImportImageStreamAsync(stream, ".png", displayName, cancellationToken);
        if (!CanAcceptMediaInput(target, "clipboard.png")) return false;
        var result = await _mediaLibrary.ImportImageStreamAsync(stream, ".png", cancellationToken);
        if (!result.IsSuccess || result.StoredPath is null)
        {
            ActivityText = result.Error ?? "Could not import clipboard image.";
            return false;
        }
        // Any exception after the library import deletes the stored file and rethrows. The delete
        // uses CancellationToken.None so the cleanup still runs when the import was cancelled.
        try
        {
            // A prepared copy is written to PreparedImagesDirectory. Acceptance is then checked
            // again, because state may change across the awaits.
            var prepared = await WindowsImageInputPreparer.PrepareReferenceAsync(
                result.StoredPath, PreparedImagesDirectory, cancellationToken);
            if (!CanAcceptMediaInput(target, "clipboard.png"))
            {
                await _mediaLibrary.DeleteManagedFileAsync(result.StoredPath, cancellationToken);
                return false;
            }
            // The limit is 10 × 1024 × 1024 = 10,485,760 bytes of the stored file. The throw is
            // caught below, which deletes the stored file before rethrowing.
            if (target == MediaInputTarget.SunoImageReferences && new FileInfo(result.StoredPath).Length > 10 * 1024 * 1024)
                throw new ArgumentException("Suno image references accept up to 10 MB.");
            var item = AddImportedImage(result.StoredPath, displayName, false, prepared.Path);
            // Every target without its own case, including the start frame, sets the start frame
            // item.
            switch (target)
            {
                case MediaInputTarget.VideoEndFrame:
                    VideoEndFrameItem = item;
                    break;
                case MediaInputTarget.VideoElements:
                    VideoElements.Add(item);
                    break;
                case MediaInputTarget.VideoEditReferences or MediaInputTarget.VideoReferenceImages:
                    VideoReferenceImages.Add(item);
                    break;
                case MediaInputTarget.SunoImageReferences:
                    SunoImageReferences.Add(item);
                    RaiseSunoReferenceProperties();
                    break;
                default:
                    VideoStartFrameItem = item;
                    break;
            }
            ActivateMediaInputTarget(target);
            RaiseVideoInputProperties();
            ActivityText = Localized("Clipboard image selected.", "Изображение из буфера добавлено.");
            await SaveNowAsync(cancellationToken);
            return true;
        }
        catch { await _mediaLibrary.DeleteManagedFileAsync(result.StoredPath, CancellationToken.None); throw; }
    }

    /// <summary>
    /// Moves exist only with multi-reference routing. The arrangement is built from item ids. When
    /// Moving returns the same instance, nothing would change, and that counts as not movable. Fits
    /// weighs the new layout against the video and total limits, the current image and audio
    /// counts, and whether Kling26Motion runs on the Kling provider.
    /// </summary>
    public bool CanMoveVideoInput(string id, bool toSource)
    {
        if (!UsesMultiReferenceInputRouting) return false;
        var current = new MediaInputArrangement(SourceVideoItem?.Id, VideoReferenceVideos.Select(x => x.Id).ToArray());
        var arrangement = current.Moving(id, toSource);
        return !ReferenceEquals(current, arrangement) && MediaInputArrangement.Fits(arrangement, IsSourceVideoIndexed,
            MultiReferenceVideoLimit, MultiReferenceTotalLimit, VideoReferenceImages.Count,
            VideoReferenceAudios.Count, SelectedVideoModelId == VideoModelId.Kling26Motion && CurrentProvider == AIProvider.Kling);
    }

    /// <summary>
    /// Repeats the full check, so a refused move changes nothing and only sets the message.
    /// </summary>
    public bool MoveVideoInput(string id, bool toSource)
    {
        if (!CanMoveVideoInput(id, toSource))
        {
            ActivityText = Localized("The reference limit would be exceeded. Videos were left in place.", "Будет превышен лимит референсов. Видео остались на своих местах.");
            return false;
        }
        var current = new MediaInputArrangement(SourceVideoItem?.Id, VideoReferenceVideos.Select(x => x.Id).ToArray());
        var moved = current.Moving(id, toSource);
        // Builds an id lookup over both lists. Grouping keeps the first item if an id appears
        // twice, which ToDictionary would otherwise reject with a duplicate key.
        var videos = VideoReferenceVideos.Concat(SourceVideoItem == null ? Array.Empty<GalleryItemViewModel>() : [SourceVideoItem]).GroupBy(x => x.Id, StringComparer.Ordinal).ToDictionary(x => x.Key, x => x.First(), StringComparer.Ordinal);
        // Tokens are built for the old and new arrangements, so RemapPrompt can rewrite each
        // mention of a video from its old label to its new one.
        var oldTokens = current.Tokens(IsSourceVideoIndexed, i => MultiReferencePromptToken("Video", i)).ToDictionary(x => x.Key, x => x.Value, StringComparer.Ordinal);
        var newTokens = moved.Tokens(IsSourceVideoIndexed, i => MultiReferencePromptToken("Video", i)).ToDictionary(x => x.Key, x => x.Value, StringComparer.Ordinal);
        // When the source video is not indexed, it is referred to by the plain phrase "source
        // video" instead of a numbered token.
        if (!IsSourceVideoIndexed)
        {
            if (current.Source != null) oldTokens[current.Source] = "source video";
            if (moved.Source != null) newTokens[moved.Source] = "source video";
        }
        Prompt = MediaInputArrangement.RemapPrompt(Prompt, oldTokens, newTokens);
        SourceVideoItem = moved.Source is null ? null : videos[moved.Source];
        // The reference list is rebuilt in the moved arrangement's order, so the list positions
        // match the new tokens.
        VideoReferenceVideos.Clear();
        foreach (var reference in moved.References) VideoReferenceVideos.Add(videos[reference]);
        ActiveMediaInputTarget = toSource ? MediaInputTarget.SourceVideo : MediaInputTarget.VideoReferenceVideos;
        RaiseVideoInputProperties();
        // Saving is queued, since this method is synchronous and cannot await SaveNowAsync.
        QueueSave();
        ActivityText = Localized("Video inputs updated.", "Видео перемещено.");
        return true;
    }

    public Kling4Draft Kling4Inputs => _kling4;
    /// <summary>
    /// Camera controls are hidden for catalog models and for the Kling 4 family.
    /// </summary>
    public bool ShowsVideoCameraControls => CatalogVideo is null && IsVideoMode && !ShowsKling4Inputs;

    public bool ShowsKling4Inputs
    {
        get { return IsVideoMode && SelectedVideoModelId is { } id && Kling4Contract.IsKling4(id); }
    }
    public bool IsKling4Flash
    {
        get { return SelectedVideoModelId is { } id && Kling4Contract.IsFlash(id); }
    }
    public bool IsKling4References
    {
        get { return SelectedVideoModelId is VideoModelId.Kling4References or VideoModelId.Kling4FlashReferences; }
    }
    public bool IsKling4Keyframes
    {
        get { return SelectedVideoModelId is VideoModelId.Kling4Keyframes or VideoModelId.Kling4Image or VideoModelId.Kling4FlashImage; }
    }
    public bool IsKling4Edit
    {
        get { return SelectedVideoModelId is VideoModelId.Kling4Edit or VideoModelId.Kling4FlashEdit; }
    }
    /// <summary>
    /// True only for a Kling 4 model on the Fal provider.
    /// </summary>
    public bool IsFalKling4 => ShowsKling4Inputs && CurrentProvider == AIProvider.Fal;
    /// <summary>
    /// Passing the same draft instance returns early, so there is no notification, re-estimate or
    /// save. A new draft raises Kling4Inputs and generation availability before the cost refresh.
    /// </summary>
    public void SetKling4(Kling4Draft value)
    {
        var old = _kling4;
        if (ReferenceEquals(old, value))
            return;
        _kling4 = value;
        RaisePropertyChanged(nameof(Kling4Inputs));
        RaiseGenerationAvailability();
        // The cost is re-estimated on every change: the quote belongs to the exact inputs, and a
        // card records it only for the inputs it is sent with.
        _ = RefreshCostEstimateAsync();
        QueueSave();
    }

    /// <summary>
    /// Wraps a Kling 4 asset as a completed input item so it can be shown in the gallery. Each call
    /// creates a new GUID id and stores the asset under that id in _kling4Trim, so the asset can be
    /// found again from the item's record id.
    /// </summary>
    public GalleryItemViewModel Kling4TrimItem(Kling4Asset asset)
    {
        var record = new GenerationRecord
        {
            Id = Guid.NewGuid().ToString(), MediaType = asset.Kind, LocalPath = asset.Path,
            IsInputAsset = true, State = "completed", SourceSelection = asset.Selection
        };
        _kling4Trim[record.Id] = asset;
        return new GalleryItemViewModel(record, null, false);
    }
}
