/*
 * Controls for two video-input features: the duration-mismatch mode of the Sync lip-sync v3 model,
 * and saving or undoing a media trim. Sync3DurationMode holds the contract value and
 * SelectedSync3DurationMode exposes it as a localized label, mapping both ways by array position.
 * SaveInputTrimAsync points a gallery item at the trimmed file while keeping the original path and
 * range in SourceSelection; ResetTrimAsync reads that selection back to restore the untrimmed
 * media. Both end by closing the trim editor, refreshing the preview and saving.
 */
using Avalonia.Controls;
using TalnoVel.Windows.Models;
using TalnoVel.Windows.Services;

namespace TalnoVel.Windows.ViewModels;

public sealed partial class MainWindowViewModel
{
    public bool ShowsSync3DurationMode => IsVideoMode && SelectedVideoModelId == VideoModelId.SyncLipSyncV3;
    public string Sync3DurationModeLabel => Localized("Duration mismatch", "Разная длительность");
    /// <summary>
    /// Labels must stay in the same order and count as Sync3Contract.DurationModes, since the two
    /// arrays are matched by index.
    /// </summary>
    public string[] Sync3DurationModeOptions => [
        Localized("Trim to shorter input", "Обрезать по короткому входу"),
        Localized("Loop video to audio", "Повторять видео до конца аудио"),
        Localized("Bounce video to audio", "Видео вперёд и назад до конца аудио"),
        Localized("Pad audio with silence", "Дополнить аудио тишиной"),
        Localized("Fit video speed to audio", "Подогнать скорость видео под аудио"),
    ];
    public string Sync3DurationMode
    {
        get => _sync3DurationMode;
        set
        {
            // Values Sync3Contract rejects are dropped, and an unchanged value stops here without
            // a save or cost refresh.
            if (!Sync3Contract.IsMode(value) || !SetProperty(ref _sync3DurationMode, value)) return;
            RaisePropertyChanged(nameof(SelectedSync3DurationMode));
            QueueSave();
            RefreshCostEstimateAsync();
        }
    }
    public string SelectedSync3DurationMode
    {
        // A mode not found in DurationModes gives IndexOf -1, which Math.Max turns into 0, so the
        // first label is shown.
        get => Sync3DurationModeOptions[Math.Max(0, Array.IndexOf(Sync3Contract.DurationModes, Sync3DurationMode))];
        set
        {
            var index = Array.IndexOf(Sync3DurationModeOptions, value);
            // Labels not in the current list are ignored.
            if (index >= 0) Sync3DurationMode = Sync3Contract.DurationModes[index];
        }
    }

    private async Task SaveInputTrimAsync(GalleryItemViewModel item, string originalPath, double originalDuration, double start, double end, TrimExportResult result)
    {
        item.Record.LocalPath = result.OutputPath;
        // The original path, range and duration are kept so ResetTrimAsync can restore the
        // untrimmed source later.
        item.Record.SourceSelection = MediaSelectionPlanner.Normalize(new MediaSourceSelection(originalPath, start, end, originalDuration));
        item.Record.PreviewPath = null;
        item.Record.DurationText = FormatMediaTime(result.Duration.TotalSeconds);
        // Rounded to whole seconds with a floor of 1: 4.6 s becomes 5 and 0.3 s becomes 1; audio
        // items get null.
        item.Record.VideoDurationSeconds = item.IsVideo ? Math.Max(1, (int)Math.Round(result.Duration.TotalSeconds)) : null;
        item.Record.OutputFormat = item.IsVideo ? "MP4" : "M4A";
        item.RefreshFromRecord();
        UpdateKling4Trim(item);
        RaiseVideoInputProperties();
        IsTrimExporting = false;
        CloseTrimEditor();
        await RefreshMediaPreviewAsync(item);
        ActivityText = Localized("Media selection saved", "Фрагмент сохранён");
        await SaveNowAsync();
    }
    private async Task ResetTrimAsync()
    {
        // Only a trimmed item with a stored selection can be reset, and not while an export or
        // reset is already running.
        if (TrimItem is not { } item || MediaSelectionPlanner.Normalize(item.Record.SourceSelection) is not { } selection || IsTrimExporting) return;
        IsTrimExporting = true;
        // The player is unloaded before the record is switched to another file.
        Playback.Unload();
        try
        {
            if (!File.Exists(selection.SourcePath))
                throw new IOException(Localized("The original media file is unavailable.", "Исходный медиафайл недоступен."));
            var path = selection.SourcePath;
            // A source outside the media library is imported first, as video or audio to match the
            // item, and the stored copy is used.
            if (!_mediaLibrary.IsManagedPath(path))
            {
                var imports = await (item.IsVideo ? _mediaLibrary.ImportVideoFileAsync(path) : _mediaLibrary.ImportAudioFileAsync(path));
                if (!imports.IsSuccess || imports.StoredPath is null) throw new IOException(imports.Error ?? Localized("Could not restore the original media.", "Не удалось восстановить исходный медиафайл."));
                path = imports.StoredPath;
            }
            item.Record.LocalPath = path;
            item.Record.SourceSelection = null;
            item.Record.PreviewPath = null;
            item.Record.DurationText = FormatMediaTime(selection.SourceDurationSeconds);
            item.Record.VideoDurationSeconds = item.IsVideo ? Math.Max(1, (int)Math.Round(selection.SourceDurationSeconds)) : null;
            // The format comes from the restored file's extension, so clip.mov becomes MOV.
            item.Record.OutputFormat = Path.GetExtension(path).TrimStart('.').ToUpperInvariant();
            item.RefreshFromRecord();
            UpdateKling4Trim(item);
            RaiseVideoInputProperties();
            IsTrimExporting = false;
            CloseTrimEditor();
            await RefreshMediaPreviewAsync(item);
            if (SelectedGalleryItem == item) PreparePlayback(item);
            ActivityText = Localized("Trim reset", "Фрагмент сброшен");
            await SaveNowAsync();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException)
        {
            TrimStatusText = exception.Message;
            ActivityText = Localized("Could not reset Trim: ", "Не удалось сбросить фрагмент: ") + exception.Message;
            // On failure the original source is reloaded into the player and the trim editor is
            // marked active again, when that file still exists.
            if (File.Exists(selection.SourcePath)) { await Playback.LoadAsync(selection.SourcePath, item.IsVideo); Playback.IsTrimEditorActive = true; }
        }
        finally { IsTrimExporting = false; }
    }
}
