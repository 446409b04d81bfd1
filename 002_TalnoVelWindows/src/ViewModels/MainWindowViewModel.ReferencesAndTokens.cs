/*
 * Gathers recent media for reference pickers, imports and size-checks Suno references, keeps
 * reference lists and prompt tokens numbered alike, and moves stored references into a References
 * folder. Recent items come from the view model's own collections plus files found by a folder
 * scan. The scan results are cached in _recentDiscoveredItems by path, and
 * LoadRecentReferenceItemsAsync fills that cache and the favorites map before RecentReferenceItems
 * filters them. MultiReferencePromptToken builds every indexed token: RefreshReferenceTokenRows
 * uses it to rebuild the token rows, and ReorderReference uses it to rewrite the prompt.
 * InsertReferenceTokenCommand stays null until InitializeReferenceTokens runs.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Media;
using LibVLCSharp.Shared;
using TalnoVel.Windows.Models;
using TalnoVel.Windows.Services;

namespace TalnoVel.Windows.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Keeps only completed records whose file still exists and that the target accepts, sorts them
    /// newest first and then drops repeated paths ignoring case. Because DistinctBy keeps the first
    /// item it meets, the newest item for each path wins. The result is capped at 40 items.
    /// </summary>
    public IReadOnlyList<GalleryItemViewModel> RecentReferenceItems(MediaInputTarget target)
    {
        // Records without a LocalPath fail the filter before DistinctBy runs, so the path key it
        // compares is never null.
        return KnownRecentItems()
            .Concat(_recentDiscoveredItems.Values)
            .Where(item => item.Record.State == "completed" && item.Record.LocalPath is { } path && File.Exists(path) && CanAcceptMediaInput(target, path))
            .OrderByDescending(item => item.Record.CreatedAt)
            .DistinctBy(item => item.Record.LocalPath, StringComparer.OrdinalIgnoreCase)
            .Take(40)
            .ToArray();
    }

    /// <summary>
    /// A lazy chain, re-read on every enumeration. One item can sit in several of these
    /// collections, so callers dedupe afterwards.
    /// </summary>
    private IEnumerable<GalleryItemViewModel> KnownRecentItems() =>
        GalleryItems
            .Concat(AllWorkflowInputs())
            .Concat(ReferenceImages)
            .Concat(VideoReferenceImages)
            .Concat(VideoReferenceVideos)
            .Concat(VideoReferenceAudios)
            .Concat(SunoImageReferences)
            .Concat(SunoVideoReferences)
            .Concat(SunoAudioReferences);

    public async Task<IReadOnlyList<GalleryItemViewModel>> LoadRecentReferenceItemsAsync(
        MediaInputTarget target,
        CancellationToken cancellationToken = default)
    {
        // Even after InitializeAsync returns, the workspace may still be initializing, so the
        // recent-item setup is awaited separately. That wait is bounded by the same token.
        if (!_isInitialized)
        {
            await InitializeAsync(cancellationToken);
            if (_isWorkspaceInitializing)
                await _recentInitialization.Task.WaitAsync(cancellationToken);
        }
        cancellationToken.ThrowIfCancellationRequested();

        // Both the stored path and the imported source path of every known item count as known.
        // They are normalized to full paths and compared ignoring case before being handed to the
        // scan.
        var knownPaths = KnownRecentItems()
            .SelectMany(item => new[] { item.Record.LocalPath, item.Record.ImportedSourcePath })
            .Where(path => !string.IsNullOrWhiteSpace(path) && File.Exists(path))
            .Select(path => Path.GetFullPath(path!))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // The paths are copied into locals so the background lambda works on fixed values rather
        // than reading view-model members from another thread.
        var mediaDirectory = _managedMediaPath;
        // premiere-bridge is a sibling of the managed media folder. If GetDirectoryName returns
        // null, the media path itself is used as the parent.
        var bridgeDirectory = Path.Combine(Path.GetDirectoryName(_managedMediaPath) ?? _managedMediaPath, "premiere-bridge");
        var framesDirectory = PremiereFramesDirectory;
        var referenceDirectory = ReferencesDirectory;
        // The folder scan runs on the thread pool and receives the token, so it can stop early.
        var discovered = await Task.Run(
            () => RecentReferenceDiscovery.Scan(
                mediaDirectory,
                bridgeDirectory,
                framesDirectory,
                knownPaths,
                cancellationToken,
                referenceDirectory: referenceDirectory),
            cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();

        foreach (var record in discovered)
        {
            // Discovered records the current target can't accept are not cached.
            if (record.LocalPath is not { } path || !CanAcceptMediaInput(target, path))
                continue;
            // An existing cached item keeps its identity and only takes the newer CreatedAt, so
            // its place in the newest-first order follows the latest scan.
            if (!_recentDiscoveredItems.TryGetValue(path, out var existing))
                _recentDiscoveredItems[path] = existing = CreateGalleryItemViewModel(record);
            else
                existing.Record.CreatedAt = record.CreatedAt;
        }

        // Favorites are read off the UI thread. The map is rebuilt on every load, so removed
        // favorites drop out.
        var favorites = await Task.Run(ReferenceFavorites.Read, cancellationToken);
        _favoriteReferenceItems.Clear();
        foreach (var favorite in favorites)
        {
            if (favorite.LocalPath is not { } favoritePath || !File.Exists(favoritePath))
                continue;
            favoritePath = Path.GetFullPath(favoritePath);
            // A favorite reuses the view model already known or discovered for its path, matched
            // ignoring case, and a new one is made only when none matches.
            var known = KnownRecentItems().Concat(_recentDiscoveredItems.Values)
                .FirstOrDefault(item => string.Equals(item.Record.LocalPath, favoritePath, StringComparison.OrdinalIgnoreCase))
                ?? CreateGalleryItemViewModel(favorite);
            _favoriteReferenceItems[favoritePath] = known;
            // Every favorite with an existing file enters the map, but only those the target
            // accepts get a preview refresh.
            if (CanAcceptMediaInput(target, favoritePath))
                RefreshMediaPreviewAsync(known);
        }

        var result = RecentReferenceItems(target);
        // Preview refreshes are started without being awaited, so the list returns before previews
        // finish loading.
        foreach (var item in result)
            RefreshMediaPreviewAsync(item);
        return result;
    }

    private async Task<bool> ImportSunoReferenceAsync(MediaInputTarget target, string path, CancellationToken ct)
    {
        // A rejected path or a failed library import returns false. A failed limit check,
        // cancellation or a failed save after the import throws instead.
        if (!CanAcceptMediaInput(target, path)) return false;
        // Any target other than SunoImageReferences or SunoVideoReferences is imported as audio.
        var imported = target == MediaInputTarget.SunoImageReferences
            ? await _mediaLibrary.ImportImageFileAsync(path, ct)
            : target == MediaInputTarget.SunoVideoReferences
            ? await _mediaLibrary.ImportVideoFileAsync(path, ct)
            : await _mediaLibrary.ImportAudioFileAsync(path, ct);
        // A successful import must also report a stored path; otherwise the library's error, or a
        // fallback message, is shown.
        if (!imported.IsSuccess || imported.StoredPath is null)
        {
            ActivityText = imported.Error ?? "Could not import Suno reference.";
            return false;
        }
        // The item this import adds, taken back out when a later step fails.
        GalleryItemViewModel? added = null;
        try
        {
            // The limits are checked on the stored copy. 10 × 1,048,576 gives 10,485,760 bytes, so
            // an image of 10,485,761 bytes is rejected.
            if (target == MediaInputTarget.SunoImageReferences)
            {
                // Suno image references are capped at 10 MB.
                if (new FileInfo(imported.StoredPath).Length > 10 * 1_048_576L)
                    throw new ArgumentException("Suno image references accept up to 10 MB.");
                var prepared = await WindowsImageInputPreparer.PrepareReferenceAsync(
                    imported.StoredPath, PreparedImagesDirectory, ct);
                // added is assigned before the item is put into SunoImageReferences, so the catch
                // block can find it if anything later fails.
                var item = added = AddImportedImage(imported.StoredPath, Path.GetFileName(path), false, prepared.Path);
                SunoImageReferences.Add(item);
            }
            else if (target == MediaInputTarget.SunoVideoReferences)
            {
                // The extension is checked before any metadata read. A rejected format throws
                // while added is still null, so only the stored copy is cleaned up.
                ValidateSunoVideoFormat(imported.StoredPath);
                // Suno caps video references at 100 MB and 241 s.
                var info = await WindowsInputMetadataReader.VideoAsync(imported.StoredPath, ct);
                // 100 MB is 104,857,600 bytes. The duration must be above 0 and at most 241 s; a
                // missing reading (info is null) is rejected as well.
                if (new FileInfo(imported.StoredPath).Length > 100 * 1_048_576L
                    || info is null
                    || info.Metadata.DurationSeconds is not (> 0d and <= 241d))
                    throw new ArgumentException("Suno video references accept up to 100 MB and 241 seconds.");
                var item = added = AddImportedVideo(imported.StoredPath, Path.GetFileName(path), path);
                SunoVideoReferences.Add(item);
            }
            else
            {
                // Suno caps audio references at 500 MB and 30 minutes, with a 6 s minimum.
                var meta = await WindowsInputMetadataReader.AudioAsync(imported.StoredPath, ct);
                // 500 MB is 524,288,000 bytes. A null meta fails the pattern, so audio of unknown
                // length is rejected, and so is a 5.9 s clip.
                if (new FileInfo(imported.StoredPath).Length > 500 * 1_048_576L
                    || meta?.DurationSeconds is not (>= 6d and <= 1800d))
                    throw new ArgumentException("Suno audio references require 6 seconds–30 minutes and up to 500 MB.");
                var item = added = AddImportedAudio(imported.StoredPath, Path.GetFileName(path), path);
                SunoAudioReferences.Add(item);
            }
            // The save is awaited rather than queued, so a failed save still reaches the catch
            // block and undoes the import.
            RaiseSunoReferenceProperties();
            await SaveNowAsync(ct);
            return true;
        }
        catch
        {
            // Any failure after import, including cancellation, a failed limit check or a failed
            // save, takes an item already added back out of the references and the gallery, then
            // hands the stored copy to DeleteManagedFileAsync (which keeps files of the shared
            // reference folder) before rethrowing. CancellationToken.None lets this cleanup run
            // even when ct is already cancelled.
            if (added is not null)
            {
                RemoveSunoReference(added);
                GalleryItems.Remove(added);
                RefreshGalleryFilter();
            }
            await _mediaLibrary.DeleteManagedFileAsync(imported.StoredPath, CancellationToken.None);
            throw;
        }
    }

    /// <summary>
    /// Removes the item from all three lists, since the caller doesn't say which kind it is;
    /// removing from a list that lacks it does nothing. Unlike an import, removal only queues a
    /// save.
    /// </summary>
    public void RemoveSunoReference(GalleryItemViewModel item)
    {
        SunoImageReferences.Remove(item);
        SunoVideoReferences.Remove(item);
        SunoAudioReferences.Remove(item);
        RaiseSunoReferenceProperties();
        QueueSave();
    }

    /// <summary>
    /// The Can-add flags and generation availability depend on how many Suno references are held,
    /// so they are raised after every change.
    /// </summary>
    private void RaiseSunoReferenceProperties()
    {
        RaisePropertyChanged(nameof(CanAddSunoImage));
        RaisePropertyChanged(nameof(CanAddSunoVideo));
        RaisePropertyChanged(nameof(CanAddSunoAudio));
        RaiseGenerationAvailability();
    }

    /// <summary>
    /// Rebuilds each Suno list from saved ids in saved order. An id with no gallery item, or whose
    /// item has no local file, is dropped silently. A null id list is treated as empty.
    /// </summary>
    private void RestoreSunoReferenceState(AppSettings settings)
    {
        foreach (var (target, ids) in new (ObservableCollection<GalleryItemViewModel>, List<string>?)[]
        {
            (SunoImageReferences, settings.SunoImageReferenceIds),
            (SunoVideoReferences, settings.SunoVideoReferenceIds),
            (SunoAudioReferences, settings.SunoAudioReferenceIds)
        })
        {
            target.Clear();
            foreach (var id in ids ?? new List<string>())
            {
                if (GalleryItems.FirstOrDefault(x => x.Id == id && x.HasLocalFile) is { } item)
                    target.Add(item);
            }
        }
        RaiseSunoReferenceProperties();
    }

    /// <summary>
    /// The check reads only the extension and lowercases it: "clip.MOV" passes, while a file with
    /// no extension gives "" and fails.
    /// </summary>
    private static void ValidateSunoVideoFormat(string path)
    {
        string[] formats = [".mp4", ".mov", ".webm"];
        if (!formats.Contains(Path.GetExtension(path).ToLowerInvariant()))
            throw new ArgumentException("Suno video references accept MP4, MOV or WEBM.");
    }

    /// <summary>
    /// A new GUID for each view-model instance, written as 32 hex digits without hyphens.
    /// </summary>
    public string ReferenceDragScope { get; } = Guid.NewGuid().ToString("N");

    /// <summary>
    /// Targets outside the three cases map to themselves; Image, for example, stays Image.
    /// </summary>
    public static MediaInputTarget ReferenceGroup(MediaInputTarget target)
    {
        // Omni references share the omni image collection and numbering; the window's reference
        // lists (Seedance / catalogue references, Kling edit references) are the same collections.
        return target switch
        {
            MediaInputTarget.VideoOmniReference or MediaInputTarget.VideoReferenceImages or MediaInputTarget.VideoEditReferences => MediaInputTarget.VideoOmniImage,
            MediaInputTarget.VideoReferenceVideos => MediaInputTarget.VideoOmniVideo,
            MediaInputTarget.VideoReferenceAudios => MediaInputTarget.VideoOmniAudio,
            _ => target
        };
    }

    /// <summary>
    /// Gives null for any group other than these four, such as the Suno targets. For example,
    /// VideoEditReferences maps to VideoOmniImage and so resolves to VideoReferenceImages.
    /// </summary>
    private ObservableCollection<GalleryItemViewModel>? ReferenceCollection(MediaInputTarget target)
    {
        return ReferenceGroup(target) switch
        {
            MediaInputTarget.Image => ReferenceImages,
            MediaInputTarget.VideoOmniImage => VideoReferenceImages,
            MediaInputTarget.VideoOmniVideo => VideoReferenceVideos,
            MediaInputTarget.VideoOmniAudio => VideoReferenceAudios,
            _ => null,
        };
    }

    // Reordering is mirrored into the prompt, so a reference token's number
    // always equals its attach order.
    public bool CanReorderReference(MediaInputTarget group, string id, string? target)
    {
        // The image group may also be reordered while Kling edit references are shown, even if its
        // input is otherwise unavailable. The dragged id must be in the collection, and the target
        // id must be too unless it is null.
        if (IsMediaInputAvailable(group) || (ReferenceGroup(group) == MediaInputTarget.VideoOmniImage && ShowsKlingEditReferences))
            if (ReferenceCollection(group) is { } items
                && items.Any(item => item.Id == id)
                && (target is null || items.Any(item => item.Id == target))) { return true; }
        return false;
    }

    public bool ReorderReference(MediaInputTarget group, string id, string? target)
    {
        // Re-checks the rules itself, so calling it without CanReorderReference is still guarded.
        if (!CanReorderReference(group, id, target) || ReferenceCollection(group) is not { } collection) return false;
        var oldOrder = collection.Select(item => item.Id).ToArray();
        var newOrder = MediaInputArrangement.Reordered(oldOrder, id, target);
        // If the order is unchanged it returns true and leaves the prompt and collection
        // untouched.
        if (oldOrder.SequenceEqual(newOrder)) return true;
        var normalized = ReferenceGroup(group);
        var prefix = normalized == MediaInputTarget.VideoOmniVideo ? "Video" : normalized == MediaInputTarget.VideoOmniAudio ? "Audio" : "Image";

        // The source video is always @Video1 on the wire, ahead of every
        // reference of its kind -- so in a video-edit prompt its token
        // stays fixed while the references shift above it.
        var offset = normalized == MediaInputTarget.VideoOmniVideo && IndexedSourceVideo ? 1 : 0;
        // Both maps number by position. Take images [A, B] becoming [B, A] with the default @
        // syntax: A goes from @Image1 to @Image2 and B from @Image2 to @Image1. With the offset,
        // the first video reference maps to @Video2 rather than @Video1.
        var oldTokens = oldOrder.Select((item, index) => (item, token: MultiReferencePromptToken(prefix, index + offset + 1)))
            .ToDictionary(x => x.item, x => x.token);
        var newTokens = newOrder.Select((item, index) => (item, token: MultiReferencePromptToken(prefix, index + offset + 1)))
            .ToDictionary(x => x.item, x => x.token);
        Prompt = MediaInputArrangement.RemapPrompt(Prompt, oldTokens, newTokens);
        // Only the dragged item is moved, from its old index to its index in the new order.
        collection.Move(Array.IndexOf(oldOrder, id), newOrder.ToList().IndexOf(id));
        // An explicit rebuild is needed because the CollectionChanged handlers cover only the
        // video collections and elements, not ReferenceImages.
        RefreshReferenceTokenRows();
        RaiseVideoInputProperties();
        QueueSave();
        ActivityText = Localized("Reference order updated.", "Порядок референсов изменён.");
        return true;
    }

    // Stored references live in a References folder beside the managed media folder.
    private string ReferencesDirectory => Path.Combine(
        Path.GetDirectoryName(_managedMediaPath)!, "References");

    /// <summary>
    /// Points gallery records and favorites at copies inside the References folder and returns
    /// whether any path was remapped. Any earlier migration warning is cleared first.
    /// </summary>
    private async Task<bool> MigrateReferenceStorageAsync(AppStateSnapshot state, CancellationToken cancellationToken)
    {
        var changed = false;
        _referenceMigrationWarning = null;
        var remapped = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Results are remembered for each original path, ignoring case, so a file shared by
        // several records is copied or imported only once. A path left unchanged is not remembered
        // and is tried again.
        async Task<string> CopyMissingReferenceAsync(string original)
        {
            if (remapped.TryGetValue(original, out var existing)) return existing;
            var stored = ReferenceStore.StoredCopyPath(ReferencesDirectory, ReferenceStore.LegacyPath(original));
            // When a stored copy already exists at another location with a different size, it is
            // treated as a different file and the name with suffix index 2 is used instead.
            if (File.Exists(stored) && File.Exists(original)
                && !string.Equals(Path.GetFullPath(original), Path.GetFullPath(stored), StringComparison.OrdinalIgnoreCase)
                && new FileInfo(original).Length != new FileInfo(stored).Length)
                stored = ReferenceStore.StoredCopyPath(
                    ReferencesDirectory, ReferenceStore.LegacyPath(original), suffixIndex: 2);
            if (File.Exists(stored))
            {
                changed = true;
                remapped[original] = stored;
                return stored;
            }
            // Only files whose names start with a reference import prefix are imported; any other
            // missing file keeps its original path.
            if (ReferenceStore.ReferenceImportPrefixes.Any(prefix =>
                Path.GetFileName(original).StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
            {
                var result = await _mediaLibrary.ImportReferenceFileAsync(original, cancellationToken);
                if (result.StoredPath is not null)
                {
                    changed = true;
                    remapped[original] = result.StoredPath;
                    return result.StoredPath;
                }
            }
            return original;
        }
        foreach (var record in state.Gallery)
        {
            if (record.IsInputAsset && record.LocalPath is { } original)
            {
                record.LocalPath = await CopyMissingReferenceAsync(original);
                // The preview follows the new path only when it pointed at the same file as the
                // asset.
                if (record.PreviewPath == original)
                    record.PreviewPath = record.LocalPath;
            }
            // Reference paths are rebuilt one by one, in their original order.
            var references = new List<string>();
            foreach (var reference in record.ReferencePaths)
                references.Add(await CopyMissingReferenceAsync(reference));
            record.ReferencePaths = references;
        }
        foreach (var record in ReferenceFavorites.Read())
        {
            if (record.LocalPath is not { } original || !File.Exists(original)) continue;
            var stored = await CopyMissingReferenceAsync(original);
            // Only favorites whose path actually changed are rewritten. The new entry is set
            // before the old one is cleared, so a failure between the two leaves both entries
            // rather than neither.
            if (stored != original)
            {
                var favorite = record.Snapshot();
                favorite.LocalPath = stored;
                favorite.IsInputAsset = true;
                // An existing ImportedSourcePath is kept; otherwise the original location is
                // recorded.
                favorite.ImportedSourcePath ??= original;
                if (favorite.PreviewPath == original) favorite.PreviewPath = stored;
                try
                {
                    ReferenceFavorites.SetFavorite(favorite, true);
                    ReferenceFavorites.SetFavorite(record, false);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // File and permission errors become a warning instead of stopping the
                    // migration. Only the last such warning is kept.
                    _referenceMigrationWarning = Localized("Favorites archive needs attention: ", "Не удалось обновить архив избранного: ") + ex.Message;
                }
            }
        }
        return changed;
    }

    // Seedance can include the source clip among its image/video/audio references.
    // Addressing the clip as @Video1 makes the reference pool start at @Video2;
    // otherwise @Video1 means the first uploaded reference.
    public ObservableCollection<ReferenceTokenRow> ReferenceImageTokenRows { get; }
    public ObservableCollection<ReferenceTokenRow> ReferenceVideoTokenRows { get; }
    public ObservableCollection<ReferenceTokenRow> ReferenceAudioTokenRows { get; }
    public ObservableCollection<ReferenceTokenRow> ElementTokenRows { get; }

    /// <summary>
    /// The source clip's token always uses index 1. The syntax still depends on the model; with
    /// Sora 2, for example, it becomes &lt;VIDEO_REF_0&gt;, because that branch counts from zero.
    /// </summary>
    public string SourceVideoReferenceToken => MultiReferencePromptToken("Video", 1);
    public string SourceAudioReferenceToken => MultiReferencePromptToken("Audio", 1);

    /// <summary>
    /// Assigned in InitializeReferenceTokens.
    /// </summary>
    public ICommand InsertReferenceTokenCommand { get; private set; } = null!;
    /// <summary>
    /// Raised by InsertReferenceTokenCommand with a non-blank token, for the view to insert into
    /// the prompt.
    /// </summary>
    public event Action<string>? ReferenceTokenInsertionRequested;

    // Providers disagree on the exact syntax of an indexed media reference,
    // so the token is chosen per model and provider.
    internal string MultiReferencePromptToken(string prefix, int index) =>
        IsWan3
            ? CurrentProvider == AIProvider.Fal ? $"{prefix}{index}" : $"{prefix} {index}"
        : SelectedVideoModelId == VideoModelId.ByteDanceSeedance2Video
            ? CurrentProvider == AIProvider.Ark
                ? prefix == "Audio" ? $"[reference_audio_{index}]" : $"[@reference_image_{index}]"
                : prefix == "Audio" ? $"reference audio {index}" : $"reference image {index}"
            : SelectedVideoModelId == VideoModelId.OpenAISora2
            ? $"<{prefix.ToUpperInvariant()}_REF_{index - 1}>"
        : CatalogVideo?.Family == "h3Turbo" || SelectedVideoModelId is VideoModelId.GoogleVeo31FastFal or VideoModelId.GoogleVeo31FastFalEdit
            ? $"{prefix} {index}"
            : SelectedVideoModelId == VideoModelId.KlingO3StandardVideo && CurrentProvider == AIProvider.Kling
                ? $"@{prefix.ToLowerInvariant()}{index}"
                : $"@{prefix}{index}";

    /// <summary>
    /// Holds only when a source video is set, the Seedance edit panel is shown and the source is
    /// indexed. In that case every video reference shifts up by one number.
    /// </summary>
    private bool IndexedSourceVideo => SourceVideoItem is not null
        && ShowsSeedanceEditPanel && IsSourceVideoIndexed;

    // Token rows are rebuilt whenever a reference pool or its numbering changes.
    private void InitializeReferenceTokens()
    {
        // Blank or whitespace tokens are ignored and never reach ReferenceTokenInsertionRequested.
        InsertReferenceTokenCommand = new RelayCommand<string>(token =>
        {
            if (!string.IsNullOrWhiteSpace(token))
                ReferenceTokenInsertionRequested?.Invoke(token);
        });
        // Any add, remove or move in these pools changes their numbering, so the rows are rebuilt.
        VideoReferenceImages.CollectionChanged += (_, _) => RefreshReferenceTokenRows();
        VideoReferenceVideos.CollectionChanged += (_, _) => RefreshReferenceTokenRows();
        VideoReferenceAudios.CollectionChanged += (_, _) => RefreshReferenceTokenRows();
        VideoElements.CollectionChanged += (_, _) => RefreshReferenceTokenRows();
        PropertyChanged += (_, args) =>
        {
            // Model, provider, source media and mode all affect the numbering.
            if (args.PropertyName is nameof(SelectedModel) or nameof(SelectedProvider)
                or nameof(SourceVideoItem) or nameof(SourceAudioItem) or nameof(Mode))
                RefreshReferenceTokenRows();
        };
    }

    private void RefreshReferenceTokenRows()
    {
        void Fill(ObservableCollection<ReferenceTokenRow> target,
            IEnumerable<GalleryItemViewModel> source, string prefix, int offset)
        {
            target.Clear();
            var index = offset;
            foreach (var item in source)
                target.Add(new ReferenceTokenRow(item, MultiReferencePromptToken(prefix, ++index)));
        }
        Fill(ReferenceImageTokenRows, VideoReferenceImages, "Image", 0);
        Fill(ReferenceVideoTokenRows, VideoReferenceVideos, "Video", IndexedSourceVideo ? 1 : 0);
        Fill(ReferenceAudioTokenRows, VideoReferenceAudios, "Audio", 0);
        // Elements are numbered from 1 like the other references.
        Fill(ElementTokenRows, VideoElements, "Element", 0);
        // The source tokens and section titles depend on the same model and provider as the rows,
        // so they are raised with every rebuild.
        RaisePropertyChanged(nameof(SourceVideoReferenceToken));
        RaisePropertyChanged(nameof(SourceAudioReferenceToken));
        RaisePropertyChanged(nameof(ModernImageReferencesTitle));
        RaisePropertyChanged(nameof(ModernVideoReferencesTitle));
        RaisePropertyChanged(nameof(ModernAudioReferencesTitle));
    }
}
