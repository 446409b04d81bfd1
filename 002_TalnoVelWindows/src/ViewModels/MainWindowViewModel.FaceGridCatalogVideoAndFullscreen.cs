/*
 * Holds the face-grid overlay settings, the catalog-driven video options and the gallery actions
 * of the main view model. The face-grid style is normalised on every set, and the custom PNG is
 * checked before use; both are saved, restored and snapshotted for requests. The Shows* flags and
 * CaptureCatalogVideo read the FalCatalogVideo entry for the current model and provider, so only
 * inputs that entry accepts reach a request. InitializeFaceGrid and
 * InitializeGalleryProviderExecution must run once to wire the property and collection handlers.
 * Fullscreen preview shares _fullscreenCancellation and the lazily created player, which
 * ShutdownGalleryProviderExecution releases; gallery outputs are copied back as new inputs before
 * being used as frames, references or elements.
 */
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.ComponentModel;
using System.Windows.Input;
using Avalonia;
using Avalonia.Input;
using System.Net.Http;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using TalnoVel.Windows.Models;
using TalnoVel.Windows.Services;

namespace TalnoVel.Windows.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase
{
    public string SeedanceFaceGridStyle { get => _seedanceFaceGridStyle;
        // Unknown values, including null, become "diamond", and "custom" is kept only while a PNG
        // is loaded; with no PNG, "custom" turns into "diamond". The label and a save follow only
        // a real change.
        set { var p = value is "triangle"||value is "contour"?value:value=="custom"&&_seedanceFaceGridPng.Length>0?"custom":"diamond"; if (SetProperty(ref _seedanceFaceGridStyle, p)) { RaisePropertyChanged(nameof(SelectedFaceGridStyle)); QueueSave(); } } }
    public byte[] SeedanceFaceGridPng => _seedanceFaceGridPng;
    public string SeedanceFaceGridError { get => _seedanceFaceGridError; private set { if (SetProperty(ref _seedanceFaceGridError, value)) RaisePropertyChanged(nameof(HasFaceGridError)); } }
    public bool HasFaceGridError => !string.IsNullOrEmpty(SeedanceFaceGridError);
    /// <summary>
    /// True only in video mode with a Seedance model or Kling 4.0 Elements selected.
    /// </summary>
    public bool UsesSeedanceFaceGrid => IsVideoMode && SelectedVideoModelId is { } modelId && (VideoGenerationRequestFactory.IsSeedance(modelId) || modelId == VideoModelId.Kling40Elements);
    private string FaceGridLabel(string style) => style switch { "triangle" => Localized("Triangles", "Треугольники"), "contour" => Localized("Curved", "Изогнутая"), "custom" => Localized("Custom PNG", "Свой PNG"), _ => Localized("Diamond", "Ромбы") };
    /// <summary>
    /// A new collection is built on every read, and it holds the "custom" label only when a PNG is
    /// loaded, so the property is raised again whenever the PNG or the language changes.
    /// </summary>
    public ObservableCollection<string> FaceGridStyleOptions => new(new[] { "diamond", "triangle", "contour" }.Concat(_seedanceFaceGridPng.Length == 0 ? Array.Empty<string>() : new[] { "custom" }).Select(FaceGridLabel));
    /// <summary>
    /// The shown label is mapped back to its key by comparing localized labels in the current
    /// language; a label that matches none falls back to "diamond".
    /// </summary>
    public string SelectedFaceGridStyle { get => FaceGridLabel(SeedanceFaceGridStyle); set => SeedanceFaceGridStyle = new[] { "diamond", "triangle", "contour", "custom" }.FirstOrDefault(x => FaceGridLabel(x) == value) ?? "diamond"; }
    /// <summary>
    /// The size is checked before reading: 4 * 1024 * 1024 = 4,194,304 bytes. The PNG is stored
    /// before the style is set to "custom", since the style setter rejects "custom" while the PNG
    /// is empty. I/O, access and validation errors are shown in SeedanceFaceGridError, and any
    /// other exception propagates.
    /// </summary>
    public async Task SetFaceGridPngAsync(string path) { try { var file = new FileInfo(path); if (file.Length > 4 * 1024 * 1024) throw new ArgumentException(Localized("Choose a transparent PNG up to 4 MB.", "Выберите прозрачный PNG до 4 МБ.")); var bytes = await File.ReadAllBytesAsync(path); WindowsFaceGridService.ValidateOverlay(bytes); _seedanceFaceGridPng = bytes; RaisePropertyChanged(nameof(SeedanceFaceGridPng)); RaisePropertyChanged(nameof(FaceGridStyleOptions)); SeedanceFaceGridStyle = "custom"; SeedanceFaceGridError = ""; QueueSave(); } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException) { SeedanceFaceGridError = exception.Message; } }
    /// <summary>
    /// The grid is recorded as disabled for models other than Seedance and Kling 4.0 Elements,
    /// whatever the setting is. The PNG is copied so that a later import does not change a captured
    /// snapshot.
    /// </summary>
    private FaceGridSnapshot CaptureFaceGridSnapshot(VideoModelId id) => new(VideoGenerationRequestFactory.IsSeedance(id) || id == VideoModelId.Kling40Elements ? SeedanceFaceGridEnabled : false, SeedanceFaceGridOpacity, SeedanceFaceGridStyle, _seedanceFaceGridPng.ToArray());
    /// <summary>
    /// A saved PNG that fails validation is dropped before the style is restored, so a saved
    /// "custom" style then falls back to "diamond". Only ArgumentException is treated as invalid
    /// here.
    /// </summary>
    private void RestoreFaceGridSettings(AppSettings settings) { _seedanceFaceGridPng = settings.SeedanceFaceGridPng ?? Array.Empty<byte>(); if (_seedanceFaceGridPng.Length > 0) { try { WindowsFaceGridService.ValidateOverlay(_seedanceFaceGridPng); } catch (ArgumentException) { _seedanceFaceGridPng = Array.Empty<byte>(); } } SeedanceFaceGridEnabled = settings.SeedanceFaceGridEnabled; SeedanceFaceGridOpacity = settings.SeedanceFaceGridOpacity; SeedanceFaceGridStyle = settings.SeedanceFaceGridStyle; RaisePropertyChanged(nameof(SeedanceFaceGridPng)); RaisePropertyChanged(nameof(FaceGridStyleOptions)); }
    private void CaptureFaceGridSettings(AppSettings settings) { settings.SeedanceFaceGridEnabled = SeedanceFaceGridEnabled; settings.SeedanceFaceGridOpacity = SeedanceFaceGridOpacity; settings.SeedanceFaceGridStyle = SeedanceFaceGridStyle; settings.SeedanceFaceGridPng = _seedanceFaceGridPng.ToArray(); }
    /// <summary>
    /// UsesSeedanceFaceGrid depends on Mode and SelectedModel, and the style labels depend on
    /// AppLanguage, so their bindings are refreshed when these change.
    /// </summary>
    private void InitializeFaceGrid() => PropertyChanged += (_, args) => { if (args.PropertyName is nameof(Mode) or nameof(SelectedModel)) RaisePropertyChanged(nameof(UsesSeedanceFaceGrid)); if (args.PropertyName == nameof(AppLanguage)) { RaisePropertyChanged(nameof(SelectedFaceGridStyle)); RaisePropertyChanged(nameof(FaceGridStyleOptions)); } };
    /// <summary>
    /// Null outside video mode, or when the catalog has no entry for this model and provider; the
    /// Shows* flags below define their own fallback for that case.
    /// </summary>
    private FalCatalogVideo? CatalogVideo => IsVideoMode ? FalCatalogVideo.Get(SelectedVideoModelId, CurrentProvider) : null;
    /// <summary>
    /// With a catalog entry, its Source flag decides; without one, the source input shows for every
    /// model except Veo31And.
    /// </summary>
    public bool ShowsMultiReferenceSource => CatalogVideo?.Source ?? SelectedVideoModelId is not VideoModelId.Veo31And;
    public bool ShowsMultiReferenceImage => CatalogVideo is null || CatalogVideo.MaxImages > 0;
    public bool ShowsMultiReferenceAudio => CatalogVideo is null || CatalogVideo.MaxAudioRefs > 0;
    public bool ShowsCatalogReasoning => CatalogVideo?.Has("reasoning_level") ?? false;
    public bool ShowsCatalogExpansion => CatalogVideo?.Family == "h3Turbo";
    public bool ShowsCatalogExtension => CatalogVideo?.Has("output") ?? false;
    public bool ShowsCatalogFrameTiming => CatalogVideo?.Mode is "keyframes" or "keyframesSeconds";
    public bool ShowsPixverseOptions => CurrentProvider == AIProvider.Fal && CatalogVideo?.Family == "pixverse6Max";
    public bool ShowsCatalogReferenceRate => CatalogVideo?.Key == "h3TurboReferences";
    /// <summary>
    /// ShowsCatalogReferenceRate is not part of this aggregate, so the rate note has its own
    /// visibility.
    /// </summary>
    public bool ShowsCatalogOptions => ShowsCatalogExpansion || ShowsCatalogReasoning || ShowsCatalogFrameTiming || ShowsCatalogExtension || ShowsPixverseOptions;
    public string[] PixverseThinkingOptions { get; } = { "off", "adaptive" };
    public string MultiClipLabel => Localized("Multiple clips", "Несколько планов");
    public string ThinkingTypeLabel => Localized("Prompt optimization", "Оптимизация промпта");
    public bool PixverseMultiClip { get => _pixverseMultiClip; set { if (SetProperty(ref _pixverseMultiClip, value)) { QueueSave(); RefreshCostEstimateAsync(); } } }
    public string PixverseThinking { get => _pixverseThinking; set { if (SetProperty(ref _pixverseThinking, value)) { QueueSave(); RefreshCostEstimateAsync(); } } }
    public string[] CatalogReasoningOptions { get; } = { "none", "low", "medium", "high", "xhigh" };
    public string[] CatalogExtensionOptions { get; } = { "extension", "video" };
    public string[] CatalogExpansionOptions { get; } = { "fast", "fast-prompt", "prompt", "off" };
    public string FrameTimingLabel => CatalogVideo?.Mode == "keyframesSeconds" ? Localized("Middle frames · seconds in order", "Промежуточные кадры · секунды по порядку") : Localized("Keyframe indices at 24 fps", "Номера ключевых кадров при 24 кадрах/с");
    public string FrameTimingPlaceholder => CatalogVideo?.Mode == "keyframesSeconds" ? "Auto · 1, 2, 3" : "Auto · 0, 60, 120";
    public string ReasoningLabel => Localized("Reasoning", "Глубина анализа");
    public string ExtensionOutputLabel => Localized("Output", "Результат");
    public string CatalogReferenceRateLabel => Localized("Includes 4,096 reference tokens. Additional tokens cost $0.016 per 1K.", "Включено 4096 токенов референсов. Дополнительные стоят $0,016 за тысячу.");
    /// <summary>
    /// Null or empty values are ignored, so clearing a selection in the view keeps the last
    /// reasoning level.
    /// </summary>
    public string CatalogReasoning { get => _catalogReasoning; set { if (!string.IsNullOrEmpty(value) && SetProperty(ref _catalogReasoning, value)) RefreshCostEstimateAsync(); } }
    public string CatalogExtension { get => _catalogExtension; set { if (!string.IsNullOrEmpty(value) && SetProperty(ref _catalogExtension, value)) RefreshCostEstimateAsync(); } }
    /// <summary>
    /// Null is stored as "", and generation availability is re-evaluated because the text changes
    /// what will be sent.
    /// </summary>
    public string CatalogFrameIndices { get => _catalogFrameIndices; set { if (SetProperty(ref _catalogFrameIndices, value ?? "")) { RaiseGenerationAvailability(); RefreshCostEstimateAsync(); } } }
    /// <summary>
    /// Raised whenever the catalog entry may have changed, so every flag and label derived from it
    /// updates together.
    /// </summary>
    private void RaiseCatalogVideoProperties() { foreach (var p in new[] { nameof(ShowsCatalogReasoning), nameof(ShowsCatalogExpansion), nameof(ShowsCatalogExtension), nameof(ShowsCatalogFrameTiming), nameof(ShowsCatalogReferenceRate), nameof(ShowsCatalogOptions), nameof(ShowsMultiReferenceSource), nameof(ShowsMultiReferenceImage), nameof(ShowsMultiReferenceAudio), nameof(ModernAudioReferencesTitle) }) RaisePropertyChanged(p); foreach (var p in new[] { nameof(ShowsPixverseOptions), nameof(FrameTimingLabel), nameof(FrameTimingPlaceholder), nameof(MultiClipLabel), nameof(ThinkingTypeLabel), nameof(ModernImageReferencesTitle) }) RaisePropertyChanged(p); }
    private VideoGenerationOptions CaptureCatalogVideo(VideoModelDefinition definition, FalCatalogVideo spec, string prompt)
    {
        // Each comma-separated entry is trimmed and parsed, and an entry that does not parse
        // becomes -1 instead of being dropped; "0, 60, x" gives [0, 60, -1]. The result is empty
        // when frame timing is hidden or the text is blank.
        var indices = ShowsCatalogFrameTiming && !string.IsNullOrWhiteSpace(CatalogFrameIndices) ? CatalogFrameIndices.Split(',').Select(t => int.TryParse(t.Trim(), out var v) ? v : -1).ToArray() : Array.Empty<int>();
        var nativeAudio = spec.SupportsAudio && NativeAudio;
        // The no-speech prefix is added only when native audio will actually be generated, that
        // is, the spec supports audio and it is enabled.
        if (nativeAudio && VideoNoSpeak) prompt = GenerationPromptCompiler.Join("NO SPEECH, NO SPEAK, NO SPEAKING, NO DIALOGUE, NO TALKING.", prompt);
        // Each media slot is filled only when the spec accepts that input, otherwise null or
        // empty, so inputs left over from another model are not sent. A seed that does not parse
        // as an integer becomes null.
        var options = new VideoGenerationOptions(definition.Id, prompt, VideoDuration, AspectRatio, Resolution, nativeAudio, spec.Frames ? ExistingPath(VideoStartFrameItem) : null, spec.Frames && spec.EndFrame ? ExistingPath(VideoEndFrameItem) : null, spec.Source ? ExistingPath(SourceVideoItem) : null, spec.MaxImages > 0 ? ExistingPaths(VideoReferenceImages) : Array.Empty<string>(), null, null, spec.MaxVideoRefs > 0 ? ExistingPaths(VideoReferenceVideos) : Array.Empty<string>(), spec.MaxAudioRefs > 0 ? ExistingPaths(VideoReferenceAudios) : Array.Empty<string>(), false, "Video", true, null, new("reference", false, int.TryParse(VideoSeed.Trim(), out var parsedSeed) ? parsedSeed : null, VideoPromptExpansion, "standard", VideoNegativePrompt, true, "cut_off", null, "", "", false, true, false, CatalogReasoning, CatalogExtension, indices, PixverseMultiClip, PixverseThinking), "genshin_klee2", "en", 1d, true, null, null, null, null, null, null, 0, null);
        // Input selections are computed from the options just built, and the pitch shift is 0
        // unless the pitch control is shown and enabled.
        return options with { InputSelections = CaptureVideoSelections(options), ReferenceAudioPitchCents = ShowsReferenceAudioPitch && ReferenceAudioPitchEnabled ? ReferenceAudioPitchCents : 0 };
    }

    /// <summary>
    /// Created on first access; close and shutdown read the field directly so that they do not
    /// create a player.
    /// </summary>
    public VlcPlaybackController FullscreenPlayback => _fullscreenPlayback ??= new() { RewindAtEnd = false };
    public GalleryItemViewModel? FullscreenItem { get => _fullscreenItem; private set => SetProperty(ref _fullscreenItem, value); }
    public ICommand RecoverGalleryItemCommand { get; private set; } = null!;
    public ICommand ToggleFullscreenPlaybackCommand { get; private set; } = null!;
    private void InitializeGalleryProviderExecution()
    {
        RecoverGalleryItemCommand = new RelayCommand<GalleryItemViewModel>(item => _ = RecoverGalleryItemAsync(item), CanRecoverGalleryItem);
        // Full screen is offered only for a finished, non-failed image or video with a local file.
        OpenFullscreenCommand = new RelayCommand<GalleryItemViewModel>(item => _ = OpenGalleryFullscreenAsync(item), item => item is not null && item.HasLocalFile && !item.IsPending && !item.IsFailed && (item.IsImage || item.IsVideo));
        CloseFullscreenCommand = new RelayCommand(CloseGalleryFullscreen);
        // Play/pause needs an open fullscreen video whose media has finished loading; the IsLoaded
        // handler below re-queries this.
        ToggleFullscreenPlaybackCommand = new RelayCommand(() => FullscreenPlayback.Toggle(), () => IsFullscreenOpen && FullscreenItem?.IsVideo == true && FullscreenPlayback.IsLoaded);
        PropertyChanged += (_, args) =>
        {
            // Recovery depends on license and provider state and on no job of the item running
            // here, so the command's availability is refreshed when any of them changes.
            if (args.PropertyName is nameof(IsLicenseActive) or nameof(IsProviderConfigured) or nameof(HasOwnedBackgroundWork))
                (RecoverGalleryItemCommand as RelayCommand<GalleryItemViewModel>)?.RaiseCanExecuteChanged();
        };
        // A card's commands and Full screen are asked again when an item's job finishes, fails or
        // is cancelled, so its buttons follow the item.
        GalleryItems.CollectionChanged += (_, args) =>
        {
            // Items are subscribed as they enter the collection and unsubscribed as they leave it.
            foreach (var item in args.NewItems?.OfType<GalleryItemViewModel>() ?? []) item.PropertyChanged += OnGalleryItemStateChanged;
            foreach (var item in args.OldItems?.OfType<GalleryItemViewModel>() ?? []) item.PropertyChanged -= OnGalleryItemStateChanged;
        };
        FullscreenPlayback.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName == nameof(VlcPlaybackController.IsLoaded))
                (ToggleFullscreenPlaybackCommand as RelayCommand)?.RaiseCanExecuteChanged();
        };
    }

    private void OnGalleryItemStateChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
    {
        // Only IsPending and HasLocalFile changes re-query the card commands; commands of another
        // type are skipped by the cast.
        if (args.PropertyName is not (nameof(GalleryItemViewModel.IsPending) or nameof(GalleryItemViewModel.HasLocalFile))) return;
        foreach (var command in new[] { OpenFullscreenCommand, RecoverGalleryItemCommand, GenerateVideoFromGalleryCommand, EnhanceGalleryVideoCommand,
            SendGalleryItemToElementsCommand, SendAudioToLipSyncCommand, SendAudioToAvatarCommand })
            (command as RelayCommand<GalleryItemViewModel>)?.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Resuming a provider job needs every saved request identifier. An item whose job is already
    /// tracked in _generationCancellation is excluded, so the same job is not polled twice.
    /// </summary>
    private bool CanRecoverGalleryItem(GalleryItemViewModel item) => CanGenerate
        && IsSavedProviderConfigured(item.Record)
        && (item.IsFailed || item.IsPending)
        && !item.Record.RequiresSubmissionReview
        && !_generationCancellation.ContainsKey(item.Id)
        && !string.IsNullOrWhiteSpace(item.Record.Endpoint)
        && !string.IsNullOrWhiteSpace(item.Record.RequestId)
        && !string.IsNullOrWhiteSpace(item.Record.StatusUrl)
        && !string.IsNullOrWhiteSpace(item.Record.ResponseUrl);
    private async Task RecoverGalleryItemAsync(GalleryItemViewModel item)
    {
        // Checked again because the state can change between the command's CanExecute and this
        // call.
        if (!CanRecoverGalleryItem(item)) return;
        await RecoverProviderGenerationAsync(item, CancellationToken.None);
    }
    private async Task OpenGalleryFullscreenAsync(GalleryItemViewModel item)
    {
        // The same condition as the command's CanExecute, repeated for direct callers.
        if (!item.HasLocalFile || item.IsPending || item.IsFailed
            || (!item.IsImage && !item.IsVideo)) return;
        // Closing first cancels the load of any previous item and unloads its player.
        CloseGalleryFullscreen();
        FullscreenItem = item;
        IsFullscreenOpen = true;
        if (!item.IsVideo) return;

        // The main player is paused so that only the fullscreen player plays.
        Playback.Pause();
        var cts = new CancellationTokenSource();
        _fullscreenCancellation = cts;
        var token = cts.Token;
        try
        {
            await FullscreenPlayback.LoadAsync(item.Record.LocalPath, true, token);
            _ = FullscreenPlayback.PrepareEndFrameAsync(Path.Combine(_managedMediaPath, "EndFrames"), token);
            // Each await can outlast a close or the opening of another item, so playback starts
            // only if this item is still the one on screen and not cancelled. End-frame
            // preparation runs without being awaited.
            if (token.IsCancellationRequested || !IsFullscreenOpen || !ReferenceEquals(FullscreenItem, item)) return;
            FullscreenPlayback.SeekTo(TimeSpan.Zero);
            await FullscreenPlayback.ToggleAsync(token);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception exception)
        {
            ActivityText = exception.Message;
            // Errors other than this item's own cancellation are shown in ActivityText and close
            // full screen.
            CloseGalleryFullscreen();
        }
        finally
        {
            // A newer open may already have replaced the field with its own source, so it is
            // cleared only while it still holds this one.
            if (ReferenceEquals(_fullscreenCancellation, cts)) _fullscreenCancellation = null;
            cts.Dispose();
        }
    }
    private void CloseGalleryFullscreen()
    {
        // The pending load is cancelled before the player is paused and unloaded.
        _fullscreenCancellation?.Cancel();
        _fullscreenPlayback?.Pause();
        _fullscreenPlayback?.Unload();
        IsFullscreenOpen = false;
        FullscreenItem = null;
    }
    private void ShutdownGalleryProviderExecution()
    {
        CloseGalleryFullscreen();
        _fullscreenPlayback?.Dispose();
    }
    private async Task RunGalleryInputActionAsync(Func<Task> action)
    {
        // Allows one copy at a time and none during shutdown or window closing; a call that
        // arrives meanwhile returns without running its action.
        if (_isCopyingGalleryInput || _workspaceShutdown || _workspaceWindowClosing) return;
        _isCopyingGalleryInput = true;
        // The listed exception types are reported in ActivityText, and any other type propagates.
        // The flag is reset in every case.
        try { await action(); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException)
        { ActivityText = Localized("Could not add media: ", "Не удалось добавить медиа: ") + exception.Message; }
        finally { _isCopyingGalleryInput = false; }
    }
    private async Task<GalleryItemViewModel> CopyGalleryInputAsync(GalleryItemViewModel output)
    {
        var source = output.Record.LocalPath;
        // A missing or blank local path is reported as an IOException, which
        // RunGalleryInputActionAsync shows to the user.
        if (string.IsNullOrWhiteSpace(source) || !File.Exists(source))
            throw new IOException(Localized("Media is not saved locally yet.", "Медиа пока не сохранено локально."));
        return await CopyMediaInputAsync(source, output.Record.MediaType);
    }
    private async Task<GalleryItemViewModel> CopyMediaInputAsync(string path, string kind)
    {
        GalleryItemViewModel item;
        // Images go through the prepared-image import; any other kind is imported as video when it
        // is "video" and as audio otherwise.
        if (kind == "image")
        {
            var (result, prepared) = await ImportPreparedImageFileAsync(path, CancellationToken.None);
            if (!result.IsSuccess || result.StoredPath is null)
                throw new IOException(result.Error ?? "Could not copy the image.");
            item = AddImportedImage(result.StoredPath, Path.GetFileName(path), false, prepared?.Path);
            CaptureImportedImageSource(item, path, prepared);
        }
        else
        {
            var result = kind == "video" ? await _mediaLibrary.ImportVideoFileAsync(path) : await _mediaLibrary.ImportAudioFileAsync(path);
            if (!result.IsSuccess || result.StoredPath is null)
                throw new IOException(result.Error ?? "Could not copy the media.");
            item = kind == "video"
                ? AddImportedVideo(result.StoredPath, Path.GetFileName(path), path)
                : AddImportedAudio(result.StoredPath, Path.GetFileName(path), path);
            // The SHA-256 of the stored copy, as lowercase hex, is recorded for the new item.
            await using var copied = File.OpenRead(result.StoredPath);
            item.Record.ImportedContentSha256 = Convert.ToHexStringLower(await SHA256.HashDataAsync(copied));
        }
        return item;
    }
    private async Task GenerateVideoFromGalleryAsync(GalleryItemViewModel output)
    {
        if (!output.CanAddToReferences) return;
        var generated = await CopyGalleryInputAsync(output);
        // The first reference path of the output is used only if it still exists and can be
        // imported as an image.
        var source = output.Record.ReferencePaths.FirstOrDefault();
        var reference = source is not null && File.Exists(source) && CanImportImage(source)
            ? await CopyMediaInputAsync(source, "image")
            : null;

        // The mode is switched before the frame slot is set, and the projection is refreshed
        // before the end frame is assigned. With a reference, it becomes the start frame and the
        // generated image the end frame; without one, the generated image is the start frame and
        // the end frame is cleared.
        Mode = nameof(GenerationMode.Video);
        _imageSourceSlots["frames"] = reference ?? generated;
        RefreshWorkflowInputProjection();
        VideoEndFrameItem = reference is null ? null : generated;
        Prompt = output.Prompt;
        ActivityText = reference is null
            ? Localized("Generated image added as Start Frame.", "Сгенерированное фото добавлено как первый кадр.")
            : Localized("Reference added as Start Frame, image added as End Frame.", "Референс добавлен как первый кадр, фото добавлено как последний кадр.");
        await SaveNowAsync();
    }
    private async Task AddGalleryReferencesAsync(GalleryItemViewModel output)
    {
        if (!output.CanAddToReferences) return;
        // Duplicates are found by comparing this hash of the output's file with each item's
        // ContentSha256.
        await using var source = File.OpenRead(output.Record.LocalPath);
        var sha = Convert.ToHexStringLower(await SHA256.HashDataAsync(source));
        bool Same(GalleryItemViewModel i) => i.ContentSha256 == sha;
        var model = ImageModelCatalog.FindByDisplayName(_selectedImageModel);
        // The limit is 14 when the selected image model is not in the catalog; Kling references
        // are capped at 7 and multi references at 30.
        var imageLimit = model is not null ? ProviderModelCatalog.ImageReferenceLimit(CurrentProvider, model.Id) : 14;
        var addImage = ReferenceImages.Count < imageLimit && !ReferenceImages.Any(Same);
        var addKling = _klingImageReferences.Count < 7 && !_klingImageReferences.Any(Same);
        var addMulti = _multiImageReferences.Count < 30 && !_multiImageReferences.Any(Same);
        // Gives up only when all three lists refuse the image, whether as a duplicate or because
        // they are full.
        if (!addImage && !addKling && !addMulti)
        {
            ActivityText = Localized("This image is already in References or the reference limit has been reached.", "Это фото уже в References или достигнут лимит референсов.");
            return;
        }

        // One copied item is shared by every list that accepts it.
        var item = await CopyGalleryInputAsync(output);
        if (addImage) AddReference(item);
        if (addKling) _klingImageReferences.Add(item);
        if (addMulti) _multiImageReferences.Add(item);
        // VideoReferenceImages is rebuilt from whichever list is active while
        // _isProjectingWorkflowInputs is set. The finally block resets the flag even if the
        // rebuild throws.
        _isProjectingWorkflowInputs = true;
        try
        {
            VideoReferenceImages.Clear();
            foreach (var reference in _activeMultiReferences ? _multiImageReferences : _klingImageReferences)
                VideoReferenceImages.Add(reference);
        }
        finally { _isProjectingWorkflowInputs = false; }
        RaiseReferenceProperties();
        RaiseVideoInputProperties();
        ActivityText = Localized("Added to References.", "Добавлено в References.");
        await SaveNowAsync();
    }
    private async Task SendGalleryElementsAsync(GalleryItemViewModel output)
    {
        if (!output.HasLocalFile || (!output.IsImage && !output.IsVideo)) return;
        var item = await CopyGalleryInputAsync(output);
        Mode = nameof(GenerationMode.Video);
        // Elements are sent through the Fal provider, so it is selected before the model check.
        SelectedProvider = ProviderModelCatalog.Get(AIProvider.Fal).DisplayName;
        // Switches to Kling O3 Elements, which takes image and video elements, when the Elements
        // panel is hidden or a video was sent while Kling O1 Elements (images only) is selected.
        if (!ShowsKlingElementsPanel || (output.IsVideo && SelectedVideoModelId == VideoModelId.KlingO1Elements))
            SelectedModel = VideoModelCatalog.Get(VideoModelId.KlingO3Elements).DisplayName;

        // The limit is checked after the model switch, because the allowed count depends on the
        // selected model.
        if (CanAddVideoElement)
            VideoElements.Add(item);
        else
        {
            ActivityText = Localized("The Elements reference limit has been reached.", "Достигнут лимит референсов Elements.");
            await SaveNowAsync();
            return;
        }

        // An existing prompt is kept; the output's prompt fills only a blank one.
        if (string.IsNullOrWhiteSpace(Prompt))
            Prompt = output.Prompt;
        RaiseVideoInputProperties();
        await SaveNowAsync();
    }
}
