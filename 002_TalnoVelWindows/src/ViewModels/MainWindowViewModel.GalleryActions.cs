/*
 * Handles the gallery side of the main window view model. It turns finished provider outputs into
 * gallery cards, adds imported media as input assets, and manages the reference image list, the
 * video input slots and the inpaint mask. It also removes items, restores past generation
 * settings, and drives the shared `Playback` player for preview and the trim editor. All of these
 * share `GalleryItems`, `ReferenceImages`, `_inpaintMaskPath`, `_playbackLoadCancellation` and the
 * trim fields. Most actions follow one order: change the collections, rerun the gallery filter,
 * raise property notifications, then queue a save; item removal saves at once instead.
 */
using System;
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
    /// Puts one image from a finished task onto the pending card and adds a sibling card for each
    /// other image, reusing any card that already holds that image. Throws when the provider
    /// returned nothing, so the pending card is not marked completed without a file.
    /// </summary>
    private void ApplyCompletedOutcome(
        GalleryItemViewModel pendingItem,
        ImageGenerationOutcome outcome,
        TimeSpan elapsed)
    {
        if (outcome.Images.Count == 0)
            throw new InvalidOperationException("Provider returned no images.");

        // Finds cards whose ParentTaskId is the pending record's Id. Their estimates are summed as
        // a cost fallback when the provider reports no actual cost.
        var pendingOutputs = GalleryItems
            .Where(item => item.Record.ParentTaskId == pendingItem.Record.Id)
            .Select(item => item.Record)
            .ToArray();
        // Cost fallback order: the provider's actual cost, then an earlier stored task total, then
        // the pending estimate (when there is no RemoteUrl or no tagged outputs), else the sum of
        // the outputs' estimates. Example: no actual cost, no task total, RemoteUrl set, outputs
        // estimated 0.04 and null, so the total is 0.04.
        var taskTotalCost = outcome.ActualCostUSD
            ?? pendingItem.Record.TaskTotalCost
            ?? (pendingItem.Record.RemoteUrl is null || pendingOutputs.Length == 0
                ? pendingItem.Record.EstimatedCost
                : pendingOutputs.Sum(record => record.EstimatedCost ?? 0));
        // The currency is overwritten only when the provider reported a real cost; estimated
        // totals keep the record's existing currency.
        if (outcome.ActualCostUSD.HasValue)
            pendingItem.Record.Currency = "USD";

        // Prefers the image whose RemoteUrl exactly matches the one the pending card already
        // shows, so that card keeps its image; otherwise the first image is used.
        var primary = outcome.Images.FirstOrDefault(image => string.Equals(image.RemoteUrl, pendingItem.Record.RemoteUrl, StringComparison.Ordinal)) ?? outcome.Images[0];
        ApplyImageToRecord(pendingItem.Record, primary, elapsed);
        pendingItem.Record.Endpoint = outcome.Endpoint;
        // Submission details replace stored values only when the outcome carries them; a null
        // keeps what was recorded at submit time.
        pendingItem.Record.RequestId = outcome.Submission?.RequestId ?? pendingItem.Record.RequestId;
        pendingItem.Record.StatusUrl = outcome.Submission?.StatusUrl ?? pendingItem.Record.StatusUrl;
        pendingItem.Record.ResponseUrl = outcome.Submission?.ResponseUrl ?? pendingItem.Record.ResponseUrl;
        pendingItem.Record.CancelUrl = outcome.Submission?.CancelUrl ?? pendingItem.Record.CancelUrl;
        pendingItem.Record.TaskTotalCost = taskTotalCost;
        // Splits the task total evenly per image, e.g. 0.12 over 3 images gives 0.04 each. With no
        // known total the per-image estimate becomes null.
        pendingItem.Record.EstimatedCost = taskTotalCost.HasValue ? taskTotalCost.Value / outcome.Images.Count : null;
        pendingItem.RefreshFromRecord(reloadPreview: true);

        // Insert siblings in reverse so they keep the provider's output order
        // immediately after the original generation card.
        foreach (var image in outcome.Images.Where(image => !ReferenceEquals(image, primary)).Reverse())
        {
            // A card that already holds this image, matched by FileItemIdentity.Belongs, is
            // updated in place instead of getting a duplicate.
            var existing = GalleryItems.FirstOrDefault(item => FileItemIdentity.Belongs(item, image));
            if (existing != null)
            {
                // Only a card without a local file takes the new paths and metadata, so a file
                // already downloaded is not replaced.
                if (!existing.HasLocalFile)
                {
                    ApplyImageToRecord(existing.Record, image, elapsed);
                    existing.RefreshFromRecord(reloadPreview: true);
                }
                // The task total is still updated on a card that kept its file, so all cards of
                // the task agree on cost.
                existing.Record.TaskTotalCost = taskTotalCost;
                continue;
            }

            // Each new sibling starts from the pending record after it was updated above, then
            // receives its own image's paths and size.
            var siblingRecord = CopyGenerationRecord(pendingItem.Record);
            ApplyImageToRecord(siblingRecord, image, elapsed);
            // Links the sibling to the pending record's Id.
            TagPreviewGeneration(siblingRecord, pendingItem.Record.Id);
            // Every insert goes to index 1. With images A (primary), B and C, the reversed loop
            // inserts C and then B at index 1, which leaves the order B, C after the card.
            GalleryItems.Insert(1, CreateGalleryItemViewModel(siblingRecord));
        }
        // The filter and expense totals are refreshed once after all cards are placed, not once
        // per image.
        RefreshGalleryFilter();
        RaiseExpenseProperties();
    }

    /// <summary>
    /// Marks a record as completed and clears every error field, so a record that failed earlier
    /// shows as a clean result. The same elapsed time goes to every image of a task; 12.34 seconds
    /// gives DurationText "12.3s". The preview path is the local file itself.
    /// </summary>
    private static void ApplyImageToRecord(
        GenerationRecord record,
        MaterializedImage image,
        TimeSpan elapsed)
    {
        record.State = "completed";
        record.Error = null;
        record.ErrorStatusCode = null;
        record.ErrorResponseBody = null;
        record.DurationText = $"{elapsed.TotalSeconds:0.0}s";
        record.ElapsedSeconds = elapsed.TotalSeconds;
        record.QueuePosition = null;
        record.RemoteUrl = image.RemoteUrl;
        record.LocalPath = image.LocalPath;
        record.PreviewPath = image.LocalPath;
        record.Width = image.Width;
        record.Height = image.Height;
    }

    /// <summary>
    /// Creates a completed input-asset record for a stored image and puts its card at the top of
    /// the gallery. The Id is a new GUID in 32-hex-digit form. A blank display name falls back to
    /// "Imported image", and the preview path defaults to the stored file.
    /// </summary>
    private TalnoVel.Windows.Models.GalleryItemViewModel AddImportedImage(
        string storedPath,
        string displayName,
        bool addToReferences = true,
        string? previewPath = null)
    {
        var record = new GenerationRecord
        {
            Id = Guid.NewGuid().ToString("N"),
            MediaType = "image",
            Model = "Imported image",
            IsInputAsset = true,
            Prompt = string.IsNullOrWhiteSpace(displayName) ? "Imported image" : displayName,
            CreatedAt = DateTimeOffset.UtcNow,
            State = "completed",
            DurationText = "imported",
            LocalPath = storedPath,
            PreviewPath = previewPath ?? storedPath
        };
        var item = CreateGalleryItemViewModel(record);
        GalleryItems.Insert(0, item);
        // Neither AddReference (told scheduleSave: false) nor this method queues a save.
        if (addToReferences)
            AddReference(item, scheduleSave: false);
        RefreshGalleryFilter();
        RaiseActiveJobsProperties();
        return item;
    }

    /// <summary>
    /// Same as the image import, for audio. OutputFormat comes from the stored file's extension:
    /// "clip.mp3" gives "MP3", and no extension gives an empty string. ImportedSourcePath keeps the
    /// absolute form of the original path when one is given.
    /// </summary>
    private TalnoVel.Windows.Models.GalleryItemViewModel AddImportedAudio(
        string storedPath,
        string displayName,
        string? originalPath = null)
    {
        var record = new GenerationRecord
        {
            Id = Guid.NewGuid().ToString("N"),
            MediaType = "audio",
            Model = "Imported audio",
            IsInputAsset = true,
            Prompt = string.IsNullOrWhiteSpace(displayName) ? "Imported audio" : displayName,
            CreatedAt = DateTimeOffset.UtcNow,
            State = "completed",
            DurationText = "imported",
            OutputFormat = Path.GetExtension(storedPath).TrimStart('.').ToUpperInvariant(),
            LocalPath = storedPath,
            ImportedSourcePath = originalPath is null ? null : Path.GetFullPath(originalPath)
        };
        var item = CreateGalleryItemViewModel(record);
        GalleryItems.Insert(0, item);
        RefreshGalleryFilter();
        RaiseActiveJobsProperties();
        return item;
    }

    /// <summary>
    /// Same as the audio import, for video. The record also gets the preview asset that
    /// PreviewAssetForMode returns for "Video".
    /// </summary>
    private TalnoVel.Windows.Models.GalleryItemViewModel AddImportedVideo(
        string storedPath,
        string displayName,
        string? originalPath = null)
    {
        var record = new GenerationRecord
        {
            Id = Guid.NewGuid().ToString("N"),
            MediaType = "video",
            Model = "Bifrost Bridge",
            IsInputAsset = true,
            Prompt = string.IsNullOrWhiteSpace(displayName) ? "Imported video" : displayName,
            CreatedAt = DateTimeOffset.UtcNow,
            State = "completed",
            DurationText = "imported",
            OutputFormat = Path.GetExtension(storedPath).TrimStart('.').ToUpperInvariant(),
            LocalPath = storedPath,
            ImportedSourcePath = originalPath is null ? null : Path.GetFullPath(originalPath),
            AssetUri = PreviewAssetForMode("Video")
        };
        var item = CreateGalleryItemViewModel(record);
        GalleryItems.Insert(0, item);
        RefreshGalleryFilter();
        RaiseActiveJobsProperties();
        return item;
    }

    /// <summary>
    /// Runs the async source-video setup through RunGalleryInputActionAsync; this method neither
    /// waits for it nor returns it.
    /// </summary>
    private void SetAsSourceVideo(TalnoVel.Windows.Models.GalleryItemViewModel item) =>
        RunGalleryInputActionAsync(() => SetGallerySourceVideoAsync(item));

    /// <summary>
    /// Besides clearing the slot, refreshes the cost estimate in the background. ClearSourceAudio
    /// below does not refresh it.
    /// </summary>
    private void ClearSourceVideo()
    {
        SourceVideoItem = null;
        ActivityText = Localized("Source Video cleared.", "Исходное видео очищено.");
        QueueSave();
        _ = RefreshCostEstimateAsync();
    }

    private void ClearSourceAudio()
    {
        SourceAudioItem = null;
        ActivityText = Localized("Source Audio cleared.", "Исходное аудио очищено.");
        QueueSave();
    }

    /// <summary>
    /// The four video-input removers share one pattern: remove the item, raise the video input
    /// notifications, queue a save. The notification and save run even when the item was not in the
    /// list.
    /// </summary>
    private void RemoveVideoReference(TalnoVel.Windows.Models.GalleryItemViewModel item)
    {
        VideoReferenceImages.Remove(item);
        RaiseVideoInputProperties();
        QueueSave();
    }

    private void RemoveVideoElement(TalnoVel.Windows.Models.GalleryItemViewModel item)
    {
        VideoElements.Remove(item);
        RaiseVideoInputProperties();
        QueueSave();
    }

    private void RemoveVideoReferenceVideo(TalnoVel.Windows.Models.GalleryItemViewModel item)
    {
        VideoReferenceVideos.Remove(item);
        RaiseVideoInputProperties();
        QueueSave();
    }

    private void RemoveVideoReferenceAudio(TalnoVel.Windows.Models.GalleryItemViewModel item)
    {
        VideoReferenceAudios.Remove(item);
        RaiseVideoInputProperties();
        QueueSave();
    }

    /// <summary>
    /// Ignores an item already present by Id, so a reference is never listed twice. Adding the
    /// first reference resets the inpaint mask without a separate save. The cost estimate is
    /// refreshed in the background each time.
    /// </summary>
    private void AddReference(TalnoVel.Windows.Models.GalleryItemViewModel item, bool scheduleSave = true)
    {
        if (ReferenceImages.Any(reference => reference.Id == item.Id))
            return;
        if (ReferenceImages.Count == 0)
            ResetInpaintMask(scheduleSave: false);
        item.IsReference = true;
        ReferenceImages.Add(item);
        RaiseReferenceProperties();
        if (scheduleSave)
            QueueSave();
        _ = RefreshCostEstimateAsync();
    }

    /// <summary>
    /// Whether the item was first must be read before Remove. The mask is reset only when the first
    /// reference leaves; removing a later one keeps it. RemoveGalleryItemAsync calls this for every
    /// removed item, so the status text, save and cost refresh run even for items that were never
    /// references.
    /// </summary>
    private void RemoveReference(TalnoVel.Windows.Models.GalleryItemViewModel item)
    {
        var wasPrimary = ReferenceImages.FirstOrDefault() == item;
        item.IsReference = false;
        ReferenceImages.Remove(item);
        if (wasPrimary)
            ResetInpaintMask(scheduleSave: false);
        RaiseReferenceProperties();
        ActivityText = "Reference image removed";
        QueueSave();
        _ = RefreshCostEstimateAsync();
    }

    /// <summary>
    /// Each card's IsReference flag is cleared before the list is emptied, since the cards are not
    /// reachable through the list afterwards.
    /// </summary>
    private void ClearReferenceImages()
    {
        foreach (var reference in ReferenceImages)
            reference.IsReference = false;
        ReferenceImages.Clear();
        ResetInpaintMask(scheduleSave: false);
        RaiseReferenceProperties();
        ActivityText = "Reference images cleared";
        QueueSave();
        _ = RefreshCostEstimateAsync();
    }

    /// <summary>
    /// Opens the mask editor only when Flux Inpaint is selected and InpaintSourcePath names an
    /// existing file. The return value tells the caller whether the editor opened; on false a
    /// status message explains why.
    /// </summary>
    public bool OpenInpaintMaskEditor()
    {
        if (!IsFluxInpaint)
        {
            ActivityText = Localized("Select Flux Inpaint to edit a mask.", "Выберите Flux Inpaint для редактирования маски.");
            return false;
        }
        if (string.IsNullOrWhiteSpace(InpaintSourcePath) || !File.Exists(InpaintSourcePath))
        {
            ActivityText = Localized(
                "Add a reference image before drawing a mask.",
                "Добавьте референс перед рисованием маски.");
            return false;
        }

        IsMaskEditorOpen = true;
        return true;
    }

    /// <summary>
    /// Sets up Flux Inpaint for one downloaded image. The order matters: switch mode and model,
    /// clear the references (which also resets the mask), make this item the only reference, then
    /// select it and save.
    /// </summary>
    public bool PrepareFluxInpaint(TalnoVel.Windows.Models.GalleryItemViewModel item)
    {
        if (!item.IsImage || !item.HasLocalFile)
        {
            ActivityText = Localized(
                "Only a downloaded image can be edited in Flux Inpaint.",
                "Во Flux Inpaint можно редактировать только загруженное фото.");
            return false;
        }

        Mode = "Image";
        SelectedModel = "Flux Inpaint";
        ClearReferenceImages();
        AddReference(item, scheduleSave: false);
        SelectGalleryItem(item, false);
        ActivityText = Localized("Image opened in Flux Inpaint.", "Фото открыто во Flux Inpaint.");
        QueueSave();
        return true;
    }

    public void CloseInpaintMaskEditor() => IsMaskEditorOpen = false;

    /// <summary>
    /// Makes sure the mask directory exists and returns a fresh PNG path with a GUID-based name. It
    /// writes no file.
    /// </summary>
    public string CreateInpaintMaskFilePath()
    {
        Directory.CreateDirectory(InpaintMaskDirectoryPath);
        return Path.Combine(InpaintMaskDirectoryPath, $"inpaint-mask-{Guid.NewGuid():N}.png");
    }

    /// <summary>
    /// Stores the mask as an absolute path, closes the editor, and raises HasInpaintMask and
    /// InpaintMaskPath so the UI sees the new mask.
    /// </summary>
    public void CommitInpaintMask(string path)
    {
        _inpaintMaskPath = Path.GetFullPath(path);
        IsMaskEditorOpen = false;
        RaisePropertyChanged(nameof(HasInpaintMask));
        RaisePropertyChanged(nameof(InpaintMaskPath));
        ActivityText = Localized("Inpaint mask saved.", "Маска сохранена.");
        QueueSave();
    }

    /// <summary>
    /// Does nothing when there is no mask, so no notifications or save follow. Callers that queue
    /// their own save pass false.
    /// </summary>
    private void ResetInpaintMask(bool scheduleSave)
    {
        if (string.IsNullOrWhiteSpace(_inpaintMaskPath))
            return;
        _inpaintMaskPath = null;
        RaisePropertyChanged(nameof(HasInpaintMask));
        RaisePropertyChanged(nameof(InpaintMaskPath));
        if (scheduleSave)
            QueueSave();
    }

    /// <summary>
    /// Removes an item from the gallery and from every place that may hold it. The local path is
    /// captured first for the file cleanup at the end.
    /// </summary>
    private async Task RemoveGalleryItemAsync(TalnoVel.Windows.Models.GalleryItemViewModel item)
    {
        var removedPath = item.Record.LocalPath;
        RemoveWorkflowInput(item.Id);
        if (SourceVideoItem == item)
            SourceVideoItem = null;
        if (SourceAudioItem == item)
            SourceAudioItem = null;
        if (VideoStartFrameItem == item)
            VideoStartFrameItem = null;
        if (VideoEndFrameItem == item)
            VideoEndFrameItem = null;
        VideoReferenceImages.Remove(item);
        VideoElements.Remove(item);
        VideoReferenceVideos.Remove(item);
        VideoReferenceAudios.Remove(item);
        RaiseVideoInputProperties();
        RemoveReference(item);
        // The filter is refreshed before choosing a new selection, so FilteredGalleryItems no
        // longer contains the removed item.
        GalleryItems.Remove(item);
        RefreshGalleryFilter();
        if (SelectedGalleryItem == item)
        {
            // New selection: the first filtered item, else the first gallery item that is not an
            // input asset. If neither exists, the selection is cleared and the player unloaded.
            var nextItem = FilteredGalleryItems.FirstOrDefault()
                ?? GalleryItems.FirstOrDefault(candidate => !candidate.Record.IsInputAsset);
            if (nextItem is not null)
                SelectGalleryItem(nextItem, false);
            else
            {
                SelectedGalleryItem = null;
                Playback.Unload();
            }
        }

        // The file is deleted only when no remaining item uses it as LocalPath or
        // SourceSelection.SourcePath. For example, a trimmed clip whose SourcePath is the removed
        // file keeps that file on disk. Paths compare case-insensitively on Windows and exactly
        // elsewhere.
        if (!string.IsNullOrWhiteSpace(removedPath) &&
            !GalleryItems.Any(candidate => new[]
            {
                candidate.Record.LocalPath,
                candidate.Record.SourceSelection?.SourcePath
            }.Any(path => string.Equals(path, removedPath, System.OperatingSystem.IsWindows()
                ? StringComparison.OrdinalIgnoreCase
                : StringComparison.Ordinal))))
            await _mediaLibrary.DeleteManagedFileAsync(removedPath);

        ActivityText = "Removed item from gallery";
        RaiseActiveJobsProperties();
        // Writes a journal snapshot of the removed record, then saves at once rather than queuing.
        await SaveTaskJournalSafelyAsync([item.Record.Snapshot()]);
        await SaveNowAsync();
    }

    /// <summary>
    /// Flips the flag and reruns the gallery filter so the change is applied to the visible list.
    /// </summary>
    private void ToggleFavorite(TalnoVel.Windows.Models.GalleryItemViewModel item)
    {
        item.IsFavorite = !item.IsFavorite;
        RefreshGalleryFilter();
        ActivityText = item.IsFavorite
            ? "Added to favorites"
            : "Removed from favorites";
        QueueSave();
    }

    /// <summary>
    /// A blank prompt is reported instead of copied. Only InvalidOperationException and
    /// UnauthorizedAccessException from the clipboard call become a status message; other
    /// exceptions propagate.
    /// </summary>
    private async Task CopyPromptAsync(TalnoVel.Windows.Models.GalleryItemViewModel item)
    {
        if (string.IsNullOrWhiteSpace(item.Prompt))
        {
            ActivityText = Localized("This item has no prompt to copy.", "У этой генерации нет промпта для копирования.");
            return;
        }
        try
        {
            await _desktopIntegration.CopyTextAsync(item.Prompt);
            ActivityText = Localized("Prompt copied", "Промпт скопирован");
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException)
        {
            ActivityText = Localized("Could not copy the prompt: ", "Не удалось скопировать промпт: ") + ex.Message;
        }
    }

    /// <summary>
    /// Loads a gallery record's settings back into the generation controls by media type.
    /// SelectedProvider is set before the switch, so it stays changed even when a branch returns
    /// early for a missing model definition.
    /// </summary>
    private void RecreateGeneration(TalnoVel.Windows.Models.GalleryItemViewModel item)
    {
        var record = item.Record;
        var moderationRedirected = false;
        if (Enum.TryParse<AIProvider>(record.Provider, out var recordedProvider))
            SelectedProvider = ProviderModelCatalog.Get(recordedProvider).DisplayName;
        switch (record.MediaType)
        {
            case "image":
            {
                var definition = FindImageDefinition(record.Model);
                if (definition is null)
                {
                    ActivityText = Localized("This imported or legacy image has no generation settings to restore.", "У этого импортированного или старого фото нет настроек для восстановления.");
                    return;
                }
                // The stored display name is normalized and looked up again; if that fails, the
                // definition found first is kept.
                var normalizedModel = ImageModelCatalog.NormalizeStoredSelection(definition.DisplayName);
                definition = ImageModelCatalog.FindByDisplayName(normalizedModel) ?? definition;
                Mode = "Image";
                SelectedModel = definition.DisplayName;
                RestoreSharedGenerationSettings(record);
                ImageCount = record.ImageCount;
                RestoreReferences(record);
                RestoreInpaintMask(record.MaskPath);
                break;
            }
            case "video":
            {
                var definition = FindVideoDefinition(record.Model);
                if (definition is null)
                {
                    ActivityText = Localized("This video model is no longer available.", "Эта модель видео больше недоступна.");
                    return;
                }
                Mode = "Video";
                // The redirect flag is kept so the final status message explains the model change.
                moderationRedirected = definition.Id == VideoModelId.Sora2 ||
                                       definition.Id == VideoModelId.Sora2Pro;
                if (moderationRedirected)
                {
                    // Sora models are no longer offered; keep the prompt and frames
                    // but switch to a model that is still available.
                    definition = VideoModelCatalog.FindByDisplayName(
                                     ModelOptions.FirstOrDefault() ?? "Kling O3") ??
                                 VideoModelCatalog.Get(VideoModelId.KlingO3);
                }
                SelectedModel = definition.DisplayName;
                RestoreSharedGenerationSettings(record);
                // Uses the stored duration, else one parsed from the model name. It is applied
                // only when it is one of the current DurationOptions, otherwise the current value
                // stays.
                var duration = record.VideoDurationSeconds ?? ExtractDuration(record.Model);
                if (duration is not null && DurationOptions.Contains(duration.Value))
                    VideoDuration = duration.Value;
                // Native audio stays on only when the restored record had it and the chosen model
                // supports it.
                NativeAudio = definition.SupportsNativeAudio && record.NativeAudio;
                RestoreReferences(record);
                break;
            }
            case "audio":
            {
                var definition = FindAudioDefinition(record.Model);
                if (definition is null)
                {
                    ActivityText = Localized("This audio model is no longer available.", "Эта аудиомодель больше недоступна.");
                    return;
                }
                // Resolves the audio mode from the record and model, and sets the mode before the
                // model.
                var recreationMode = AudioModelCatalog.ResolveRecreationMode(record, definition.Id);
                Mode = "Audio";
                SelectedAudioGenerationMode = AudioModeName(recreationMode);
                SelectedModel = definition.DisplayName;
                Prompt = record.Prompt;
                // Voice and language are applied only when they exist in the current option lists.
                // Null numeric settings keep their current values, and missing style instructions
                // become an empty string.
                if (!string.IsNullOrWhiteSpace(record.AudioVoice) && VoiceOptions.Contains(record.AudioVoice))
                    AudioVoice = record.AudioVoice;
                if (!string.IsNullOrWhiteSpace(record.AudioLanguage) && LanguageOptions.Contains(record.AudioLanguage))
                    AudioLanguage = record.AudioLanguage;
                AudioStyleInstructions = record.AudioStyleInstructions ?? "";
                AudioEmotion = record.AudioEmotion ?? AudioEmotion;
                AudioSpeed = record.AudioSpeed ?? AudioSpeed;
                AudioPitch = record.AudioPitch ?? AudioPitch;
                AudioStability = record.AudioStability ?? AudioStability;
                AudioTemperature = record.AudioTemperature ?? AudioTemperature;
                break;
            }
            default:
                ActivityText = Localized("This gallery item cannot be recreated.", "Эту запись галереи нельзя пересоздать.");
                return;
        }

        // Reached only by the three supported media types, after mode and model are set.
        RestoreProviderGenerationOptions(record);
        ActivityText = moderationRedirected
            ? Localized("Sora 2 is no longer available. Prompt and frames restored; choose a model to generate again.", "Sora 2 больше недоступна. Промпт и кадры восстановлены; выберите модель для новой генерации.")
            : Localized("Generation settings restored", "Настройки генерации восстановлены");
        QueueSave();
    }

    private void AddToReferences(TalnoVel.Windows.Models.GalleryItemViewModel item) =>
        RunGalleryInputActionAsync(() => AddGalleryReferencesAsync(item));

    /// <summary>
    /// Opening and revealing share RunDesktopFileActionAsync, so both check that the file exists
    /// first.
    /// </summary>
    private Task OpenGalleryFileAsync(TalnoVel.Windows.Models.GalleryItemViewModel item) =>
        RunDesktopFileActionAsync(item, _desktopIntegration.OpenFileAsync, Localized("Opened generated file", "Файл генерации открыт"));

    private Task RevealGalleryFileAsync(TalnoVel.Windows.Models.GalleryItemViewModel item) =>
        RunDesktopFileActionAsync(item, _desktopIntegration.RevealFileAsync, Localized("Shown in File Explorer", "Показано в Проводнике"));

    /// <summary>
    /// When the embedded player is unavailable, or Toggle returns false, the file is opened with
    /// the desktop's default handler instead.
    /// </summary>
    private void TogglePlayback()
    {
        var item = SelectedGalleryItem;
        if (item is null || !item.IsPlayable)
            return;
        // Use the embedded libVLC player when available, but keep the shell
        // open action as a fallback for stream-only or otherwise unsupported media.
        if (Playback.IsAvailable && Playback.Toggle())
            return;
        _ = OpenGalleryFileAsync(item);
    }

    /// <summary>
    /// Cancels and disposes any unfinished load before starting a new one with its own token
    /// source. A non-playable item only unloads the player.
    /// </summary>
    private void PreparePlayback(TalnoVel.Windows.Models.GalleryItemViewModel item)
    {
        _playbackLoadCancellation?.Cancel();
        _playbackLoadCancellation?.Dispose();
        _playbackLoadCancellation = null;

        if (!item.IsPlayable)
        {
            Playback.Unload();
            return;
        }

        var cancellation = new CancellationTokenSource();
        _playbackLoadCancellation = cancellation;
        _ = LoadPlaybackAsync(item, cancellation);
    }

    /// <summary>
    /// Loads the item's local file into the shared player. Cancellation is silent, and IO, access
    /// and invalid-operation errors become a status message.
    /// </summary>
    private async Task LoadPlaybackAsync(
        TalnoVel.Windows.Models.GalleryItemViewModel item,
        CancellationTokenSource cancellation)
    {
        try
        {
            await Playback.LoadAsync(item.Record.LocalPath, item.IsVideo, cancellation.Token);
        }
        catch (OperationCanceledException)
        {
            // A newer selection owns the player; no message or stale state.
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            ActivityText = Localized("Could not prepare media playback: ", "Не удалось подготовить воспроизведение: ") + ex.Message;
        }
        finally
        {
            // Clears the field only if it still holds this load's source. Example: select A, then
            // B. PreparePlayback(B) has already disposed A's source and stored B's, so A's finally
            // sees a different object and leaves B's alone.
            if (ReferenceEquals(_playbackLoadCancellation, cancellation))
            {
                _playbackLoadCancellation.Dispose();
                _playbackLoadCancellation = null;
            }
        }
    }

    /// <summary>
    /// Loads media into the shared player to read its duration, then opens the trim editor.
    /// </summary>
    private async Task OpenTrimEditorAsync(TalnoVel.Windows.Models.GalleryItemViewModel item)
    {
        if (!item.CanTrim || string.IsNullOrWhiteSpace(item.Record.LocalPath))
        {
            ActivityText = Localized("Only a downloaded video or audio file can be trimmed.", "Обрезать можно только загруженный файл видео или аудио.");
            return;
        }

        try
        {
            // When a normalized source selection exists and its file is present, the original
            // source is trimmed instead of the derived file, so an earlier cut range can be
            // adjusted.
            var selection = MediaSelectionPlanner.Normalize(item.Record.SourceSelection);
            var sourcePath = selection is not null && File.Exists(selection.SourcePath)
                ? selection.SourcePath
                : item.Record.LocalPath!;
            await Playback.LoadAsync(sourcePath, item.IsVideo);
            var duration = Playback.DurationSeconds;
            // The duration may not be known right after loading, so it is polled up to 10 times at
            // 100 ms, about one extra second, before giving up.
            for (var attempt = 0; duration <= 0 && attempt < 10; attempt++)
            {
                await Task.Delay(100);
                duration = Playback.DurationSeconds;
            }
            if (duration <= 0)
            {
                ActivityText = Localized("Could not determine the media duration.", "Не удалось определить длительность файла.");
                return;
            }

            _trimSourcePath = sourcePath;
            TrimItem = item;
            TrimDurationSeconds = duration;
            // The backing fields are set directly and notifications raised afterwards. The saved
            // range is used only when its source was loaded, and it is clamped: start to
            // 0–duration, end to start–duration. Example: a 5–40 selection on a 30 s source gives
            // 5–30; otherwise the full 0–duration range is used.
            _trimStartSeconds = selection is not null && sourcePath == selection.SourcePath
                ? Math.Clamp(selection.StartSeconds, 0, duration)
                : 0;
            _trimEndSeconds = selection is not null && sourcePath == selection.SourcePath
                ? Math.Clamp(selection.EndSeconds, _trimStartSeconds, duration)
                : duration;
            RaisePropertyChanged(nameof(TrimStartSeconds));
            RaisePropertyChanged(nameof(TrimEndSeconds));
            RaiseTrimTimeProperties();
            TrimProgress = 0;
            TrimStatusText = "";
            Playback.IsTrimEditorActive = true;
            Playback.SeekTo(TimeSpan.FromSeconds(_trimStartSeconds));
            IsTrimEditorOpen = true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            ActivityText = Localized("Could not open Trim Editor: ", "Не удалось открыть редактор обрезки: ") + ex.Message;
        }
    }

    /// <summary>
    /// Ignored while an export runs. The editor loaded its own file into the shared player, so the
    /// selected gallery item's playback is prepared again after unloading.
    /// </summary>
    private void CloseTrimEditor()
    {
        if (IsTrimExporting)
            return;
        Playback.Pause();
        Playback.IsTrimEditorActive = false;
        Playback.Unload();
        IsTrimEditorOpen = false;
        TrimItem = null;
        var selectedItem = SelectedGalleryItem;
        if (selectedItem is not null && selectedItem.IsPlayable)
            PreparePlayback(selectedItem);
        _trimSourcePath = null;
        TrimStatusText = "";
        TrimProgress = 0;
    }

    /// <summary>
    /// Plays only the current trim range, or pauses if the player is already playing.
    /// </summary>
    private void ToggleTrimPlayback()
    {
        if (Playback.IsPlaying)
            Playback.Pause();
        else
            Playback.PlayRange(TimeSpan.FromSeconds(TrimStartSeconds), TimeSpan.FromSeconds(TrimEndSeconds));
    }

    /// <summary>
    /// Runs a desktop file action on the item's local file after checking that it exists. The
    /// action gets no cancellation, and only IO, access and invalid-operation errors become a
    /// status message.
    /// </summary>
    private async Task RunDesktopFileActionAsync(
        TalnoVel.Windows.Models.GalleryItemViewModel item,
        Func<string, CancellationToken, Task> action,
        string successMessage)
    {
        var path = item.Record.LocalPath;
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            ActivityText = Localized("The generated file is not available on this computer.", "Файл генерации недоступен на этом компьютере.");
            return;
        }

        try
        {
            await action(path, CancellationToken.None);
            ActivityText = successMessage;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            ActivityText = Localized("Could not open the file: ", "Не удалось открыть файл: ") + ex.Message;
        }
    }

    /// <summary>
    /// Restores the prompt, then aspect ratio, resolution and output format, each only when the
    /// value is in the current option list. The resolution falls back to one parsed from the model
    /// name.
    /// </summary>
    private void RestoreSharedGenerationSettings(GenerationRecord record)
    {
        Prompt = record.Prompt;
        if (!string.IsNullOrWhiteSpace(record.AspectRatio) && AspectRatioOptions.Contains(record.AspectRatio))
            AspectRatio = record.AspectRatio;
        var resolution = !string.IsNullOrWhiteSpace(record.Resolution) ? record.Resolution : ExtractResolution(record.Model);
        if (!string.IsNullOrWhiteSpace(resolution) && ResolutionOptions.Contains(resolution))
            Resolution = resolution;
        if (!string.IsNullOrWhiteSpace(record.OutputFormat) && OutputFormatOptions.Contains(record.OutputFormat))
            OutputFormat = record.OutputFormat;
    }
}
