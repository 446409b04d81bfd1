/*
 * Brings images, videos and audio from disk or the clipboard into the managed media library and
 * places each in an input slot. Images go through one shared loop, which checks the slot's
 * capacity before each file and saves once at the end. Media files go through a single-file helper
 * that places the item, raises the input properties and saves. A trim export either records a trim
 * on an input asset or adds a trimmed copy to the front of the gallery. Many small wrappers differ
 * only in the capacity check and the placement callback they pass.
 */
using TalnoVel.Windows.Models;
using TalnoVel.Windows.Services;

namespace TalnoVel.Windows.ViewModels;

/// <summary>Files and clipboard images brought into the input slots: copied into the managed library, prepared, and placed.</summary>
public sealed partial class MainWindowViewModel
{
    /// <summary>Imports and prepares images while the slot can take more; returns how many landed.</summary>
    private async Task<int> ImportPreparedImagesAsync(IEnumerable<string> paths, Func<bool> canAdd, Action<GalleryItemViewModel> place, bool addToReferences, CancellationToken cancellationToken)
    {
        // Counts only the images that were imported and placed. Failures are not counted.
        var imported = 0;
        foreach (var path in paths)
        {
            // Capacity is checked before each file. With room for two and five paths given, only
            // the first two are imported and the rest are never read.
            if (!canAdd()) break;
            var (result, preview) = await ImportPreparedImageFileAsync(path, cancellationToken);
            if (!result.IsSuccess || result.StoredPath is null)
            {
                // A failed file does not stop the loop. Only the last failure's message stays in
                // ActivityText.
                ActivityText = result.Error ?? Localized("Could not import the image.", "Не удалось импортировать изображение.");
                continue;
            }
            var item = AddImportedImage(result.StoredPath, Path.GetFileName(path), addToReferences, preview?.Path);
            CaptureImportedImageSource(item, path, preview);
            place(item);
            imported++;
        }
        // Property notifications and the save happen only when at least one image landed.
        if (imported > 0)
        {
            RaiseVideoInputProperties();
            await SaveNowAsync(cancellationToken);
        }
        return imported;
    }

    /// <summary>
    /// The placement callback does nothing here. Passing true for addToReferences to
    /// AddImportedImage is what routes these images.
    /// </summary>
    private Task<int> ImportImageFilesAsync(IEnumerable<string> paths, CancellationToken cancellationToken) =>
        ImportPreparedImagesAsync(paths, () => CanAddImageReference, _ => { }, true, cancellationToken);

    private Task<int> ImportVideoReferenceImagesAsync(IEnumerable<string> paths, CancellationToken cancellationToken) =>
        ImportPreparedImagesAsync(paths, () => CanAddVideoReferenceImage, VideoReferenceImages.Add, false, cancellationToken);

    private Task<int> ImportVideoElementImagesAsync(IEnumerable<string> paths, CancellationToken cancellationToken) =>
        ImportPreparedImagesAsync(paths, () => CanAddVideoImageElement, VideoElements.Add, false, cancellationToken);

    /// <summary>
    /// The capacity check always passes, so the chosen frame slot is simply replaced. The result is
    /// true when the single image landed.
    /// </summary>
    private async Task<bool> ImportVideoFrameFileAsync(string path, bool endFrame, CancellationToken cancellationToken) =>
        await ImportPreparedImagesAsync([path], () => true, item => { if (endFrame) VideoEndFrameItem = item; else VideoStartFrameItem = item; }, false, cancellationToken) > 0;

    /// <summary>A video or audio file copied into the library and handed to its slot.</summary>
    private async Task<bool> ImportMediaFileAsync(string path, bool video, Action<GalleryItemViewModel> place, CancellationToken cancellationToken)
    {
        // The flag chooses which library import runs. A failure returns false without placing
        // anything or saving.
        var result = video
            ? await _mediaLibrary.ImportVideoFileAsync(path, cancellationToken)
            : await _mediaLibrary.ImportAudioFileAsync(path, cancellationToken);
        if (!result.IsSuccess || result.StoredPath is null)
        {
            ActivityText = result.Error ?? Localized("Could not import the file.", "Не удалось импортировать файл.");
            return false;
        }
        // The display name is the file name, and the original path is passed along with the stored
        // copy.
        var item = video ? AddImportedVideo(result.StoredPath, Path.GetFileName(path), path) : AddImportedAudio(result.StoredPath, Path.GetFileName(path), path);
        place(item);
        RaiseVideoInputProperties();
        await SaveNowAsync(cancellationToken);
        return true;
    }

    private Task<bool> ImportVideoElementVideoAsync(string path, CancellationToken cancellationToken) =>
        ImportMediaFileAsync(path, true, VideoElements.Add, cancellationToken);

    private Task<bool> ImportVideoReferenceVideoAsync(string path, CancellationToken cancellationToken) =>
        ImportMediaFileAsync(path, true, VideoReferenceVideos.Add, cancellationToken);

    private Task<bool> ImportVideoReferenceAudioAsync(string path, CancellationToken cancellationToken) =>
        ImportMediaFileAsync(path, false, VideoReferenceAudios.Add, cancellationToken);

    private Task<bool> ImportSourceAudioFileAsync(string path, CancellationToken cancellationToken) =>
        ImportMediaFileAsync(path, false, item => SourceAudioItem = item, cancellationToken);

    /// <summary>A clipboard image becomes a reference image in image mode.</summary>
    private async Task<bool> ImportImageStreamAsync(Stream stream, string extension, string displayName, CancellationToken cancellationToken)
    {
        // The limit is checked before anything is copied, so a full slot leaves no stray file in
        // the library.
        if (!CanAddImageReference)
        {
            ActivityText = Localized($"This model takes at most {ImageReferenceLimit} reference images.", $"Эта модель принимает не больше {ImageReferenceLimit} референсов.");
            return false;
        }
        var result = await _mediaLibrary.ImportImageStreamAsync(stream, extension, cancellationToken);
        if (!result.IsSuccess || result.StoredPath is null)
        {
            ActivityText = result.Error ?? "Could not import clipboard image.";
            return false;
        }
        // The clipboard stream has already been stored at this point. Preparation and placement
        // come after that, and their failures are handled below.
        try
        {
            var prepared = await WindowsImageInputPreparer.PrepareReferenceAsync(result.StoredPath, PreparedImagesDirectory, cancellationToken);
            var item = AddImportedImage(result.StoredPath, displayName, true, prepared.Path);
            // The stored clipboard copy has no original source path, so only the hash computed
            // during preparation is recorded.
            item.Record.ImportedContentSha256 = prepared.SourceSha256;
            ActivityText = Localized("Clipboard image added to references.", "Изображение из буфера добавлено в референсы.");
            await SaveNowAsync(cancellationToken);
            return true;
        }
        catch { await _mediaLibrary.DeleteManagedFileAsync(result.StoredPath, CancellationToken.None); throw; }
    }
}

public sealed partial class MainWindowViewModel
{
    /// <summary>
    /// Exports the selected range. An input keeps its original for a later reset; a gallery
    /// result gets a trimmed copy beside it.
    /// </summary>
    private async Task ApplyTrimAsync()
    {
        // Returns when there is no trim item, when an export is already running, or when no source
        // path is known. A second click while exporting does nothing.
        if (TrimItem is not { } item || IsTrimExporting || _trimSourcePath is not { } source) return;
        // The range is captured before the first await, so moving the handles during the export
        // does not change what is written.
        var (start, end, duration) = (TrimStartSeconds, TrimEndSeconds, TrimDurationSeconds);
        // The flag blocks re-entry. The finally block clears it on every path, including the early
        // return for input assets.
        IsTrimExporting = true;
        Playback.Pause();
        ReportTrimProgress(0);
        try
        {
            var result = await _mediaTrimService.ExportAsync(
                new TrimExportRequest(source, TimeSpan.FromSeconds(start), TimeSpan.FromSeconds(end), item.IsVideo, TimeSpan.FromSeconds(duration)),
                new Progress<double>(ReportTrimProgress));
            // Input assets keep their original. SaveInputTrimAsync receives the source and the
            // range, and no gallery copy is made.
            if (item.Record.IsInputAsset)
            {
                await SaveInputTrimAsync(item, source, duration, start, end, result);
                return;
            }
            // The copy records the source, the selected range and the exported duration, which can
            // differ from the requested range.
            var copy = CreateGalleryItemViewModel(MediaSelectionPlanner.CreateTrimCopy(item.Record, source, duration, start, end, result.OutputPath, result.Duration.TotalSeconds));
            copy.Record.DurationText = FormatMediaTime(result.Duration.TotalSeconds);
            // New copies go first in the gallery, and the filter is refreshed so the copy appears
            // in the view.
            GalleryItems.Insert(0, copy);
            RefreshGalleryFilter();
            // The flag is cleared before the editor closes and selection moves to the copy.
            IsTrimExporting = false;
            CloseTrimEditor();
            SelectGalleryItem(copy, updateInputs: false);
            // The preview refresh runs in the background. The save below does not wait for it.
            _ = RefreshMediaPreviewAsync(copy);
            ActivityText = Localized("Trimmed copy added to the gallery", "Обрезанная копия добавлена в галерею");
            await SaveNowAsync();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException)
        {
            TrimStatusText = exception.Message;
            ActivityText = Localized("Could not trim: ", "Не удалось обрезать: ") + exception.Message;
        }
        finally { IsTrimExporting = false; }
    }
}
