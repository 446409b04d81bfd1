/*
 * Lets the user insert the selected preview-library entry's local images into the active input,
 * and lets them prepare reference media that is shorter than the current model's minimum. When
 * Kling 4 inputs are shown, images are imported one at a time into a Kling 4 slot. Otherwise the
 * whole set is checked against the target and the model's reference limit, and then imported in
 * one call. If anything was added, the entry's notes are appended to the prompt once. The
 * short-reference flow is guarded by _preparingShortReferences, which also drives the button's
 * label, visibility and enabled state.
 */
using System.Collections.Concurrent;
using System.Windows.Input;
using TalnoVel.Windows.Models;
using TalnoVel.Windows.Services;

namespace TalnoVel.Windows.ViewModels;

public sealed partial class MainWindowViewModel
{
    private async Task UsePreviewEntityAsync()
    {
        // Images without a local path are dropped here, so paths can be shorter than
        // entity.Images.
        if (SelectedPreviewEntity is not { } entity) return;
        var target = ResolveImagePasteTarget();
        var paths = entity.Images.Select(image => image.LocalPath).OfType<string>().ToArray();
        if (ShowsKling4Inputs)
        {
            if (SelectedVideoModelId == VideoModelId.Kling4Text)
                throw new InvalidOperationException("Kling 4 Text does not accept image references. Choose an image or references mode.");
            // In keyframes mode the first import fills the Start frame and later imports go to
            // middle frames. Every other Kling 4 mode uses the images slot.
            var slot = IsKling4Keyframes ? _kling4.First is null ? "first" : "middle" : "images";
            if (paths.Any(p => !File.Exists(p))) throw new InvalidDataException("A library image is missing.");
            if (slot == "first" && paths.Length > 1)
                throw new InvalidOperationException("Choose a single-image entry for the Start frame, or add a Start frame first to insert this collection as middle frames.");
            var added = 0;
            foreach (var filePath in paths)
            {
                // Import stops at the first rejected file. With 3 paths and a failure on the
                // second, the status reads "Added 1 of 3 images."
                if (!await ImportKling4Async(slot, filePath)) break;
                added++;
            }
            // Notes are applied only when at least one image landed, so an entry that added
            // nothing leaves the prompt untouched.
            if (added > 0) ApplyPreviewEntityNotes(entity);
            PreviewLibraryStatus = Localized($"Added {added} of {paths.Length} images.", $"Добавлено {added} из {paths.Length} изображений.");
            return;
        }
        // These targets hold a single image, so a multi-image entry is refused before any file is
        // imported.
        if (target is MediaInputTarget.VideoFirstFrame or MediaInputTarget.VideoLastFrame
            or MediaInputTarget.SourceImage or MediaInputTarget.VideoStartEnd)
        {
            if (paths.Length > 1)
                throw new InvalidOperationException(Localized("This input accepts one image. Select a single-image library entry.", "Это поле принимает одно изображение. Выберите набор из одного изображения."));
        }
        // The limit counts images already attached. With 3 references, 2 new paths and a limit of
        // 4, the insert is refused as a whole instead of partly filled.
        if (target == MediaInputTarget.Image && ReferenceImages.Count + paths.Length > ImageReferenceLimit)
            throw new InvalidOperationException($"This model accepts {ImageReferenceLimit} images. Make room before inserting this collection.");
        // Unlike the Kling branch, an entry with no usable local paths is an error here, not
        // "Added 0 of 0".
        if (paths.Length == 0 || paths.Any(path => !File.Exists(path) || !CanAcceptMediaInput(target, path)))
            throw new InvalidOperationException(Localized("This model cannot accept these image references in the active slot.", "Текущая модель не принимает эти изображения в выбранное поле."));
        var imported = await ImportMediaFilesAsync(target, paths);
        if (imported > 0) ApplyPreviewEntityNotes(entity);
        PreviewLibraryStatus = Localized($"Added {imported} of {paths.Length} references. Model limits are unchanged.", $"Добавлено {imported} из {paths.Length} референсов. Лимиты модели соблюдены.");
    }

    private void ApplyPreviewEntityNotes(PreviewEntity entity)
    {
        if (string.IsNullOrWhiteSpace(entity.Notes)) return;
        var instruction = $"{entity.Role} — {entity.Name}: {entity.Notes.Trim()}";
        // The ordinal Contains check keeps the same role, name and notes line from being appended
        // twice when an entry is inserted repeatedly.
        if (!Prompt.Contains(instruction, StringComparison.Ordinal))
            Prompt = string.IsNullOrWhiteSpace(Prompt) ? instruction : Prompt.TrimEnd() + "\n" + instruction;
    }

    public ICommand PreparePreviewShortReferencesCommand { get; private set; }

    public string PrepareShortReferencesLabel => _preparingShortReferences
        ? Localized("Preparing…", "Подготовка…")
        : Localized("Prepare short references", "Дополнить короткие референсы");

    public bool CanPrepareShortReferences => !_preparingShortReferences;

    /// <summary>
    /// The button stays visible while preparation runs, even if the short inputs have been padded,
    /// so the "Preparing…" label remains on screen.
    /// </summary>
    public bool ShowsPrepareShortReferences => IsVideoMode && SelectedVideoModelId is { } model
        && (_preparingShortReferences || (ShowsKling4Inputs ? KlingHasShortReferences(model) : PaddingInputs(model).Count > 0));

    /// <summary>
    /// Reports whether any Kling 4 video used in references or edit modes is shorter than the
    /// provider's minimum. Element videos are compared against a fixed 3 seconds instead.
    /// </summary>
    private bool KlingHasShortReferences(VideoModelId model)
    {
        if (!IsKling4References && !IsKling4Edit) return false;
        var minimum = TalnoVel.Windows.Services.PreviewReferencePadding.MinimumSeconds(CurrentProvider, model, true);
        if (_kling4.Videos.Any(video => IsShorterThanMinimum(video, minimum))) return true;
        if ((IsKling4References || model == VideoModelId.Kling4FlashEdit)
            && _kling4.Elements.Any(element => IsShorterThanMinimum(element.Video, 3)))
            return true;
        return model == VideoModelId.Kling4FlashEdit && IsShorterThanMinimum(_kling4.FlashEditSource, minimum);
    }

    private List<PaddingInput> PaddingInputs(VideoModelId model)
    {
        var items = new List<PaddingInput>();
        // A Seedance model on any provider other than BytePlus, with a start or end frame set,
        // yields no padding candidates at all.
        if (TalnoVel.Windows.Services.VideoGenerationRequestFactory.IsSeedance(model) && CurrentProvider != AIProvider.BytePlus
            && (VideoStartFrameItem is not null || VideoEndFrameItem is not null))
            return items;
        // Catalog models state whether they take a source video. Other models infer it from which
        // panels are visible.
        var usesSource = CatalogVideo is { } catalog
            ? catalog.Source
            : UsesSourceVideo || ShowsKlingMotionPanel || ShowsKlingLipSyncPanel || ShowsSeedanceEditPanel;
        if (usesSource) CollectPaddingInput(PaddingSlot.SourceVideo, 0, SourceVideoItem, model, items);
        if (ShowsAvatarAudioPanel || ShowsLipSyncAudioSlot) CollectPaddingInput(PaddingSlot.SourceAudio, 0, SourceAudioItem, model, items);
        if (CatalogVideo is { } videoCatalog
                ? videoCatalog.MaxVideoRefs > 0
                : ShowsSeedanceEditPanel || model == VideoModelId.Seedance2Reference)
        {
            // The index is passed along so each padded result can be matched back to its position
            // in the reference list.
            for (var index = 0; index < VideoReferenceVideos.Count; index++)
                CollectPaddingInput(PaddingSlot.Video, index, VideoReferenceVideos[index], model, items);
        }
        if (CatalogVideo is { } audioCatalog ? audioCatalog.MaxAudioRefs > 0 : ShowsSeedanceEditPanel)
        {
            for (var index = 0; index < VideoReferenceAudios.Count; index++)
                CollectPaddingInput(PaddingSlot.Audio, index, VideoReferenceAudios[index], model, items);
        }
        return items;
    }

    private void InitializePreviewPadding()
    {
        PreparePreviewShortReferencesCommand = new RelayCommand(() => _ = PrepareShortReferencesAsync());
        // Re-raises the visibility property whenever an input it depends on changes, because
        // ShowsPrepareShortReferences is computed and raises nothing itself.
        PropertyChanged += (_, args) =>
        {
            if (args.PropertyName is nameof(Mode) or nameof(SelectedModel) or nameof(SelectedProvider)
                or nameof(SeedanceTask) or nameof(Kling4Inputs) or nameof(SourceVideoItem)
                or nameof(SourceAudioItem) or nameof(HasVideoReferenceVideos) or nameof(HasVideoReferenceAudios)
                or nameof(VideoStartFrameItem) or nameof(VideoEndFrameItem))
                RaisePropertyChanged(nameof(ShowsPrepareShortReferences));
        };
    }

    private void RefreshPaddingState()
    {
        RaisePropertyChanged(nameof(PrepareShortReferencesLabel));
        RaisePropertyChanged(nameof(ShowsPrepareShortReferences));
        RaisePropertyChanged(nameof(CanPrepareShortReferences));
        RaiseGenerationAvailability();
    }

    private async Task PrepareShortReferencesAsync()
    {
        // The flag check prevents a second run from starting while one is already in progress.
        if (_preparingShortReferences || !IsVideoMode || SelectedVideoModelId is not { } model) return;
        _preparingShortReferences = true;
        RefreshPaddingState();
        try { await PrepareKnownPaddingReferencesAsync(model); }
        catch (Exception error) { PreviewLibraryStatus = error.Message; }
        finally
        {
            // The outcome, whether success text or an error message, is copied into ActivityText
            // before the flag clears and the button refreshes.
            ActivityText = PreviewLibraryStatus;
            _preparingShortReferences = false;
            RefreshPaddingState();
        }
    }

    private InvalidOperationException ChangedInputs() => new(Localized("Inputs changed during preparation. Retry for the current references.", "Набор референсов изменился. Повторите подготовку для текущих файлов."));
}
