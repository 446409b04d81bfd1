/*
 * Holds the small settings and UI actions of the main window view model, together with helpers for
 * gallery lookups, camera preset cycling, reference padding checks and audio import. Most command
 * targets set one property, clear a frame slot or start async work. The lookup helpers read the
 * shared GalleryItems collection, matching items by id and media kind or by local path. Nested
 * types carry bridge frames and padding requests, and a disposable scope runs a release action
 * once.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Immutable;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using LibVLCSharp.Shared;
using TalnoVel.Windows.Models;
using TalnoVel.Windows.Services;
using System.Collections.ObjectModel;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;

namespace TalnoVel.Windows.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase {
    private void OpenPrivacyPolicy() => OpenUriAsync("https://studio.example/privacy-policy");
    private void OpenTermsOfUse() => OpenUriAsync("https://studio.example/terms-of-use");
    /// <summary>
    /// The returned task is discarded, so each of these commands returns before its async work has
    /// finished.
    /// </summary>
    private void OpenPremiereFrames() => _ = OpenPremiereFramesAsync();
    private void ResetPremiereFrames() => _ = ResetPremiereFramesAsync();
    private void ClearPremiereFrames() => _ = ClearPremiereFramesAsync();
    private void ClearHistory() => _ = ClearHistoryAsync();
    private void PreviewSendSound() => _ = PlayNotificationSoundAsync("send");
    private void PreviewCompleteSound() => _ = PlayNotificationSoundAsync("complete");
    private void PreviewErrorSound() => _ = PlayNotificationSoundAsync("error");
    private void ResetSendSound() => ResetNotificationSound("send");
    private void ResetCompleteSound() => ResetNotificationSound("complete");
    private void ResetErrorSound() => ResetNotificationSound("error");
    private void OpenPromptLibrary() => IsPromptLibraryOpen = true;
    private void ClosePromptLibrary() => IsPromptLibraryOpen = false;
    private void ClearVideoStartFrame() => VideoStartFrameItem = null;
    private void ClearVideoEndFrame() => VideoEndFrameItem = null;
    private void SendItemToEditor(GalleryItemViewModel item) => _ = SendToEditorAsync(item);
    /// <summary>
    /// The value is a fraction that the P0 format shows as a whole percentage, so 0.42 appears as
    /// 42 percent.
    /// </summary>
    private void ReportTrimProgress(double value) { TrimProgress = value; TrimStatusText = Localized($"Exporting… {value:P0}", $"Экспорт… {value:P0}"); }

    private GalleryItemViewModel? FindLocalGalleryItem(string id, string kind) => GalleryItems.FirstOrDefault(item => item.Id == id && item.Record.MediaType == kind && item.HasLocalFile);
    /// <summary>
    /// The value has the form "Name:direction", such as "Lens:-1". With an unknown name the index
    /// math uses the camera options, but the switch assigns nothing, so no preset changes.
    /// </summary>
    private void CyclePreset(string? value) {
        var parts = value?.Split(':');
        if (parts?.Length != 2 || !int.TryParse(parts[1], out var direction)) return;
        var (values, current) = parts[0] switch { "Camera" => (CameraOptions, CameraPreset), "Lens" => (LensOptions, LensPreset), "FocalLength" => (FocalLengthOptions, FocalLengthPreset), "DepthOfField" => (DepthOfFieldOptions, DepthOfFieldPreset), _ => (CameraOptions, CameraPreset) };
        // Adding values.Count keeps the index non-negative when stepping back. With 5 options,
        // current index 0 and direction -1, the index is (0 - 1 + 5) % 5 = 4, which wraps to the
        // last option.
        var next = values[(values.IndexOf(current) + direction + values.Count) % values.Count];
        switch (parts[0]) { case "Camera": CameraPreset = next; break; case "Lens": LensPreset = next; break; case "FocalLength": FocalLengthPreset = next; break; case "DepthOfField": DepthOfFieldPreset = next; break; }
    }
    /// <summary>
    /// The selection duration is used first, then the asset seconds. The result is false when the
    /// asset or min is null or the length is not positive. A 2.5 s selection against a 3 s minimum
    /// gives true.
    /// </summary>
    internal static bool IsShorterThanMinimum(Kling4Asset? asset, double? min) => asset is not null && (asset.Selection?.DurationSeconds ?? asset.Seconds) is > 0 and var seconds && min is not null && seconds < min.Value;

    /// <summary>
    /// A request is added only when the item has a local path and the provider and model set a
    /// minimum length. An existing selection, or an unselected input asset whose estimated duration
    /// meets that minimum, needs no padding. For example, a 1.2 s selection with a 3 s minimum is
    /// added with Minimum 3.
    /// </summary>
    void CollectPaddingInput(PaddingSlot slot, int index, GalleryItemViewModel? item, VideoModelId model, ICollection<PaddingInput> items) {
        var p = item?.Record.LocalPath;
        if (p is null || PreviewReferencePadding.MinimumSeconds(CurrentProvider, model, item!.IsVideo) is not {} d) return;
        var selection = item.Record.SourceSelection;
        if (selection is not null && selection.DurationSeconds >= d) return;
        if (item.Record.SourceSelection is null && item.Record.IsInputAsset && item.Record.EstimatedDurationSeconds >= d) return;
        items.Add(new(slot, index, item, p, item.Record.SourceSelection, d));
    }
    private static string? SanitizeDiagnostic(string? value, int maximum, IEnumerable<string> secrets, IEnumerable<string> paths) => DiagnosticsPrivacy.Sanitize(value, maximum, secrets, paths);

    private GalleryItemViewModel? FindGalleryItemByPath(string? path) => path is null ? null : GalleryItems.FirstOrDefault(x => x.Record.LocalPath is { } d && PathsEqual(d, path));
    /// <summary>
    /// The collection is rebuilt in path order. Paths with no gallery item are skipped, and an item
    /// reached twice is added once.
    /// </summary>
    private void FillWithGalleryItems(ObservableCollection<GalleryItemViewModel> collection, IEnumerable<string> paths) {
        collection.Clear();
        foreach (var path in paths)
            if (FindGalleryItemByPath(path) is { } item && !collection.Contains(item)) collection.Add(item);
    }

    /// <summary>
    /// When a selection is given, its source path is recorded as the original source, and the
    /// stored selection is normalized before the item view refreshes.
    /// </summary>
    private GalleryItemViewModel? ImportSelectedAudio(string? path, MediaSourceSelection? selection) {
        if (path is null || !File.Exists(path)) return null;
        var item = AddImportedAudio(path, Path.GetFileName(path), selection?.SourcePath ?? path);
        item.Record.SourceSelection = MediaSelectionPlanner.Normalize(selection);
        item.RefreshFromRecord(false);
        return item;
    }
    private sealed record BridgeFrame(string Hash, GalleryItemViewModel Item, Kling4Asset Asset) { public HashSet<BridgeFrameBank> Delivered { get; } = []; }
    private sealed record PaddingInput(PaddingSlot Slot, int Index, GalleryItemViewModel Item, string Path, MediaSourceSelection? Range, double Minimum);
    /// <summary>
    /// Interlocked.Exchange swaps the action for null atomically, so release runs at most once,
    /// even when Dispose is called repeatedly or concurrently.
    /// </summary>
    private sealed class InvocationScope(Action release) : IDisposable { public void Dispose() => Interlocked.Exchange(ref release, null)?.Invoke(); }
}
